using System.Text.Json.Nodes;

namespace IxleRix.Tray.UI;

/// <summary>
/// Suporte remoto na sessão do usuário: pergunta se o técnico pode acessar o computador
/// (evento remote_consent_request) e mostra a faixa de sessão ativa (status "remoto" ou evento
/// remote_banner). Tudo roda na thread de UI.
/// </summary>
internal static class RemoteUi
{
    private static readonly Dictionary<string, Form> _pedidos = new();
    private static Form? _banner;
    private static Label? _bannerTexto;

    /// <summary>
    /// Evento: uid, tecnico e, se houver, tempo_limite em segundos. A resposta vai ao serviço
    /// uma vez só; fechar a janela ou deixar o tempo acabar conta como recusa.
    /// </summary>
    public static void ShowConsent(JsonObject evt, IpcClient ipc)
    {
        string uid = evt["uid"]?.GetValue<string>() ?? "";
        string tecnico = evt["tecnico"]?.GetValue<string>() ?? "";
        int segundos = evt["tempo_limite"]?.GetValue<int>() ?? 0;
        if (uid.Length == 0 || _pedidos.ContainsKey(uid)) return;

        var form = new Form
        {
            Text = "Suporte remoto - RalvimexSip Domain",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            TopMost = true,
            ClientSize = new Size(440, 190),
            BackColor = Color.White,
        };
        var pergunta = new Label
        {
            Location = new Point(20, 18), Size = new Size(400, 80),
            Font = new Font(form.Font.FontFamily, 11f),
            Text = $"O técnico {(tecnico.Length > 0 ? tecnico : "do suporte")} está pedindo para acessar este computador remotamente.\n\nVocê permite o acesso?",
        };
        var prazo = new Label { Location = new Point(20, 104), Size = new Size(400, 20), ForeColor = Color.DimGray };
        var permitir = new Button { Text = "Permitir", Location = new Point(216, 136), Size = new Size(100, 34), BackColor = Color.FromArgb(0, 140, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var recusar = new Button { Text = "Recusar", Location = new Point(324, 136), Size = new Size(100, 34), FlatStyle = FlatStyle.Flat };
        form.Controls.AddRange(new Control[] { pergunta, prazo, permitir, recusar });
        form.CancelButton = recusar;

        bool respondido = false;
        async void Responder(bool aceito)
        {
            if (respondido) return;
            respondido = true;
            form.Close();
            await ipc.RequestAsync(new JsonObject
            {
                ["cmd"] = "remote_consent_resposta",
                ["uid"] = uid,
                ["aceito"] = aceito,
            }, TimeSpan.FromSeconds(5));
        }
        permitir.Click += (_, _) => Responder(true);
        recusar.Click += (_, _) => Responder(false);

        var relogio = new System.Windows.Forms.Timer { Interval = 1000 };
        if (segundos > 0)
        {
            var fim = DateTime.UtcNow.AddSeconds(segundos);
            void Atualiza()
            {
                int resta = (int)Math.Ceiling((fim - DateTime.UtcNow).TotalSeconds);
                if (resta <= 0) { Responder(false); return; }
                prazo.Text = $"Sem resposta em {resta} s, o acesso será recusado.";
            }
            relogio.Tick += (_, _) => Atualiza();
            Atualiza();
            relogio.Start();
        }
        form.FormClosed += (_, _) =>
        {
            relogio.Dispose();
            // Fechada pelo X ainda pendente: é uma recusa (CancelConsent tira o pedido antes de fechar).
            if (_pedidos.Remove(uid)) Responder(false);
        };
        _pedidos[uid] = form;
        form.Show();
    }

    /// <summary>O serviço desistiu do pedido (técnico cancelou ou expirou): fecha sem responder.</summary>
    public static void CancelConsent(string uid)
    {
        if (!_pedidos.TryGetValue(uid, out var form)) return;
        _pedidos.Remove(uid);
        form.Close();
    }

    /// <summary>
    /// remoto = {ativo, tecnico}: com sessão ativa mostra a faixa no topo da tela principal,
    /// com quem está conectado e um botão que pede ao serviço para encerrar; sem, esconde.
    /// </summary>
    public static void ApplyStatus(JsonObject? remoto, IpcClient ipc)
    {
        bool ativo = remoto?["ativo"]?.GetValue<bool>() ?? false;
        if (!ativo)
        {
            _banner?.Close();
            return;
        }
        string tecnico = remoto!["tecnico"]?.GetValue<string>() ?? "";
        if (_banner is null || _banner.IsDisposed) CriarBanner(ipc);
        _bannerTexto!.Text = $"Suporte remoto em andamento: {(tecnico.Length > 0 ? tecnico : "um técnico")} está conectado a este computador.";
        if (!_banner!.Visible) _banner.Show();
    }

    private static void CriarBanner(IpcClient ipc)
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        var banner = new Form
        {
            Text = "Suporte remoto",
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = true,
            BackColor = Color.FromArgb(200, 40, 40),
            Size = new Size(Math.Min(640, area.Width), 40),
            Padding = new Padding(12, 6, 6, 6),
        };
        banner.Location = new Point(area.Left + (area.Width - banner.Width) / 2, area.Top);
        var texto = new Label
        {
            Dock = DockStyle.Fill, ForeColor = Color.White, AutoEllipsis = true,
            Font = new Font(banner.Font.FontFamily, 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
        };
        var encerrar = new Button { Dock = DockStyle.Right, Width = 140, Text = "Encerrar sessão", BackColor = Color.White, FlatStyle = FlatStyle.Flat };
        encerrar.Click += async (_, _) =>
        {
            encerrar.Enabled = false;
            var r = await ipc.RequestAsync(new JsonObject { ["cmd"] = "remote_encerrar" }, TimeSpan.FromSeconds(5));
            if (r?["ok"]?.GetValue<bool>() == true) banner.Close();
            else encerrar.Enabled = true;
        };
        banner.Controls.Add(texto);
        banner.Controls.Add(encerrar);
        banner.FormClosed += (_, _) => { if (_banner == banner) { _banner = null; _bannerTexto = null; } };
        _banner = banner;
        _bannerTexto = texto;
    }
}
