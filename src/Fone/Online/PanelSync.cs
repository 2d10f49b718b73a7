using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using IxleRix.Fone.Core;
using IxleRix.Tray;

namespace IxleRix.Fone.Online;

public sealed class PanelSync : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    internal static JsonSerializerOptions JsonOptions => Json;

    // Fila máxima e lote por sincronismo.
    private const int MaxQueued = 5000;
    private const int BatchSize = 100;

    private readonly PanelState state = Storage.Load<PanelState>("panel.json");
    private readonly PanelQueue queue = Storage.Load<PanelQueue>("panel_queue.json");

    private readonly System.Windows.Forms.Timer timer = new();
    private readonly IpcClient ipc = new();
    private bool syncing;
    private bool again;
    private int intervalSeconds = 10;
    private string userName = "";
    private string login = "";
    private bool loggedIn;
    private string url = "https://panel.example";
    private string webUrl = "";
    private string perfil = "";
    // Veredito atual de "foi atendida quando ninguém devia ter sido avisado" —
    // a própria resposta do painel (apontar Atendida, admin com o botão,
    // ou desfazer), não o campo Atendida_por.
    public bool ForaDeEscala { get; private set; }
    public event Action<bool>? ForaDeEscalaChanged;

    public string LastError { get; private set; } = "";

    public event Action? StatusChanged;
    public event Action<bool>? LoggedInChanged;

    // Controle acordado com o painel (DND, resposta automática, rev) mudou — grava a config local.
    public event Action<bool, bool>? ControlChanged;

    // Contatos e departamentos da empresa chegaram do painel.
    public event Action<List<Contact>, List<Department>>? ContactsChanged;

    // O bloco SIP da conexão chegou (ou mudou): ramal, servidor, senha.
    public event Action<SipProvision?>? ProvisionChanged;
    public event Action<List<TeamMember>?>? TeamChanged;

    // O painel reclassificou chamadas recentes (uid, tipo novo + quem atendeu, se era perdida) — o histórico local atualiza.
    public event Action<List<(string Uid, string Kind, string CanalAtendimento)>>? CallsReclassified;

    // A mesa de atendimento deve considerar que o horário do cliente é diferente.
    public event Action<string, string>? ScheduleChanged;

    /// <summary>
    /// The pattern `is "admin" or "supervisor"` binds to `perfil` only, so this reads LoggedIn
    /// &amp;&amp; (perfil is admin or supervisor).
    /// </summary>
    public bool CanSeeTeam => LoggedIn && perfil is "admin" or "supervisor";
    public bool TeamVisible { get; set; }

    // Veio do campo top-level `sip`, único canal de provisionamento SIP.
    public SipProvision? LastProvision { get; private set; }

    public static string AppVersion
    {
        get
        {
            Version? version = typeof(PanelSync).Assembly.GetName().Version;
            // Only three version parts are reported. Without assembly version info, "1.0.0" is
            // used.
            return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public Func<PanelSnapshot>? Snapshot { get; set; }

    /// <summary>Converte o campo `equipe[]` do /sync (mesmo formato de ação=equipe).</summary>
    private static List<TeamMember> ParseTeam(JsonArray a)
    {
        try
        {
            // Any parse error gives an empty team instead of throwing into the sync.
            return JsonSerializer.Deserialize<List<TeamMember>>(a, Json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public bool LoggedIn => loggedIn;
    public string Url => url;
    public string Login => login;
    public string UserName => userName;
    public string Perfil => perfil;

    public DateTime? LastSync { get; private set; }

    /// <summary>Itens que o painel ainda não confirmou (fila persistida).</summary>
    public int Pending => queue.Calls.Count + queue.Transfers.Count;

    public PanelSync()
    {
        // The tick's task is discarded; errors surface through LastError.
        timer.Tick += (_, _) => _ = SyncAsync();
        // A senha do ramal viaja em claro no JSON do painel (o TLS cobre o
        // trajeto HTTP), mas o perfil no disco não guarda nem isso.
        state.Perfil = "";
    }

    // --- Conexão com o painel (login/logout vêm do serviço) ---------------

    /// <summary>O serviço publica o estado da conexão a cada renovação e a cada login/logout.</summary>
    public void ApplyServiceStatus(JsonObject s)
    {
        bool loggedInNow = false;
        try { loggedInNow = s["logged_in"]?.GetValue<bool>() ?? false; } catch { }
        string loginNow = Str(s["login"]);
        userName = Str(s["user"]);
        string u = Str(s["url"]);
        // An empty value from the service keeps the URL already known.
        if (u.Length > 0) url = u;
        string w = Str(s["web_url"]);
        if (w.Length > 0) webUrl = w;

        // O admin pode alterar o perfil do usuário a qualquer momento pelo
        // site. O desktop não tem polling; novo /sync, renovação do serviço,
        // login ou Atualizar trazem o valor atual do banco.
        string p = Str(s["perfil"]);
        if (p.Length > 0 && p != perfil)
        {
            perfil = p;
            // A role that loses team access gets the team list cleared through a null.
            if (!CanSeeTeam)
                TeamChanged?.Invoke(null);
            StatusChanged?.Invoke();
        }

        // O serviço guarda $_SESSION por USUÁRIO: este computador continua
        // logado como faz e derrubaria a sessão da retaguarda desse PC.
        bool differentLogin = loggedInNow && loggedIn && loginNow.Length > 0 && login.Length > 0
            && !string.Equals(loginNow, login, StringComparison.OrdinalIgnoreCase);
        // An empty login while still logged in keeps the previous one. Once logged out, the login
        // is always overwritten, even with empty.
        if (loginNow.Length > 0 || !loggedInNow) login = loginNow;
        // The previous user's queue, versions and provision are dropped, but the connection stays
        // up and syncing restarts for the new account.
        if (differentLogin)
        {
            ClearSession();
            loggedIn = true;
            LoggedInChanged?.Invoke(true);
            Start();
            return;
        }

        // No change in connection state: nothing more to announce.
        if (loggedInNow == loggedIn)
            return;
        loggedIn = loggedInNow;

        if (loggedInNow)
        {
            LastError = "";
            Start();
        }
        else
        {
            ClearSession(); // o serviço desconectou — ninguém entra de carona na sessão alheia
            SessionEnded?.Invoke("Este computador foi desconectado do painel.");
        }

        LoggedInChanged?.Invoke(loggedInNow);
        StatusChanged?.Invoke();
    }

    /// <summary>O serviço desconectou do painel (outro usuário logou neste computador, ou a TI pediu).</summary>
    public event Action<string>? SessionEnded;

    // --- Sincronismo -------------------------------------------------------

    public void Start()
    {
        if (!LoggedIn) return;
        timer.Interval = 1_500;
        timer.Start();
    }

    /// <summary>Acorda o ciclo agora (chamada que encerrou, link mudou de estado).</summary>
    public void Kick()
    {
        if (!LoggedIn) return;
        if (syncing) { again = true; return; }
        timer.Stop();
        timer.Interval = 1_500;
        timer.Start();
    }

    public void EnqueueCall(CallRecord r)
    {
        if (!LoggedIn) return;
        queue.Calls.Add(CallPayload.From(r));
        // Over the limit, the oldest entries are dropped. For example, a 5 001st call removes the
        // first one.
        if (queue.Calls.Count > MaxQueued)
            queue.Calls.RemoveRange(0, queue.Calls.Count - MaxQueued);
        SaveQueue();
        Kick();
    }

    public void EnqueueTransfer(TransferRecord t)
    {
        if (!LoggedIn) return;
        queue.Transfers.Add(TransferPayload.From(t));
        if (queue.Transfers.Count > MaxQueued)
            queue.Transfers.RemoveRange(0, queue.Transfers.Count - MaxQueued);
        SaveQueue();
        Kick();
    }

    /// <summary>Chamada genérica (ação) pelo túnel do serviço — nunca pela sessão do usuário.</summary>
    public Task<(JsonNode? Data, string? Error)> CallAsync(string action, JsonObject body)
        => LoggedIn
            ? PostAsync(action, body)
            : Task.FromResult<(JsonNode?, string?)>((null, "Este computador não está conectado ao painel."));

    private static string GuessContentType(string fileName)
    {
        string ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".avi" => "video/x-msvideo",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".m4a" => "audio/mp4",
            ".webm" => "video/webm",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Nome do anexo pelo qual o servidor vai ler os bytes. O servidor do
    /// cliente reescreve o corpo do multipart com boundary não-ASCII
    /// ("PHP_40c205b8c38204ec17863b5b00ccfc12"); um rótulo com acento ou
    /// travessão (ex.: a legenda das configurações) impediria o PHP de reler
    /// o anexo ("O arquivo do anexo não foi enviado")  , mesmo com os
    /// headers MIME escapados. O bug do painel nunca vai embora; então o
    /// nome de algo com nome livre vira ASCII antes do envio; quem
    /// recebe os dados é o mesmo código do desktop, que entrega a imagem no
    /// áudio e sobe a transferência no Socializador sob o rótulo. (Ç e ã são
    /// sorte de posição no boundary, não um padrão.)
    /// </summary>
    private static string AsciiFileName(string fileName)
    {
        string ext = Path.GetExtension(fileName);
        // Every character outside printable ASCII (32–126) becomes '_', and underscores and spaces
        // are then trimmed from the ends. For example, "ção.jpg" becomes "__o", which trims to
        // "o.jpg". The extension is kept as it is.
        string stem = new string(Path.GetFileNameWithoutExtension(fileName)
            .Select(c => c < 32 || c > 126 ? '_' : c).ToArray()).Trim('_', ' ');
        // A name left empty after trimming falls back to "arquivo" plus the extension.
        return (stem.Length == 0 ? "arquivo" : stem) + ext;
    }

    /// <summary>
    /// Sobe um arquivo (imagem, áudio, vídeo, documento) para ser disseminado.
    /// Roteiro do envio.php (site): o PHP monta o multipart (Guzzle detecta o
    /// tipo pela extensão), faz POST com Bearer + Fusion-AA e interpreta a
    /// resposta; aqui o arquivo é base64 pela requisição ipc de sempre — o
    /// mesmo formato dos avatares que já atravessam o serviço.
    /// </summary>
    public async Task<(JsonNode? Data, string? Error)> UploadFileAsync(
        string action, byte[] data, string fileName, string channel)
    {
        if (!LoggedIn)
            return (null, "Este computador não está conectado ao painel.");
        if (!await EnsureConnectedAsync())
            return (null, "O serviço do RalvimexSip Domain não está em execução.");

        var body = new JsonObject
        {
            ["cmd"] = "sip_upload",
            ["acao"] = action,
            ["canal"] = channel,
            ["nome"] = AsciiFileName(fileName),
            ["mime"] = GuessContentType(fileName),
            ["dados"] = Convert.ToBase64String(data),
        };
        // A longer timeout than ordinary calls because the whole file travels as base64 in a
        // single request.
        var r = await ipc.RequestAsync(body, TimeSpan.FromSeconds(150));
        return Unwrap(r, proxied: true);
    }

    /// <summary>
    /// Busca o bloco `sip` completo no login ou em Atualizar; e nunca espere
    /// pelo /sync para criar um ramal recém-ligado. Sem bloco válido, devolve nulo.
    /// </summary>
    public async Task<(SipProvision? Provision, string? Error)> FetchProvisionAsync()
    {
        if (!LoggedIn)
            return (null, "Este computador ainda não está conectado ao painel.");

        var (data, error) = await PostAsync("conta_sip", new JsonObject());
        if (data is null)
            return (null, error);

        // Replaced even when the reply has no valid block, so a failed parse leaves LastProvision
        // null.
        LastProvision = ParseProvision(data["sip"]);
        return (LastProvision, null);
    }

    private static SipProvision? ParseProvision(JsonNode? n)
    {
        if (n is not JsonObject o)
            return null;
        try
        {
            SipProvision? p = o.Deserialize<SipProvision>(Json);
            // A block that deserializes but is not Valid is treated the same as a missing one.
            return p is { Valid: true } ? p : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ramal a partir do campo account do sipAuthenticate.</summary>
    public static string Extension(string account)
    {
        // For example, " sip:201@host " gives "201". A value without "@" is returned whole after
        // the prefix is removed.
        string a = account.Trim();
        if (a.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            a = a[4..];
        int at = a.IndexOf('@');
        return at < 0 ? a : a[..at];
    }

    /// <summary>
    /// Liga/desliga um controle de outro membro da equipe (campo: DoNotDisturb
    /// ou AutoAnswer). O painel devolve o estado consolidado no sync seguinte.
    /// </summary>
    public async Task<string?> SetMemberControlAsync(int userId, string field, bool value)
    {
        if (!LoggedIn)
            return "Este computador não está conectado ao painel.";
        var body = new JsonObject
        {
            ["usuario"] = userId,
            ["campo"] = field,
            ["valor"] = value
        };
        var (_, error) = await PostAsync("controle", body);
        return error;
    }

    public void NotifyClosing()
    {
        timer.Stop();
        try
        {
            // Bounded to about 2 s so closing the app never hangs on an absent service. Any
            // failure is ignored.
            Task.Run(async () =>
            {
                if (!ipc.Connected)
                    await ipc.ConnectAsync(TimeSpan.FromSeconds(1));
                await ipc.RequestAsync(new JsonObject { ["cmd"] = "sip_offline" }, TimeSpan.FromSeconds(1.5));
            }).Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Desligamento e falhas confirmadas do serviço encerram o painel: contas,
    /// fila pendente, versão sincronizada e controle duplicado do outro login.
    /// Só a comunicação no caminho perde estado; não promove para admin.
    /// </summary>
    private void ClearSession()
    {
        timer.Stop();
        state.ContactsVersion = "";
        state.SipHash = "";
        state.ControlRev = 0;
        perfil = "";
        LastProvision = null;
        TeamChanged?.Invoke(null);
        // Unsent records are discarded, not kept for the next account.
        queue.Calls.Clear();
        queue.Transfers.Clear();
        SaveQueue();
        SaveState();
        ContactsChanged?.Invoke([], []);
        StatusChanged?.Invoke();
    }

    public Task SyncAsync()
    {
        // A second call while a round is running does not start another one: it sets `again` so
        // the running loop does one more pass, and returns the same task, so every caller awaits
        // that single round.
        if (running is not null) { again = true; return running; }
        var t = RunSyncAsync();
        // A task that finished synchronously is not kept, so the next call starts a fresh round
        // instead of returning a completed task.
        running = t.IsCompleted ? null : t;
        return t;
    }

    private Task? running;
    private bool pendingProgress;

    private async Task RunSyncAsync()
    {
        if (!LoggedIn) { timer.Stop(); return; }
        syncing = true;
        timer.Stop();
        try
        {
            do
            {
                // Cleared before each pass, so only requests that arrive during this pass trigger
                // another one. The loop also repeats while the queue still has items, the last
                // pass had no error and it removed something.
                again = false;
                await SyncOnceAsync();
                // A fila anda em lotes (100/vez): enquanto o painel aceitar
                // gravações, drena sozinho. Backlog de uma outage (10mil)
                // seriam 100 round-trips em 10s; um erro interrompe, e a
                // escrita concorrente do Socializador pede nova rodada.
                if (!again && (Pending <= 0 || LastError.Length > 0 || !pendingProgress)) break;
            }
            while (LoggedIn);
        }
        finally
        {
            // Reset in `finally` so an exception from a pass does not leave the class stuck
            // thinking a sync is still running.
            syncing = false; running = null;
            if (LoggedIn)
            {
                // Pessoa da equipe olhando na hora: sincronismo mais fresco.
                timer.Interval = Math.Clamp(TeamVisible && CanSeeTeam ? Math.Min(intervalSeconds, 10) : intervalSeconds, 5, 300) * 1000;
                timer.Start();
            }
        }
    }

    private async Task SyncOnceAsync()
    {
        // With no snapshot provider, an empty line and all controls off are reported.
        var snap = Snapshot?.Invoke() ?? new PanelSnapshot("", "", "", "", 0, false, false, "manual", false);

        // Itens da fila vão em ORDEM DE ID: o painel prende a escrita
        // pelo índice UNIQUE dos campos id  , concorrência entre processos
        // vira espera em segundo plano em vez de registro sumido com "salvo".
        var calls = queue.Calls.Take(BatchSize).ToList();
        var transfers = queue.Transfers.Take(BatchSize).ToList();

        // O painel não aceita envio que pise no controle do admin: uid de
        // quem cedeu no meio o come silenciosamente, transferência sai
        // nova. Chamada sem alteração nenhuma segue sem o controle (igual
        // antes do critério existir).
        bool sendControl = snap.DoNotDisturb != state.AgreedDnd
                           || snap.AutoAnswer != state.AgreedAutoAnswer;

        var body = new JsonObject
        {
            ["ramal"] = new JsonObject { ["id"] = snap.RamalId, ["nome"] = snap.RamalName, ["servidor"] = snap.Server, ["registro"] = snap.Registration },
            ["em_chamada"] = snap.CallsInProgress,
            ["recebendo"] = snap.Ringing,
            ["estado"] = new JsonObject
            {
                ["dnd"] = snap.DoNotDisturb,
                ["aa"] = snap.AutoAnswer,
                ["rev"] = state.ControlRev,
                ["alterado"] = sendControl,
                ["dnd_origem"] = snap.DndReason
            },
            ["chamadas"] = JsonSerializer.SerializeToNode(calls, Json),
            ["transferencias"] = JsonSerializer.SerializeToNode(transfers, Json),
            // Evita baixar contatos/depts antigos logo após instalar uma versão que
            // corrige o reset de senha e faz o painel sincronizar sem mudança de hash.
            ["contatos_versao"] = state.ContactsAppVersion == AppVersion ? state.ContactsVersion : "",
            ["sip_hash"] = state.SipHash,
            ["equipe"] = CanSeeTeam
        };

        var (data, error) = await PostAsync("sync", body);
        // Cleared before the result is checked, so a failed request never counts as progress and
        // the drain loop stops.
        pendingProgress = false;

        if (data is null)
        {
            LastError = error ?? "Falha desconhecida";
            StatusChanged?.Invoke();
            return;
        }

        // Remove da fila só o que o painel confirmou — o resto espera.
        var okCalls = Ids(data["chamadas_aceitas"]);
        var okTransfers = Ids(data["transferencias_aceitas"]);
        int before = Pending;
        // Uids are matched case-insensitively (see Ids). Items not listed stay queued for the next
        // pass.
        queue.Calls.RemoveAll(c => okCalls.Contains(c.Uid));
        queue.Transfers.RemoveAll(t => okTransfers.Contains(t.Uid));
        if (Pending != before)
        {
            SaveQueue();
            pendingProgress = true;
        }

        var u = data["usuario"]?["nome"]?.GetValue<string>();
        if (u is { Length: > 0 }) userName = u;

        if (data["usuario"]?["perfil"] is JsonValue prof)
        {
            string profile = Str(prof);
            if (profile != perfil)
            {
                perfil = profile;
                if (!CanSeeTeam)
                    TeamChanged?.Invoke(null);
                else
                    again = true; // painel esquenta junto
            }
        }

        // A team list that fails to parse arrives as an empty list, not null.
        if (data["equipe"] is JsonArray teamJson)
            TeamChanged?.Invoke(ParseTeam(teamJson));

        // Stored raw; the 5–300 s clamp is applied when the timer is rearmed.
        if (data["intervalo"] is JsonValue v && v.TryGetValue(out int si))
            intervalSeconds = si;

        ApplyControl(data["controle"], snap.DoNotDisturb, snap.AutoAnswer);

        // Contatos/departamentos: o envelope só vem quando o hash da versão
        // mudou; os destinos de atendimento da empresa nunca aguardam um
        // novo login para aparecer no painel lateral.
        if (data["contatos"] is JsonObject cont)
        {
            // A missing "itens" array yields an empty list, which still replaces the current
            // contacts.
            var contactsList = (cont["itens"]?.AsArray() ?? new JsonArray()).Select(x => new Contact
            {
                Name = Str(x?["nome"]),
                Number = Str(x?["numero"]),
                Company = Str(x?["empresa"]),
                Note = Str(x?["observacao"]),
            }).ToList();
            var departmentsList = new List<Department>();
            foreach (var x in cont["departamentos"]?.AsArray() ?? new JsonArray())
            {
                Department department = new()
                {
                    Name = Str(x?["nome"]), Queue = Str(x?["fila"]).Trim(), Phone = Str(x?["telefone"]).Trim(),
                };
                // Departments with neither a queue nor a phone are dropped.
                if (department.Queue.Length > 0 || department.Phone.Length > 0)
                    departmentsList.Add(department);
            }
            state.ContactsVersion = Str(cont["versao"]);
            state.ContactsAppVersion = AppVersion;
            ContactsChanged?.Invoke(contactsList, departmentsList);
        }

        // Reclassificação tardia de linhas recentes do histórico (uid,
        // tipo novo, quem atendeu); a troca no painel entra sozinha.
        if (data["chamadas_reclassificadas"] is JsonArray rc && rc.Count > 0)
        {
            var items = new List<(string Uid, string Kind, string CanalAtendimento)>();
            foreach (var x in rc)
            {
                string uid = Str(x?["uid"]), type = Str(x?["tipo"]);
                string answered = Str(x?["atendida_por"]);
                // Entries without a uid or a type are skipped. An empty "answered by" value is
                // allowed.
                if (uid.Length > 0 && type.Length > 0)
                    items.Add((uid, type, answered));
            }
            if (items.Count > 0)
                CallsReclassified?.Invoke(items);
        }

        // Horário do cliente: regra local para a mesa de atendimento.
        if (data["horario"] is JsonObject horario)
        {
            string inicio = Str(horario["inicio"]);
            string fim = Str(horario["fim"]);
            // Both ends are required; a half-filled schedule is ignored.
            if (inicio.Length > 0 && fim.Length > 0)
                ScheduleChanged?.Invoke(inicio, fim);
        }

        // Only a non-empty hash that differs from the stored one applies. The event still fires
        // with null when the block is invalid.
        if (data["sip_hash"] is JsonValue && Str(data["sip_hash"]) is { Length: > 0 } sh && sh != state.SipHash)
        {
            state.SipHash = sh;
            LastProvision = ParseProvision(data["sip"]);
            ProvisionChanged?.Invoke(LastProvision);
        }

        // Avaliação gerencial bruta do estado — independe do conteúdo do perfil e de conta vinda do cache salvo.
        try
        {
            // A non-boolean value throws, is caught, and the previous verdict is kept. A missing
            // field counts as false.
            bool foraDeEscala = data["fora_de_escala"]?.GetValue<bool>() ?? false;
            if (ForaDeEscala != foraDeEscala) { ForaDeEscala = foraDeEscala; ForaDeEscalaChanged?.Invoke(foraDeEscala); }
        }
        catch { }

        SaveState();
        LastError = "";
        LastSync = DateTime.Now;
        StatusChanged?.Invoke();
    }

    private void ApplyControl(JsonNode? c, bool sentDnd, bool sentAa)
    {
        if (c is null) return;
        // A missing field falls back to what was sent. ControlChanged fires only when the panel's
        // answer differs from the local state.
        bool dnd = c["dnd"]?.GetValue<bool>() ?? sentDnd;
        bool aa = c["aa"]?.GetValue<bool>() ?? sentAa;
        // A missing rev keeps the stored one.
        state.ControlRev = c["rev"]?.GetValue<int>() ?? state.ControlRev;
        state.AgreedDnd = dnd;
        state.AgreedAutoAnswer = aa;
        if (dnd != sentDnd || aa != sentAa)
            ControlChanged?.Invoke(dnd, aa);
    }

    // --- Proxy para o serviço ------------------------------------------

    private async Task<bool> EnsureConnectedAsync()
    {
        if (ipc.Connected) return true;
        return await ipc.ConnectAsync(TimeSpan.FromSeconds(2));
    }

    private async Task<(JsonNode? Data, string? Error)> PostAsync(string action, JsonObject body)
    {
        if (!await EnsureConnectedAsync())
            return (null, "O serviço do RalvimexSip Domain não está em execução.");

        // "sync" é o túnel do painel; as demais ações (registrar, ligação
        // demais...) passam pelo túnel genérico sip_api.
        bool sync = action == "sync";
        var req = new JsonObject
        {
            ["cmd"] = sync ? "sip_sync" : "sip_api"
        };
        if (!sync)
            req["acao"] = action;
        req["corpo"] = body;

        // Sync gets 45 s and other actions 30 s.
        var r = await ipc.RequestAsync(req, TimeSpan.FromSeconds(sync ? 45 : 30));
        return Unwrap(r, proxied: !sync);
    }

    /// <summary>O serviço devolve {ok, resp} ou {ok:false, erro}.</summary>
    private static (JsonNode? Data, string? Error) Unwrap(JsonObject? r, bool proxied)
    {
        if (r is null) return (null, "O serviço do RalvimexSip Domain não respondeu.");
        bool ok = false;
        try { ok = r["ok"]?.GetValue<bool>() ?? false; } catch { }
        if (ok)
            return (proxied ? r["resp"] : r, null);
        string e = Str(r["erro"]);
        return (null, e.Length > 0 ? e : "Erro no painel.");
    }

    public string WebUrl => webUrl.Length > 0 ? webUrl : "https://panel.example/";

    /// <summary>
    /// UTC is converted to local time, and Unspecified is taken as local. For example, 12:00 UTC on
    /// a UTC-3 machine becomes 09:00-03:00.
    /// </summary>
    public static string Iso(DateTime t) =>
        new DateTimeOffset(t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : DateTime.SpecifyKind(t, DateTimeKind.Local))
            .ToString("yyyy-MM-dd'T'HH:mm:sszzz");

    private static HashSet<string> Ids(JsonNode? n)
    {
        // Case-insensitive, so uid case from the panel does not keep an item queued.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (n is JsonArray a)
            foreach (var x in a)
                if (x is not null) set.Add(x.GetValue<string>());
        return set;
    }

    /// <summary>
    /// Non-string values fall back to their JSON text, and null gives "".
    /// </summary>
    private static string Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToString() ?? "";

    // --- Persistência ------------------------------------------------------

    private void SaveState() { try { Storage.Save("panel.json", state); } catch { } }
    private void SaveQueue() { try { Storage.Save("panel_queue.json", queue); } catch { } }

    public void Dispose()
    {
        timer.Stop();
        timer.Dispose();
        SaveQueue();
        // Sem isto o pipe ficava aberto com o usuário logado e o serviçoTI via ipc.Connected=true até o próximo erro de escrita.
        try
        {
            ipc.Dispose();
        }
        catch
        {
        }
    }
}
