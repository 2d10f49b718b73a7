using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxleRix.Fone.Online;

/// <summary>Uma conversa do chat interno: "geral", grupo de departamento ("dep:…") ou direta ("dm:&lt;id do usuário&gt;").</summary>
public sealed class ChatChannel
{
    public string Key { get; set; } = "";
    /// <summary>geral, dep ou dm.</summary>
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>A outra pessoa de uma conversa direta; nulo nos grupos.</summary>
    public TeamMember? Person { get; set; }
}

/// <summary>Uma mensagem como o painel a envia (nomes em snake_case).</summary>
public sealed class ChatMessage
{
    public int Id { get; set; }
    public string Canal { get; set; } = "";
    /// <summary>Id do usuário que enviou.</summary>
    public int De { get; set; }
    public string DeNome { get; set; } = "";
    public string Texto { get; set; } = "";
    public DateTimeOffset Quando { get; set; }
    /// <summary>Enviada por este usuário.</summary>
    public bool Minha { get; set; }
}

/// <summary>
/// Chat interno do painel, pelo túnel do serviço (PanelSync.CallAsync e UploadFileAsync). Consulta as
/// mensagens novas a cada 10 s (3 s com a janela do chat à frente); os eventos saem na thread da interface.
/// </summary>
public sealed class ChatService : IDisposable
{
    private readonly PanelSync panel;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 10_000 };
    private readonly Dictionary<string, List<ChatMessage>> messages = new();
    private readonly Dictionary<string, int> unread = new();
    // Maior id já visto: a próxima consulta pede só o que veio depois.
    private int lastId;
    private bool polling;
    private bool fast;

    public List<ChatChannel> Channels { get; private set; } = [];

    /// <summary>Canal na tela com a janela em foco: o que chega nele já conta como lido.</summary>
    public string? ActiveChannel { get; set; }

    public bool Fast
    {
        get => fast;
        set { fast = value; timer.Interval = value ? 3_000 : 10_000; }
    }

    public event Action? ChannelsChanged;
    /// <summary>Contagens de não lidas ou mensagens de alguma conversa mudaram.</summary>
    public event Action? UnreadChanged;
    /// <summary>Mensagens de outras pessoas que chegaram desde a última consulta.</summary>
    public event Action<List<ChatMessage>>? MessagesArrived;

    public ChatService(PanelSync panel)
    {
        this.panel = panel;
        timer.Tick += (_, _) =>
        {
            timer.Interval = fast ? 3_000 : 10_000;
            _ = PollAsync();
        };
    }

    public void Start()
    {
        if (!panel.LoggedIn || timer.Enabled) return;
        // A primeira consulta sai logo, mas não junto com a conexão que o login abre.
        timer.Interval = 2_000;
        timer.Start();
    }

    /// <summary>Sessão encerrada: nada do usuário anterior fica na memória.</summary>
    public void Reset()
    {
        timer.Stop();
        Channels = [];
        messages.Clear();
        unread.Clear();
        lastId = 0;
        ActiveChannel = null;
        ChannelsChanged?.Invoke();
        UnreadChanged?.Invoke();
    }

    public void Dispose() => timer.Dispose();

    public IReadOnlyList<ChatMessage> Messages(string key) => messages.TryGetValue(key, out var list) ? list : [];

    public string Title(string key) =>
        Channels.FirstOrDefault(c => c.Key == key)?.Title ?? (key.StartsWith("dep:") ? key.Substring(4) : key == "geral" ? "Geral" : "Conversa");

    public int Unread(string key) => unread.TryGetValue(key, out int n) ? n : 0;

    public int UnreadTotal => unread.Values.Sum();

    public void MarkRead(string key)
    {
        if (Unread(key) == 0) return;
        unread[key] = 0;
        _ = panel.CallAsync("chat_lido", new JsonObject { ["canal"] = key });
        UnreadChanged?.Invoke();
    }

    public async Task<string?> LoadChannelsAsync()
    {
        var (data, error) = await panel.CallAsync("chat_canais", new JsonObject());
        if (data is null) return error ?? "Resposta vazia do painel.";
        var list = new List<ChatChannel>();
        foreach (var c in data["canais"]!.AsArray().OfType<JsonObject>())
        {
            string key = c["canal"]!.GetValue<string>();
            list.Add(new ChatChannel
            {
                Key = key,
                Kind = c["tipo"]!.GetValue<string>(),
                Title = c["titulo"]!.GetValue<string>(),
                Person = c["pessoa"]?.Deserialize<TeamMember>(PanelSync.JsonOptions),
            });
            unread[key] = c["nao_lidas"]?.GetValue<int>() ?? 0;
            // A última mensagem ordena a lista e aparece na linha do canal até o histórico ser aberto.
            if (c["ultima_mensagem"] is JsonObject last && !messages.ContainsKey(key)) messages[key] = [Parse(last)];
        }
        Channels = list;
        // Na primeira carga, o que já existia não conta como mensagem nova.
        if (lastId == 0) lastId = data["ultima"]?.GetValue<int>() ?? 0;
        if (ActiveChannel != null && Unread(ActiveChannel) > 0) MarkRead(ActiveChannel);
        ChannelsChanged?.Invoke();
        UnreadChanged?.Invoke();
        return null;
    }

    public async Task<string?> LoadHistoryAsync(string key)
    {
        var (data, error) = await panel.CallAsync("chat_historico", new JsonObject { ["canal"] = key });
        if (data is not JsonArray list) return error ?? "Resposta vazia do painel.";
        messages[key] = list.OfType<JsonObject>().Select(Parse).ToList();
        return null;
    }

    /// <summary>Envia o texto; devolve o erro para mostrar ou nulo.</summary>
    public async Task<string?> SendAsync(string channel, string text)
    {
        var (data, error) = await panel.CallAsync("chat_enviar", new JsonObject { ["canal"] = channel, ["texto"] = text });
        if (error != null) return error;
        if (data is JsonObject m && Add(Parse(m))) UnreadChanged?.Invoke();
        return null;
    }

    /// <summary>Sobe um anexo; devolve a chave pela qual o arquivo volta, ou o erro.</summary>
    public async Task<(string? Key, string? Error)> UploadAsync(byte[] data, string name, string channel)
    {
        var (resp, error) = await panel.UploadFileAsync("chat_anexo", data, name, channel);
        return error != null ? (null, error) : (resp?["chave"]?.GetValue<string>(), null);
    }

    /// <summary>Bytes de um anexo pela chave; nulo se o painel não o devolveu.</summary>
    public async Task<byte[]?> DownloadAsync(string key)
    {
        var (data, _) = await panel.CallAsync("chat_arquivo", new JsonObject { ["chave"] = key });
        return data?["dados"] is JsonValue v ? Convert.FromBase64String(v.GetValue<string>()) : null;
    }

    private async Task PollAsync()
    {
        if (polling || !panel.LoggedIn) return;
        polling = true;
        try
        {
            if (Channels.Count == 0) { await LoadChannelsAsync(); return; }
            var (data, _) = await panel.CallAsync("chat_novas", new JsonObject { ["desde"] = lastId });
            if (data is null) return;
            var fresh = new List<ChatMessage>();
            bool changed = false;
            foreach (var m in data["mensagens"]!.AsArray().OfType<JsonObject>().Select(Parse))
            {
                lastId = Math.Max(lastId, m.Id);
                if (Add(m)) changed = true; else continue;
                if (!m.Minha) fresh.Add(m);
            }
            var counts = data["nao_lidas"]!.AsObject();
            foreach (var key in unread.Keys.Union(counts.Select(p => p.Key)).ToList())
            {
                int n = counts[key]?.GetValue<int>() ?? 0;
                if (Unread(key) != n) { unread[key] = n; changed = true; }
            }
            // Alguém novo escreveu: a lista de canais muda.
            if (fresh.Any(m => Channels.All(c => c.Key != m.Canal))) await LoadChannelsAsync();
            if (ActiveChannel != null && Unread(ActiveChannel) > 0) MarkRead(ActiveChannel);
            if (changed) UnreadChanged?.Invoke();
            if (fresh.Count > 0) MessagesArrived?.Invoke(fresh);
        }
        finally { polling = false; }
    }

    // Junta ao cache da conversa; falso se já estava lá (a própria mensagem volta na consulta seguinte).
    private bool Add(ChatMessage m)
    {
        if (!messages.TryGetValue(m.Canal, out var list)) messages[m.Canal] = list = [];
        if (list.Any(x => x.Id == m.Id)) return false;
        list.Add(m);
        return true;
    }

    private static ChatMessage Parse(JsonObject m) => m.Deserialize<ChatMessage>(PanelSync.JsonOptions)!;
}
