/*
 * Hosts the app's web UI in a WebView2 control that fills a borderless window, and acts as the
 * native side of the page. The page sends JSON messages carrying id, cmd and args. OnWebMessage
 * routes each one to the network, OCR, speech-to-text, licensing or local command handlers and
 * posts back a reply with the same id, while PostEvent pushes unrequested events such as recording
 * actions and progress. Recording commands tie together the RecBar, AnnotOverlay and InputLog
 * helpers with global hotkeys, which WndProc turns into page events. Chunked file writes keep
 * their open streams in a token dictionary from fileBegin through fileAppend to fileEnd or
 * fileAbort.
 */
using System.Drawing.Text;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Alnerel;

/// <summary>
/// Most work runs on the UI thread. Code after ConfigureAwait(false) in the model download, and the
/// whisper output handlers, run elsewhere, so they reach the page only through PostEvent.
/// </summary>
public sealed class MainForm : Form
{
    private const string HostName = "app.alnerel";
    /// <summary>
    /// Public static field; the startupFile command reads it once and then resets it to null.
    /// </summary>
    public static string? StartupFile;
    private RecBar? _recBar;
    private AnnotOverlay? _annot;
    private InputLog? _input;
    /// <summary>
    /// Bounds of the screen chosen when input logging starts; at stop they are returned together
    /// with the logged events.
    /// </summary>
    private Rectangle _inputRect;
    /// <summary>
    /// Saved by recHide and restored by recShow and the watchdog. A saved Minimized is restored as
    /// Normal so the window does not stay hidden.
    /// </summary>
    private FormWindowState _restoreState = FormWindowState.Normal;
    // hotkey ids (RegisterHotKey, ids must be unique per thread)
    private const int HkPause = 0x4C01, HkStop = 0x4C02, HkKeys = 0x4C03, HkAnnot = 0x4C04, HkBar = 0x4C05;
    /// <summary>
    /// Win32 message ids handled in WndProc, and the hit-test code returned for the top resize
    /// strip.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTTOP = 12;
    /// <summary>
    /// 200 MiB (209,715,200 bytes) cap for media downloads, checked against Content-Length and
    /// again against the running byte count.
    /// </summary>
    private const long MaxDownload = 200L * 1024 * 1024;
    /// <summary>
    /// One shared client for all page network requests and model downloads, with a product-version
    /// User-Agent and Arabic Accept-Language.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    // offline STT
    private const string SttBase = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";
    /// <summary>
    /// Speech models are stored per user under LocalApplicationData\Alnerel\models.
    /// </summary>
    private static readonly string ModelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Alnerel", "models");
    /// <summary>
    /// sttStatus reports speech-to-text as available only when this executable exists in the
    /// whisper subfolder of the app directory.
    /// </summary>
    private static readonly string WhisperExe = Path.Combine(AppContext.BaseDirectory, "whisper", "whisper-cli.exe");
    /// <summary>
    /// Model key to file name and exact byte size. The size decides readiness in SttModelReady and
    /// must match a finished download.
    /// </summary>
    private static readonly Dictionary<string, (string File, long Size)> SttModels = new()
    {
        ["fast"] = ("ggml-small-q5_1.bin", 190085487L),
        ["accurate"] = ("ggml-large-v3-turbo-q5_0.bin", 574041195L),
    };
    /// <summary>
    /// Shared by download and run. Each new start cancels the previous source, so only the latest
    /// STT operation keeps a live token.
    /// </summary>
    private CancellationTokenSource? _sttCts;
    /// <summary>
    /// Set only while whisper is running, so sttCancel can kill it.
    /// </summary>
    private Process? _sttProc;

    // full screen state of the page's video element
    private FormWindowState _fsState;
    /// <summary>
    /// Window bounds to return to when the page leaves full screen: the normal bounds, even if the
    /// window was maximized.
    /// </summary>
    private Rectangle _fsBounds;
    /// <summary>
    /// Current full-screen flag; repeated notifications with the same value are ignored.
    /// </summary>
    private bool _fsOn;

    /// <summary>
    /// Win32 and DWM entry points for the custom frame, the global recording hotkeys and forcing a
    /// frame recalculation.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref MARGINS m);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint h, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    // The pre-navigation WebView2 surface is painted in the theme colour too,
    // so no white flash shows before the page has loaded.
    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = ColorTranslator.FromHtml(DarkStart ? "#0E1524" : "#F3F6FB"),
    };
    /// <summary>
    /// Holds the WebView2 profile folder and the UI version stamp.
    /// </summary>
    private readonly string _dataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alnerel");
    /// <summary>
    /// Written by setTheme and read only once, when the type initialises, so a theme change affects
    /// the start colours on the next launch.
    /// </summary>
    private static readonly string ThemeFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alnerel", "theme.txt");
    /// <summary>
    /// Static initialisers run in textual order. This must stay below ThemeFile, or ReadDarkFlag
    /// would see a null path and always report light.
    /// </summary>
    private static readonly bool DarkStart = ReadDarkFlag();
    /// <summary>
    /// Media library folder: downloads, exports with target "media", and the audio that sttRun
    /// transcribes; served to the page under MediaHost.
    /// </summary>
    private static readonly string MediaDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alnerel", "media");
    private const string MediaHost = "media.alnerel";
    // incoming file streams: token -> (stream, path, kind)
    private readonly Dictionary<string, (FileStream S, string Path, string Kind)> _files = new();

    public MainForm()
    {
        Text = "ستوديو لقطة";
        RightToLeft = RightToLeft.Yes;
        BackColor = ColorTranslator.FromHtml(DarkStart ? "#0A101C" : "#E8EEF8");
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        // Falls back to a 1600x1000 area when there is no primary screen.
        var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1600, 1000);
        // Scale from the window DPI, for example 144 DPI gives 1.5.
        float scale = DeviceDpi / 96f;
        // At 1.5 scale on a 1920x1040 work area: width min(2160, 1920) = 1920 and height min(1350,
        // 1040) = 1040, so the size fills the area and the check below maximizes the window.
        Size = new Size(Math.Min((int)(1440 * scale), wa.Width), Math.Min((int)(900 * scale), wa.Height));
        // keep the app usable on short screens (1280x720, 1366x768 laptops)
        MinimumSize = new Size(Math.Min((int)(1100 * scale), wa.Width), Math.Min((int)(700 * scale), wa.Height));
        // A size clipped to the work area starts maximized instead of as a screen-sized normal
        // window.
        if (Size.Width >= wa.Width || Size.Height >= wa.Height)
            WindowState = FormWindowState.Maximized;
        // Uses the executable's own icon; if extraction fails the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        Controls.Add(_web);
        // WebView2 setup starts on Load, after the window handle exists; InitWebAsync errors are
        // not caught here.
        Load += async (_, _) => await InitWebAsync();
        // Keeps the 1-pixel top padding and the page's maximize button in step with every state
        // change.
        Resize += (_, _) => { UpdateTopPadding(); SendWindowState(); };
    }

    private async Task InitWebAsync()
    {
        Directory.CreateDirectory(_dataDir);
        // The WebView2 profile lives under the app data folder; the command-line flags apply to
        // the whole browser environment.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_dataDir, "WebView2"),
            new CoreWebView2EnvironmentOptions(
                // media may start playing without a user gesture, and timers and rendering
                // keep running while the window is in the background (export runs meanwhile)
                @"--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows"));
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        // Clear the cache once per app update (and on every start in dev mode)
        // so stale UI files are never served across updates.
        bool dev = Environment.GetEnvironmentVariable("ALNEREL_DEV") == "1";
        var stamp = Path.Combine(_dataDir, "ui-version.txt");
        // Combines product version and executable write time, so a rebuilt executable changes the
        // stamp even when the version number stays the same.
        var ver = Application.ProductVersion + "|" + File.GetLastWriteTimeUtc(Environment.ProcessPath!).Ticks;
        // The cache is cleared when in dev mode, when no stamp exists, or when the stamp differs
        // from the current version string.
        if (dev || !File.Exists(stamp) || File.ReadAllText(stamp) != ver)
        {
            // Only the HTTP disk cache and Cache Storage are cleared; other browsing data in the
            // profile is kept.
            await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);
            File.WriteAllText(stamp, ver);
        }
        _web.AllowExternalDrop = true;
        // Lets the page mark its own drag regions, since the window has no native caption.
        core.Settings.IsNonClientRegionSupportEnabled = true;
        core.Settings.AreDevToolsEnabled = dev;
        // default context menu and browser accelerator keys only with ALNEREL_DEV=1
        core.Settings.AreDefaultContextMenusEnabled = dev;
        core.Settings.AreBrowserAcceleratorKeysEnabled = dev;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        // Serves the bundled UI from wwwroot under the app host name.
        core.SetVirtualHostNameToFolderMapping(HostName,
            Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            CoreWebView2HostResourceAccessKind.Allow);
        Directory.CreateDirectory(MediaDir);
        // Created before mapping so the media host always points at an existing folder.
        core.SetVirtualHostNameToFolderMapping(MediaHost, MediaDir, CoreWebView2HostResourceAccessKind.Allow);
        core.WebMessageReceived += OnWebMessage;
        // Gives the licensing and update code a way to push events to the page.
        Licensing.Updates.Post = PostEvent;
        // Marks every new-window request as handled, so no popup window is opened.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // A page element entering or leaving full screen resizes the native window to match.
        core.ContainsFullScreenElementChanged += (_, _) => SetFullScreen(core.ContainsFullScreenElement);
        // tell the page the window state once it has loaded
        core.NavigationCompleted += (_, _) => SendWindowState();
        // Navigation starts last, after all handlers are attached, so the first
        // NavigationCompleted and the first messages are not missed.
        core.Navigate($"https://{HostName}/index.html");
    }

    /// <summary>
    /// Request-reply bridge: the page sends {id, cmd, args} and, when id is non-zero, gets {id,
    /// result, error}. An id of 0 makes the command fire-and-forget. Messages that are not valid
    /// JSON are dropped without a reply.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode? msg;
        try { msg = JsonNode.Parse(e.WebMessageAsJson); } catch { return; }
        if (msg is null) return;
        int id = msg["id"]?.GetValue<int>() ?? 0;
        string cmd = msg["cmd"]?.GetValue<string>() ?? "";
        var args = msg["args"] as JsonObject ?? new JsonObject();
        object? result = null;
        string? error = null;
        try
        {
            // Routing is by name: httpGet and download go to the network handler, names starting
            // with stt go to speech, names starting with lic or upd go to Licensing, and
            // everything else goes to HandleCommand, which throws for unknown names.
            result = (cmd == "httpGet" || cmd == "download") ? await HandleNetAsync(cmd, args)
                   : cmd == "ocrStatus" ? OcrHost.Status()
                   : cmd == "ocr" ? await OcrHost.RunAsync(args["data"]?.GetValue<string>() ?? "")
                   : cmd.StartsWith("stt") ? await HandleSttAsync(cmd, args)
                   : (cmd.StartsWith("lic") || cmd.StartsWith("upd")) ? await Licensing.HandleAsync(cmd, args)
                   : HandleCommand(cmd, args);
        }
        catch (Licensing.LicenseException lex) { error = "LIC:" + lex.Code + (lex.Message != lex.Code ? ": " + lex.Message : ""); }
        catch (Exception ex) { error = ex.Message; }
        if (id != 0)
        {
            // The result is serialized as-is: null becomes JSON null, anonymous objects become
            // objects, and a JSON text result becomes a string. error stays null on success.
            var reply = new JsonObject { ["id"] = id, ["result"] = JsonSerializer.SerializeToNode(result), ["error"] = error };
            _web.CoreWebView2.PostWebMessageAsJson(reply.ToJsonString());
        }
    }

    /// <summary>
    /// Synchronous commands that run on the UI thread. The return value becomes the reply result,
    /// and any exception becomes its error text.
    /// </summary>
    private object? HandleCommand(string cmd, JsonObject args)
    {
        switch (cmd)
        {
            // caption buttons drawn by the page
            case "minimize":
                WindowState = FormWindowState.Minimized;
                return null;
            case "maximize":
                // Toggles between maximized and normal and returns the new maximized flag.
                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                return WindowState == FormWindowState.Maximized;
            case "close":
                Close();
                return null;
            case "isMaximized":
                return WindowState == FormWindowState.Maximized;
            // native file dialogs, owned by this window
            case "saveText":
            {
                // Returns the chosen path, or null when the dialog is cancelled; the page supplies
                // the default name, the filter and the text.
                using var dlg = new SaveFileDialog
                {
                    FileName = args["name"]?.GetValue<string>() ?? "مشروع.alnerel",
                    Filter = args["filter"]?.GetValue<string>() ?? "مشروع لقطة (*.alnerel)|*.alnerel|كل الملفات|*.*"
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                File.WriteAllText(dlg.FileName, args["content"]?.GetValue<string>() ?? "");
                return dlg.FileName;
            }
            case "saveBase64":
            {
                using var dlg = new SaveFileDialog
                {
                    FileName = args["name"]?.GetValue<string>() ?? "video.webm",
                    Filter = args["filter"]?.GetValue<string>() ?? "كل الملفات|*.*"
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                // Decodes the whole payload in one message; large outputs use the chunked
                // fileBegin path instead.
                File.WriteAllBytes(dlg.FileName, Convert.FromBase64String(args["data"]?.GetValue<string>() ?? ""));
                return dlg.FileName;
            }
            // One-shot read of the .alnerel the app was launched with; leaving it set
            // would hand the same file out again on a later request.
            case "startupFile":
            {
                var p = StartupFile;
                StartupFile = null;
                if (p is null || !File.Exists(p)) return null;
                // Returns null when no file was given or the file no longer exists.
                return new { path = p, content = File.ReadAllText(p) };
            }
            case "openText":
            {
                using var dlg = new OpenFileDialog
                {
                    Filter = args["filter"]?.GetValue<string>() ?? "مشروع لقطة (*.alnerel)|*.alnerel|كل الملفات|*.*"
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                return new { path = dlg.FileName, content = File.ReadAllText(dlg.FileName) };
            }
            case "pickFolder":
            {
                using var dlg = new FolderBrowserDialog
                {
                    UseDescriptionForTitle = true,
                    Description = "اختر مجلداً"
                };
                // Returns the selected folder path, or null on cancel.
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
            }
            case "openExternal":
            {
                var url = args["url"]?.GetValue<string>() ?? "";
                // Only https: and mailto: values are handed to the shell; anything else is ignored
                // and null is returned.
                if (url.StartsWith("https://") || url.StartsWith("mailto:"))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return null;
            }
            // chunked write path: the page sends base64 chunks so each message stays small
            case "fileBegin":
            {
                // The folder is used only when it is an absolute path. Otherwise exports go to
                // Videos\Alnerel.
                var target = args["target"]?.GetValue<string>() ?? "export";
                // The name is sanitised, so path separators and other invalid characters become
                // '-'.
                var name = SafeName(args["name"]?.GetValue<string>() ?? "file.bin");
                string dir;
                // A target of "media" always writes into the media library folder and ignores any
                // folder argument.
                if (target == "media")
                    dir = MediaDir;
                else
                {
                    var folder = args["folder"]?.GetValue<string>();
                    // For example, folder "D:\Exports" is used as given, while "exports" or an
                    // empty value falls back to Videos\Alnerel.
                    dir = !string.IsNullOrWhiteSpace(folder) && Path.IsPathRooted(folder)
                        ? folder
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Alnerel");
                }
                Directory.CreateDirectory(dir);
                // UniquePath avoids overwriting, and CreateNew throws instead of overwriting if
                // the file appears in the meantime.
                var path = UniquePath(Path.Combine(dir, name));
                // A 32-hex-digit random token; the page must send it back with every chunk.
                var token = Guid.NewGuid().ToString("N");
                // The stream stays open across messages; Kind decides at fileEnd whether a media
                // URL is returned.
                _files[token] = (new FileStream(path, FileMode.CreateNew, FileAccess.Write), path, target);
                return new { token, path };
            }
            case "fileAppend":
            {
                // An unknown or missing token throws, and the page gets the exception text as the
                // error.
                var f = _files[args["token"]!.GetValue<string>()];
                var bytes = Convert.FromBase64String(args["data"]?.GetValue<string>() ?? "");
                f.S.Write(bytes, 0, bytes.Length);
                // Returns the decoded byte count, not the base64 length.
                return bytes.Length;
            }
            case "fileEnd":
            {
                var token = args["token"]!.GetValue<string>();
                // The entry is removed and the stream closed before the result is built, so the
                // file is complete when the page receives its path.
                var f = _files[token];
                _files.Remove(token);
                f.S.Dispose();
                // Only media-library files get a URL, on the media host; exports return null here
                // together with their path and folder.
                string? url = f.Kind == "media"
                    ? $"https://{MediaHost}/{Uri.EscapeDataString(Path.GetFileName(f.Path))}"
                    : null;
                return new { path = f.Path, folder = Path.GetDirectoryName(f.Path), url };
            }
            case "fileAbort":
            {
                // Tolerates unknown or missing tokens; for a known one it closes the stream and
                // deletes the partial file.
                var token = args["token"]?.GetValue<string>() ?? "";
                if (_files.Remove(token, out var f))
                {
                    f.S.Dispose();
                    try { File.Delete(f.Path); } catch { }
                }
                return null;
            }
            case "mediaDelete":
            {
                // GetFileName strips any directory part, so only files directly inside the media
                // folder can be deleted; an empty name does nothing.
                var name = Path.GetFileName(args["name"]?.GetValue<string>() ?? "");
                var p = Path.Combine(MediaDir, name);
                if (name.Length > 0 && File.Exists(p)) File.Delete(p);
                return null;
            }
            // "show in folder" for a media library file, or open a concrete output folder
            case "revealFile":
            {
                var path = args["path"]?.GetValue<string>() ?? "";
                // An existing file opens Explorer with it selected, an existing folder is opened,
                // and any other path does nothing.
                if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
                else if (Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"");
                return null;
            }
            case "setTheme":
            {
                bool dark = args["dark"]?.GetValue<bool>() ?? false;
                // Theme write failures are ignored; the page keeps its theme for the current
                // session.
                try { Directory.CreateDirectory(Path.GetDirectoryName(ThemeFile)!); File.WriteAllText(ThemeFile, dark ? "dark" : "light"); }
                catch { }
                return null;
            }
            case "recBar":
            {
                // "hide" closes and releases the bar. Any other state creates the bar if needed
                // and then applies the state and text.
                var state = args["state"]?.GetValue<string>() ?? "hide";
                if (state == "hide")
                {
                    _recBar?.Close();
                    _recBar?.Dispose();
                    _recBar = null;
                    return null;
                }
                if (_recBar is null || _recBar.IsDisposed)
                {
                    // The bar's "annot" action toggles the overlay natively without telling the
                    // page. Every other action becomes a rec event, and "stop" also starts the
                    // watchdog.
                    _recBar = new RecBar(action =>
                    {
                        if (action == "annot") { _annot?.Toggle(); return; }
                        PostEvent(new JsonObject { ["event"] = "rec", ["action"] = action });
                        if (action == "stop") ArmRecWatchdog();
                    });
                    _recBar.Show();
                }
                _recBar.SetState(state, args["text"]?.GetValue<string>() ?? "");
                return null;
            }
            case "recHotkeys":
            {
                bool on = args["on"]?.GetValue<bool>() ?? false;
                // All five ids are cleared first, so on=false just removes them and on=true starts
                // from a clean set.
                UnregisterHotKey(Handle, HkPause); UnregisterHotKey(Handle, HkStop); UnregisterHotKey(Handle, HkKeys);
                UnregisterHotKey(Handle, HkAnnot); UnregisterHotKey(Handle, HkBar);
                if (!on) return true;
                bool okPause = RegisterHotKey(Handle, HkPause, 0, 0x78); // F9
                bool okStop = RegisterHotKey(Handle, HkStop, 0, 0x79);   // F10
                RegisterHotKey(Handle, HkKeys, 0, 0x77);                 // F8
                RegisterHotKey(Handle, HkAnnot, 0, 0x76);                // F7
                RegisterHotKey(Handle, HkBar, 0, 0x75);                  // F6
                // Only the F9 and F10 registrations are reported; a failure to register F6 to F8
                // is not.
                return okPause && okStop;
            }
            case "recInput":
            {
                var op = args["op"]?.GetValue<string>() ?? "stop";
                if (op == "start")
                {
                    // A still-running log from an earlier start is disposed before it is replaced.
                    _input?.Dispose();
                    _input = new InputLog
                    {
                        Keys = args["keys"]?.GetValue<bool>() ?? true,
                        Clicks = args["clicks"]?.GetValue<bool>() ?? true
                    };
                    int w = args["w"]?.GetValue<int>() ?? 0;
                    int h = args["h"]?.GetValue<int>() ?? 0;
                    // Chooses the monitor whose pixel size matches the recorded w x h, for example
                    // 2560x1440. If none matches, the primary screen is used, then the first
                    // screen.
                    var screen = Screen.AllScreens.FirstOrDefault(s => s.Bounds.Width == w && s.Bounds.Height == h)
                                 ?? Screen.PrimaryScreen ?? Screen.AllScreens[0];
                    _inputRect = screen.Bounds;
                    _input.Start();
                    if (args["annot"]?.GetValue<bool>() ?? false)
                    {
                        _annot?.Close();
                        _annot?.Dispose();
                        // The overlay adds and removes annotations in the input log. While
                        // drawing, input logging is muted and the bar shows the drawing state.
                        _annot = new AnnotOverlay(_inputRect,
                            o => _input?.AddAnnot(o),
                            () => _input?.RemoveLastAnnot(),
                            drawing =>
                            {
                                if (_input != null) _input.Mute = drawing;
                                if (_recBar is { IsDisposed: false }) _recBar.AnnotOn = drawing;
                            });
                        _annot.Show();
                        if (_recBar is { IsDisposed: false }) _recBar.HasAnnot = true;
                    }
                    return null;
                }
                // With no active log, stop returns an empty event list and a null rect, and pause
                // or resume return null.
                if (_input is null)
                {
                    if (op != "stop") return null;
                    return new { events = new JsonArray(), rect = (object?)null };
                }
                if (op == "pause") _input.Pause();
                else if (op == "resume") _input.Resume();
                else
                {
                    // Any op other than start, pause or resume is treated as stop: collect the
                    // events and tear down the log, the overlay and the bar flags.
                    var events = _input.Stop();
                    _input.Dispose();
                    _input = null;
                    _annot?.Close();
                    _annot?.Dispose();
                    _annot = null;
                    if (_recBar is { IsDisposed: false })
                    {
                        _recBar.HasAnnot = false;
                        _recBar.AnnotOn = false;
                        _recBar.KeysOff = false;
                    }
                    return new
                    {
                        events,
                        rect = new { x = _inputRect.X, y = _inputRect.Y, w = _inputRect.Width, h = _inputRect.Height }
                    };
                }
                return null;
            }
            case "recHide":
                // Remembers the current state so recShow can bring the window back the same way.
                _restoreState = WindowState;
                WindowState = FormWindowState.Minimized;
                return null;
            case "recShow":
                WindowState = _restoreState == FormWindowState.Minimized ? FormWindowState.Normal : _restoreState;
                Activate();
                return null;
            case "machineId":
                return Licensing.MachineId();
            case "appVersion":
                return Application.ProductVersion;
            case "systemFonts":
            {
                // Names starting with '@' are vertical-writing font variants and are excluded; the
                // rest are de-duplicated and sorted.
                using var fonts = new InstalledFontCollection();
                return fonts.Families
                    .Select(f => f.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n) && !n.StartsWith('@'))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToArray();
            }
            default:
                throw new InvalidOperationException($"Unknown command: {cmd}");
        }
    }

    /// <summary>
    /// Builds the shared client once, at type initialisation, with a 10-minute timeout.
    /// </summary>
    private static HttpClient CreateHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Alnerel/" + Application.ProductVersion);
        c.DefaultRequestHeaders.AcceptLanguage.ParseAdd("ar");
        return c;
    }

    /// <summary>
    /// Throws for a null, relative or non-https URL; the parsed Uri is returned for the request.
    /// </summary>
    private static Uri HttpsOnly(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Only https:// URLs are allowed");
        return u;
    }

    // JS cannot fetch https:// here (resource CORS against the app.alnerel virtual host),
    // so engine data + media library downloads go through this.
    private async Task<object?> HandleNetAsync(string cmd, JsonObject args)
    {
        // Both httpGet and download require https.
        var url = HttpsOnly(args["url"]?.GetValue<string>()!);
        if (cmd == "httpGet")
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Accept.ParseAdd("application/json");
            req.Headers.TryAddWithoutValidation("X-Alnerel-Version", Application.ProductVersion);
            using var res = await Http.SendAsync(req);
            // 304 is success for this command; caller maps it onto stale cache
            string body = res.StatusCode == HttpStatusCode.NotModified ? ""
                : await res.Content.ReadAsStringAsync();
            // The limit counts characters after the whole body has been read.
            if (body.Length > 20_000_000) throw new InvalidOperationException("Response too large");
            return new { status = (int)res.StatusCode, body };
        }
        // The file name comes from the name argument, or else from the last URL path segment, for
        // example /a/b/clip.mp4 gives clip.mp4.
        var name = SafeName(args["name"]?.GetValue<string>() ?? Path.GetFileName(url.LocalPath));
        var path = Path.Combine(MediaDir, name);
        // A non-empty file with that name is returned as cached with no request made; a
        // zero-length file is downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
            return new { path, url = $"https://{MediaHost}/{Uri.EscapeDataString(name)}", cached = true };
        using var res2 = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        res2.EnsureSuccessStatusCode();
        // Checked only when the server sends Content-Length; the loop below enforces the same cap
        // on the actual bytes.
        if (res2.Content.Headers.ContentLength > MaxDownload) throw new InvalidOperationException("File too large");
        // Data is written to a .part file and moved into place only after the loop finishes, so
        // the final name never holds a partial download.
        var tmp = path + ".part";
        long total = 0;
        using (var src = await res2.Content.ReadAsStreamAsync())
        await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            var buf = new byte[81920]; int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                total += n;
                if (total > MaxDownload) throw new InvalidOperationException("File too large");
                await dst.WriteAsync(buf.AsMemory(0, n));
            }
        }
        File.Move(tmp, path, overwrite: true);
        return new { path, url = $"https://{MediaHost}/{Uri.EscapeDataString(name)}", cached = false };
    }

    // posts an event to the page, from any thread
    private void PostEvent(JsonObject o)
    {
        // Re-posts itself onto the UI thread when called from elsewhere; before WebView2 is ready
        // the event is dropped.
        if (InvokeRequired) { BeginInvoke(() => PostEvent(o)); return; }
        _web.CoreWebView2?.PostWebMessageAsJson(o.ToJsonString());
    }

    // If the page never hides the bar after a stop, tear the recording UI down
    // after 20 s rather than leaving the bar stuck on "saving".
    private void ArmRecWatchdog()
    {
        // Captures the bar shown at stop time. If that bar has been closed or replaced after 20 s,
        // the timer does nothing.
        var bar = _recBar;
        var t = new System.Windows.Forms.Timer { Interval = 20000 };
        t.Tick += (_, _) =>
        {
            t.Stop(); t.Dispose();
            if (bar is null || bar.IsDisposed || bar != _recBar) return;
            bar.Close(); bar.Dispose(); _recBar = null;
            // Tears down everything a normal stop and hide would: hotkeys, overlay and input log,
            // then brings the window back.
            UnregisterHotKey(Handle, HkPause); UnregisterHotKey(Handle, HkStop); UnregisterHotKey(Handle, HkKeys);
            UnregisterHotKey(Handle, HkAnnot); UnregisterHotKey(Handle, HkBar);
            _annot?.Close(); _annot?.Dispose(); _annot = null;
            _input?.Dispose(); _input = null;
            WindowState = _restoreState == FormWindowState.Minimized ? FormWindowState.Normal : _restoreState;
        };
        t.Start();
    }

    private static bool ReadDarkFlag()
    {
        // Any read error or any content other than "dark" means light.
        try { return File.Exists(ThemeFile) && File.ReadAllText(ThemeFile).Trim() == "dark"; }
        catch { return false; }
    }

    private static string SafeName(string name)
    {
        // For example "a:b?.mp4." becomes "a-b-.mp4": invalid characters are replaced, then spaces
        // and trailing dots are trimmed. An empty result becomes file.bin.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
        name = name.Trim().TrimEnd('.');
        return name.Length == 0 ? "file.bin" : name;
    }

    // "name (2).ext", "name (3).ext", ... when the file already exists
    private static string UniquePath(string path)
    {
        // For example, if clip.webm and clip (2).webm both exist, the result is clip (3).webm; the
        // loop ends at the first free name.
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // ---- offline STT (whisper.cpp child process; network only for model downloads) ----

    private static string SttModelPath(string key) => Path.Combine(ModelDir, SttModels[key].File);

    /// <summary>
    /// A model counts as ready only when its file size exactly matches the table, so an interrupted
    /// or different file is not used.
    /// </summary>
    private static bool SttModelReady(string key)
    {
        var fi = new FileInfo(SttModelPath(key));
        return fi.Exists && fi.Length == SttModels[key].Size;
    }

    /// <summary>
    /// sttStatus and sttCancel need no model key; sttDownload and sttRun share one cancellation
    /// source, so starting either cancels the other.
    /// </summary>
    private async Task<object?> HandleSttAsync(string cmd, JsonObject args)
    {
        // Reports whether the executable exists, which models are ready, and the expected byte
        // size of each model.
        if (cmd == "sttStatus")
            return new
            {
                available = File.Exists(WhisperExe),
                fast = SttModelReady("fast"),
                accurate = SttModelReady("accurate"),
                sizes = SttModels.ToDictionary(k => k.Key, k => k.Value.Size),
            };
        if (cmd == "sttCancel")
        {
            // Cancels the pending download or wait and kills the whisper process tree if it is
            // still running.
            _sttCts?.Cancel();
            try { if (_sttProc is { HasExited: false }) _sttProc.Kill(entireProcessTree: true); } catch { }
            return null;
        }
        var key = args["model"]?.GetValue<string>() ?? "fast";
        // The model key is validated before anything in progress is cancelled.
        if (!SttModels.ContainsKey(key)) throw new InvalidOperationException("Unknown model");
        // one transcription at a time; a new start cancels any stale attempt first
        _sttCts?.Cancel();
        var cts = _sttCts = new CancellationTokenSource();
        if (cmd == "sttDownload")
        {
            // A model that is already complete returns true without any request.
            if (SttModelReady(key)) return true;
            Directory.CreateDirectory(ModelDir);
            var path = SttModelPath(key);
            var tmp = path + ".part";
            try
            {
                using var res = await Http.GetAsync(SttBase + SttModels[key].File,
                    HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                res.EnsureSuccessStatusCode();
                // Progress uses Content-Length when the server sends it, otherwise the size from
                // the table.
                var total = res.Content.Headers.ContentLength ?? SttModels[key].Size;
                using (var src = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
                await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
                {
                    var buf = new byte[256 * 1024];
                    long got = 0, last = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), cts.Token).ConfigureAwait(false);
                        got += n;
                        // Progress is throttled to about one event per 200 ms, plus a final event
                        // when got reaches total. last starts at 0, so the first chunk usually
                        // posts.
                        if (Environment.TickCount64 - last > 200 || got == total)
                        {
                            last = Environment.TickCount64;
                            PostEvent(new JsonObject { ["event"] = "stt", ["phase"] = "download", ["model"] = key, ["got"] = got, ["total"] = total });
                        }
                    }
                }
                // A download whose size does not match the table throws and is not moved into
                // place.
                if (new FileInfo(tmp).Length != SttModels[key].Size) throw new InvalidOperationException("Incomplete download");
                File.Move(tmp, path, true);
                return true;
            }
            catch (OperationCanceledException)
            {
                // On cancel the partial file is deleted and the page sees the error "cancelled".
                try { File.Delete(tmp); } catch { }
                throw new InvalidOperationException("cancelled");
            }
        }
        if (cmd == "sttRun")
        {
            if (!File.Exists(WhisperExe)) throw new InvalidOperationException("whisper is not installed");
            if (!SttModelReady(key)) throw new InvalidOperationException("model missing");
            // Only a file directly in the media folder can be transcribed; directory parts of the
            // name are stripped.
            var audio = Path.Combine(MediaDir, Path.GetFileName(args["name"]?.GetValue<string>() ?? ""));
            if (!File.Exists(audio)) throw new InvalidOperationException("audio missing");
            var lang = args["lang"]?.GetValue<string>() ?? "ar";
            // Only ar, en and auto are passed on; anything else becomes ar.
            if (lang != "ar" && lang != "en" && lang != "auto") lang = "ar";
            // Unique temp prefix; with -oj and -of whisper writes its result to this prefix plus
            // ".json".
            var outBase = Path.Combine(Path.GetTempPath(), "alnerel-stt-" + Guid.NewGuid().ToString("N"));
            // One core is left free, within 2 to 8 threads: 4 cores give 3, 2 cores give 2, and 16
            // cores give 8.
            int threads = Math.Clamp(Environment.ProcessorCount - 1, 2, 8);
            var psi = new ProcessStartInfo(WhisperExe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(WhisperExe)!,
            };
            // ArgumentList quotes each value, so paths and prompts with spaces arrive intact. -pp
            // produces the progress lines that Pump parses.
            foreach (var p in new[] { "-m", SttModelPath(key), "-f", audio, "-l", lang, "-t", threads.ToString(),
                     "-ml", "1", "-sow", "-oj", "-of", outBase, "-pp", "-np" })
                psi.ArgumentList.Add(p);
            // The fast model also gets beam size 1 and best-of 1, which narrows decoding.
            if (key == "fast") { psi.ArgumentList.Add("-bs"); psi.ArgumentList.Add("1"); psi.ArgumentList.Add("-bo"); psi.ArgumentList.Add("1"); }
            var prompt = args["prompt"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(prompt)) { psi.ArgumentList.Add("--prompt"); psi.ArgumentList.Add(prompt); }
            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var log = new StringBuilder();
            // Lines matching "progress = N%" become run events. Other lines are kept, up to about
            // 8000 characters, for the failure message. The lock is needed because stdout and
            // stderr events can arrive on different threads.
            void Pump(string? line)
            {
                if (line is null) return;
                var m = Regex.Match(line, @"progress\s*=\s*(\d+)%");
                if (m.Success) { PostEvent(new JsonObject { ["event"] = "stt", ["phase"] = "run", ["p"] = int.Parse(m.Groups[1].Value) }); return; }
                lock (log) if (log.Length < 8000) log.AppendLine(line);
            }
            proc.ErrorDataReceived += (_, e) => Pump(e.Data);
            proc.OutputDataReceived += (_, e) => Pump(e.Data);
            proc.Start();
            // Published only after Start, so sttCancel never sees a process that has not started.
            _sttProc = proc;
            // Lowering the priority can fail, for example if the process has already exited; the
            // run continues either way.
            try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
            // A cancelled wait kills the process tree and reports "cancelled"; _sttProc is cleared
            // on every path.
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } throw new InvalidOperationException("cancelled"); }
            finally { _sttProc = null; }
            var jsonFile = outBase + ".json";
            // A non-zero exit code or a missing output file fails with the exit code and the last
            // logged line.
            if (proc.ExitCode != 0 || !File.Exists(jsonFile))
                throw new InvalidOperationException($"whisper failed ({proc.ExitCode}): {log.ToString().Trim().Split('\n').LastOrDefault()}");
            var json = await File.ReadAllTextAsync(jsonFile, Encoding.UTF8);
            try { File.Delete(jsonFile); } catch { }
            // The raw JSON text is returned and the temp file removed; the reply carries it as a
            // string for the page to parse.
            return json;
        }
        throw new InvalidOperationException("Unknown command: " + cmd);
    }

    // ---- window chrome ----

    private void SendWindowState()
    {
        // Called on Resize before WebView2 exists, so it must do nothing until CoreWebView2 is
        // set.
        if (_web.CoreWebView2 is null) return;
        var o = new JsonObject { ["event"] = "windowState", ["maximized"] = WindowState == FormWindowState.Maximized };
        _web.CoreWebView2.PostWebMessageAsJson(o.ToJsonString());
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND
        int corner = 2;
        // Attribute 33 with value 2 asks DWM for rounded window corners.
        DwmSetWindowAttribute(Handle, 33, ref corner, sizeof(int));
        var margins = new MARGINS { Top = 1 };
        DwmExtendFrameIntoClientArea(Handle, ref margins);
        // SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED
        SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x27);
        UpdateTopPadding();
    }

    /// <summary>
    /// Follows the page's full-screen element by covering the whole current monitor, taskbar
    /// included, as a topmost window, and restores the previous bounds and state afterwards.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        if (on == _fsOn) return;
        _fsOn = on;
        if (on)
        {
            _fsState = WindowState;
            // When maximized, RestoreBounds keeps the normal-size bounds to go back to.
            _fsBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // The window is set to Normal before the Bounds are changed, so the new bounds take
            // effect, and padding is removed so the page fills the screen.
            WindowState = FormWindowState.Normal;
            Padding = Padding.Empty;
            TopMost = true;
            Bounds = Screen.FromControl(this).Bounds;
            return;
        }
        TopMost = false;
        // Bounds are restored before the saved state, so a window that was maximized returns
        // maximized with its old normal size behind it.
        Bounds = _fsBounds;
        WindowState = _fsState;
        UpdateTopPadding();
    }

    // a 1px top strip stays free for the resize edge unless maximized
    private void UpdateTopPadding()
    {
        // Maximized gives 0 px; any other state gives 1 px, which the hit test turns into the top
        // resize edge.
        Padding = new Padding(0, WindowState == FormWindowState.Maximized ? 0 : 1, 0, 0);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            // The hotkey id arrives in WParam; every hotkey message is consumed here.
            int id = (int)m.WParam;
            if (id == HkAnnot) { _annot?.Toggle(); return; }
            if (id == HkBar) { _recBar?.ToggleVisible(); return; }
            // F8 toggles key logging only while a log exists, and the bar shows when keys are off.
            if (id == HkKeys && _input != null)
            {
                _input.Keys = !_input.Keys;
                if (_recBar is { IsDisposed: false }) _recBar.KeysOff = !_input.Keys;
            }
            if (id == HkPause || id == HkStop)
            {
                // A stop from the hotkey shows "saving" at once and starts the watchdog before the
                // page is told.
                if (id == HkStop)
                {
                    _recBar?.SetState("saving", "");
                    ArmRecWatchdog();
                }
                PostEvent(new JsonObject { ["event"] = "rec", ["action"] = id == HkPause ? "pause" : "stop" });
            }
            return;
        }
        // Only the wParam=TRUE form is adjusted, where the first rectangle becomes the client
        // area.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            // drop the caption: keep the original top edge of the client area
            var p = Marshal.PtrToStructure<NCCALCSIZE_PARAMS>(m.LParam);
            int top = p.rgrc0.Top;
            // The default handler insets every edge by the frame. Putting the original top back
            // afterwards removes the caption and top border but keeps the side and bottom frame.
            base.WndProc(ref m);
            p = Marshal.PtrToStructure<NCCALCSIZE_PARAMS>(m.LParam);
            p.rgrc0.Top = top;
            // a maximized window hangs over the screen edge by the frame size
            if (WindowState == FormWindowState.Maximized)
                p.rgrc0.Top += GetSystemMetrics(33) + GetSystemMetrics(92); // SM_CYFRAME + SM_CXPADDEDBORDER
            Marshal.StructureToPtr(p, m.LParam, false);
            // A result of 0 keeps the adjusted first rectangle as the client area.
            m.Result = IntPtr.Zero;
            return;
        }
        if (m.Msg == WM_NCHITTEST)
        {
            base.WndProc(ref m);
            // LParam holds screen x and y as signed 16-bit values. The short casts keep negative
            // coordinates on monitors left of or above the primary one.
            var pt = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
            // In the top pixel, a client hit (HTCLIENT, 1) becomes HTTOP so the window can be
            // resized from there when not maximized.
            if (WindowState != FormWindowState.Maximized && pt.Y <= 1 && (int)m.Result == 1)
                m.Result = (nint)HTTOP;
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Field order matches the Win32 MARGINS layout: left, right, top, bottom.
    /// </summary>
    private struct MARGINS
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }

    /// <summary>
    /// Win32 layout: three rectangles followed by a pointer to WINDOWPOS; only the first rectangle
    /// is read and changed.
    /// </summary>
    private struct NCCALCSIZE_PARAMS
    {
        public RECT rgrc0;
        public RECT rgrc1;
        public RECT rgrc2;
        public nint lppos;
    }

    /// <summary>
    /// Win32 RECT layout: left, top, right and bottom edges in pixels.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
