using System.Text.Json.Nodes;

namespace IxleRix.Tray.UI;

/// <summary>
/// Conecta este computador ao painel: endereço, login e senha vão ao serviço (painel_login), que
/// faz o login e guarda a sessão. Erro: mostra o texto do serviço e continua aberta; sucesso: OK.
/// </summary>
internal sealed class PanelLoginForm : Form
{
    private readonly IpcClient _ipc;
    private readonly TextBox _url, _login, _senha;
    private readonly Label _erro;
    private readonly Button _conectar;

    public PanelLoginForm(IpcClient ipc, string url)
    {
        _ipc = ipc;
        Text = "Conectar ao painel - RalvimexSip Domain";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(400, 290);
        BackColor = Color.White;

        int y = 16;
        TextBox Campo(string rotulo, string valor)
        {
            Controls.Add(new Label { Text = rotulo, Location = new Point(20, y), AutoSize = true, ForeColor = Color.DimGray });
            var box = new TextBox { Text = valor, Location = new Point(20, y + 20), Width = 360 };
            Controls.Add(box);
            y += 56;
            return box;
        }
        _url = Campo("Endereço do painel", url);
        _login = Campo("Login", "");
        _senha = Campo("Senha", "");
        _senha.UseSystemPasswordChar = true;

        _erro = new Label { Location = new Point(20, y), Size = new Size(360, 36), ForeColor = Color.FromArgb(200, 40, 40) };
        _conectar = new Button { Text = "Conectar", Location = new Point(194, y + 44), Size = new Size(90, 30) };
        var cancelar = new Button { Text = "Cancelar", Location = new Point(290, y + 44), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };
        _conectar.Click += async (_, _) => await Conectar();
        Controls.AddRange(new Control[] { _erro, _conectar, cancelar });
        AcceptButton = _conectar;
        CancelButton = cancelar;
        Shown += (_, _) => _login.Focus();
    }

    private async Task Conectar()
    {
        _erro.Text = "";
        _conectar.Enabled = false;
        // O serviço fala com o painel, por isso o tempo de espera é maior que o dos outros pedidos.
        var r = await _ipc.RequestAsync(new JsonObject
        {
            ["cmd"] = "painel_login",
            ["url"] = _url.Text.Trim(),
            ["login"] = _login.Text.Trim(),
            ["senha"] = _senha.Text,
        }, TimeSpan.FromSeconds(30));
        if (IsDisposed) return;
        _conectar.Enabled = true;
        if (r is null)
            _erro.Text = "O serviço IxleRixSvc não respondeu.";
        else if (r["ok"]?.GetValue<bool>() == true)
            DialogResult = DialogResult.OK;
        else
        {
            _erro.Text = r["erro"]?.GetValue<string>() is { Length: > 0 } e ? e : "Não foi possível conectar ao painel.";
            _senha.SelectAll();
            _senha.Focus();
        }
    }
}
