namespace Alnerel;

// The small bar at the top of the screen while recording: the state, its text (the elapsed
// time) and the pause, stop and annotate buttons.
internal sealed class RecBar : Form
{
    private static readonly Dictionary<string, string> States = new()
    {
        ["recording"] = "● تسجيل",
        ["paused"] = "متوقف مؤقتًا",
        ["saving"] = "جارٍ الحفظ…",
    };
    private readonly Label _state = new() { Name = "state", AutoSize = true, ForeColor = Color.White, Margin = new Padding(8, 10, 8, 0) };
    private readonly Label _keys = new() { Name = "keys", AutoSize = true, ForeColor = Color.Orange, Margin = new Padding(4, 10, 4, 0), Text = "المفاتيح متوقفة", Visible = false };
    private readonly Button _pause, _stop, _annot;

    public RecBar(Action<string> onAction)
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        RightToLeft = RightToLeft.Yes;
        StartPosition = FormStartPosition.Manual;
        BackColor = ColorTranslator.FromHtml("#1B2436");
        var s = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1600, 1000);
        Bounds = new Rectangle(s.X + (s.Width - 460) / 2, s.Y, 460, 40);
        Button Make(string name, string text)
        {
            var b = new Button { Name = name, Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
            b.Click += (_, _) => onAction(name);
            return b;
        }
        _pause = Make("pause", "إيقاف مؤقت");
        _stop = Make("stop", "إنهاء");
        _annot = Make("annot", "قلم");
        _annot.Visible = false;
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(2) };
        flow.Controls.AddRange(new Control[] { _state, _pause, _stop, _annot, _keys });
        Controls.Add(flow);
    }

    // The bar never takes the focus from the window being recorded.
    protected override bool ShowWithoutActivation => true;

    public bool HasAnnot { set => _annot.Visible = value; }
    public bool AnnotOn { set => _annot.BackColor = value ? ColorTranslator.FromHtml("#2F6FEB") : Color.Empty; }
    public bool KeysOff { set => _keys.Visible = value; }

    public void SetState(string state, string text)
    {
        _state.Text = (States.TryGetValue(state, out var s) ? s : state) + "  " + text;
        _state.ForeColor = state == "recording" ? Color.FromArgb(255, 99, 99) : Color.White;
        _pause.Text = state == "paused" ? "استئناف" : "إيقاف مؤقت";
        // While saving, pause and stop have nothing left to act on.
        _pause.Enabled = _stop.Enabled = state != "saving";
    }

    public void ToggleVisible() => Visible = !Visible;
}
