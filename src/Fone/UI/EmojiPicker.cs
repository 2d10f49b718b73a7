namespace IxleRix.Fone.UI;

/// <summary>Menu suspenso do botão de emojis: um clique num emoji ou numa figurinha escolhe e fecha.</summary>
internal sealed class EmojiPicker : ToolStripDropDown
{
    public event Action<string>? EmojiChosen;
    public event Action<string>? StickerChosen;

    public EmojiPicker(Form owner)
    {
        var grid = new FlowLayoutPanel { Size = new Size(318, 300), AutoScroll = true, BackColor = Theme.Surface, Padding = new Padding(6), Font = owner.Font };
        void Section(string text)
        {
            var label = Ui.Label(text, Theme.Small, Theme.MutedText);
            label.Margin = new Padding(4, 6, 0, 4);
            if (grid.Controls.Count > 0) grid.SetFlowBreak(grid.Controls[grid.Controls.Count - 1], true);
            grid.Controls.Add(label);
            grid.SetFlowBreak(label, true);
        }
        Section("Emojis");
        foreach (string e in EmojiSet.Emojis)
        {
            var cell = new Label { Text = e, Font = new Font("DejaVu Sans", 15f), Size = new Size(36, 36), Margin = new Padding(1),
                TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            cell.MouseEnter += (_, _) => cell.BackColor = Theme.AccentLight;
            cell.MouseLeave += (_, _) => cell.BackColor = Color.Transparent;
            cell.Click += (_, _) => { Close(); EmojiChosen?.Invoke(e); };
            grid.Controls.Add(cell);
        }
        Section("Figurinhas");
        foreach (var s in EmojiSet.Stickers)
        {
            var cell = new PictureBox { Image = EmojiSet.StickerImage(s.Code, 90), Size = new Size(94, 94), Margin = new Padding(3),
                SizeMode = PictureBoxSizeMode.CenterImage, Cursor = Cursors.Hand };
            cell.Click += (_, _) => { Close(); StickerChosen?.Invoke(s.Code); };
            grid.Controls.Add(cell);
        }
        Padding = Padding.Empty;
        Items.Add(new ToolStripControlHost(grid) { AutoSize = false, Size = grid.Size, Margin = Padding.Empty, Padding = Padding.Empty });
    }

    // No Mono o menu aberto fica com o teclado da aplicação, e o Close() não o devolve: o laço de
    // mensagens seguiria mandando teclas e cliques ao menu fechado (e já descartado). O OnItemClicked
    // da ToolStrip devolve o teclado; o clique num emoji ou numa figurinha é um clique neste item.
    protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
    {
        OnItemClicked(new ToolStripItemClickedEventArgs(Items[0]));
        base.OnClosed(e);
    }
}
