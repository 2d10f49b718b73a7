/*
 * Runs the tray side of a user session against a background service reached through IpcClient.
 * Three WinForms timers drive the work. Every 2 s a status request feeds StatusReceived, the
 * remote-access UI and any pending notices. Every 3 s a reconnect is tried while disconnected, and
 * every 30 s the monitor list is reported. Pushed IPC events are marshalled to the UI thread
 * through Post and dispatched by their "event" name. Notices from polling and from events share
 * one set of seen ids, and at most one notice window is open at a time; nothing starts until Start
 * is called.
 */
using System.Security.Principal;
using System.Text.Json.Nodes;

namespace IxleRix.Tray.UI;

/// <summary>
/// Orquestra o ícone da bandeja da sessão do usuário: consulta o serviço por IPC, executa
/// comandos que exigem sessão interativa (VNC/SIP, menu, atualização) e repassa eventos
/// (aviso, confirmação, atualização pronta) para a interface.
/// </summary>
internal sealed class DomainHost : IDisposable
{
    private readonly IpcClient _ipc = new();
    private readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = 2000 };
    private readonly System.Windows.Forms.Timer _monitoresTimer = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer _reconnectTimer = new() { Interval = 3000 };
    private readonly System.Windows.Forms.Control _ui; // para marshal de eventos para a thread de UI
    /// <summary>
    /// The notice window now on screen, cleared by its FormClosed handler; ShowNotice won't open
    /// another while this is set and not disposed.
    /// </summary>
    private NoticePopupForm? _activeNotice;
    /// <summary>
    /// MinValue makes the first monitor report always log, since the elapsed time is then far over
    /// 60 s.
    /// </summary>
    private DateTime _monitoresUltimoLog = DateTime.MinValue;
    /// <summary>
    /// Replaced by any non-empty url field in a status reply and handed to PanelLoginForm as its
    /// starting address.
    /// </summary>
    private string _currentUrl = "https://painel.example";
    /// <summary>
    /// Notice ids already handled, shared by the polling path and the event path so a notice
    /// arriving both ways is shown once; an id is removed again when its notice is turned away
    /// because another window is open.
    /// </summary>
    private readonly HashSet<int> _seenNotices = new();

    // HttpClient reutilizado para baixar imagens de aviso antes de exibir
    private static readonly System.Net.Http.HttpClient _imgHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Computed once at construction, so later elevation changes in the session aren't seen.
    /// </summary>
    public bool IsAdmin { get; } = IsCurrentUserAdmin();
    public bool ServiceConnected => _ipc.Connected;

    public event Action<JsonObject>? StatusReceived;
    public event Action? ServiceOffline;
    public event Action<string, string>? Balloon; // título, mensagem

    /// <summary>
    /// Only wires handlers; no timer runs and no connection is attempted until Start.
    /// </summary>
    public DomainHost(System.Windows.Forms.Control ui)
    {
        _ui = ui;
        _ipc.EventReceived += OnIpcEvent;
        // This handler only reports a drop; the second ConnectionChanged handler below reacts to a
        // successful connect.
        _ipc.ConnectionChanged += () =>
        {
            if (!_ipc.Connected)
                Post(() => ServiceOffline?.Invoke());
        };
        _statusTimer.Tick += async (_, _) => await RefreshStatus();
        _reconnectTimer.Tick += async (_, _) =>
        {
            // Checking Connected first keeps a live connection from being re-opened every 3 s.
            if (!_ipc.Connected) await _ipc.ConnectAsync(TimeSpan.FromSeconds(2));
        };
        _monitoresTimer.Tick += async (_, _) => await EnviarMonitoresAsync();
        // Sends the monitor list right after each connect instead of waiting up to 30 s for the
        // next tick.
        _ipc.ConnectionChanged += async () =>
        {
            if (_ipc.Connected) await EnviarMonitoresAsync();
        };
    }

    public void Start()
    {
        _statusTimer.Start();
        _reconnectTimer.Start();
        _monitoresTimer.Start();
        // Fire-and-forget first connect with a 3 s limit; if it fails, the reconnect timer keeps
        // retrying.
        _ = _ipc.ConnectAsync(TimeSpan.FromSeconds(3));
    }

    private static bool IsCurrentUserAdmin()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            // Under UAC an administrator's filtered token isn't in the Administrators role, so
            // this check alone misses such users.
            if (new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator))
                return true;
            // Token filtrado pelo UAC: checa o tipo de elevação do token
            int elevation = 0, len;
            // Reads a 4-byte value into an int; a failed call yields false and counts as not
            // admin.
            bool ok = GetTokenInformation(id.Token, 18 /*TokenElevationType*/, out elevation, 4, out len);
            return ok && elevation == 3; // TokenElevationTypeFull
        }
        catch { return false; }
    }

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr token, int infoClass, out int info, int infoLength, out int returnLength);

    /// <summary>
    /// Queues the action on the UI thread without waiting; it is silently dropped if the control
    /// has no handle yet or is disposed, and exceptions from BeginInvoke are swallowed.
    /// </summary>
    private void Post(Action a)
    {
        try
        {
            if (_ui.IsHandleCreated && !_ui.IsDisposed) _ui.BeginInvoke(a);
        }
        catch { }
    }

    private async Task RefreshStatus()
    {
        if (!_ipc.Connected)
        {
            ServiceOffline?.Invoke();
            return;
        }
        // A null reply is reported as offline, just like a disconnected client.
        var r = await _ipc.RequestAsync(new JsonObject { ["cmd"] = "status" }, TimeSpan.FromSeconds(3));
        if (r is null)
        {
            ServiceOffline?.Invoke();
            return;
        }
        // Only a non-empty string replaces the stored URL, so a missing or empty field keeps the
        // last known one.
        if (r["url"]?.GetValue<string>() is { Length: > 0 } u) _currentUrl = u;
        // Each consumer has its own try, so a failing subscriber can't stop the remote UI or the
        // notices from updating.
        try
        {
            StatusReceived?.Invoke(r);
        }
        catch { }
        try
        {
            RemoteUi.ApplyStatus(r["remoto"] as JsonObject, _ipc);
        }
        catch { }
        ShowPendingNotices(r["notices"] as JsonArray);
    }

    /// <summary>
    /// Mostra avisos pendentes trazidos pelo status polling (independente de vir por evento IPC),
    /// evitando o caso de avisos presos na fila por falha de marshal.
    /// </summary>
    private void ShowPendingNotices(JsonArray? notices)
    {
        if (notices is null) return;
        foreach (var n in notices)
        {
            try
            {
                // Entries without an id, or with id 0, are skipped, so 0 can't serve as a real
                // notice id.
                var id = n?["id"]?.GetValue<int>() ?? 0;
                if (id == 0 || _seenNotices.Contains(id)) continue;
                // Marked seen before ShowNotice so the same id arriving by event is ignored;
                // ShowNotice unmarks it if it can't open a window.
                _seenNotices.Add(id);
                ShowNotice(
                    id,
                    n!["tipo"]?.GetValue<string>() ?? "",
                    n["titulo"]?.GetValue<string>() ?? "",
                    n["mensagem"]?.GetValue<string>() ?? "",
                    n["imagem_url"]?.GetValue<string>() ?? "",
                    n["assinatura"]?.GetValue<string>() ?? "",
                    n["ordem_slide"]?.GetValue<string>() ?? "");
            }
            catch { }
        }
    }

    private async Task EnviarMonitoresAsync()
    {
        if (!_ipc.Connected) return;
        try
        {
            // diag is used only in the throttled log line below.
            var lista = Monitores.Enumerar(out var diag);
            await _ipc.RequestAsync(new JsonObject
            {
                ["cmd"] = "report_monitores",
                ["lista"] = lista,
            }, TimeSpan.FromSeconds(3));

            // Log de diagnóstico: 1ª vez e depois a cada 60s
            if ((DateTime.UtcNow - _monitoresUltimoLog).TotalSeconds >= 60)
            {
                // With the 30 s timer, sends at 0, 30 and 60 s log at 0 and 60 s, so about every
                // second report is logged; reconnect-triggered sends count too.
                _monitoresUltimoLog = DateTime.UtcNow;
                TrayLog($"Monitores enviados: {lista.Count} | diag=[{diag}]", "");
            }
        }
        catch { }
    }

    private void OnIpcEvent(JsonObject evt)
    {
        Post(() =>
        {
            // Runs on the UI thread via Post; unknown event names match no branch and are ignored.
            var type = evt["event"]?.GetValue<string>() ?? "";
            if (type == "notice")
            {
                var id = evt["id"]?.GetValue<int>() ?? 0;
                if (id == 0 || _seenNotices.Contains(id)) return;
                _seenNotices.Add(id);
                ShowNotice(
                    id,
                    evt["tipo"]?.GetValue<string>() ?? "",
                    evt["titulo"]?.GetValue<string>() ?? "",
                    evt["mensagem"]?.GetValue<string>() ?? "",
                    evt["imagem_url"]?.GetValue<string>() ?? "",
                    evt["assinatura"]?.GetValue<string>() ?? "",
                    evt["ordem_slide"]?.GetValue<string>() ?? "");
            }
            else if (type == "update_ready")
            {
                var ver = evt["versao"]?.GetValue<string>() ?? "";
                Balloon?.Invoke("RalvimexSip Domain", $"Atualização {ver} baixada. Ela será instalada automaticamente.");
            }
            else if (type == "remote_consent_request")
            {
                RemoteUi.ShowConsent(evt, _ipc);
            }
            else if (type == "remote_consent_cancel")
            {
                // An absent uid is passed on as an empty string.
                RemoteUi.CancelConsent(evt["uid"]?.GetValue<string>() ?? "");
            }
            else if (type == "remote_banner")
            {
                RemoteUi.ApplyStatus(evt["payload"] as JsonObject, _ipc);
            }
            else if (type.StartsWith("do_", StringComparison.Ordinal))
            {
                // Commands prefixed do_ run on the thread pool, not the UI thread, and the task
                // isn't awaited, so their failures never reach this handler.
                var payload = evt["payload"] as JsonObject ?? new JsonObject();
                Task.Run(() => TrayCommands.Execute(type, payload));
            }
        });
    }

    /// <summary>
    /// async void: callers can't await it or catch its errors, and control returns to them at the
    /// first await during the image download.
    /// </summary>
    private async void ShowNotice(int id, string tipo, string titulo, string mensagem, string imagemUrl = "", string assinatura = "", string ordemSlide = "")
    {
        // Só um aviso modal por vez na tela
        if (_activeNotice is not null && !_activeNotice.IsDisposed)
        {
            _seenNotices.Remove(id); // permite reexibir quando a janela atual fechar
            return;
        }

        bool temImagem = !string.IsNullOrWhiteSpace(imagemUrl);
        bool temMensagem = !string.IsNullOrWhiteSpace(mensagem);
        bool imagemSozinha = temImagem && !temMensagem;
        bool imagemSlide = temImagem && temMensagem
            && string.Equals(ordemSlide, "imagem", StringComparison.OrdinalIgnoreCase);

        // Imagem sozinha ou rotação começando pela imagem: damos uma janela maior
        // para baixar a imagem antes de abrir o aviso.
        Image? preloaded = null;
        if (temImagem)
        {
            // Example: an image with an empty message gets 15 s; an image plus a message with
            // ordemSlide "Imagem" (case ignored) also gets 15 s; an image plus a message with any
            // other order gets 2 s.
            var timeout = (imagemSozinha || imagemSlide) ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(2);
            try { preloaded = await PreDownloadImagemAsync(imagemUrl, timeout); }
            catch (Exception ex) { TrayLog($"pre-download falhou", imagemUrl, ex); }
        }

        // Reaplica proteção de aviso único após await, porque outro aviso pode ter chegado enquanto baixava.
        if (_activeNotice is not null && !_activeNotice.IsDisposed)
        {
            _seenNotices.Remove(id);
            return;
        }

        // preloaded is null when the download failed or timed out; the form also receives the URL
        // itself.
        var form = new NoticePopupForm(id, tipo, titulo, mensagem, imagemUrl, assinatura, ordemSlide, preloaded);
        _activeNotice = form;
        // The ack sends back the id the form reports; the service's reply isn't checked.
        form.Confirmed += async nid =>
        {
            await _ipc.RequestAsync(new JsonObject { ["cmd"] = "notice_ack", ["id"] = nid }, TimeSpan.FromSeconds(3));
        };
        // Clearing the field lets a notice whose id was unmarked be shown on a later status poll.
        form.FormClosed += (_, _) => _activeNotice = null;
        try { form.Show(); } catch { }
    }

    private static async Task<Image?> PreDownloadImagemAsync(string url, TimeSpan timeout)
    {
        // The token covers both the request and reading the body, so the timeout bounds the whole
        // download.
        using var cts = new System.Threading.CancellationTokenSource(timeout);
        try
        {
            using var resp = await _imgHttp.GetAsync(url, cts.Token).ConfigureAwait(false);
            // Any non-success status is logged with its numeric code and yields no image.
            if (!resp.IsSuccessStatusCode) { TrayLog($"pre-download HTTP {(int)resp.StatusCode}", url); return null; }
            var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            if (bytes is null || bytes.Length == 0) { TrayLog("pre-download bytes vazios", url); return null; }
            using var ms = new MemoryStream(bytes);
            // Image.FromStream needs its stream open for the image's lifetime; copying into a new
            // Bitmap lets both the stream and the temporary image be disposed here.
            using var tmp = Image.FromStream(ms);
            return new Bitmap(tmp); // desacopla do stream antes dispose
        }
        catch (Exception ex)
        {
            TrayLog("pre-download exceção", url, ex);
            return null;
        }
    }

    /// <summary>Log mínimo em %TEMP% — útil para diagnosticar imagens de aviso que não carregam.</summary>
    internal static void TrayLog(string op, string url, Exception? ex = null)
    {
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElmeRio.log");
            // The timestamp uses local time, not UTC.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {op}";
            if (url.Length > 0) line += " url=" + url;
            if (ex is not null) line += $" err={ex.GetType().Name}: {ex.Message}";
            // One line is appended per call; any I/O error is swallowed so logging never breaks
            // the caller.
            System.IO.File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { }
    }

    public bool OpenPanelLogin(System.Windows.Forms.IWin32Window owner)
    {
        // The admin check comes before the service check, so non-admins get that message even when
        // the service is down.
        if (!IsAdmin)
        {
            System.Windows.Forms.MessageBox.Show(owner, "Somente um administrador do Windows pode conectar este computador ao painel.",
                "RalvimexSip Domain", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return false;
        }
        if (!_ipc.Connected)
        {
            System.Windows.Forms.MessageBox.Show(owner, "O serviço IxleRixSvc não está em execução.",
                "RalvimexSip Domain", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return false;
        }
        // The dialog gets the IPC client and the URL last seen in status; only an OK result counts
        // as success.
        using var form = new PanelLoginForm(_ipc, _currentUrl);
        if (form.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;
        Balloon?.Invoke("RalvimexSip Domain", "Conectado ao painel.");
        // Refreshes at once so the new connection state shows without waiting for the next poll;
        // the task isn't awaited.
        _ = RefreshStatus();
        return true;
    }

    public async Task CheckUpdate(System.Windows.Forms.IWin32Window owner)
    {
        if (!_ipc.Connected)
        {
            System.Windows.Forms.MessageBox.Show(owner, "Serviço indisponível.", "RalvimexSip Domain", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        // The reply is ignored, so the balloon below appears even if the request got no answer.
        await _ipc.RequestAsync(new JsonObject { ["cmd"] = "check_update" }, TimeSpan.FromSeconds(5));
        Balloon?.Invoke("RalvimexSip Domain", "Verificação de atualização agendada. Se houver versão nova, o serviço atualiza automaticamente.");
    }

    /// <summary>
    /// Stops the three timers and disposes the IPC client, ignoring any error from it.
    /// </summary>
    public void Dispose()
    {
        _statusTimer.Stop();
        _reconnectTimer.Stop();
        _monitoresTimer.Stop();
        try { _ipc.Dispose(); } catch { }
    }
}
