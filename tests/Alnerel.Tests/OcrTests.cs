using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;
using Xunit;

namespace Alnerel.Tests;

public class OcrTests
{
    [Fact]
    public void StatusListsInstalledLanguages()
    {
        var r = AppHost.Call("ocrStatus")["result"]!;
        Assert.True(r["available"]!.GetValue<bool>());
        Assert.Equal(new[] { "en-US", "ar-SA" }, r["languages"]!.AsArray().Select(l => l!.GetValue<string>()));
    }

    [Fact]
    public void ReadsLinesWordsAndBoxesOfDrawnText()
    {
        using var bmp = new Bitmap(640, 200);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, 36))
        {
            g.Clear(Color.White);
            g.DrawString("Hello World", font, Brushes.Black, 20, 20);
            g.DrawString("Second line here", font, Brushes.Black, 20, 100);
        }
        var png = new MemoryStream();
        bmp.Save(png, ImageFormat.Png);

        var reply = AppHost.Call("ocr", new JsonObject { ["data"] = Convert.ToBase64String(png.ToArray()) }, 60000);
        Assert.Null(reply["error"]);
        Assert.Equal(640, reply["result"]!["width"]!.GetValue<int>());
        var lines = reply["result"]!["lines"]!.AsArray();
        JsonNode Line(string text) => lines.Single(l => l!["text"]!.GetValue<string>() == text)!;
        string[] Words(JsonNode line) => line["words"]!.AsArray().Select(w => w!["t"]!.GetValue<string>()).ToArray();
        Assert.Equal(new[] { "Hello", "World" }, Words(Line("Hello World")));
        Assert.Equal(new[] { "Second", "line", "here" }, Words(Line("Second line here")));
        foreach (var w in lines.SelectMany(l => l!["words"]!.AsArray()))
        {
            double x = w!["x"]!.GetValue<double>(), y = w["y"]!.GetValue<double>();
            Assert.True(x >= 0 && y >= 0 && x + w["w"]!.GetValue<double>() <= 640 && y + w["h"]!.GetValue<double>() <= 200);
        }
        Assert.True(Line("Hello World")["words"]![0]!["y"]!.GetValue<double>() < 100);
        Assert.True(Line("Second line here")["words"]![0]!["y"]!.GetValue<double>() >= 90);
    }

    [Fact]
    public void BytesThatAreNoImageGiveAnError()
    {
        var reply = AppHost.Call("ocr", new JsonObject { ["data"] = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }) });
        Assert.Null(reply["result"]);
        Assert.False(string.IsNullOrEmpty(reply["error"]?.GetValue<string>()));
    }
}
