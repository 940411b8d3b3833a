/*
 * Launches the built TelraVio.exe under mono in unattended mode and checks the log it writes. Each
 * line names a page shown (PAGE), a message box (MSG), a progress value (BAR) or, as the last
 * line, the exit result (RESULT). Every test gets its own temporary home, which serves as
 * XDG_DATA_HOME and holds TMPDIR, so installs land there and Dispose removes them. Installed files
 * are compared with the Alnerel build output of the same configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TelraVio.Tests
{
    // The wizard run unattended (TELRAVIO_AUTOTEST) as Program starts it, installing the embedded package
    // through the msi.dll stand-in into XDG_DATA_HOME/Programs/Alnerel.
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// The tests run from bin/&lt;config&gt;/&lt;framework&gt;, so the parent folder's name is
        /// the build configuration, such as Debug.
        /// </summary>
        static readonly string Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        /// <summary>
        /// Five levels above the test output folder is the root that holds both projects.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        static readonly string Exe = Path.Combine(Root, "001_TelraVio/bin", Config, "net48/TelraVio.exe");

        /// <summary>
        /// Each test gets a fresh folder, since xUnit builds a new instance per test.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "telravio-" + Guid.NewGuid().ToString("N"));
        string Dir => Path.Combine(home, "Programs/Alnerel");

        /// <summary>
        /// A leftover folder that can't be deleted is ignored rather than failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(home, true); } catch (IOException) { } }

        string[] Run(params string[] args)
        {
            string log = Path.Combine(home, "autotest.txt"), tmp = Path.Combine(home, "tmp");
            Directory.CreateDirectory(tmp);
            // The old log is removed first, so a run that writes no log fails at ReadAllLines
            // instead of returning stale lines.
            File.Delete(log);
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            psi.EnvironmentVariables["TELRAVIO_AUTOTEST"] = log;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            using (var p = Process.Start(psi))
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("wizard did not close"); }
            return File.ReadAllLines(log);
        }

        /// <summary>
        /// Builds paths relative to dir, drops .pdb files and dot-files, and sorts the result so
        /// two trees compare as equal arrays.
        /// </summary>
        static string[] Files(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(dir.Length + 1)).Where(f => !f.EndsWith(".pdb") && !f.StartsWith(".")).OrderBy(f => f).ToArray();

        [Fact]
        public void InstallsTheAppIntoTheDefaultFolder()
        {
            var lines = Run();
            Assert.Equal("RESULT 0", lines.Last());
            Assert.Contains("PAGE 5 اكتمل التثبيت", lines);
            Assert.Equal(Files(Path.Combine(Root, "002_Alnerel/bin", Config, "net48")), Files(Dir));
        }

        [Fact]
        public void UpdateRemovesTheOldInstallThenInstallsWithARisingBar()
        {
            Run();
            var lines = Run("--update");
            Assert.Equal("RESULT 0", lines.Last());
            // BAR values are on a 0–1000 scale, so 300 means 30%.
            var bar = lines.Where(l => l.StartsWith("BAR ")).Select(l => int.Parse(l.Substring(4))).ToList();
            Assert.Contains(300, bar); // the removal run ends at 30%
            // Sorting must leave the list unchanged, so the bar never moves backwards.
            Assert.Equal(bar.OrderBy(v => v), bar);
            Assert.Equal(1000, bar.Last());
            Assert.True(File.Exists(Path.Combine(Dir, "Alnerel.exe")));
        }

        [Fact]
        public void CancelRollsBackAndShowsTheCancelledPage()
        {
            // A folder where the app's exe goes: the installer asks Retry or Cancel and the unattended run cancels.
            Directory.CreateDirectory(Path.Combine(Dir, "Alnerel.exe"));
            var lines = Run();
            Assert.Contains(lines, l => l.StartsWith("MSG 1: Error 1310."));
            Assert.Contains("PAGE 6 أُلغي التثبيت", lines);
            Assert.Equal("RESULT 1602", lines.Last());
            // Rollback must leave no files, though the blocking folder itself may remain.
            Assert.Empty(Directory.GetFiles(Dir, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void PackageThatCannotBeOpenedEndsWith1619()
        {
            // The package the wizard writes to the temp folder reads back empty.
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            // The symbolic link sends the wizard's write of the package to /dev/null.
            Process.Start("ln", "-s /dev/null \"" + Path.Combine(home, "tmp/Alnerel.msi") + "\"").WaitForExit(10000);
            var lines = Run();
            Assert.Contains("MSG 1: This installation package could not be opened. Verify that the package exists and that you can access it, "
                + "or contact the application vendor to verify that this is a valid Windows Installer package.", lines);
            Assert.Equal("RESULT 1619", lines.Last());
            Assert.False(Directory.Exists(Dir));
        }
    }
}
