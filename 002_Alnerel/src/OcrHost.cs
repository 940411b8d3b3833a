/*
 * Runs Windows OCR on a base64-encoded image and returns each recognized line with its words'
 * bounding boxes. Engines are created lazily for each language tag and cached, and a failed
 * creation is cached as null, so each tag is tried only once per process. Status and RunAsync
 * choose engines the same way: the installed ones among en-US and ar-SA, or else the engine for
 * the user-profile languages. RunAsync decodes the image to a Bgra8 bitmap and runs every chosen
 * engine over it.
 */
using Windows.Media.Ocr;

namespace Alnerel;

internal static class OcrHost
{
    static readonly Dictionary<string, OcrEngine?> Engines = new();

    static OcrEngine? Engine(string tag)
    {
        if (Engines.TryGetValue(tag, out var e)) return e;
        try
        {
            e = tag == "user"
                ? OcrEngine.TryCreateFromUserProfileLanguages()
                : OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(tag));
        }
        catch { e = null; }
        return Engines[tag] = e;
    }

    public static object Status()
    {
        string[] packs = new[] { "en-US", "ar-SA" }.Where(t => Engine(t) != null).ToArray();
        if (packs.Length == 0 && Engine("user") != null) packs = new[] { "user" };
        return new { available = packs.Length > 0, languages = packs };
    }

    public static async Task<object> RunAsync(string base64)
    {
        List<string> tags = new[] { "en-US", "ar-SA" }.Where(t => Engine(t) != null).ToList();
        if (tags.Count == 0 && Engine("user") != null) tags.Add("user");
        // Unlike Status, which only reports that nothing is available, this throws when no engine
        // exists.
        if (tags.Count == 0)
            throw new InvalidOperationException("OCR is not available on this PC");

        byte[] bytes = Convert.FromBase64String(base64);
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(stream))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is disposed at the end of this
            // block.
            writer.DetachStream();
        }
        // Writing left the position at the end, so it is rewound before the decoder reads.
        stream.Seek(0);

        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        using var bmp = await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

        var lines = new List<object>();
        // Lines from each engine are appended in turn with no merging, so text that both engines
        // recognize appears once for each engine.
        foreach (string tag in tags)
        {
            var res = await Engine(tag)!.RecognizeAsync(bmp);
            foreach (var line in res.Lines)
            {
                var words = line.Words.Select(w => new
                {
                    t = w.Text,
                    x = w.BoundingRect.X, y = w.BoundingRect.Y,
                    w = w.BoundingRect.Width, h = w.BoundingRect.Height,
                }).ToArray();
                lines.Add(new { text = line.Text, words });
            }
        }
        return new { width = bmp.PixelWidth, height = bmp.PixelHeight, lines };
    }
}
