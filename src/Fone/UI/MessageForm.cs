namespace IxleRix.Fone.UI;

/// <summary>Conversa por mensagens SIP (MESSAGE) com um número.</summary>
sealed class MessageForm : Form
{
    readonly string number;
    readonly Func<string, string, bool> send;
    readonly RichTextBox log;
    readonly TextBox input;

    public MessageForm(string number, string display, Func<string, string, bool> send)
    {
        this.number = number;
        this.send = send;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = display == number ? "Mensagens — " + number : $"Mensagens — {display} ({number})";
        Font = Theme.Normal;
        BackColor = Theme.Background;
        Icon = Theme.MakeAppIcon(Theme.Accent, 32);
        ClientSize = new Size(360, 440);
        MinimumSize = new Size(280, 300);
        StartPosition = FormStartPosition.CenterScreen;

        log = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Surface,
        };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), BackColor = Theme.Background };
        input = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "Mensagem (Enter envia)" };
        input.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            Send();
        };
        var sendBtn = Ui.Primary("Enviar", Glyph.Check);
        sendBtn.Dock = DockStyle.Right;
        sendBtn.Width = 80;
        sendBtn.Click += (_, _) => Send();
        bottom.Controls.Add(input);
        bottom.Controls.Add(sendBtn);
        Controls.Add(log);
        Controls.Add(bottom);
        ResumeLayout(false);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        input.Select();
    }

    /// <summary>Uma mensagem na conversa: nome e hora na cor dada, o texto embaixo.</summary>
    public void Append(string name, string text, Color color)
    {
        log.SelectionStart = log.TextLength;
        log.SelectionFont = Theme.Bold;
        log.SelectionColor = color;
        log.AppendText($"{name}  {DateTime.Now:HH:mm}\n");
        log.SelectionFont = Theme.Normal;
        log.SelectionColor = Theme.Text;
        log.AppendText(text + "\n\n");
        log.ScrollToCaret();
    }

    void Send()
    {
        string text = input.Text.Trim();
        if (text.Length == 0) return;
        input.Clear();
        Append("Você", text, Theme.Accent);
        if (!send(number, text))
            Append("Aviso", "A mensagem não foi enviada (sem registro ou destino inválido).", Theme.Red);
    }
}
