using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnerel.Tests;

// One MainForm per test run, started through Program.Main (with DataDir/start.alnerel as its file),
// talked to as its page through the WebView2 stand-in.
public static class AppHost
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "alnerel-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly MainForm Form;
    private static readonly CoreWebView2 Core;
    private static readonly List<JsonObject> Posted = new();
    private static int _id;

    static AppHost()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        Environment.SetEnvironmentVariable("ALNEREL_DATA", DataDir);
        var file = Path.Combine(DataDir, "start.alnerel");
        File.WriteAllText(file, "{\"v\":1}");
        CoreWebView2.PageIn = TextReader.Null;
        // A local, not the field: the UI thread must not wait for this type's initialisation.
        var posted = Posted;
        CoreWebView2.PageOut = s =>
        {
            lock (posted) { posted.Add((JsonObject)JsonNode.Parse(s)!); Monitor.PulseAll(posted); }
        };
        // The window manager stand-in, so that minimize and maximize take effect.
        var wm = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xwm"))
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        wm.StandardOutput.ReadLine();
        var main = typeof(MainForm).Assembly.EntryPoint!;
        var t = new Thread(() => main.Invoke(null, new object[] { new[] { file } })) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // The page is loaded once the first windowState event arrives.
        Wait(o => o["event"]?.ToString() == "windowState", 60000);
        Form = Application.OpenForms.OfType<MainForm>().First();
        Core = Form.Controls.OfType<WebView2>().First().CoreWebView2;
    }

    private static JsonObject Wait(Func<JsonObject, bool> match, int timeoutMs)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (Posted)
            while (true)
            {
                var o = Posted.FirstOrDefault(match);
                if (o != null) return o;
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(Posted, left))
                    throw new TimeoutException("no message from the app");
            }
    }

    public static JsonObject Call(string cmd, JsonObject? args = null, int timeoutMs = 30000)
    {
        var id = Interlocked.Increment(ref _id);
        Core.PostFromPage(new JsonObject { ["id"] = id, ["cmd"] = cmd, ["args"] = args ?? new JsonObject() }.ToJsonString());
        return Wait(o => (int?)o["id"] == id, timeoutMs);
    }

    // A call that must succeed: its result.
    public static JsonNode? Ok(string cmd, JsonObject? args = null)
    {
        var r = Call(cmd, args);
        Assert.Null(r["error"]);
        return r["result"];
    }

    public static JsonObject WaitEvent(Func<JsonObject, bool> match, int timeoutMs = 30000) =>
        Wait(o => o["event"] != null && match(o), timeoutMs);

    public static void ClearEvents()
    {
        lock (Posted) Posted.RemoveAll(o => o["event"] != null);
    }

    public static void Ui(Action a)
    {
        var r = Form.BeginInvoke(a);
        if (!r.AsyncWaitHandle.WaitOne(30000)) throw new TimeoutException("UI thread busy");
        Form.EndInvoke(r);
    }
}
