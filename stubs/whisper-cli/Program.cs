// Stand-in for whisper.cpp's whisper-cli: reads a 16-bit PCM WAV and writes the -oj JSON with one
// transcription entry per stretch of sound and an empty text (no model runs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

var a = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
    a[args[i]] = args[i] is "-sow" or "-oj" or "-pp" or "-np" || i + 1 == args.Length ? "" : args[++i];
a.TryGetValue("-f", out var file);
try
{
    using var r = new BinaryReader(File.OpenRead(file));
    string Tag() => Encoding.ASCII.GetString(r.ReadBytes(4));
    var riff = Tag();
    r.ReadInt32();
    if (riff != "RIFF" || Tag() != "WAVE") throw new InvalidDataException("not a WAV file");
    int ch = 0, rate = 0;
    long len = -1;
    while (len < 0)
    {
        var id = Tag();
        long size = r.ReadUInt32(), skip = size + (size & 1);
        if (id == "fmt ")
        {
            short fmt = r.ReadInt16();
            ch = r.ReadInt16(); rate = r.ReadInt32(); r.ReadBytes(6);
            // 1: PCM, -2: WAVE_FORMAT_EXTENSIBLE
            if ((fmt != 1 && fmt != -2) || r.ReadInt16() != 16) throw new InvalidDataException("not 16-bit PCM");
            skip -= 16;
        }
        if (id == "data") len = Math.Min(size, r.BaseStream.Length - r.BaseStream.Position);
        else r.BaseStream.Seek(skip, SeekOrigin.Current);
    }
    if (ch <= 0 || rate <= 0) throw new InvalidDataException("no fmt chunk");
    // 10 ms windows; one at a mean level above 300 is sound, 200 ms of quiet ends a stretch
    int win = Math.Max(1, rate / 100), shown = 0;
    long n = len / (2 * ch * win), start = -1, last = -1;
    var segs = new List<(long From, long To)>();
    long Ms(long k) => k * win * 1000 / rate;
    for (long k = 0; k < n; k++)
    {
        var b = r.ReadBytes(win * ch * 2);
        long sum = 0;
        for (int j = 0; j < b.Length; j += 2) sum += Math.Abs((int)(short)(b[j] | b[j + 1] << 8));
        if (sum / (b.Length / 2) > 300) { if (start < 0) start = k; last = k; }
        else if (start >= 0 && k - last >= 20) { segs.Add((Ms(start), Ms(last + 1))); start = -1; }
        int p = (int)(100 * (k + 1) / n);
        if (a.ContainsKey("-pp") && p / 5 > shown) { shown = p / 5; Console.Error.WriteLine($"progress = {p}%"); }
    }
    if (start >= 0) segs.Add((Ms(start), Ms(last + 1)));
    if (!a.ContainsKey("-oj")) return 0;
    string T(long ms) => $"{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00},{ms % 1000:000}";
    var lang = a.TryGetValue("-l", out var l) ? l : "en";
    var items = segs.Select(s => $"\t\t{{\n\t\t\t\"timestamps\": {{\"from\": \"{T(s.From)}\", \"to\": \"{T(s.To)}\"}},\n" +
        $"\t\t\t\"offsets\": {{\"from\": {s.From}, \"to\": {s.To}}},\n\t\t\t\"text\": \"\"\n\t\t}}");
    File.WriteAllText(a["-of"] + ".json", $"{{\n\t\"result\": {{\"language\": \"{lang}\"}},\n\t\"transcription\": [\n{string.Join(",\n", items)}\n\t]\n}}\n");
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine($"error: failed to read audio file '{file}': {e.Message}");
    return 1;
}
