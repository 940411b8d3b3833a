using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Alnerel;

// Key presses and clicks anywhere on the desktop while recording, through user32's low-level
// hooks. t is in milliseconds since Start, less the paused time.
internal sealed class InputLog : IDisposable
{
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint mod, uint thread);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;

    // The delegates live as long as the log, so the hooks never call a collected one.
    private readonly HookProc _keyProc, _mouseProc;
    private nint _keyHook, _mouseHook;
    private readonly Stopwatch _clock = new();
    private readonly JsonArray _events = new();
    // modifier keys held down, by left/right vk code
    private readonly bool[] _down = new bool[256];

    public bool Keys { get; set; }
    public bool Clicks { get; set; }
    public bool Mute { get; set; }

    public InputLog()
    {
        _keyProc = OnKey;
        _mouseProc = OnMouse;
    }

    public void Start()
    {
        var mod = Marshal.GetHINSTANCE(typeof(InputLog).Module);
        _keyHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyProc, mod, 0);
        _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, mod, 0);
        _clock.Restart();
    }

    public void Pause() => _clock.Stop();
    public void Resume() => _clock.Start();

    public JsonArray Stop()
    {
        Dispose();
        return _events;
    }

    public void Dispose()
    {
        if (_keyHook != 0) UnhookWindowsHookEx(_keyHook);
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        _keyHook = _mouseHook = 0;
        _clock.Stop();
    }

    public void AddAnnot(JsonObject o)
    {
        o["type"] = "annot";
        Add(o);
    }

    public void RemoveLastAnnot()
    {
        lock (_events)
            for (int i = _events.Count - 1; i >= 0; i--)
                if (_events[i]?["type"]?.GetValue<string>() == "annot") { _events.RemoveAt(i); return; }
    }

    // The hooks may call from another thread than the UI's, so t is taken under the lock.
    private void Add(JsonObject o)
    {
        lock (_events)
        {
            o["t"] = _clock.ElapsedMilliseconds;
            _events.Add(o);
        }
    }

    private nint OnKey(int code, nint w, nint l)
    {
        if (code >= 0)
        {
            int vk = Marshal.ReadInt32(l) & 0xFF;
            bool down = w == 0x100 || w == 0x104; // WM_KEYDOWN, WM_SYSKEYDOWN
            // Shift, Ctrl and Alt are logged as flags of the next key, not as keys.
            if (vk is >= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5) _down[vk] = down;
            else if (down && Keys && !Mute && _clock.IsRunning)
                Add(new JsonObject
                {
                    ["type"] = "key",
                    ["key"] = ((System.Windows.Forms.Keys)vk).ToString(),
                    ["ctrl"] = _down[0x11] || _down[0xA2] || _down[0xA3],
                    ["alt"] = _down[0x12] || _down[0xA4] || _down[0xA5],
                    ["shift"] = _down[0x10] || _down[0xA0] || _down[0xA1]
                });
        }
        return CallNextHookEx(_keyHook, code, w, l);
    }

    private nint OnMouse(int code, nint w, nint l)
    {
        string? button = (int)w switch { 0x201 => "left", 0x204 => "right", 0x207 => "middle", _ => null };
        if (code >= 0 && button != null && Clicks && !Mute && _clock.IsRunning)
            Add(new JsonObject { ["type"] = "click", ["x"] = Marshal.ReadInt32(l), ["y"] = Marshal.ReadInt32(l, 4), ["button"] = button });
        return CallNextHookEx(_mouseHook, code, w, l);
    }
}
