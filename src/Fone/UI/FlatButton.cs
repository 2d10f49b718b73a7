namespace IxleRix.Fone.UI;

/// <summary>
/// Botão plano de cantos arredondados: ícone (fonte de ícones) e/ou texto, lado a lado ou um
/// sobre o outro, com aparência de marcado, realce sob o mouse, pressionado e desabilitado, e um
/// contador vermelho (Badge) no canto.
/// </summary>
internal class FlatButton : Control
{
    private string glyph = "";
    private float glyphSize = 12f;
    private bool vertical, isChecked, drawBorder, hover, pressed;
    private Color baseColor = Theme.Surface, checkedColor = Theme.AccentLight, checkedForeColor = Theme.Accent;
    private int radius = 6, badge;

    public FlatButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, false);
        TabStop = false;
        ForeColor = Theme.Text;
        Cursor = Cursors.Hand;
        Size = new Size(90, 32);
    }

    public string Glyph { get => glyph; set { glyph = value; Invalidate(); } }
    public float GlyphSize { get => glyphSize; set { glyphSize = value; Invalidate(); } }
    /// <summary>Ícone em cima e texto embaixo (botões de ferramenta da chamada).</summary>
    public bool Vertical { get => vertical; set { vertical = value; Invalidate(); } }
    public Color BaseColor { get => baseColor; set { baseColor = value; Invalidate(); } }
    public Color CheckedColor { get => checkedColor; set { checkedColor = value; Invalidate(); } }
    public Color CheckedForeColor { get => checkedForeColor; set { checkedForeColor = value; Invalidate(); } }
    public bool Checked { get => isChecked; set { if (isChecked == value) return; isChecked = value; Invalidate(); } }
    public int Radius { get => radius; set { radius = value; Invalidate(); } }
    public bool DrawBorder { get => drawBorder; set { drawBorder = value; Invalidate(); } }
    /// <summary>Número no canto (mensagens, correio de voz, perdidas); 0 esconde.</summary>
    public int Badge { get => badge; set { badge = value; Invalidate(); } }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = pressed = false; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); }
    }

    /// <summary>
    /// Como um botão, cada clique esquerdo solto sobre ele é um Click, por mais rápido que venha (sem
    /// duplo clique); o direito não clica e fica para o MouseDown (o "+" da tecla 0).
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        pressed = false;
        Invalidate();
        if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        var back = isChecked ? checkedColor : baseColor;
        var fore = isChecked ? checkedForeColor : ForeColor;
        if (!Enabled) fore = Mix(fore, back, 0.55f);
        // Realce: fundos escuros clareiam, fundos claros escurecem; pressionado, o dobro.
        else if (pressed || hover)
        {
            float amount = pressed ? 0.16f : 0.08f;
            back = back.GetBrightness() < 0.5f ? Mix(back, Color.White, amount * 1.5f) : Mix(back, Color.Black, amount);
        }

        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = Theme.RoundRect(rect, LogicalToDeviceUnits(radius)))
        {
            using (var fill = new SolidBrush(back)) g.FillPath(fill, path);
            if (drawBorder)
                using (var pen = new Pen(isChecked ? Mix(checkedForeColor, back, 0.5f) : Theme.Border))
                    g.DrawPath(pen, path);
        }
        DrawContent(g, ClientRectangle, fore);
        if (badge > 0) DrawBadge(g);
    }

    /// <summary>Ícone e texto centrados; sem espaço para os dois lado a lado, fica só o ícone.</summary>
    protected virtual void DrawContent(Graphics g, Rectangle r, Color fore)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        using var icon = new Font("Segoe MDL2 Assets", glyphSize);
        var text = Text;
        var textSize = text.Length > 0 ? TextRenderer.MeasureText(g, text, Font, Size.Empty, flags) : Size.Empty;
        var glyphBox = glyph.Length > 0 ? TextRenderer.MeasureText(g, glyph, icon, Size.Empty, flags) : Size.Empty;
        int gap = glyph.Length > 0 && text.Length > 0 ? LogicalToDeviceUnits(vertical ? 2 : 6) : 0;
        if (!vertical && glyph.Length > 0 && glyphBox.Width + gap + textSize.Width > r.Width - LogicalToDeviceUnits(8))
        {
            text = "";
            textSize = Size.Empty;
            gap = 0;
        }
        if (vertical)
        {
            int top = r.Top + (r.Height - glyphBox.Height - gap - textSize.Height) / 2;
            TextRenderer.DrawText(g, glyph, icon, new Rectangle(r.Left, top, r.Width, glyphBox.Height), fore,
                flags | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, text, Font, new Rectangle(r.Left, top + glyphBox.Height + gap, r.Width, textSize.Height),
                fore, flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        int left = r.Left + (r.Width - glyphBox.Width - gap - textSize.Width) / 2;
        TextRenderer.DrawText(g, glyph, icon, new Rectangle(left, r.Top, glyphBox.Width, r.Height), fore,
            flags | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, text, Font, new Rectangle(left + glyphBox.Width + gap, r.Top, textSize.Width, r.Height),
            fore, flags | TextFormatFlags.VerticalCenter);
    }

    private void DrawBadge(Graphics g)
    {
        using var font = new Font("Segoe UI", 7f, FontStyle.Bold);
        string text = badge > 99 ? "99+" : badge.ToString();
        var size = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding);
        int h = LogicalToDeviceUnits(15), w = Math.Max(h, size.Width + LogicalToDeviceUnits(8));
        var rect = new Rectangle(Width - w - LogicalToDeviceUnits(2), LogicalToDeviceUnits(2), w, h);
        using (var path = Theme.RoundRect(rect, h / 2))
        using (var fill = new SolidBrush(Theme.Red))
            g.FillPath(fill, path);
        TextRenderer.DrawText(g, text, font, rect, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected static Color Mix(Color a, Color b, float amount) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * amount), (int)(a.G + (b.G - a.G) * amount), (int)(a.B + (b.B - a.B) * amount));
}
