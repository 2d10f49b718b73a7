using System.Drawing.Imaging;

namespace IxleRix.Fone.UI;

/// <summary>
/// Campo de mensagem do chat, de várias linhas: Enter envia, Shift+Enter quebra a linha, e uma imagem
/// colada (Ctrl+V) sai como anexo PNG em vez de texto.
/// </summary>
internal sealed class WebInput : UserControl
{
    readonly TextBox box = new()
    {
        Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill,
        Font = Theme.Normal, BackColor = Theme.Surface, ForeColor = Theme.Text,
    };

    public event EventHandler? EnterPressed;
    public event Action<byte[], string>? ImagePasted;
    /// <summary>Clique dentro do campo.</summary>
    public event EventHandler? ContentClicked;

    public WebInput()
    {
        BackColor = Theme.Surface;
        box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.SuppressKeyPress = true;
                EnterPressed?.Invoke(this, EventArgs.Empty);
            }
            else if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                e.SuppressKeyPress = true;
                using var png = new MemoryStream();
                image.Save(png, ImageFormat.Png);
                ImagePasted?.Invoke(png.ToArray(), $"imagem_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            }
        };
        box.MouseDown += (_, _) => ContentClicked?.Invoke(this, EventArgs.Empty);
        Controls.Add(box);
    }

    public string InputText => box.Text;

    public bool ReadOnly { get => box.ReadOnly; set => box.ReadOnly = value; }

    public void ClearInput() => box.Clear();

    public void InsertAtCursor(string text) => box.SelectedText = text;

    /// <summary>O foco vai para a caixa de texto, não para o contêiner.</summary>
    public new bool Focus() => box.Focus();
}
