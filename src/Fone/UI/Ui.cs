namespace IxleRix.Fone.UI;

/// <summary>Fábricas dos controles com a aparência do telefone.</summary>
internal static class Ui
{
    public static Label Label(string text, Font font, Color color) => new()
    {
        Text = text, Font = font, ForeColor = color, AutoSize = true, BackColor = Color.Transparent,
    };

    /// <summary>
    /// Caixa de texto sem borda dentro de um painel de borda arredondada; o painel devolvido é o que
    /// se posiciona (Dock/Padding), e a caixa fica centrada na vertical dentro do seu Padding.
    /// </summary>
    public static (Panel Panel, TextBox Input) StyledInput(string placeholder, bool password = false, int radius = 4)
    {
        var input = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text,
            PlaceholderText = placeholder, UseSystemPasswordChar = password,
        };
        var panel = new Panel { BackColor = Theme.Surface, Padding = new Padding(6, 3, 6, 3), Cursor = Cursors.IBeam };
        panel.Controls.Add(input);
        panel.Layout += (_, _) =>
        {
            var area = panel.DisplayRectangle;
            input.Bounds = new Rectangle(area.Left, area.Top + (area.Height - input.Height) / 2, area.Width, input.Height);
        };
        panel.Paint += (_, e) =>
        {
            e.Graphics.Clear(panel.Parent?.BackColor ?? Theme.Surface);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
            using var path = Theme.RoundRect(r, panel.LogicalToDeviceUnits(radius));
            using var fill = new SolidBrush(Theme.Surface);
            using var pen = new Pen(Theme.Border);
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(pen, path);
        };
        input.FontChanged += (_, _) => panel.PerformLayout();
        panel.Click += (_, _) => input.Focus();
        return (panel, input);
    }

    /// <summary>Lista em detalhes, linha inteira selecionável, sem borda, nas cores do tema.</summary>
    public static void StyleList(ListView list)
    {
        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = false;
        list.HideSelection = false;
        list.BorderStyle = BorderStyle.None;
        list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        list.BackColor = Theme.Surface;
        list.ForeColor = Theme.Text;
        list.Font = Theme.Normal;
    }

    /// <summary>Botão secundário: fundo claro com borda.</summary>
    public static FlatButton Button(string text, string glyph) => new()
    {
        Text = text, Glyph = glyph, GlyphSize = 11, DrawBorder = true,
        BaseColor = Theme.Surface, ForeColor = Theme.Text,
    };

    /// <summary>Botão principal: fundo na cor de destaque, texto branco.</summary>
    public static FlatButton Primary(string text, string glyph) => new()
    {
        Text = text, Glyph = glyph, GlyphSize = 11, BaseColor = Theme.Accent, ForeColor = Color.White,
    };
}
