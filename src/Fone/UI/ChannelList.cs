/*
 * Draws the chat conversation list, where Header items and ChatChannel items share one ListBox
 * with variable row heights. Unread counts and the preview of the last cached message are read
 * from ChatService at draw time, so they change on screen only when the list repaints.
 */
using IxleRix.Fone.Online;

namespace IxleRix.Fone.UI;

/// <summary>
/// Lista de conversas do chat: títulos de seção (<see cref="Header"/>) e, por conversa, o título, a última
/// mensagem e o número de não lidas.
/// </summary>
internal sealed class ChannelList : ListBox
{
    public sealed class Header(string text)
    {
        public string Text { get; } = text;
        /// <summary>
        /// Returning the text lets a header show sensibly wherever the ListBox falls back to an
        /// item's string form.
        /// </summary>
        public override string ToString() => Text;
    }

    readonly ChatService chat;

    public ChannelList(ChatService chat)
    {
        this.chat = chat;
        DrawMode = DrawMode.OwnerDrawVariable;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        BackColor = Theme.Surface;
        Font = Theme.Normal;
    }

    protected override void OnMeasureItem(MeasureItemEventArgs e) => e.ItemHeight = Items[e.Index] is Header ? 30 : 56;

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var g = e.Graphics;
        var r = e.Bounds;
        if (Items[e.Index] is Header h)
        {
            using (var b = new SolidBrush(Theme.Surface)) g.FillRectangle(b, r);
            TextRenderer.DrawText(g, h.Text.ToUpperInvariant(), Theme.Small, new Rectangle(r.X + 12, r.Y + 10, r.Width - 12, 18), Theme.MutedText, TextFormatFlags.Left);
            return;
        }
        // Every item that is not a Header is cast to ChatChannel, so any other item type would
        // throw InvalidCastException when drawn.
        var c = (ChatChannel)Items[e.Index];
        using (var b = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.AccentLight : Theme.Surface)) g.FillRectangle(b, r);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Grupos levam "#"; pessoas, a inicial na cor do estado.
        var avatar = new Rectangle(r.X + 10, r.Y + 10, 36, 36);
        using (var b = new SolidBrush(c.Person != null ? TeamPanel.StateColor(c.Person.Estado) : Theme.Accent)) g.FillEllipse(b, avatar);
        // Only direct conversations with a non-empty title show an initial; everything else shows
        // "#". The circle takes the person's state colour when Person is set, and the accent
        // colour otherwise.
        TextRenderer.DrawText(g, c.Kind == "dm" && c.Title.Length > 0 ? c.Title.Substring(0, 1).ToUpperInvariant() : "#", Theme.Bold, avatar, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        int right = r.Right - 10, n = chat.Unread(c.Key);
        if (n > 0)
        {
            // Counts above 99 show as "99+". The pill is at least 20 px wide, and the title's
            // right edge moves to 6 px left of it so the title never runs under the count.
            string count = n > 99 ? "99+" : n.ToString();
            int w = Math.Max(20, TextRenderer.MeasureText(count, Theme.Small).Width + 8);
            var pill = new Rectangle(right - w, r.Y + 19, w, 18);
            using (var path = Theme.RoundRect(pill, 9)) using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, path);
            TextRenderer.DrawText(g, count, Theme.Small, pill, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            right = pill.Left - 6;
        }
        const TextFormatFlags line = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, c.Title, n > 0 ? Theme.Bold : Theme.Normal, new Rectangle(r.X + 56, r.Y + 9, right - r.X - 56, 20), Theme.Text, line);
        if (chat.Messages(c.Key).LastOrDefault() is { } last)
        {
            // Own messages are prefixed with "Você: ". Group messages get the sender's text up to
            // the first space, and direct messages get no prefix.
            string who = last.Minha ? "Você: " : c.Kind == "dm" ? "" : last.DeNome.Split(' ')[0] + ": ";
            TextRenderer.DrawText(g, who + MessageList.Preview(last.Texto), Theme.Small, new Rectangle(r.X + 56, r.Y + 31, right - r.X - 56, 18), Theme.MutedText, line);
        }
    }
}
