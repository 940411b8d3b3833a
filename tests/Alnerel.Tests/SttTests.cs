/*
 * Exercises sttStatus, sttRun and sttDownload through AppHost.Call, using the app's data folder:
 * model files go under models and audio under media. A model is faked by an empty file of a set
 * length. A synthetic WAV with two tones gives the transcription a known shape.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Alnerel.Tests;

public class SttTests
{
    /// <summary>
    /// CreateDirectory also succeeds when the folder already exists, so each call just returns the
    /// full path.
    /// </summary>
    static string Dir(string sub) => Directory.CreateDirectory(Path.Combine(AppHost.DataDir, "Alnerel", sub)).FullName;
    static string FastModel => Path.Combine(Dir("models"), "ggml-small-q5_1.bin");
    /// <summary>
    /// SetLength gives the new file exactly this byte length without writing any data.
    /// </summary>
    static void MakeModel() { using var f = File.Create(FastModel); f.SetLength(190085487L); }
    static JsonObject Run(string name, string model = "fast") =>
        AppHost.Call("sttRun", new JsonObject { ["name"] = name, ["model"] = model, ["lang"] = "en" }, 60000);

    // 16 kHz mono: 0.4 s tone, 0.7 s silence, 0.4 s tone
    static void WriteWav(string path)
    {
        using var w = new BinaryWriter(File.Create(path));
        int rate = 16000, n = 24000;
        // This is the 44-byte PCM header. The RIFF size is 36 header bytes plus the data, here
        // 24000 samples × 2 bytes = 48000.
        w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(n * 2);
        // Samples below 6400 and from 17600 on hold a sine of amplitude 8000. That gives
        // 6400/16000 = 0.4 s of tone on each side of 11200 zero samples (0.7 s).
        for (int i = 0; i < n; i++) w.Write((short)(i < 6400 || i >= 17600 ? 8000 * Math.Sin(i * 0.2) : 0));
    }

    [Fact]
    public void StatusThenRunGivesOneEntryPerTone()
    {
        File.Delete(FastModel);
        var s = AppHost.Call("sttStatus")["result"]!;
        Assert.True((bool)s["available"]!);
        // The fast model file was just deleted, so neither model may be reported as present.
        Assert.False((bool)s["fast"]! || (bool)s["accurate"]!);
        Assert.Equal(574041195L, (long)s["sizes"]!["accurate"]!);
        MakeModel();
        WriteWav(Path.Combine(Dir("media"), "tones.wav"));
        AppHost.ClearEvents();
        var r = Run("tones.wav");
        Assert.Null(r["error"]);
        var j = JsonNode.Parse((string)r["result"]!)!;
        Assert.Equal("en", (string?)j["result"]!["language"]);
        Assert.Equal(2, j["transcription"]!.AsArray().Count);
        AppHost.WaitEvent(e => (string?)e["event"] == "stt" && (string?)e["phase"] == "run", 5000);
    }

    [Fact]
    public void RunErrors()
    {
        MakeModel();
        File.WriteAllText(Path.Combine(Dir("media"), "note.wav"), "not audio");
        // A text file named .wav makes whisper fail, and its exit code 1 is shown in parentheses
        // in the error.
        Assert.StartsWith("whisper failed (1): ", (string?)Run("note.wav")["error"]);
        Assert.Equal("audio missing", (string?)Run("gone.wav")["error"]);
        Assert.Equal("Unknown model", (string?)Run("note.wav", "huge")["error"]);
    }

    [Fact]
    public void DownloadWithoutNetworkLeavesNoFile()
    {
        var r = AppHost.Call("sttDownload", new JsonObject { ["model"] = "accurate" }, 60000);
        Assert.NotNull(r["error"]);
        Assert.Empty(Directory.GetFiles(Dir("models"), "ggml-large*"));
    }
}
