/*
 * Paints each SipCall in the list as a card. A coloured strip shows the call state, the top line
 * holds the name or number with the talk time, and the bottom line holds the status with the hold,
 * mute, recording and conference marks. The time is computed while drawing, so it advances only
 * when the list repaints.
 */
using IxleRix.Fone.Sip;

namespace IxleRix.Fone.UI;

/// <summary>
/// Chamadas do discador, uma linha por SipCall: nome ou número, situação, tempo de conversa e as
/// marcas de espera, mudo, gravação e conferência.
/// </summary>
sealed class CallList : ListBox
{
    public CallList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 50;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        BackColor = Theme.Background;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Out-of-range indexes, such as -1 on an empty list, and items that are not SipCall are
        // skipped and left unpainted.
        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not SipCall call) return;
        var g = e.Graphics;
        var r = e.Bounds;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(Theme.Background)) g.FillRectangle(back, r);
        var card = new Rectangle(r.X + 1, r.Y + 2, r.Width - 3, r.Height - 5);
        using (var fill = new SolidBrush(selected ? Theme.AccentLight : Theme.Surface)) g.FillRectangle(fill, card);
        using (var pen = new Pen(selected ? Theme.Accent : Theme.Border)) g.DrawRectangle(pen, card);

        // faixa colorida pelo estado da chamada
        Color state = call.State switch
        {
            CallState.Incoming => Theme.Orange,
            CallState.Connected => call.OnHold ? Theme.Orange : Theme.Green,
            _ => Theme.Accent,
        };
        // Incoming calls get orange and connected calls get green, or orange while on hold. Every
        // other state gets the accent colour.
        using (var bar = new SolidBrush(state)) g.FillRectangle(bar, card.X, card.Y, 4, card.Height + 1);

        bool named = call.Name.Length > 0;
        // When a name fills the top line, the number moves down in front of the status, as in
        // "number · status".
        string status = named ? call.Number + " · " + call.Status : call.Status;
        string time = call.State == CallState.Connected ? SipCall.FormatDuration(call.Duration) : "";
        var marks = new List<string>();
        if (call.OnHold) marks.Add("Espera");
        if (call.Muted) marks.Add("Mudo");
        if (call.IsRecording) marks.Add("● Gravando");
        if (call.InConference) marks.Add("Conferência");

        var top = new Rectangle(card.X + 12, card.Y + 4, card.Width - 20, card.Height / 2 - 2);
        var bottom = new Rectangle(top.X, card.Y + card.Height / 2, top.Width, card.Height / 2 - 4);
        var left = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        var right = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        // The right-hand texts are measured first and their widths subtracted from the left-hand
        // rectangles. A long name or status then ends in an ellipsis instead of running under the
        // time or marks; the 6 px keeps a gap between them.
        int timeWidth = time.Length > 0 ? TextRenderer.MeasureText(time, Theme.Bold).Width + 6 : 0;
        int marksWidth = marks.Count > 0 ? TextRenderer.MeasureText(string.Join("  ", marks), Theme.Small).Width + 6 : 0;
        TextRenderer.DrawText(g, named ? call.Name : call.Number, Theme.Bold,
            new Rectangle(top.X, top.Y, top.Width - timeWidth, top.Height), Theme.Text, left);
        TextRenderer.DrawText(g, time, Theme.Bold, top, Theme.Text, right);
        TextRenderer.DrawText(g, status, Theme.Small,
            new Rectangle(bottom.X, bottom.Y, bottom.Width - marksWidth, bottom.Height), Theme.MutedText, left);
        // The whole marks text turns red while recording, even when hold or mute are listed beside
        // it.
        TextRenderer.DrawText(g, string.Join("  ", marks), Theme.Small, bottom,
            call.IsRecording ? Theme.Red : Theme.Orange, right);
    }
}
