namespace IxleRix.Fone.UI;

/// <summary>Medidor fino do nível de áudio (0..1) sob o controle de volume.</summary>
internal sealed class LevelBar : Control
{
    private float level;

    public LevelBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        Height = 4;
    }

    public float Level
    {
        get => level;
        set
        {
            value = Math.Max(0f, Math.Min(1f, value));
            if (value == level) return;
            level = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Surface);
        int h = Math.Min(Height, LogicalToDeviceUnits(4)), top = (Height - h) / 2;
        int pad = LogicalToDeviceUnits(8), width = Math.Max(0, Width - pad * 2);
        using (var track = new SolidBrush(Theme.Border))
            e.Graphics.FillRectangle(track, pad, top, width, h);
        using var fill = new SolidBrush(Theme.Green);
        e.Graphics.FillRectangle(fill, pad, top, (int)(width * level), h);
    }
}
