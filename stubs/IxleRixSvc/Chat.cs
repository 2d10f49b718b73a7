// Stand-in do chat interno do painel: canais (geral, grupo do departamento de cada um, conversa direta
// com cada usuário), mensagens guardadas no arquivo de dados, marcas de leitura por usuário e anexos
// (sip_upload) gravados numa pasta ao lado do arquivo e devolvidos pela chave.
using System.Text.Json.Nodes;

namespace IxleRix.Svc;

public sealed partial class Panel
{
    private void RegisterChat()
    {
        Actions["chat_canais"] = _ => ChatChannels(Me!);
        Actions["chat_historico"] = c => new JsonArray(Seen(Me!, Str(c["canal"])).Select(m => View(m, Me!)).ToArray());
        Actions["chat_novas"] = c => new JsonObject
        {
            ["mensagens"] = new JsonArray(Seen(Me!).Where(m => Int(m["id"]) > Int(c["desde"])).Select(m => View(m, Me!)).ToArray()),
            ["nao_lidas"] = Unread(Me!),
        };
        Actions["chat_enviar"] = c => View(Post(Me!, Str(c["canal"]), Str(c["texto"])), Me!);
        Actions["chat_lido"] = MarkRead;
        Actions["chat_arquivo"] = c => ChatFile(Str(c["chave"]));
        Commands["sip_upload"] = Upload;
        // msg bruno geral Bom dia · msg carla dm:1 Oi Ana · msg bruno dep:Atendimento Reunião às 15h
        Lines["msg"] = a => a.Length < 4 ? "uso: msg <usuario> <canal> <texto>"
            : Users[a[1]] is JsonObject user ? "mensagem " + Int(Post(user, a[2], string.Join(" ", a.Skip(3)))["id"]) : "usuário não encontrado";
        var help = Lines["help"];
        Lines["help"] = a => help(a) + " | msg <usuario> <canal> <texto>   (canal: geral, dep:<departamento>, dm:<id do destinatário>)";
    }

    private JsonObject ChatData()
    {
        if (data["chat"] is not JsonObject chat)
            data["chat"] = chat = new JsonObject { ["proximo"] = 1, ["mensagens"] = new JsonArray(), ["lidas"] = new JsonObject(), ["anexos"] = new JsonObject() };
        return chat;
    }

    private IEnumerable<JsonObject> AllUsers => Users.Select(p => p.Value).OfType<JsonObject>();

    // Chave do canal como este usuário o vê: a conversa direta leva o id da outra pessoa.
    private static string KeyFor(JsonObject m, JsonObject user) =>
        Str(m["canal"]) != "dm" ? Str(m["canal"])
        : "dm:" + (Int(m["de"]) == Int(user["id"]) ? Int(m["para"]) : Int(m["de"]));

    private static bool Sees(JsonObject m, JsonObject user) => Str(m["canal"]) switch
    {
        "geral" => true,
        "dm" => Int(m["de"]) == Int(user["id"]) || Int(m["para"]) == Int(user["id"]),
        var canal => canal == "dep:" + Str(user["departamento"]),
    };

    private IEnumerable<JsonObject> Seen(JsonObject user, string? key = null) =>
        ((JsonArray)ChatData()["mensagens"]!).OfType<JsonObject>().Where(m => Sees(m, user) && (key == null || KeyFor(m, user) == key));

    private static JsonObject View(JsonObject m, JsonObject user) => new()
    {
        ["id"] = Int(m["id"]),
        ["canal"] = KeyFor(m, user),
        ["de"] = Int(m["de"]),
        ["de_nome"] = Str(m["de_nome"]),
        ["texto"] = Str(m["texto"]),
        ["quando"] = Str(m["quando"]),
        ["minha"] = Int(m["de"]) == Int(user["id"]),
    };

    private JsonObject Marks(JsonObject user)
    {
        var lidas = (JsonObject)ChatData()["lidas"]!;
        string id = Int(user["id"]).ToString();
        if (lidas[id] is not JsonObject marks) lidas[id] = marks = new JsonObject();
        return marks;
    }

    private JsonObject Unread(JsonObject user)
    {
        var marks = Marks(user);
        var counts = new JsonObject();
        foreach (var g in Seen(user).Where(m => Int(m["de"]) != Int(user["id"])).GroupBy(m => KeyFor(m, user)))
            counts[g.Key] = g.Count(m => Int(m["id"]) > Int(marks[g.Key]));
        return counts;
    }

    private JsonObject ChatChannels(JsonObject me)
    {
        var team = Team().OfType<JsonObject>().ToDictionary(t => Int(t["id"]));
        var list = new List<(string Key, string Kind, string Title, JsonNode? Person)> { ("geral", "geral", "Geral", null) };
        if (Str(me["departamento"]) is { Length: > 0 } dep) list.Add(("dep:" + dep, "dep", dep, null));
        foreach (var u in AllUsers.Where(u => Int(u["id"]) != Int(me["id"])))
            list.Add(("dm:" + Int(u["id"]), "dm", Str(u["nome"]), team[Int(u["id"])].DeepClone()));
        var unread = Unread(me);
        var canais = new JsonArray();
        foreach (var (key, kind, title, person) in list)
            canais.Add(new JsonObject
            {
                ["canal"] = key, ["tipo"] = kind, ["titulo"] = title, ["pessoa"] = person,
                ["nao_lidas"] = Int(unread[key]),
                ["ultima_mensagem"] = Seen(me, key).LastOrDefault() is { } last ? View(last, me) : null,
            });
        return new JsonObject { ["canais"] = canais, ["ultima"] = Seen(me).Select(m => Int(m["id"])).DefaultIfEmpty(0).Max() };
    }

    private JsonObject Post(JsonObject from, string key, string text)
    {
        var chat = ChatData();
        var m = new JsonObject
        {
            ["id"] = Int(chat["proximo"]), ["canal"] = key, ["de"] = Int(from["id"]), ["de_nome"] = Str(from["nome"]),
            ["texto"] = text, ["quando"] = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
        };
        if (key.StartsWith("dm:"))
        {
            var to = AllUsers.FirstOrDefault(u => "dm:" + Int(u["id"]) == key) ?? throw new InvalidOperationException("Usuário não encontrado.");
            m["canal"] = "dm";
            m["para"] = Int(to["id"]);
        }
        else if (!Sees(m, from)) throw new InvalidOperationException("Canal não encontrado: " + key);
        chat["proximo"] = Int(chat["proximo"]) + 1;
        ((JsonArray)chat["mensagens"]!).Add(m);
        Save();
        return m;
    }

    // O canal fica lido até a última mensagem que existe nele.
    private JsonNode? MarkRead(JsonObject corpo)
    {
        string key = Str(corpo["canal"]);
        Marks(Me!)[key] = Seen(Me!, key).Select(m => Int(m["id"])).DefaultIfEmpty(0).Max();
        return null;
    }

    private string Attachments => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, "anexos");

    private JsonObject Upload(JsonObject request)
    {
        if (Me is null) return Error("Este computador não está conectado ao painel.");
        string key = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Attachments);
        File.WriteAllBytes(Path.Combine(Attachments, key), Convert.FromBase64String(Str(request["dados"])));
        ((JsonObject)ChatData()["anexos"]!)[key] = new JsonObject
        {
            ["nome"] = Str(request["nome"]), ["mime"] = Str(request["mime"]), ["canal"] = Str(request["canal"]), ["de"] = Int(Me["id"]),
        };
        Save();
        var reply = Ok();
        reply["resp"] = new JsonObject { ["chave"] = key };
        return reply;
    }

    private JsonObject ChatFile(string key)
    {
        var info = ChatData()["anexos"]![key] as JsonObject ?? throw new InvalidOperationException("Arquivo não encontrado.");
        return new JsonObject
        {
            ["nome"] = Str(info["nome"]), ["mime"] = Str(info["mime"]),
            ["dados"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Attachments, key))),
        };
    }
}
