using IxleRix.Fone.Online;

namespace IxleRix.Fone.UI;

/// <summary>
/// Lista desenhada da coluna da equipe: cabeçalhos de departamento (<see cref="Group"/>) e uma
/// linha por membro, com o ponto do estado, nome, ramal, o estado há quanto tempo e, à direita da
/// segunda linha, os pontos clicáveis de DND e AA. As posições dos pontos são as mesmas das áreas de
/// clique do TeamPanel (MouseClick): AA no espaço de 28 que termina 8 antes da borda direita, DND
/// no espaço de 28 logo à esquerda, 4 mais para lá, ambos de 29 a 45 na vertical.
/// </summary>
internal sealed class TeamList : ListBox
{
    /// <summary>Cabeçalho de departamento (ou aviso, como "Nada encontrado").</summary>
    public sealed record Group(string Name);

    private const int RowHeight = 52, GroupHeight = 26;
    private static readonly Font NameFont = new("Segoe UI", 9.5f, FontStyle.Bold);
    private static readonly Font TagFont = new("Segoe UI", 6.75f, FontStyle.Bold);

    public TeamList()
    {
        DrawMode = DrawMode.OwnerDrawVariable;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Normal;
    }

    protected override void OnMeasureItem(MeasureItemEventArgs e)
    {
        base.OnMeasureItem(e);
        e.ItemHeight = LogicalToDeviceUnits(e.Index >= 0 && e.Index < Items.Count && Items[e.Index] is Group ? GroupHeight : RowHeight);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var g = e.Graphics;
        var r = e.Bounds;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
                                     | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;

        if (Items[e.Index] is Group group)
        {
            using (var back = new SolidBrush(Theme.Background)) g.FillRectangle(back, r);
            TextRenderer.DrawText(g, group.Name.ToUpperInvariant(), Theme.Small,
                new Rectangle(r.Left + LogicalToDeviceUnits(12), r.Top, r.Width - LogicalToDeviceUnits(20), r.Height),
                Theme.MutedText, line);
            return;
        }
        if (Items[e.Index] is not TeamMember m) return;

        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(selected ? Theme.AccentLight : Theme.Surface)) g.FillRectangle(back, r);
        using (var sep = new Pen(Theme.Background)) g.DrawLine(sep, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);

        // Primeira linha: ponto do estado, nome e, à direita, o ramal.
        int dot = LogicalToDeviceUnits(10), textLeft = r.Left + LogicalToDeviceUnits(28);
        var stateColor = TeamPanel.StateColor(m.Estado);
        using (var brush = new SolidBrush(stateColor))
            g.FillEllipse(brush, r.Left + LogicalToDeviceUnits(11), r.Top + LogicalToDeviceUnits(12), dot, dot);
        var lineOne = new Rectangle(textLeft, r.Top + LogicalToDeviceUnits(6), r.Right - LogicalToDeviceUnits(8) - textLeft,
            LogicalToDeviceUnits(20));
        int ramalW = m.Ramal.Length > 0 ? TextRenderer.MeasureText(g, m.Ramal, Theme.Small, Size.Empty, TextFormatFlags.NoPadding).Width : 0;
        TextRenderer.DrawText(g, m.Ramal, Theme.Small, lineOne, Theme.MutedText, line | TextFormatFlags.Right);
        TextRenderer.DrawText(g, m.Nome, NameFont,
            new Rectangle(lineOne.Left, lineOne.Top, lineOne.Width - ramalW - LogicalToDeviceUnits(6), lineOne.Height),
            m.Estado == "offline" ? Theme.MutedText : Theme.Text, line);

        // Segunda linha: o estado e os pontos de DND e AA nas áreas de clique do TeamPanel.
        int y = r.Top + LogicalToDeviceUnits(29), h = LogicalToDeviceUnits(16), slot = LogicalToDeviceUnits(28);
        int aaLeft = r.Right - LogicalToDeviceUnits(8) - slot, dndLeft = aaLeft - slot - LogicalToDeviceUnits(4);
        TextRenderer.DrawText(g, TeamPanel.StateText(m), Theme.Small,
            new Rectangle(textLeft, y, dndLeft - LogicalToDeviceUnits(4) - textLeft, h),
            m.Estado == "offline" ? Theme.MutedText : stateColor, line);
        DrawToggle(g, new Rectangle(dndLeft, y, slot, h), "DND", m.Dnd, Theme.Red);
        DrawToggle(g, new Rectangle(aaLeft, y, slot, h), "AA", m.Aa, Theme.Accent);
    }

    /// <summary>O ponto ocupa toda a área de clique: cheio na cor e sigla em branco quando ligado, só o contorno quando desligado.</summary>
    private static void DrawToggle(Graphics g, Rectangle slot, string tag, bool on, Color color)
    {
        using (var path = Theme.RoundRect(new Rectangle(slot.X, slot.Y, slot.Width - 1, slot.Height - 1), slot.Height / 2))
        {
            if (on)
                using (var brush = new SolidBrush(color)) g.FillPath(brush, path);
            else
                using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, tag, TagFont, slot, on ? Color.White : Theme.MutedText,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter);
    }
}
