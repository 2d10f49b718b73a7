using System.Drawing.Drawing2D;

namespace IxleRix.Fone.UI;

/// <summary>Emojis do seletor e figurinhas do chat; uma figurinha viaja como o texto "[fig:código]".</summary>
internal static class EmojiSet
{
    public static readonly string[] Emojis =
    [
        "😀", "😂", "😊", "😍", "😉", "😎", "🤔", "😢", "😡", "😴", "👍", "👎", "👏", "🙏", "💪", "👋",
        "🎉", "❤", "🔥", "✅", "❌", "⚠", "📞", "☕", "🚀", "⭐", "☀", "☺", "✔", "✈", "♫", "☎",
    ];

    public static readonly (string Code, string Symbol, string Caption, Color Color)[] Stickers =
    [
        ("bomdia", "☀", "Bom dia!", Color.FromArgb(0xF5, 0xA6, 0x23)),
        ("obrigado", "♥", "Obrigado!", Color.FromArgb(0xE2, 0x40, 0x46)),
        ("parabens", "★", "Parabéns!", Color.FromArgb(0x8E, 0x44, 0xAD)),
        ("combinado", "✔", "Combinado!", Color.FromArgb(0x1C, 0xA4, 0x5A)),
        ("cafe", "☕", "Pausa pro café", Color.FromArgb(0x8D, 0x5B, 0x3A)),
        ("jaligo", "☎", "Já te ligo", Color.FromArgb(0x1E, 0x73, 0xE8)),
    ];

    public static string StickerText(string code) => "[fig:" + code + "]";

    /// <summary>Código da figurinha se o texto for uma, senão nulo.</summary>
    public static string? StickerCode(string text) =>
        text.StartsWith("[fig:") && text.EndsWith("]") && Stickers.Any(s => StickerText(s.Code) == text) ? text.Substring(5, text.Length - 6) : null;

    static readonly Dictionary<(string, int), Bitmap> drawn = new();

    /// <summary>Figurinha desenhada (uma vez por tamanho): cartão colorido com o símbolo grande e a legenda.</summary>
    public static Bitmap StickerImage(string code, int size)
    {
        if (drawn.TryGetValue((code, size), out var done)) return done;
        var s = Stickers.First(x => x.Code == code);
        var bmp = drawn[(code, size)] = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using (var path = Theme.RoundRect(new Rectangle(1, 1, size - 3, size - 3), size / 6))
        using (var fill = new SolidBrush(s.Color))
            g.FillPath(fill, path);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using (var big = new Font("DejaVu Sans", size * 0.36f, GraphicsUnit.Pixel))
            g.DrawString(s.Symbol, big, Brushes.White, new RectangleF(0, 0, size, size * 0.68f), center);
        using (var caption = new Font(Theme.Bold.FontFamily, Math.Max(8, size * 0.12f), FontStyle.Bold, GraphicsUnit.Pixel))
            g.DrawString(s.Caption, caption, Brushes.White, new RectangleF(2, size * 0.62f, size - 4, size * 0.34f), center);
        return bmp;
    }
}
