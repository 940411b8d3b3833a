// Stand-in for Windows.Media.Ocr and the WinRT types OcrHost uses with it (Windows.Globalization,
// Windows.Storage.Streams, Windows.Graphics.Imaging), net48 build only: images are decoded with
// System.Drawing and read by the tesseract command line tool.
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) => LanguageTag = languageTag;

        internal string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : MemoryStream
    {
        public void Seek(ulong position) => Position = (long)position;
    }

    public sealed class DataWriter : IDisposable
    {
        Stream? _stream;
        readonly MemoryStream _buffer = new();

        public DataWriter(Stream stream) => _stream = stream;

        public void WriteBytes(byte[] value) => _buffer.Write(value, 0, value.Length);

        // Written bytes reach the stream only here.
        public Task<uint> StoreAsync()
        {
            uint n = (uint)_buffer.Length;
            _buffer.WriteTo(_stream!);
            _buffer.SetLength(0);
            return Task.FromResult(n);
        }

        public Task<bool> FlushAsync()
        {
            _stream!.Flush();
            return Task.FromResult(true);
        }

        public void DetachStream() => _stream = null;

        // Closes the stream too unless it was detached.
        public void Dispose() => _stream?.Dispose();
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied = 0 }

    public sealed class BitmapDecoder
    {
        readonly Image _image;

        BitmapDecoder(Image image) => _image = image;

        // Decodes from the stream's current position; throws when the bytes are no image.
        public static Task<BitmapDecoder> CreateAsync(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            return Task.FromResult(new BitmapDecoder(Image.FromStream(data)));
        }

        // Pixels are kept as 32-bit ARGB whatever format is asked for.
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alphaMode) =>
            Task.FromResult(new SoftwareBitmap(new Bitmap(_image)));
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(Bitmap bitmap) => Bitmap = bitmap;

        internal Bitmap Bitmap { get; }
        public int PixelWidth => Bitmap.Width;
        public int PixelHeight => Bitmap.Height;

        public void Dispose() => Bitmap.Dispose();
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        // tesseract's language data for each primary language subtag.
        static readonly Dictionary<string, string> Packs = new() { ["en"] = "eng", ["ar"] = "ara" };
        static readonly Lazy<string[]> Installed = new(() =>
            Tesseract("--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).ToArray());
        readonly string _lang;

        OcrEngine(string lang) => _lang = lang;

        public static OcrEngine? TryCreateFromLanguage(Globalization.Language language) =>
            Packs.TryGetValue(language.LanguageTag.Split('-')[0].ToLowerInvariant(), out var l) && Installed.Value.Contains(l)
                ? new OcrEngine(l) : null;

        // The user's language comes from LANG (e.g. ar_SA.UTF-8).
        public static OcrEngine? TryCreateFromUserProfileLanguages() => TryCreateFromLanguage(new Globalization.Language(
            (Environment.GetEnvironmentVariable("LANG") ?? "").Split('.')[0].Replace('_', '-')));

        public Task<OcrResult> RecognizeAsync(Graphics.Imaging.SoftwareBitmap bitmap) => Task.Run(() =>
        {
            string png = Path.GetTempFileName();
            try
            {
                bitmap.Bitmap.Save(png, ImageFormat.Png);
                // TSV columns: level page block par line word left top width height conf text; level 5 is a word.
                var lines = Tesseract($"\"{png}\" stdout -l {_lang} tsv").Split('\n').Select(r => r.Split('\t'))
                    .Where(c => c.Length == 12 && c[0] == "5" && c[11].Trim() != "")
                    .GroupBy(c => string.Join(".", c, 1, 4))
                    .Select(g => new OcrLine(g.Select(c => new OcrWord(c[11].Trim(),
                        new Rectangle(int.Parse(c[6]), int.Parse(c[7]), int.Parse(c[8]), int.Parse(c[9])))).ToArray()));
                return new OcrResult(lines.ToArray());
            }
            finally { File.Delete(png); }
        });

        static string Tesseract(string args)
        {
            using var p = Process.Start(new ProcessStartInfo("tesseract", args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            })!;
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + err.Result.Trim());
            return output;
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;

        public IReadOnlyList<OcrWord> Words { get; }
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rectangle boundingRect) => (Text, BoundingRect) = (text, boundingRect);

        public string Text { get; }
        public Rectangle BoundingRect { get; }
    }
}
