using System;
using System.IO;
using System.Windows.Forms;

namespace TelraVio
{
    // The whole setup application: a small wizard shell around the real .msi
    // package that gives the install a real percentage bar.
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Renders every wizard page to a PNG in the given folder, then exits.
            if (args.Length == 2 && args[0] == "--render")
            {
                using (var wz = new Wizard())
                    for (int i = 0; i < 6; i++)
                        wz.RenderTo(Path.Combine(args[1], "page" + (i + 1) + ".png"), i, 0.64, 2);
                return;
            }
            // Must be set before a Wizard is constructed.
            Wizard.UpdateMode = Array.IndexOf(args, "--update") >= 0;
            bool fresh;
            // The mutex is held until Run returns; once disposed, a new copy can start.
            using (SingleInstance.Hold(@"TelraVio.Wizard", out fresh))
            {
                if (!fresh) return; // the wizard is already open
                Application.Run(new Wizard());
            }
        }
    }
}
