// Stand-in da parte "domínio" do serviço IxleRixSvc, a que o ícone da bandeja (DomainHost) usa:
// login deste computador no painel, avisos da empresa (imagens servidas em 127.0.0.1), pedidos de
// consentimento e sessão de suporte remoto, monitores informados, atualização e comandos do_*.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace IxleRix.Svc;

public sealed partial class Panel
{
    /// <summary>Envia um evento a todos os clientes da pipe (o Program liga ao PipeHost).</summary>
    public Action<JsonObject>? Push;

    // Pedidos de acesso remoto ainda sem resposta: uid -> técnico.
    private readonly Dictionary<string, string> pedidos = new();
    private HttpListener? imagens;
    private int imagensPorta;

    private void AddDomain()
    {
        var status = Commands["status"];
        Commands["status"] = r =>
        {
            var s = status(r);
            s["remoto"] = data["remoto"]?.DeepClone() ?? new JsonObject { ["ativo"] = false };
            s["notices"] = new JsonArray(Avisos.Where(n => !Bool(n["confirmado"])).Select(Aviso).ToArray());
            return s;
        };
        Commands["painel_login"] = PainelLogin;
        Commands["notice_ack"] = NoticeAck;
        Commands["report_monitores"] = r => { data["monitores"] = r["lista"]?.DeepClone() ?? new JsonArray(); Save(); return Ok(); };
        // a resposta vem antes; o update_ready, depois do "download"
        Commands["check_update"] = _ => { Task.Delay(2000).ContinueWith(_ => { lock (gate) CheckUpdate(); }); return Ok(); };
        Commands["remote_consent_resposta"] = Consentimento;
        Commands["remote_encerrar"] = _ => { SetRemoto(new JsonObject { ["ativo"] = false }); return Ok(); };

        Lines["aviso"] = AvisoLine;
        Lines["consentimento"] = ConsentimentoLine;
        Lines["cancelar"] = a =>
        {
            string uid = a.Length > 1 ? a[1] : pedidos.Keys.LastOrDefault() ?? "";
            if (!pedidos.Remove(uid)) return "pedido não encontrado";
            Push?.Invoke(new JsonObject { ["event"] = "remote_consent_cancel", ["uid"] = uid });
            return "cancelado " + uid;
        };
        Lines["encerrar"] = _ => { SetRemoto(new JsonObject { ["ativo"] = false }); return "sessão remota encerrada"; };
        Lines["atualizacao"] = a =>
        {
            if (a.Length < 2) return "uso: atualizacao <versao>";
            data["versao_disponivel"] = a[1];
            return CheckUpdate() ? "update_ready " + a[1] : "versão já instalada";
        };
        Lines["comando"] = a =>
        {
            if (a.Length < 2 || !a[1].StartsWith("do_")) return "uso: comando do_<nome> [json]";
            var payload = a.Length > 2 ? JsonNode.Parse(string.Join(" ", a.Skip(2))) : new JsonObject();
            Push?.Invoke(new JsonObject { ["event"] = a[1], ["payload"] = payload });
            return "enviado " + a[1];
        };
        var help = Lines["help"];
        Lines["help"] = a => help(a) + "\naviso <tipo> <titulo> | <mensagem> | <imagem: arquivo ou url> | <assinatura> | <ordem_slide: imagem|mensagem>"
            + "\nconsentimento <técnico> [| <segundos>] | cancelar [uid] | encerrar | atualizacao <versao> | comando do_<nome> [json]";
    }

    private JsonObject PainelLogin(JsonObject r)
    {
        string url = Str(r["url"]).TrimEnd('/'), login = Str(r["login"]);
        if (url.Length > 0 && !url.Equals(Str(data["url"]).TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return Error($"Painel não encontrado em {url}.");
        if (login.Length == 0 || Users[login] is not JsonObject user || Str(user["senha"]) != Str(r["senha"]))
            return Error("Usuário ou senha inválidos.");
        data["sessao"] = login;
        Save();
        return Ok();
    }

    // --- Avisos ----------------------------------------------------------

    private IEnumerable<JsonObject> Avisos =>
        (data["avisos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();

    // aviso info Manutenção | O sistema para às 18h | /tmp/banner.png | Equipe de TI | imagem
    private string AvisoLine(string[] a)
    {
        string[] p = string.Join(" ", a.Skip(1)).Split('|').Select(s => s.Trim()).ToArray();
        string Parte(int i) => i < p.Length ? p[i] : "";
        int sp = Parte(0).IndexOf(' ');
        if (sp < 0) return "uso: aviso <tipo> <titulo> | <mensagem> | <imagem> | <assinatura> | <ordem_slide>";
        if (Parte(2).Length > 0 && !Parte(2).StartsWith("http") && !File.Exists(Parte(2))) return "imagem não encontrada: " + Parte(2);
        if (data["avisos"] is not JsonArray lista) data["avisos"] = lista = new JsonArray();
        var aviso = new JsonObject
        {
            ["id"] = Avisos.Select(n => Int(n["id"])).DefaultIfEmpty(0).Max() + 1,
            ["tipo"] = Parte(0)[..sp],
            ["titulo"] = Parte(0)[(sp + 1)..].Trim(),
            ["mensagem"] = Parte(1),
            ["imagem"] = Parte(2).StartsWith("http") ? Parte(2) : Parte(2).Length > 0 ? Path.GetFullPath(Parte(2)) : "",
            ["assinatura"] = Parte(3),
            ["ordem_slide"] = Parte(4),
            ["confirmado"] = false,
        };
        lista.Add(aviso);
        Save();
        var evt = Aviso(aviso);
        evt["event"] = "notice";
        Push?.Invoke(evt);
        return "aviso " + Int(aviso["id"]);
    }

    // O aviso como o cliente recebe; imagem em arquivo vira URL do servidor local de imagens.
    private JsonObject Aviso(JsonObject n)
    {
        string imagem = Str(n["imagem"]);
        if (imagem.Length > 0 && !imagem.StartsWith("http")) imagem = $"http://127.0.0.1:{ServirImagens()}/avisos/{Int(n["id"])}";
        return new JsonObject
        {
            ["id"] = Int(n["id"]), ["tipo"] = Str(n["tipo"]), ["titulo"] = Str(n["titulo"]), ["mensagem"] = Str(n["mensagem"]),
            ["imagem_url"] = imagem, ["assinatura"] = Str(n["assinatura"]), ["ordem_slide"] = Str(n["ordem_slide"]),
        };
    }

    private JsonObject NoticeAck(JsonObject r)
    {
        var aviso = Avisos.FirstOrDefault(n => Int(n["id"]) == Int(r["id"]));
        if (aviso is null) return Error("Aviso não encontrado.");
        aviso["confirmado"] = true;
        aviso["confirmado_em"] = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
        Save();
        return Ok();
    }

    // Servidor HTTP das imagens dos avisos, em 127.0.0.1 numa porta livre, aberto no primeiro uso.
    private int ServirImagens()
    {
        if (imagens != null) return imagensPorta;
        var sonda = new TcpListener(IPAddress.Loopback, 0);
        sonda.Start();
        imagensPorta = ((IPEndPoint)sonda.LocalEndpoint).Port;
        sonda.Stop();
        imagens = new HttpListener();
        imagens.Prefixes.Add($"http://127.0.0.1:{imagensPorta}/");
        imagens.Start();
        Task.Run(async () =>
        {
            while (imagens.IsListening)
            {
                var ctx = await imagens.GetContextAsync();
                try
                {
                    string[] partes = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
                    JsonObject? aviso;
                    lock (gate) aviso = partes.Length == 2 && partes[0] == "avisos"
                        ? Avisos.FirstOrDefault(n => Int(n["id"]).ToString() == partes[1]) : null;
                    string arquivo = Str(aviso?["imagem"]);
                    if (arquivo.Length == 0 || !File.Exists(arquivo)) ctx.Response.StatusCode = 404;
                    else
                    {
                        byte[] bytes = File.ReadAllBytes(arquivo);
                        ctx.Response.ContentType = Path.GetExtension(arquivo).ToLowerInvariant() switch
                        {
                            ".png" => "image/png", ".gif" => "image/gif", ".bmp" => "image/bmp", _ => "image/jpeg",
                        };
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        });
        return imagensPorta;
    }

    // --- Suporte remoto --------------------------------------------------

    // consentimento Carlos (suporte) | 60
    private string ConsentimentoLine(string[] a)
    {
        string[] p = string.Join(" ", a.Skip(1)).Split('|');
        string tecnico = p[0].Trim();
        if (tecnico.Length == 0) return "uso: consentimento <técnico> [| <segundos>]";
        string uid = Guid.NewGuid().ToString("N").Substring(0, 12);
        pedidos[uid] = tecnico;
        var evt = new JsonObject { ["event"] = "remote_consent_request", ["uid"] = uid, ["tecnico"] = tecnico };
        if (p.Length > 1 && int.TryParse(p[1].Trim(), out int segundos)) evt["tempo_limite"] = segundos;
        Push?.Invoke(evt);
        return "pedido " + uid;
    }

    // Resposta do usuário: fica registrada; aceita, a sessão começa.
    private JsonObject Consentimento(JsonObject r)
    {
        string uid = Str(r["uid"]);
        if (!pedidos.TryGetValue(uid, out var tecnico)) return Error("Pedido de acesso não encontrado ou já encerrado.");
        pedidos.Remove(uid);
        bool aceito = Bool(r["aceito"]);
        if (data["consentimentos"] is not JsonArray registro) data["consentimentos"] = registro = new JsonArray();
        string agora = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
        registro.Add(new JsonObject { ["uid"] = uid, ["tecnico"] = tecnico, ["aceito"] = aceito, ["quando"] = agora });
        if (aceito) SetRemoto(new JsonObject { ["ativo"] = true, ["tecnico"] = tecnico, ["uid"] = uid, ["desde"] = agora });
        else Save();
        return Ok();
    }

    private void SetRemoto(JsonObject remoto)
    {
        data["remoto"] = remoto;
        Save();
        Push?.Invoke(new JsonObject { ["event"] = "remote_banner", ["payload"] = remoto.DeepClone() });
    }

    // --- Atualização -----------------------------------------------------

    // Há versão nova no painel: o serviço "baixa" e avisa a bandeja; depois ela conta como instalada.
    private bool CheckUpdate()
    {
        string versao = Str(data["versao_disponivel"]);
        if (versao.Length == 0 || versao == Str(data["versao_instalada"])) return false;
        data["versao_instalada"] = versao;
        Save();
        Push?.Invoke(new JsonObject { ["event"] = "update_ready", ["versao"] = versao });
        return true;
    }
}
