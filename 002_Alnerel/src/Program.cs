/*
 * Starts the app and gives MainForm the full path when the first argument names an existing file.
 */
namespace Alnerel;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0 && File.Exists(args[0]))
            MainForm.StartupFile = Path.GetFullPath(args[0]);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
