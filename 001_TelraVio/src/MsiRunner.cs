using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace TelraVio
{
    // Runs the .msi through an external UI so the wizard can show an honest
    // progress bar.
    // Progress message codes:
    //   0  reset: total, direction, elapsed, mode
    //  1  action data: template, per-record increment
    //  2  step done
    //  3  total adjust
    internal sealed class MsiRunner
    {
        /// <summary>
        /// Turns off the package's own UI, so messages reach only the external handler.
        /// </summary>
        const int UILEVEL_NONE = 2;
        const uint MSG_FATALEXIT = 0x00000000, MSG_ERROR = 0x01000000,
                   MSG_WARNING = 0x02000000, MSG_USER = 0x03000000,
                   MSG_OUTOFDISKSPACE = 0x07000000, MSG_ACTIONSTART = 0x08000000,
                   MSG_ACTIONDATA = 0x09000000, MSG_PROGRESS = 0x0A000000,
                   MSG_FILESINUSE = 0x05000000, MSG_RMFILESINUSE = 0x19000000;
        const uint FILTER = 0x020007AF;

        /// <summary>
        /// Written by the UI thread and read inside the installer callback, so volatile keeps the
        /// read fresh.
        /// </summary>
        public volatile bool CancelRequested;
        public string LogPath;
        public IWin32Window Owner;

        static readonly Regex Fields = new Regex(@"(\d+):\s*(-?\d+)");
        static readonly Regex ActionRx = new Regex(@"^Action [\d:]+:\s*([^.]+)\.");
        // Unattended tests: installer messages are written to this file
        // instead of being shown.
        public static string AutoTest = Environment.GetEnvironmentVariable("TELRAVIO_AUTOTEST");
        delegate int InstallUIHandler(IntPtr context, uint messageType,
            [MarshalAs(UnmanagedType.LPWStr)] string message);
        /// <summary>
        /// The delegate is kept in a field so it is not garbage-collected while msi.dll holds a
        /// pointer to it.
        /// </summary>
        InstallUIHandler handler;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiSetInternalUI(int level, IntPtr hwnd);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern InstallUIHandler MsiSetExternalUI(InstallUIHandler handler, uint filter, IntPtr context);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiInstallProduct(string packagePath, string commandLine);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiEnableLog(uint logMode, string logFile, uint attributes);

        public event Action<double> Progress;
        public event Action<string, string> Action;

        long total, pos, step;
        bool forward = true, actionData = false, executing = false;
        double last, segStart, segEnd = 1;
        int runs;
        public bool Upgrade;

        public uint Install(string msi, string commandLine)
        {
            handler = OnMessage;
            MsiSetInternalUI(UILEVEL_NONE, IntPtr.Zero);
            MsiSetExternalUI(handler, FILTER, IntPtr.Zero);
            LogPath = Path.Combine(Path.GetTempPath(), "TelraVio.log");
            MsiEnableLog(0x1FFF, LogPath, 0);
            try { return MsiInstallProduct(msi, commandLine); }
            finally { MsiSetExternalUI(null, 0, IntPtr.Zero); }
        }

        int OnMessage(IntPtr ctx, uint type, string msg)
        {
            // The top byte is the message type; the low bits carry button and icon flags for Ask.
            uint kind = type & 0xFF000000;
            // Cancel is answered only on progress and action messages; error prompts still reach
            // the user.
            if (CancelRequested && (kind == MSG_PROGRESS || kind == MSG_ACTIONSTART || kind == MSG_ACTIONDATA))
                return 2; // IDCANCEL: rollback

            switch (kind)
            {
                case MSG_PROGRESS:
                    OnProgress(msg);
                    return 1;
                case MSG_ACTIONSTART:
                    var am = ActionRx.Match(msg ?? "");
                    if (am.Success) Action?.Invoke(am.Groups[1].Value.Trim(), null);
                    return 0;
                case MSG_ACTIONDATA:
                    // One action-data record advances the bar by one step
                    // once the progress template has asked for it.
                    if (actionData && total > 0)
                    {
                        pos += (forward ? step : -step);
                        Report();
                    }
                    Action?.Invoke(null, msg);
                    return 0;
                case MSG_FATALEXIT: case MSG_ERROR: case MSG_WARNING: case MSG_USER: case MSG_OUTOFDISKSPACE:
                    // Empty messages get 0 and no box is shown.
                    if (string.IsNullOrEmpty(msg)) return 0;
                    return Ask(msg, type);
                case MSG_FILESINUSE: case MSG_RMFILESINUSE:
                    return 0;
                default:
                    break;
            }
            return 0;
        }

        public static void TestLog(string line)
        {
            if (AutoTest != null) { try { File.AppendAllText(AutoTest, line + Environment.NewLine); } catch { } }
        }

        int Ask(string msg, uint type)
        {
            if (AutoTest != null)
            {
                TestLog("MSG " + (type >> 24) + ": " + msg.Replace('\n',' ').Replace('\r',' '));
                // Test runs answer every message without blocking: 2 when the message carries a
                // button set, 1 otherwise.
                return (type & 15) != 0 ? 2 /* abort */ : 1 /* ok */;
            }
            // The low nibble selects the button set; DialogResult values equal the Win32 button
            // IDs, so the cast on return gives the installer the answer it expects.
            uint cls = type & 0x0F;
            var buttons = cls == 1 ? MessageBoxButtons.OKCancel
                        : cls == 2 ? MessageBoxButtons.AbortRetryIgnore
                        : cls == 3 ? MessageBoxButtons.YesNoCancel
                        : cls == 4 ? MessageBoxButtons.YesNo
                        : cls == 5 ? MessageBoxButtons.RetryCancel
                        : MessageBoxButtons.OK;
            var icon = (type & 0xFF000000) == MSG_WARNING ? MessageBoxIcon.Warning : MessageBoxIcon.Error;
            DialogResult result = DialogResult.OK;
            var c = Owner as Control;
            Func<DialogResult> askUser = () =>
                MessageBox.Show(Owner, msg, "إعداد ستوديو لقطة", buttons, icon,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            // show the box on the owner's UI thread:
            if (c != null && c.InvokeRequired) result = (DialogResult)c.Invoke(askUser);
            else result = askUser();
            return (int)result;
        }

        void OnProgress(string msg)
        {
            // Indexed by field number, so slot 0 is unused; a missing or unparsable field stays 0.
            var fields = new long[5];
            foreach (Match m in Fields.Matches(msg ?? ""))
            {
                int i = int.Parse(m.Groups[1].Value);
                if (i >= 1 && i <= 4) long.TryParse(m.Groups[2].Value, out fields[i]);
            }
            switch (fields[1])
            {
                case 0: // new transaction: fresh direction, mode flags
                    total = fields[2];
                    forward = fields[3] == 0;
                    pos = forward ? 0 : total;
                    actionData = false;
                    executing = fields[4] == 0;
                    if (executing) {
                        runs++;
                        // Script generation fills 0–8% (see Report); execution starts at 8% or
                        // wherever the bar already is.
                        segStart = Math.Max(last, 0.08);
                        // In an upgrade the first execution run ends at 30%, leaving the rest to
                        // the second.
                        segEnd = (Upgrade && runs == 1) ? 0.30 : 1.0;
                    }
                    break;
                case 1:
                    // A nonzero field 3 means each action-data record advances by field 2.
                    if (fields[3] != 0) { step = fields[2]; actionData = true; }
                    else actionData = false;
                    break; // action-data template: per-record increment
                case 2:
                    if (total > 0) pos += forward ? fields[2] : -fields[2];
                    break;
                case 3: total += fields[2]; break; // MSI raised the total estimate
            }
            Report();
        }

        void Report()
        {
            // With no total there is nothing to divide by, so nothing is reported.
            if (total <= 0) return;
            double f = Math.Max(0, Math.Min(1, (double)pos / total));
            // A backward transaction counts pos down from total, so 1 - f still rises.
            if (!forward) f = 1 - f;
            // With segStart 0.08, segEnd 1.0 and f 0.5, v is 0.08 + 0.92 × 0.5 = 0.54.
            double v = executing ? segStart + (segEnd - segStart) * f : f * 0.08;
            // The bar never moves back, even when a new transaction resets pos.
            if (v < last) v = last; last = v;
            Progress?.Invoke(v);
        }
    }
}
