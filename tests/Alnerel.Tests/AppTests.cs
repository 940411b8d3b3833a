using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;
using static Alnerel.Tests.AppHost;

namespace Alnerel.Tests;

public class AppTests
{
    [Fact]
    public void StartNavigatesToThePageBesideTheExe()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        Assert.True(File.Exists(Path.Combine(dir, "wwwroot", "index.html")));
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "Alnerel.exe")}\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.GetTempPath();
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.WriteLine("{\"id\":1,\"cmd\":\"appVersion\",\"args\":{}}");
        var reply = Task.Run(() => { for (string? l; (l = p.StandardOutput.ReadLine()) != null;) if (l.StartsWith("{\"id\":1")) return l; return null; });
        Assert.True(reply.Wait(60000));
        p.Kill();
        Assert.Contains("1.0.0", reply.Result);
        Assert.DoesNotContain("not found", err.Result);
    }

    [Fact]
    public void StartupFileIsHandedOutOnce()
    {
        var r = Ok("startupFile")!;
        Assert.Equal(Path.Combine(DataDir, "start.alnerel"), (string?)r["path"]);
        Assert.Equal("{\"v\":1}", (string?)r["content"]);
        Assert.Null(Ok("startupFile"));
    }

    [Fact]
    public void MaximizeMinimizeAndWindowState()
    {
        var was = (bool)Ok("isMaximized")!;
        ClearEvents();
        Ok("maximize");
        WaitEvent(e => (string?)e["event"] == "windowState" && (bool?)e["maximized"] == !was);
        Assert.Equal(!was, (bool)Ok("isMaximized")!);
        Ok("minimize");
        // The window manager carries it out a moment later.
        var state = FormWindowState.Normal;
        for (int i = 0; i < 100 && state != FormWindowState.Minimized; i++) { Thread.Sleep(100); Ui(() => state = AppHost.Form.WindowState); }
        Assert.Equal(FormWindowState.Minimized, state);
        Ui(() => AppHost.Form.WindowState = FormWindowState.Normal);
    }

    [Fact]
    public void ChunkedFilesIntoTheMediaLibrary()
    {
        JsonNode Begin(string name) => Ok("fileBegin", new JsonObject { ["target"] = "media", ["name"] = name })!;
        var a = Begin("a/b.txt.");
        Assert.Equal(Path.Combine(DataDir, "Alnerel", "media", "a-b.txt"), (string?)a["path"]);
        Assert.Equal(2, (int)Ok("fileAppend", new JsonObject { ["token"] = (string?)a["token"], ["data"] = "aGk=" })!);
        var end = Ok("fileEnd", new JsonObject { ["token"] = (string?)a["token"] })!;
        Assert.Equal("https://media.alnerel/a-b.txt", (string?)end["url"]);
        Assert.Equal("hi", File.ReadAllText((string)end["path"]!));
        var b = Begin("a-b.txt");
        Assert.EndsWith("a-b (2).txt", (string?)b["path"]);
        Ok("fileAbort", new JsonObject { ["token"] = (string?)b["token"] });
        Assert.False(File.Exists((string)b["path"]!));
        Ok("mediaDelete", new JsonObject { ["name"] = "../a-b.txt" });
        Assert.False(File.Exists((string)end["path"]!));
    }

    [Fact]
    public void ThemeIsPaintedAtTheNextStart()
    {
        Ok("setTheme", new JsonObject { ["dark"] = true });
        var d = AppDomain.CreateDomain("next", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            d.DoCallBack(PaintNewForm);
            Assert.Equal(ColorTranslator.FromHtml("#0A101C").ToArgb(), (int)d.GetData("px"));
        }
        finally { AppDomain.Unload(d); File.Delete(Path.Combine(DataDir, "Alnerel", "theme.txt")); }
    }

    static void PaintNewForm()
    {
        using var f = new MainForm();
        using var b = new Bitmap(f.Width, f.Height);
        f.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
        AppDomain.CurrentDomain.SetData("px", b.GetPixel(b.Width / 2, b.Height / 2).ToArgb());
    }

    [Fact]
    public void MachineIdAndVersion()
    {
        Assert.Matches("^[0-9a-f]{32}$", (string?)Ok("machineId"));
        Assert.Equal("1.0.0", (string?)Ok("appVersion"));
    }

    [Fact]
    public void SystemFontsAreSorted()
    {
        var fonts = Ok("systemFonts")!.AsArray().Select(n => (string)n!).ToList();
        Assert.NotEmpty(fonts);
        Assert.Equal(fonts.OrderBy(n => n), fonts);
    }

    [Fact]
    public void HttpGetRefusesPlainHttp() =>
        Assert.Equal("Only https:// URLs are allowed",
            (string?)Call("httpGet", new JsonObject { ["url"] = "http://127.0.0.1:1/" })["error"]);

    [Fact]
    public void DownloadOfAKnownNameIsCached()
    {
        var path = Path.Combine(DataDir, "Alnerel", "media", "known.png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        // Nothing listens on port 1: a request would fail.
        var r = Ok("download", new JsonObject { ["url"] = "https://127.0.0.1:1/known.png" })!;
        Assert.True((bool)r["cached"]!);
        Assert.Equal("https://media.alnerel/known.png", (string?)r["url"]);
    }

    [Fact]
    public void UnknownCommandIsAnError() =>
        Assert.Equal("Unknown command: nope", (string?)Call("nope")["error"]);

    [Fact]
    public void LicenceStatus()
    {
        var store = Path.Combine(DataDir, "license.dat");
        File.Delete(store);
        var s = Ok("licStatus")!;
        Assert.Equal("none", (string?)s["state"]);
        Assert.Equal(14 * 86_400_000L, (long)s["trialMsLeft"]!);
        // A well-formed token whose signature is 64 bytes of zeros.
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $"{{\"type\":\"license\",\"machine\":\"{(string?)s["machine"]}\",\"validUntil\":9999999999999}}"));
        File.WriteAllText(store, $"{{\"License\":\"{payload}.{Convert.ToBase64String(new byte[64])}\"}}");
        Assert.Equal("none", (string?)Ok("licStatus")!["state"]);
    }
}
