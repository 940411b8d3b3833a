/*
 * Drives the app's recording features end to end through AppHost. Commands sent with Ok or Rec
 * change the recording bar and the input log, and xdotool injects real keyboard and mouse input.
 * Results are read back from command replies, from events picked out by WaitEvent, and from the
 * bar's controls inspected inside Ui. Tests that wait for an event call ClearEvents first, so an
 * event left over from an earlier test can't satisfy the wait.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;
using static Alnerel.Tests.AppHost;

namespace Alnerel.Tests;

public class RecTests
{
    /// <summary>
    /// Wraps a single string field in a command object; for example, Rec("recInput", "op", "stop")
    /// sends { "op": "stop" } to recInput.
    /// </summary>
    static JsonNode? Rec(string cmd, string key, string value) => Ok(cmd, new JsonObject { [key] = value });

    // on the UI thread
    static Form? Bar() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "RecBar");

    /// <summary>
    /// Searches nested controls by name. Indexing [0] throws when nothing matches, and Bar()!
    /// assumes the bar is open.
    /// </summary>
    static Control Part(string name) => Bar()!.Controls.Find(name, true)[0];

    // Input through the X server; the hooks hand it over on their own thread a moment later.
    static void Xdo(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!;
        Assert.True(p.WaitForExit(10000));
        Thread.Sleep(500);
    }

    [Fact]
    public void RecBarShowsTheStateAndItsStopButtonPostsRec()
    {
        ClearEvents();
        Ok("recBar", new JsonObject { ["state"] = "recording", ["text"] = "00:05" });
        Form bar = null!;
        Ui(() =>
        {
            bar = Bar()!;
            Assert.True(bar.Visible);
            Assert.Contains("00:05", Part("state").Text);
            ((Button)Part("stop")).PerformClick();
        });
        Assert.Equal("stop", (string?)WaitEvent(e => (string?)e["event"] == "rec")["action"]);
        Rec("recBar", "state", "hide");
        // bar was captured inside Ui, so after hide the same form object can be checked as
        // disposed rather than just hidden.
        Assert.True(bar.IsDisposed);
    }

    [Fact]
    public void RecInputStopWithoutALog()
    {
        // Stopping a log that was never started still answers, with an empty events array and no
        // rect.
        var r = Rec("recInput", "op", "stop")!;
        Assert.Empty(r["events"]!.AsArray());
        Assert.Null(r["rect"]);
    }

    [Fact]
    public void InputLogLeavesOutThePausedStretch()
    {
        Rec("recInput", "op", "start");
        Xdo("key x");
        Xdo("mousemove 300 200 click 1");
        Rec("recInput", "op", "pause");
        Xdo("key y click 1");
        Rec("recInput", "op", "resume");
        Xdo("key ctrl+z");
        var r = Rec("recInput", "op", "stop")!;
        var ev = r["events"]!.AsArray().Select(e => e!.AsObject()).ToList();
        // Keys are logged by uppercase name and clicks by their type. So y and the click sent
        // while paused are absent, and ctrl+z appears as Z with its ctrl flag set.
        Assert.Equal(new[] { "X", "click", "Z" }, ev.Select(e => (string?)e["key"] ?? (string?)e["type"]));
        Assert.Equal((300, 200, "left"), ((int)ev[1]["x"]!, (int)ev[1]["y"]!, (string?)ev[1]["button"]));
        Assert.True((bool)ev[2]["ctrl"]! && !(bool)ev[2]["shift"]!);
        Assert.True((long)ev[0]["t"]! < (long)ev[1]["t"]! && (long)ev[1]["t"]! < (long)ev[2]["t"]!);
        var s = Screen.PrimaryScreen.Bounds;
        Assert.Equal(s.Width, (int)r["rect"]!["w"]!);
        Assert.Equal(s.Height, (int)r["rect"]!["h"]!);
    }

    [Fact]
    public void HotkeysPauseAndTurnKeysOff()
    {
        Assert.True((bool)Ok("recHotkeys", new JsonObject { ["on"] = true })!);
        ClearEvents();
        Rec("recBar", "state", "recording");
        Rec("recInput", "op", "start");
        Xdo("key F9");
        Assert.Equal("pause", (string?)WaitEvent(e => (string?)e["event"] == "rec")["action"]);
        Xdo("key F8");
        Ui(() => Assert.True(Part("keys").Visible));
        Xdo("key q");
        // the hook logs F9; whether F8 itself is logged depends on which X client sees it first,
        // but q comes after key logging went off
        var keys = Rec("recInput", "op", "stop")!["events"]!.AsArray().Select(e => (string?)e!["key"]).ToList();
        Assert.Equal("F9", keys.FirstOrDefault());
        Assert.DoesNotContain("Q", keys);
        Ui(() => Assert.False(Part("keys").Visible));
        Rec("recBar", "state", "hide");
    }

    [Fact]
    public void WatchdogClosesABarLeftOnSaving()
    {
        Assert.True((bool)Ok("recHotkeys", new JsonObject { ["on"] = true })!);
        Rec("recBar", "state", "recording");
        Xdo("key F10"); // the bar shows "saving" and the watchdog is armed
        var end = DateTime.UtcNow.AddSeconds(30);
        bool open = true;
        // Polls every 500 ms for up to 30 s, reading the open forms on the UI thread each time.
        while (open && DateTime.UtcNow < end) { Thread.Sleep(500); Ui(() => open = Bar() != null); }
        Assert.False(open);
    }
}
