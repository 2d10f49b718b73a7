using System.Diagnostics;
using System.Text.RegularExpressions;
using IxleRix.Fone.Online;

namespace IxleRix.Fone.UI;

/// <summary>
/// Histórico de uma conversa: remetente, hora e texto de cada mensagem, a linha citada de uma resposta,
/// imagens ([img:nome:chave]), arquivos ([arq:…]) e áudios ([audio:…]) para salvar ou abrir, e figurinhas.
/// </summary>
internal sealed class MessageList : Panel
{
    static readonly Regex Marker = new(@"^\[(img|arq|audio):(.*):([^:\]]+)\]$");
    readonly ChatService chat;
    readonly Dictionary<string, Image> images = new();
    readonly HashSet<string> loading = new();

    /// <summary>Pede à janela que redesenhe a conversa aberta (quando uma imagem termina de chegar).</summary>
    public Action? RebuildCallback { get; set; }
    /// <summary>Clique no nome de quem enviou: id do usuário e nome.</summary>
    public event Action<int, string>? SenderClicked;
    public event Action<ChatMessage>? ReplyRequested;

    public MessageList(ChatService chat)
    {
        this.chat = chat;
        AutoScroll = true;
        BackColor = Theme.Background;
    }

    /// <summary>Texto de uma linha para a lista de conversas e avisos.</summary>
    public static string Preview(string text)
    {
        if (EmojiSet.StickerCode(text) != null) return "Figurinha";
        var lines = text.Split('\n').ToList();
        if (lines.Count > 1 && lines[0].StartsWith("> ")) lines.RemoveAt(0);
        return string.Join(" ", lines.Select(l => Marker.Match(l) is { Success: true } m
            ? (m.Groups[1].Value switch { "img" => "🖼 ", "arq" => "📄 ", _ => "🎙 " }) + m.Groups[2].Value : l));
    }

    public void PrecacheImage(string key, byte[] data)
    {
        try { images[key] = Image.FromStream(new MemoryStream(data)); } catch { }
    }

    public void Rebuild(string? key)
    {
        SuspendLayout();
        var old = Controls.Cast<Control>().ToList();
        Controls.Clear();
        foreach (var c in old) c.Dispose();
        AutoScrollPosition = Point.Empty;
        int width = ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 24, y = 10;
        foreach (var m in key == null ? [] : chat.Messages(key))
        {
            var bubble = Bubble(m, Math.Max(240, Math.Min(620, width * 3 / 4)));
            // As próprias mensagens ficam à direita.
            bubble.Location = new Point(m.Minha ? Math.Max(12, width + 12 - bubble.Width) : 12, y);
            Controls.Add(bubble);
            y = bubble.Bottom + 8;
        }
        var end = new Panel { Location = new Point(0, y), Size = new Size(1, 4) };
        Controls.Add(end);
        ResumeLayout();
        AutoScrollPosition = new Point(0, y);
    }

    Panel Bubble(ChatMessage m, int max)
    {
        var bubble = new Panel { BackColor = m.Minha ? Theme.AccentLight : Theme.Surface };
        int inner = max - 20, y = 8;
        void Add(Control c, int x = 10) { c.Location = new Point(x, y); bubble.Controls.Add(c); y = c.Bottom + 4; }

        var name = Line(m.Minha ? "Você" : m.DeNome, Theme.Bold, m.Minha ? Theme.Text : Theme.Accent, inner);
        if (!m.Minha) { name.Cursor = Cursors.Hand; name.Click += (_, _) => SenderClicked?.Invoke(m.De, m.DeNome); }
        Add(name);
        var when = Line(m.Quando.ToLocalTime().ToString(m.Quando.Date == DateTimeOffset.Now.Date ? "HH:mm" : "dd/MM HH:mm"), Theme.Small, Theme.MutedText, 100);
        when.Location = new Point(name.Right + 6, name.Top + 2);
        var reply = Line("Responder", Theme.Small, Theme.Accent, 100);
        reply.Cursor = Cursors.Hand;
        reply.Click += (_, _) => ReplyRequested?.Invoke(m);
        reply.Location = new Point(when.Right + 10, name.Top + 2);
        bubble.Controls.Add(when);
        bubble.Controls.Add(reply);

        if (EmojiSet.StickerCode(m.Texto) is { } sticker)
            Add(new PictureBox { Image = EmojiSet.StickerImage(sticker, 120), Size = new Size(120, 120) });
        else
        {
            var lines = m.Texto.Split('\n').ToList();
            // Resposta: a primeira linha "> Nome: texto" aparece como citação.
            if (lines.Count > 1 && lines[0].StartsWith("> "))
            {
                var quote = Line(lines[0].Substring(2), Theme.Small, Theme.MutedText, inner - 10);
                Add(new Panel { BackColor = Theme.Accent, Size = new Size(3, quote.Height) });
                quote.Location = new Point(16, y - quote.Height - 4);
                bubble.Controls.Add(quote);
                lines.RemoveAt(0);
            }
            var text = new List<string>();
            void Flush() { if (text.Count > 0) Add(Line(string.Join("\n", text), Theme.Normal, Theme.Text, inner)); text.Clear(); }
            foreach (string l in lines)
            {
                var a = Marker.Match(l);
                if (!a.Success) { text.Add(l); continue; }
                Flush();
                Add(Attachment(a.Groups[1].Value, a.Groups[2].Value, a.Groups[3].Value, inner));
            }
            Flush();
        }
        bubble.Size = new Size(Math.Min(max, bubble.Controls.Cast<Control>().Max(c => c.Right) + 10), y + 4);
        return bubble;
    }

    Control Attachment(string kind, string name, string key, int inner)
    {
        if (kind == "img")
        {
            if (!images.TryGetValue(key, out var image))
            {
                if (loading.Add(key)) _ = LoadImageAsync(key);
                return Line("🖼 Carregando " + name + "…", Theme.Small, Theme.MutedText, inner);
            }
            // Cabe em 320×220 sem distorcer; clique salva o original.
            float scale = Math.Min(1f, Math.Min(Math.Min(inner, 320) / (float)image.Width, 220f / image.Height));
            var picture = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand,
                Size = new Size(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))) };
            picture.Click += (_, _) => _ = SaveAsync(name, key);
            return picture;
        }
        // Nome do arquivo e os links numa linha só.
        var row = new Panel { BackColor = Color.Transparent };
        var parts = new List<Control> { Line((kind == "arq" ? "📄 " : "🎙 ") + name, Theme.Normal, Theme.Text, inner - 130) };
        if (kind == "audio") parts.Add(Link("Abrir", () => _ = OpenAsync(name, key)));
        parts.Add(Link("Salvar", () => _ = SaveAsync(name, key)));
        int x = 0;
        foreach (var c in parts) { c.Location = new Point(x, c is LinkLabel ? 2 : 0); row.Controls.Add(c); x = c.Right + 8; }
        row.Size = new Size(x, parts.Max(c => c.Bottom));
        return row;
    }

    static Label Line(string text, Font font, Color color, int maxWidth)
    {
        var size = TextRenderer.MeasureText(text.Length == 0 ? " " : text, font, new Size(maxWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        return new Label { Text = text, Font = font, ForeColor = color, UseMnemonic = false, BackColor = Color.Transparent,
            AutoSize = false, Size = new Size(Math.Min(maxWidth, size.Width + 6), size.Height + 2) };
    }

    static LinkLabel Link(string text, Action click)
    {
        var link = new LinkLabel { Text = text, Font = Theme.Small, LinkColor = Theme.Accent, Size = TextRenderer.MeasureText(text, Theme.Small) + new Size(4, 2) };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    async Task LoadImageAsync(string key)
    {
        var data = await chat.DownloadAsync(key);
        if (data != null) PrecacheImage(key, data);
        if (images.ContainsKey(key) && !IsDisposed) RebuildCallback?.Invoke();
    }

    async Task SaveAsync(string name, string key)
    {
        using var dialog = new SaveFileDialog { FileName = name, Title = "Salvar arquivo" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        var data = await chat.DownloadAsync(key);
        try
        {
            if (data == null) throw new IOException("O painel não devolveu o arquivo.");
            File.WriteAllBytes(dialog.FileName, data);
        }
        catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    // O áudio vai para a pasta temporária e abre no programa padrão do sistema.
    async Task OpenAsync(string name, string key)
    {
        var data = await chat.DownloadAsync(key);
        try
        {
            if (data == null) throw new IOException("O painel não devolveu o arquivo.");
            string path = Path.Combine(Path.GetTempPath(), key + "_" + name);
            File.WriteAllBytes(path, data);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
