// Stand-in do painel web que o serviço IxleRixSvc representa: usuários, contas SIP, contatos,
// departamentos, equipe e o que os telefones enviam, num arquivo JSON que uma pessoa pode editar.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxleRix.Svc;

public sealed partial class Panel
{
    // Arquivo legível por uma pessoa: indentado, acentos como estão.
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string file;
    private readonly object gate = new();
    private JsonObject data = new();
    private DateTime savedAt;

    /// <summary>Comandos da pipe (campo cmd).</summary>
    public readonly Dictionary<string, Func<JsonObject, JsonObject>> Commands = new();
    /// <summary>Ações do túnel sip_api (campo acao): recebem o corpo, devolvem resp.</summary>
    public readonly Dictionary<string, Func<JsonObject, JsonNode?>> Actions = new();
    /// <summary>Linhas da entrada padrão: verbo e argumentos; devolvem o texto a mostrar.</summary>
    public readonly Dictionary<string, Func<string[], string>> Lines = new();

    public Panel(string file)
    {
        this.file = file;
        Load();
        Commands["status"] = _ => Status();
        Commands["sip_sync"] = r => Sync(Corpo(r));
        Commands["sip_api"] = Api;
        Commands["sip_offline"] = _ => { if (Me is { } me) SetState(me, "offline"); Save(); return Ok(); };
        Actions["conta_sip"] = _ => new JsonObject { ["sip"] = Me!["sip"]?.DeepClone() };
        Actions["controle"] = Control;
        Lines["login"] = LoginLine;
        Lines["logout"] = _ => { if (Me is { } me) SetState(me, "offline"); data["sessao"] = ""; Save(); return "desconectado"; };
        Lines["set"] = SetLine;
        Lines["add"] = a => { ((JsonArray)Find(a[1])!).Add(JsonValueOf(string.Join(" ", a.Skip(2)))); Save(); return "ok"; };
        Lines["del"] = DelLine;
        Lines["reclassificar"] = Reclassify;
        Lines["show"] = a => (a.Length > 1 ? Find(a[1]) : data)?.ToJsonString(Indented) ?? "null";
        Lines["help"] = _ => "login <usuario> <senha> | logout | set <caminho> <valor> | add <caminho> <json> | del <caminho>"
            + " | reclassificar <uid> <tipo> [atendida_por] | show [caminho]   (caminho: usuarios.ana.dnd, contatos.itens.0.nome ...)";
        AddDomain();
        RegisterChat();
    }

    public JsonObject Handle(JsonObject request)
    {
        lock (gate)
        {
            try
            {
                ReloadIfEdited();
                string cmd = Str(request["cmd"]);
                return Commands.TryGetValue(cmd, out var run) ? run(request) : Error("Comando desconhecido: " + cmd);
            }
            catch (Exception ex) { return Error(ex.Message); }
        }
    }

    public string Console(string line)
    {
        string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return "";
        lock (gate)
        {
            try
            {
                ReloadIfEdited();
                return Lines.TryGetValue(a[0], out var run) ? run(a) : "comando desconhecido (help)";
            }
            catch (Exception ex) { return "erro: " + ex.Message; }
        }
    }

    // --- Sessão deste computador ----------------------------------------

    private JsonObject Users => (JsonObject)data["usuarios"]!;
    private JsonObject? Me => Str(data["sessao"]) is { Length: > 0 } login ? Users[login] as JsonObject : null;

    private JsonObject Status()
    {
        var me = Me;
        return new JsonObject
        {
            ["logged_in"] = me != null,
            ["login"] = me != null ? Str(data["sessao"]) : "",
            ["user"] = Str(me?["nome"]),
            ["perfil"] = Str(me?["perfil"]),
            ["url"] = Str(data["url"]),
            ["web_url"] = Str(data["web_url"]),
        };
    }

    private string LoginLine(string[] a)
    {
        if (a.Length < 3 || Users[a[1]] is not JsonObject user || Str(user["senha"]) != a[2])
            return "usuário ou senha inválidos";
        data["sessao"] = a[1];
        Save();
        return "conectado como " + Str(user["nome"]) + " (" + Str(user["perfil"]) + ")";
    }

    // --- sip_sync ---------------------------------------------------------

    private JsonObject Sync(JsonObject corpo)
    {
        var me = Me ?? throw new InvalidOperationException("Este computador não está conectado ao painel.");
        string ramal = Ramal(me);
        var reply = Ok();
        reply["chamadas_aceitas"] = Accept("chamadas", corpo["chamadas"], ramal);
        reply["transferencias_aceitas"] = Accept("transferencias", corpo["transferencias"], ramal);

        // O telefone mudou DND/AA aqui: vale o que ele mandou; senão vale o que o painel guarda.
        var estado = corpo["estado"];
        if (Bool(estado?["alterado"]))
        {
            me["dnd"] = Bool(estado!["dnd"]);
            me["aa"] = Bool(estado["aa"]);
            me["rev"] = Int(me["rev"]) + 1;
        }
        SetState(me, Bool(corpo["recebendo"]) ? "recebendo"
            : Int(corpo["em_chamada"]) > 0 ? "em_chamada"
            : Bool(me["dnd"]) ? "dnd"
            : Str(corpo["ramal"]?["registro"]).StartsWith("Online") ? "online" : "sem_registro");

        reply["usuario"] = new JsonObject { ["nome"] = Str(me["nome"]), ["perfil"] = Str(me["perfil"]) };
        reply["intervalo"] = Int(data["intervalo"]);
        reply["controle"] = new JsonObject { ["dnd"] = Bool(me["dnd"]), ["aa"] = Bool(me["aa"]), ["rev"] = Int(me["rev"]) };
        if (Bool(corpo["equipe"]) && Str(me["perfil"]) is "admin" or "supervisor")
            reply["equipe"] = Team();

        var contatos = data["contatos"] as JsonObject ?? new JsonObject();
        string versao = Hash(contatos);
        if (Str(corpo["contatos_versao"]) != versao)
            reply["contatos"] = new JsonObject
            {
                ["versao"] = versao,
                ["itens"] = contatos["itens"]?.DeepClone() ?? new JsonArray(),
                ["departamentos"] = contatos["departamentos"]?.DeepClone() ?? new JsonArray(),
            };

        if (me["sip"] is JsonObject sip && Hash(sip) is var hash && hash != Str(corpo["sip_hash"]))
        {
            reply["sip_hash"] = hash;
            reply["sip"] = sip.DeepClone();
        }
        if (data["horario"] is JsonObject horario)
            reply["horario"] = horario.DeepClone();
        // Reclassificações pendentes vão uma vez só.
        if (me["reclassificadas"] is JsonArray rc)
        {
            me.Remove("reclassificadas");
            reply["chamadas_reclassificadas"] = rc;
        }
        reply["fora_de_escala"] = Bool(me["fora_de_escala"]);
        Save();
        return reply;
    }

    // Guarda o que chegou (uma vez por uid) e confirma todos os uids recebidos.
    private JsonArray Accept(string list, JsonNode? items, string ramal)
    {
        if (data[list] is not JsonArray store) data[list] = store = new JsonArray();
        var accepted = new JsonArray();
        foreach (var item in items as JsonArray ?? new JsonArray())
        {
            if (item is not JsonObject o || Str(o["uid"]) is not { Length: > 0 } uid) continue;
            if (!store.Any(s => Str(s?["uid"]) == uid))
            {
                var copy = (JsonObject)o.DeepClone();
                copy["ramal"] = ramal;
                store.Add(copy);
            }
            accepted.Add(uid);
        }
        return accepted;
    }

    // Equipe com estados ao vivo e os números de hoje tirados das chamadas recebidas.
    private JsonArray Team()
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        var calls = (data["chamadas"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(c => Str(c["inicio"]).StartsWith(today)).ToList();
        var team = new JsonArray();
        foreach (var (_, node) in Users)
        {
            if (node is not JsonObject u) continue;
            string ramal = Ramal(u);
            var mine = calls.Where(c => Str(c["ramal"]) == ramal).ToList();
            team.Add(new JsonObject
            {
                ["id"] = Int(u["id"]),
                ["nome"] = Str(u["nome"]),
                ["ramal"] = ramal,
                ["departamento"] = Str(u["departamento"]),
                ["estado"] = Str(u["estado"]) is { Length: > 0 } e ? e : "offline",
                ["desde"] = u["desde"]?.DeepClone(),
                ["dnd"] = Bool(u["dnd"]),
                ["aa"] = Bool(u["aa"]),
                ["chamadas"] = mine.Count,
                ["recebidas"] = mine.Count(c => Str(c["tipo"]) == "recebida"),
                ["efetuadas"] = mine.Count(c => Str(c["tipo"]) == "efetuada"),
                ["perdidas"] = mine.Count(c => Str(c["tipo"]) is "perdida" or "sem_resposta" or "nao_atendida"),
                ["falado"] = mine.Sum(c => Int(c["duracao"])),
            });
        }
        return team;
    }

    // --- sip_api ----------------------------------------------------------

    private JsonObject Api(JsonObject request)
    {
        if (Me is null) return Error("Este computador não está conectado ao painel.");
        string acao = Str(request["acao"]);
        if (!Actions.TryGetValue(acao, out var run)) return Error("Ação desconhecida: " + acao);
        var reply = Ok();
        reply["resp"] = run(Corpo(request));
        Save();
        return reply;
    }

    // Um supervisor liga/desliga DND ou AA de alguém da equipe; o telefone dele recebe no próximo sync.
    private JsonNode? Control(JsonObject corpo)
    {
        if (Str(Me!["perfil"]) is not ("admin" or "supervisor"))
            throw new InvalidOperationException("Somente administradores e supervisores alteram a equipe.");
        string campo = Str(corpo["campo"]);
        if (campo is not ("dnd" or "aa")) throw new InvalidOperationException("Campo inválido: " + campo);
        var user = Users.Select(p => p.Value as JsonObject).FirstOrDefault(u => u != null && Int(u["id"]) == Int(corpo["usuario"]))
                   ?? throw new InvalidOperationException("Usuário não encontrado.");
        SetControl(user, campo, Bool(corpo["valor"]));
        return new JsonObject { ["dnd"] = Bool(user["dnd"]), ["aa"] = Bool(user["aa"]), ["rev"] = Int(user["rev"]) };
    }

    private static void SetControl(JsonObject user, string campo, bool value)
    {
        if (Bool(user[campo]) == value) return;
        user[campo] = value;
        user["rev"] = Int(user["rev"]) + 1;
    }

    private static void SetState(JsonObject user, string estado)
    {
        if (Str(user["estado"]) == estado) return;
        user["estado"] = estado;
        user["desde"] = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
    }

    // --- Linhas da entrada padrão --------------------------------------

    // set usuarios.bruno.estado em_chamada · set usuarios.ana.dnd true · set usuarios.ana.sip.senha nova
    private string SetLine(string[] a)
    {
        if (a.Length < 3) return "uso: set <caminho> <valor>";
        string path = a[1], value = string.Join(" ", a.Skip(2));
        int dot = path.LastIndexOf('.');
        var parent = dot < 0 ? data : Find(path[..dot]);
        string key = path[(dot + 1)..];
        var old = parent is JsonArray list ? list[int.Parse(key)] : (parent as JsonObject)?[key];
        // um campo de texto (usuário e senha do SIP, por exemplo) continua texto, como o painel o envia
        var node = old is JsonValue text && text.TryGetValue<string>(out _) ? JsonValue.Create(value) : JsonValueOf(value);
        // DND/AA de um usuário sobem a revisão do controle; estado novo marca "desde".
        if (parent is JsonObject user && path.StartsWith("usuarios.") && path.Count(c => c == '.') == 2 && key is "dnd" or "aa" or "estado")
        {
            if (key == "estado") SetState(user, Str(node));
            else SetControl(user, key, Bool(node));
        }
        else if (parent is JsonArray array) array[int.Parse(key)] = node;
        else ((JsonObject)parent!)[key] = node;
        Save();
        return "ok";
    }

    private string DelLine(string[] a)
    {
        int dot = a[1].LastIndexOf('.');
        var parent = dot < 0 ? data : Find(a[1][..dot]);
        string key = a[1][(dot + 1)..];
        if (parent is JsonArray array) array.RemoveAt(int.Parse(key));
        else ((JsonObject)parent!).Remove(key);
        Save();
        return "ok";
    }

    // O painel decidiu depois o que foi uma chamada (ex.: nao_atendida, atendida por outro ramal).
    private string Reclassify(string[] a)
    {
        if (a.Length < 3) return "uso: reclassificar <uid> <tipo> [atendida_por]";
        var call = (data["chamadas"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(c => Str(c["uid"]) == a[1]);
        if (call is null) return "chamada não encontrada";
        call["tipo"] = a[2];
        var user = Users.Select(p => p.Value as JsonObject).FirstOrDefault(u => u != null && Ramal(u) == Str(call["ramal"]));
        if (user is null) return "ramal sem usuário";
        if (user["reclassificadas"] is not JsonArray list) user["reclassificadas"] = list = new JsonArray();
        list.Add(new JsonObject { ["uid"] = a[1], ["tipo"] = a[2], ["atendida_por"] = a.Length > 3 ? a[3] : "" });
        Save();
        return "ok";
    }

    private JsonNode? Find(string path)
    {
        JsonNode? node = data;
        foreach (string part in path.Split('.'))
            node = node is JsonArray array ? array[int.Parse(part)] : node?[part];
        return node;
    }

    // --- Arquivo ---------------------------------------------------------

    private void Load()
    {
        data = JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject();
        savedAt = File.GetLastWriteTimeUtc(file);
    }

    // Uma pessoa editou o arquivo com o serviço rodando: vale o que está no disco.
    private void ReloadIfEdited()
    {
        if (File.GetLastWriteTimeUtc(file) != savedAt) Load();
    }

    private void Save()
    {
        File.WriteAllText(file, data.ToJsonString(Indented));
        savedAt = File.GetLastWriteTimeUtc(file);
    }

    // --- Auxiliares --------------------------------------------------------

    private static string Ramal(JsonObject user) => Str(user["sip"]?["usuario"]);

    private static string Hash(JsonNode node)
    {
        using var sha = SHA1.Create();
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(node.ToJsonString()));
        return BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant();
    }

    private static JsonObject Corpo(JsonObject request) => request["corpo"] as JsonObject ?? new JsonObject();
    private static JsonObject Ok() => new() { ["ok"] = true };
    private static JsonObject Error(string text) => new() { ["ok"] = false, ["erro"] = text };

    private static JsonNode? JsonValueOf(string text)
    {
        try { return JsonNode.Parse(text); } catch { return JsonValue.Create(text); }
    }

    private static string Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToString() ?? "";
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
    private static int Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out int i) ? i : 0;
}
