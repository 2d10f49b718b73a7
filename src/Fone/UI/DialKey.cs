namespace IxleRix.Fone.UI;

/// <summary>Tecla do discador: o dígito grande e, embaixo, as letras (ABC, DEF...).</summary>
internal sealed class DialKey : FlatButton
{
    private static readonly Font DigitFont = new("Segoe UI", 16f);
    private readonly string letters;

    public DialKey(char digit, string letters)
    {
        this.letters = letters;
        Text = digit.ToString();
        DrawBorder = true;
        Radius = 8;
    }

    protected override void DrawContent(Graphics g, Rectangle r, Color fore)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter;
        int digitH = TextRenderer.MeasureText(g, Text, DigitFont, Size.Empty, flags).Height;
        int lettersH = letters.Length > 0 ? TextRenderer.MeasureText(g, letters, Theme.Small, Size.Empty, flags).Height : 0;
        int top = r.Top + (r.Height - digitH - lettersH) / 2;
        TextRenderer.DrawText(g, Text, DigitFont, new Rectangle(r.Left, top, r.Width, digitH), fore, flags);
        if (lettersH > 0)
            TextRenderer.DrawText(g, letters, Theme.Small, new Rectangle(r.Left, top + digitH, r.Width, lettersH),
                Enabled ? Theme.MutedText : fore, flags);
    }
}
