/*
 * Runs TelraVio.exe under mono in its render and unattended modes. It also uses the exe's Wizard
 * form and FolderPicker directly inside the test process. Before any test runs, the static
 * constructor maps ole32 and shell32 to the native libraries built beside the exe, so
 * FolderPicker's native calls resolve here too. Each test's temp folder is both the render output
 * folder and, for unattended runs, XDG_DATA_HOME and TMPDIR.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace TelraVio.Tests
{
    // --render and the unattended run as Program starts them; FolderPicker.Pick on the ole32/shell32 stand-ins.
    public class WizardTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Resolves from the tests' bin/&lt;config&gt;/&lt;framework&gt; folder to the exe built in
        /// the same configuration.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(Bin, "../../../../../001_TelraVio/bin",
            new DirectoryInfo(Bin).Parent.Name, "net48/TelraVio.exe"));
        readonly string tmp = Path.Combine(Path.GetTempPath(), "telravio-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// This is Mono's embedding call that remaps a DLL name for P/Invoke. A zero image makes
        /// the mapping process-wide, and a null function name covers every function.
        /// </summary>
        [DllImport("__Internal")]
        static extern void mono_dllmap_insert(IntPtr image, string dll, string func, string target, string tfunc);

        // What LD_LIBRARY_PATH does for the program: mscorlib looks for ole32 on the library path only.
        static WizardTests()
        {
            foreach (var n in new[] { "ole32", "shell32" })
                mono_dllmap_insert(IntPtr.Zero, n + ".dll", null, Path.Combine(Path.GetDirectoryName(Exe), "lib" + n + ".so"), null);
        }

        public WizardTests() => Directory.CreateDirectory(tmp);

        public void Dispose() { try { Directory.Delete(tmp, true); } catch (IOException) { } }

        void Run(string args, string autoTest = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
            if (autoTest != null)
            {
                psi.EnvironmentVariables["TELRAVIO_AUTOTEST"] = autoTest;
                psi.EnvironmentVariables["XDG_DATA_HOME"] = tmp;
                psi.EnvironmentVariables["TMPDIR"] = tmp;
                // The unattended test below relies on this and expects the failed page and RESULT
                // 1603.
                Directory.CreateDirectory(Path.Combine(tmp, "Alnerel.msi")); // the package can't be written out
            }
            using (var p = Process.Start(psi))
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(); }
        }

        [Fact]
        public void RenderWritesSixDifferentPagesAtTwiceTheWindowSize()
        {
            Run("--render \"" + tmp + "\"");
            Size size;
            using (var w = new Wizard()) size = w.Size;
            var pages = Enumerable.Range(1, 6).Select(i => Path.Combine(tmp, "page" + i + ".png")).ToArray();
            foreach (var p in pages)
                using (var b = new Bitmap(p)) Assert.Equal(new Size(size.Width * 2, size.Height * 2), b.Size);
            // Comparing the files' Base64 text must give six distinct values, so no two pages
            // rendered the same.
            Assert.Equal(6, pages.Select(p => Convert.ToBase64String(File.ReadAllBytes(p))).Distinct().Count());
        }

        [Fact]
        public void UnattendedRunWithoutAPackageEndsOnTheFailedPage()
        {
            string log = Path.Combine(tmp, "autotest.txt");
            Run("", log);
            // Each line is cut to its first two words so the page text doesn't matter; on failure
            // the run jumps from page 4 to page 6.
            Assert.Equal(new[] { "PAGE 1", "PAGE 2", "PAGE 3", "PAGE 4", "PAGE 6", "RESULT 1603" },
                File.ReadAllLines(log).Select(l => string.Join(" ", l.Split(' ').Take(2))));
        }

        [Fact]
        public void ASecondCopyExitsWhileTheWizardIsOpen()
        {
            using (var first = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false }))
            {
                // Gives the first copy time to open its wizard. If the second copy doesn't exit,
                // Run throws on timeout.
                System.Threading.Thread.Sleep(3000);
                try { Run(""); Assert.False(first.HasExited); }
                finally { first.Kill(); }
            }
        }

        /// <summary>
        /// tmp exists but New and Sub don't, so the picker falls back to tmp.
        /// </summary>
        [Fact]
        public void PickOpensAtTheNearestExistingAncestor() =>
            Assert.Equal(tmp, FolderPicker.Pick(IntPtr.Zero, Path.Combine(tmp, "New", "Sub"), "t"));

        // Relative: every absolute path here has / as an existing ancestor.
        [Fact]
        public void PickWithNoExistingAncestorGivesNull() =>
            Assert.Null(FolderPicker.Pick(IntPtr.Zero, Path.Combine(Guid.NewGuid().ToString("N"), "Sub"), "t"));
    }
}
