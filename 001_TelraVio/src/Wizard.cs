using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TelraVio
{
    // The setup's window: welcome, folder, ready, progress, finished and
    // failed pages around one MsiRunner install of the embedded package.
    internal sealed class Wizard : Form
    {
        /// <summary>
        /// Set by Program from --update: the wizard opens on the progress page and upgrades the
        /// default folder at once.
        /// </summary>
        public static bool UpdateMode;

        static readonly string[] Titles = { "مرحبًا بك في إعداد ستوديو لقطة", "مجلد التثبيت", "جاهز للتثبيت",
            "جارٍ التثبيت", "اكتمل التثبيت", "لم يكتمل التثبيت" };

        // Mono does not mirror a label's alignment for right to left as Windows does.
        static readonly ContentAlignment Start =
            Type.GetType("Mono.Runtime") == null ? ContentAlignment.TopLeft : ContentAlignment.TopRight;

        readonly Panel[] pages = new Panel[6];
        readonly Label title, ready, action, data, result;
        readonly TextBox folder;
        readonly ProgressBar bar;
        readonly Button back, next, cancel;
        readonly bool update = UpdateMode;
        MsiRunner runner;
        int page;
        uint? code;

        public Wizard()
        {
            Text = "إعداد ستوديو لقطة";
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(520, 330);

            // Controls are placed for right to left by hand, so the layout is the same where
            // RightToLeftLayout is not mirrored.
            var head = new Panel { Bounds = new Rectangle(0, 0, 520, 60), BackColor = Color.White };
            head.Controls.Add(title = new Label { Bounds = new Rectangle(20, 18, 480, 28), TextAlign = Start, Font = new Font(Font, FontStyle.Bold) });
            Controls.Add(head);
            for (int i = 0; i < 6; i++)
                Controls.Add(pages[i] = new Panel { Bounds = new Rectangle(0, 61, 520, 214) });

            AddText(0, "سيثبّت هذا المعالج ستوديو لقطة على جهازك.\n\nانقر «التالي» للمتابعة.");
            AddText(1, "سيُثبَّت ستوديو لقطة في هذا المجلد. لاختيار مجلد آخر انقر «استعراض».");
            pages[1].Controls.Add(folder = new TextBox { Bounds = new Rectangle(130, 130, 370, 28),
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Alnerel") });
            var browse = new Button { Bounds = new Rectangle(20, 129, 100, 30), Text = "استعراض…" };
            browse.Click += (s, e) =>
            {
                string p = FolderPicker.Pick(Handle, folder.Text, "اختر مجلد التثبيت");
                if (p != null) folder.Text = p;
            };
            pages[1].Controls.Add(browse);
            folder.TextChanged += (s, e) => next.Enabled = folder.Text.Length > 0;
            ready = AddText(2, "");
            pages[3].Controls.Add(bar = new ProgressBar { Bounds = new Rectangle(20, 30, 480, 24), Maximum = 1000 });
            action = AddText(3, "جارٍ التحضير…", 70);
            data = AddText(3, "", 100);
            AddText(4, "ثُبّت ستوديو لقطة على جهازك.\n\nانقر «إنهاء» لإغلاق المعالج.");
            result = AddText(5, "");

            Controls.Add(new Label { Bounds = new Rectangle(0, 276, 520, 2), BorderStyle = BorderStyle.Fixed3D });
            Controls.Add(back = new Button { Bounds = new Rectangle(410, 288, 90, 30), Text = "السابق" });
            Controls.Add(next = new Button { Bounds = new Rectangle(310, 288, 90, 30) });
            Controls.Add(cancel = new Button { Bounds = new Rectangle(20, 288, 90, 30), Text = "إلغاء" });
            back.Click += (s, e) => ShowPage(page - 1);
            next.Click += (s, e) =>
            {
                if (page >= 4) Close();
                else if (page < 2) ShowPage(page + 1);
                else { ShowPage(3); Install(); }
            };
            cancel.Click += (s, e) =>
            {
                if (page != 3) Close();
                else { runner.CancelRequested = true; cancel.Enabled = false; }
            };
            ShowPage(update ? 3 : 0);
        }

        Label AddText(int p, string text, int y = 20)
        {
            var l = new Label { Bounds = new Rectangle(20, y, 480, y == 20 ? 100 : 28), Text = text, TextAlign = Start };
            pages[p].Controls.Add(l);
            return l;
        }

        void ShowPage(int p)
        {
            page = p;
            for (int i = 0; i < 6; i++) pages[i].Visible = i == p;
            title.Text = p == 5 && code == 1602 ? "أُلغي التثبيت" : Titles[p];
            ready.Text = "سيُثبَّت ستوديو لقطة في:\n" + folder.Text + "\n\nانقر «تثبيت» للبدء.";
            result.Text = "رمز الإرجاع: " + code + "\nالسجل: " + runner?.LogPath;
            back.Visible = p == 1 || p == 2;
            next.Visible = p != 3;
            next.Text = p == 2 ? "تثبيت" : p >= 4 ? "إنهاء" : "التالي";
            next.Enabled = p != 1 || folder.Text.Length > 0;
            cancel.Visible = p <= 3;
            if (Visible) MsiRunner.TestLog("PAGE " + (p + 1) + " " + title.Text);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            MsiRunner.TestLog("PAGE " + (page + 1) + " " + title.Text);
            if (update) Install();
            else if (MsiRunner.AutoTest != null)
            {
                ShowPage(1);
                ShowPage(2);
                ShowPage(3);
                Install();
            }
        }

        /// <summary>
        /// Writes the embedded package to the temp folder and installs it on a worker thread;
        /// the runner's events are brought to the UI thread.
        /// </summary>
        void Install()
        {
            runner = new MsiRunner { Owner = this, Upgrade = update };
            runner.Progress += v => BeginInvoke((Action)(() =>
            {
                bar.Value = (int)Math.Round(v * bar.Maximum);
                MsiRunner.TestLog("BAR " + bar.Value);
            }));
            runner.Action += (a, d) => BeginInvoke((Action)(() =>
            {
                if (a != null) action.Text = a;
                data.Text = d ?? "";
            }));
            string dir = folder.Text;
            new Thread(() =>
            {
                uint rc;
                try
                {
                    string msi = Path.Combine(Path.GetTempPath(), "Alnerel.msi");
                    using (var s = typeof(Wizard).Assembly.GetManifestResourceStream("Alnerel.msi"))
                        if (s != null)
                            using (var f = File.Create(msi)) s.CopyTo(f);
                    rc = runner.Install(msi, "INSTALLDIR=\"" + dir + "\"");
                }
                catch { rc = 1603; } // ERROR_INSTALL_FAILURE: the installer could not be run
                BeginInvoke((Action)(() =>
                {
                    code = rc;
                    ShowPage(rc == 0 ? 4 : 5);
                    MsiRunner.TestLog("RESULT " + rc);
                    if (MsiRunner.AutoTest != null) Close();
                }));
            }) { IsBackground = true }.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during the install cancels it instead; the result page follows.
            if (page == 3 && runner != null) { e.Cancel = true; runner.CancelRequested = true; }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Lays out the given page with the bar at progress (0..1) and saves a PNG of the window
        /// at scale times its size.
        /// </summary>
        public void RenderTo(string path, int page, double progress, int scale)
        {
            ShowPage(page);
            bar.Value = (int)(progress * bar.Maximum);
            // Children report themselves visible only once the window is.
            if (!Visible) Show();
            // The client area sits inside equal side and bottom borders, under the caption.
            int b = (Width - ClientSize.Width) / 2;
            var at = new Point(b, Height - ClientSize.Height - b);
            using (var src = new Bitmap(Width, Height))
            using (var dst = new Bitmap(Width * scale, Height * scale))
            {
                using (var g = Graphics.FromImage(src))
                {
                    g.Clear(SystemColors.ActiveCaption);
                    TextRenderer.DrawText(g, Text, SystemFonts.CaptionFont, new Rectangle(b, 0, ClientSize.Width - 8, at.Y),
                        SystemColors.ActiveCaptionText, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft);
                }
                Draw(this, src, new Rectangle(at, ClientSize));
                using (var g = Graphics.FromImage(dst))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, dst.Width, dst.Height);
                }
                dst.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Draws a control and then its visible children over it, back to front, at their places.
        /// </summary>
        static void Draw(Control c, Bitmap bmp, Rectangle r)
        {
            c.DrawToBitmap(bmp, r);
            for (int i = c.Controls.Count - 1; i >= 0; i--)
                if (c.Controls[i].Visible)
                    Draw(c.Controls[i], bmp, new Rectangle(r.Location + (Size)c.Controls[i].Location, c.Controls[i].Size));
        }
    }
}
