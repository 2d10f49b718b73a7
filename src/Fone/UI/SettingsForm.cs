using System.Text.Json;
using IxleRix.Fone.Audio;
using IxleRix.Fone.Core;

namespace IxleRix.Fone.UI;

/// <summary>
/// Configurações em abas (áudio, chamadas, encaminhamento, rede, janela e, com o painel, avisos).
/// Tudo é editado numa cópia: Cancelar não muda nada, OK entrega a cópia em Result.
/// </summary>
sealed class SettingsForm : DialogForm
{
    public AppSettings Result { get; }

    public SettingsForm(AppSettings settings, int tab, bool loggedIn, bool canSeeTeam) : base("Configurações", 440, 480)
    {
        var s = Result = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings))!;
        var tabs = new TabControl();
        void Page(string title, TableLayoutPanel grid)
        {
            var page = new TabPage(title) { BackColor = Theme.Background, AutoScroll = true };
            page.Controls.Add(grid);
            tabs.TabPages.Add(page);
        }

        var audio = Grid();
        DeviceRow(audio, "Microfone", AudioEngine.InputDevices(), s.MicDevice, v => s.MicDevice = v);
        DeviceRow(audio, "Alto-falante", AudioEngine.OutputDevices(), s.SpeakerDevice, v => s.SpeakerDevice = v);
        DeviceRow(audio, "Tocar campainha em", AudioEngine.OutputDevices(), s.RingDevice, v => s.RingDevice = v);
        PathRow(audio, "Arquivo de toque", s.RingtoneFile, v => s.RingtoneFile = v, folder: false);
        NumberRow(audio, "Volume do toque (%)", s.RingVolume, 0, 100, v => s.RingVolume = v);
        CodecRow(audio, s);
        Page("Áudio", audio);

        var calls = Grid();
        FlagRow(calls, "Atendimento automático", s.AutoAnswer, v => s.AutoAnswer = v);
        NumberRow(calls, "Atender após (s)", s.AutoAnswerDelay, 0, 60, v => s.AutoAnswerDelay = v);
        FlagRow(calls, "Uma chamada por vez (ocupado para as demais)", s.SingleCallMode, v => s.SingleCallMode = v);
        FlagRow(calls, "Recusar todas as chamadas recebidas", s.DenyIncoming, v => s.DenyIncoming = v);
        FlagRow(calls, "Não perturbe", s.DoNotDisturb, v =>
        {
            // mudado aqui, o "não perturbe" passa a ser do usuário
            if (v != s.DoNotDisturb) s.AutoDndReason = DndAutoReason.None;
            s.DoNotDisturb = v;
        });
        FlagRow(calls, "Tocar os tons do teclado", s.LocalDtmfTones, v => s.LocalDtmfTones = v);
        FlagRow(calls, "Gravar todas as chamadas", s.AutoRecord, v => s.AutoRecord = v);
        PathRow(calls, "Pasta das gravações", s.RecordingFolder, v => s.RecordingFolder = v, folder: true);
        Page("Chamadas", calls);

        var forward = Grid();
        ChoiceRow(forward, "Encaminhar", new[] { "Desligado", "Sempre", "Ocupado", "SemResposta" }, s.ForwardMode, v => s.ForwardMode = v);
        TextRow(forward, "Para o número", s.ForwardNumber, v => s.ForwardNumber = v);
        NumberRow(forward, "Sem resposta após (s)", s.ForwardNoAnswerSeconds, 5, 120, v => s.ForwardNoAnswerSeconds = v);
        Page("Encaminhamento", forward);

        var network = Grid();
        NumberRow(network, "Porta SIP local", s.SipPort, 1, 65535, v => s.SipPort = v);
        NumberRow(network, "Portas RTP de", s.RtpPortStart, 1024, 65535, v => s.RtpPortStart = v);
        NumberRow(network, "até", s.RtpPortEnd, 1024, 65535, v => s.RtpPortEnd = v);
        FlagRow(network, "Gravar registro SIP (sip.log)", s.EnableLog, v => s.EnableLog = v);
        Page("Rede", network);

        var window = Grid();
        FlagRow(window, "Sempre visível", s.AlwaysOnTop, v => s.AlwaysOnTop = v);
        FlagRow(window, "Mostrar a janela ao receber chamada", s.BringToFrontOnIncoming, v => s.BringToFrontOnIncoming = v);
        FlagRow(window, "Abrir links tel:, sip: e callto: neste telefone", s.HandleTelLinks, v => s.HandleTelLinks = v);
        Page("Janela", window);

        if (loggedIn || canSeeTeam)
        {
            var notices = Grid();
            if (loggedIn)
            {
                FlagRow(notices, "Som nas mensagens do chat", s.ChatSound, v => s.ChatSound = v);
                FlagRow(notices, "Avisar mensagens diretas", s.NotifyChatDirect, v => s.NotifyChatDirect = v);
                FlagRow(notices, "Avisar mensagens do departamento", s.NotifyChatDepartment, v => s.NotifyChatDepartment = v);
                FlagRow(notices, "Avisar mensagens do canal geral", s.NotifyChatGeneral, v => s.NotifyChatGeneral = v);
            }
            if (canSeeTeam)
                FlagRow(notices, "Avisar mudanças de status da equipe", s.NotifyTeamStatus, v => s.NotifyTeamStatus = v);
            Page("Avisos", notices);
        }
        SetContent(tabs);
        tabs.SelectedIndex = Math.Clamp(tab, 0, tabs.TabCount - 1);
    }

    void DeviceRow(TableLayoutPanel grid, string label, IEnumerable<string> devices, string value, Action<string> set)
    {
        // "" é o dispositivo padrão do sistema
        const string standard = "(padrão do sistema)";
        var names = new[] { standard }.Concat(devices).Distinct().ToList();
        if (value.Length > 0 && !names.Contains(value)) names.Add(value);
        var box = Row(grid, label, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        box.Items.AddRange(names.ToArray());
        box.SelectedItem = value.Length > 0 ? value : standard;
        Apply.Add(() => set(box.SelectedIndex == 0 ? "" : (string)box.SelectedItem!));
    }

    void PathRow(TableLayoutPanel grid, string label, string value, Action<string> set, bool folder)
    {
        var host = Row(grid, label, new Panel { Height = 24 });
        var box = new TextBox { Text = value, Dock = DockStyle.Fill };
        var browse = new Button { Text = "...", Dock = DockStyle.Right, Width = 30 };
        browse.Click += (_, _) =>
        {
            if (folder)
            {
                using var dlg = new FolderBrowserDialog { SelectedPath = box.Text };
                if (dlg.ShowDialog(this) == DialogResult.OK) box.Text = dlg.SelectedPath;
            }
            else
            {
                using var dlg = new OpenFileDialog { Filter = "Áudio (*.wav;*.mp3)|*.wav;*.mp3|Todos|*.*" };
                if (dlg.ShowDialog(this) == DialogResult.OK) box.Text = dlg.FileName;
            }
        };
        host.Controls.Add(box);
        host.Controls.Add(browse);
        Apply.Add(() => set(box.Text.Trim()));
    }

    /// <summary>Codecs marcados, na ordem de preferência da lista (subir/descer).</summary>
    void CodecRow(TableLayoutPanel grid, AppSettings s)
    {
        var host = Row(grid, "Codecs", new Panel { Height = 70 });
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        foreach (string codec in s.Codecs.Concat(new[] { "G722", "PCMA", "PCMU" }).Distinct())
            list.Items.Add(codec, s.Codecs.Contains(codec));
        var moves = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 70, FlowDirection = FlowDirection.TopDown };
        foreach (var (text, step) in new[] { ("Subir", -1), ("Descer", 1) })
        {
            var move = new Button { Text = text, Size = new Size(64, 28), Margin = new Padding(4, 0, 0, 4) };
            move.Click += (_, _) =>
            {
                int i = list.SelectedIndex, j = i + step;
                if (i < 0 || j < 0 || j >= list.Items.Count) return;
                object item = list.Items[i];
                bool on = list.GetItemChecked(i);
                list.Items.RemoveAt(i);
                list.Items.Insert(j, item);
                list.SetItemChecked(j, on);
                list.SelectedIndex = j;
            };
            moves.Controls.Add(move);
        }
        host.Controls.Add(list);
        host.Controls.Add(moves);
        Apply.Add(() => s.Codecs = list.CheckedItems.Cast<string>().ToList());
    }
}
