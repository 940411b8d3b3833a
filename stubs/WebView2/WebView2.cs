// Stand-in for Microsoft.Web.WebView2 (the renderer) in the net48 build: only what MainForm calls.
// The page is played over text lines: each line of PageIn is a message the page posts, except
// {"fullscreen":true|false}, which stands for its video entering or leaving full screen; each
// message posted to the page goes to PageOut. Navigate resolves the virtual host mappings.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow = 1 }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { DiskCache = 1 << 4, CacheStorage = 1 << 6 }

    public sealed class CoreWebView2EnvironmentOptions(string additionalBrowserArguments);

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options) => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Profile
    {
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds) => Task.CompletedTask;
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs;

    public sealed class CoreWebView2
    {
        // Where the page's messages come from and where messages to the page go; tests replace them.
        public static TextReader PageIn = Console.In;
        public static Action<string> PageOut = s => { Console.Out.WriteLine(s); Console.Out.Flush(); };

        private readonly Control _host;
        private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
        private bool _reading;

        internal CoreWebView2(Control host) => _host = host;

        public CoreWebView2Profile Profile { get; } = new();
        public CoreWebView2Settings Settings { get; } = new();
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object>? ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) => _hosts[hostName] = folderPath;

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            var file = _hosts.TryGetValue(u.Host, out var dir)
                ? Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'))) : null;
            if (file == null || !File.Exists(file)) Console.Error.WriteLine($"WebView2: {uri}: not found ({file})");
            _host.BeginInvoke(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
            // The page talks once it is loaded.
            if (_reading) return;
            _reading = true;
            new Thread(() => { for (string? l; (l = PageIn.ReadLine()) != null;) PostFromPage(l); }) { IsBackground = true }.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => PageOut(webMessageAsJson);

        /// <summary>A line from the page, from any thread: raised on the UI thread.</summary>
        public void PostFromPage(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            _host.BeginInvoke(() =>
            {
                var fs = line.Replace(" ", "") switch { "{\"fullscreen\":true}" => true, "{\"fullscreen\":false}" => false, _ => (bool?)null };
                if (fs is null) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line)); return; }
                ContainsFullScreenElement = fs.Value;
                ContainsFullScreenElementChanged?.Invoke(this, null!);
            });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        // Painted until the page draws.
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public bool AllowExternalDrop { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
