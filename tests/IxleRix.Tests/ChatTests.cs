using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using IxleRix.Fone.Online;
using IxleRix.Fone.UI;
using Service = IxleRix.Svc.Panel;
using IxleRix.Svc;

namespace IxleRix.Tests;

/// <summary>
/// O chat interno como o MainForm o liga (PanelSync → ChatService → InternalChatForm), numa thread de
/// interface com laço de mensagens, e o stand-in do serviço do outro lado da pipe (usuária ana, id 1).
/// </summary>
public sealed class ChatTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    // Exceções que chegam ao laço de mensagens (o programa as mostra pelo Application.ThreadException).
    static readonly List<Exception> Escaped = Watch();

    static List<Exception> Watch()
    {
        var list = new List<Exception>();
        Application.ThreadException += (_, e) => { lock (list) list.Add(e.Exception); };
        return list;
    }

    readonly string dir = Path.Combine(Path.GetTempPath(), "chat-" + Guid.NewGuid().ToString("N"));
    readonly Service service;
    readonly PipeHost host;

    public ChatTests()
    {
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        string data = Path.Combine(dir, "painel.json");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "painel.json"), data);
        service = new Service(data);
        host = new PipeHost(service.Handle);
        host.Start();
        service.Console("msg bruno geral Bom dia, pessoal!");
    }

    public void Dispose()
    {
        host.Dispose();
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>Roda o corpo na thread de interface com PanelSync logado e o ChatService dele.</summary>
    static void OnUi(Func<PanelSync, ChatService, Task> body, Service service)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Control.BeginInvoke(new Action(async () =>
        {
            // Timers e continuações do chat voltam a esta thread, como no programa.
            if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var panel = new PanelSync();
            var chat = new ChatService(panel);
            try
            {
                panel.ApplyServiceStatus(service.Handle(new JsonObject { ["cmd"] = "status" }));
                await body(panel, chat);
                done.SetResult(true);
            }
            catch (Exception e) { done.SetException(e); }
            finally
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
                chat.Dispose();
                panel.Dispose();
            }
        }));
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(2)) || done.Task.IsFaulted, "a thread de interface não terminou");
        done.Task.GetAwaiter().GetResult();
    }

    void OnUi(Func<PanelSync, ChatService, Task> body) => OnUi(body, service);

    static async Task Until(Func<bool> condition, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "a condição não chegou a tempo");
            await Task.Delay(50);
        }
    }

    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;

    static void Raise(Control c, string method, EventArgs e) => typeof(Control).GetMethod(method, Any, null, [e.GetType()], null)!.Invoke(c, [e]);

    // O que a pessoa faz: escreve no campo e tecla (Enter envia, Shift+Enter quebra a linha).
    static void Type(InternalChatForm form, string text, Keys key = Keys.Enter)
    {
        var input = Field<WebInput>(form, "input");
        input.InsertAtCursor(text);
        Raise(input.Controls[0], "OnKeyDown", new KeyEventArgs(key));
    }

    int Stored() => JsonNode.Parse(service.Console("show chat.mensagens"))!.AsArray().Count;

    static async Task<InternalChatForm> OpenWindow(ChatService chat)
    {
        var form = new InternalChatForm(chat);
        form.Show();
        await Until(() => Field<string?>(form, "current") == "geral" && chat.Messages("geral").Count > 0);
        return form;
    }

    [Fact]
    public void WindowOpensOnGeralWithChannelsAndHistory() => OnUi(async (_, chat) =>
    {
        var form = await OpenWindow(chat);
        var list = Field<ChannelList>(form, "channels");
        Assert.Equal("Grupos,Geral,Atendimento", string.Join(",", list.Items.Cast<object>().Select(i => i is ChatChannel c ? c.Title : i.ToString())));
        var m = Assert.Single(chat.Messages("geral"));
        Assert.Equal(("Bruno Lima", "Bom dia, pessoal!", false), (m.DeNome, m.Texto, m.Minha));
        Assert.Equal("Geral", Field<Label>(form, "title").Text);
        Assert.Equal(0, chat.UnreadTotal);
    });

    [Fact]
    public void EnterSendsTextShiftEnterBreaksTheLine() => OnUi(async (_, chat) =>
    {
        var form = await OpenWindow(chat);
        Type(form, "Tudo certo?", Keys.Enter | Keys.Shift);
        Assert.Equal(1, Stored());
        Type(form, "");
        await Until(() => chat.Messages("geral").Count == 2);
        Assert.Equal(2, Stored());
        Assert.Equal(("Tudo certo?", true), (chat.Messages("geral")[1].Texto, chat.Messages("geral")[1].Minha));
        Assert.Equal("", Field<WebInput>(form, "input").InputText);
        // O histórico que o painel devolve tem a mensagem.
        Assert.Null(await chat.LoadHistoryAsync("geral"));
        Assert.Equal("Tudo certo?", chat.Messages("geral").Last().Texto);
    });

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revert, IntPtr time);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    // O Xvfb não tem gerenciador de janelas: o foco do X vai à janela do chat como ele faria.
    static void FocusWindow(Form form)
    {
        var x = XOpenDisplay(IntPtr.Zero);
        XSetInputFocus(x, form.Handle, 1, IntPtr.Zero);
        XCloseDisplay(x);
    }

    [Fact]
    public void EmojiPickThenTypingAndEnterSendBoth() => OnUi(async (_, chat) =>
    {
        var form = await OpenWindow(chat);
        var input = Field<WebInput>(form, "input");
        FocusWindow(form);
        Raise(Field<Control>(form, "emojiBtn"), "OnClick", EventArgs.Empty);
        // O seletor que o botão abriu (o clique no campo de texto o fecha).
        var picker = Field<EmojiPicker>(Field<EventHandler>(input, "ContentClicked").Target!, "picker");
        var cell = ((ToolStripControlHost)picker.Items[0]).Control.Controls.OfType<Label>().First(l => l.Cursor == Cursors.Hand);
        Raise(cell, "OnClick", EventArgs.Empty);
        Assert.False(picker.Visible);
        // As teclas passam pelo laço de mensagens, como as da pessoa.
        SendKeys.Send("ok");
        await Until(() => input.InputText == cell.Text + "ok", 5);
        SendKeys.Send("{ENTER}");
        await Until(() => chat.Messages("geral").Count == 2);
        Assert.Equal(cell.Text + "ok", chat.Messages("geral")[1].Texto);
    });

    [Fact]
    public void SearchKeepsTheKeysWhileTheOpenConversationMatches() => OnUi(async (_, chat) =>
    {
        var form = await OpenWindow(chat);
        FocusWindow(form);
        var search = Field<TextBox>(form, "search");
        search.Focus();
        // Uma tecla de cada vez, como a pessoa digita.
        foreach (char k in "Ger") { SendKeys.Send(k.ToString()); await Task.Delay(300); }
        await Until(() => search.Text == "Ger", 5);
        Assert.Equal("", Field<WebInput>(form, "input").InputText);
    });

    [Fact]
    public void UnreadRisesForOthersFallsOnMarkReadAndArrivalsAreOnlyNew() => OnUi(async (_, chat) =>
    {
        var arrived = new List<ChatMessage>();
        chat.MessagesArrived += l => arrived.AddRange(l);
        Assert.Null(await chat.LoadChannelsAsync());
        chat.MarkRead("geral");
        Assert.Null(await chat.SendAsync("geral", "minha própria"));
        chat.Fast = true;
        chat.Start();
        service.Console("msg carla dm:1 Pode me ligar?");
        await Until(() => chat.Unread("dm:3") == 1);
        // Só a mensagem nova de outra pessoa: nem a antiga do Bruno, nem a minha.
        Assert.Equal("Pode me ligar?", Assert.Single(arrived).Texto);
        Assert.Equal("Carla Dias", chat.Title("dm:3"));
        Assert.Equal(1, chat.UnreadTotal);
        chat.MarkRead("dm:3");
        Assert.Equal(0, chat.UnreadTotal);
        // A marca de leitura ficou no painel.
        Assert.Null(await chat.LoadChannelsAsync());
        Assert.Equal(0, chat.Unread("dm:3"));
        service.Console("msg bruno geral Mais uma");
        await Until(() => arrived.Count == 2);
        Assert.Equal("Mais uma", arrived[1].Texto);
    });

    [Fact]
    public void AttachmentUploadsAndItsKeyBringsTheBytesBack() => OnUi(async (_, chat) =>
    {
        var form = await OpenWindow(chat);
        byte[] data = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray();
        typeof(InternalChatForm).GetMethod("SetAttachment", Any)!.Invoke(form, [data, "escala.csv"]);
        Type(form, "segue a escala");
        // Outra conversa clicada enquanto o anexo sobe: a mensagem vai à conversa em que foi escrita.
        var list = Field<ChannelList>(form, "channels");
        list.SelectedItem = list.Items.OfType<ChatChannel>().First(c => c.Key != "geral");
        await Until(() => Field<Control>(form, "sendBtn").Enabled);
        Assert.Equal(2, chat.Messages("geral").Count);
        var text = chat.Messages("geral")[1].Texto.Split('\n');
        Assert.Equal("segue a escala", text[0]);
        Assert.StartsWith("[arq:escala.csv:", text[1]);
        string key = text[1].Substring(16).TrimEnd(']');
        Assert.Equal(data, await chat.DownloadAsync(key));
    });

    [Fact]
    public void NothingIsSentWithoutOpenConversationOrText() => OnUi(async (_, chat) =>
    {
        var closed = new InternalChatForm(chat);
        Type(closed, "sem conversa aberta");
        var form = await OpenWindow(chat);
        Type(form, "   ");
        await Task.Delay(500);
        Assert.Equal(1, Stored());
        Assert.Single(chat.Messages("geral"));
        closed.Dispose();
    });

    [Fact]
    public void RecordingWithoutMicrophoneShowsTheFormsMessage() => OnUi(async (_, chat) =>
    {
        var form = await OpenWindow(chat);
        string? shown = null;
        var watch = new System.Windows.Forms.Timer { Interval = 100 };
        watch.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Áudio") is not { } box) return;
            shown = box.GetType().GetFields(Any).Select(f => f.GetValue(box)).OfType<string>().FirstOrDefault(s => s.Contains("microfone"));
            box.Close();
        };
        watch.Start();
        // Depois do aviso, a limpeza solta o aparelho, e o Dispose do NAudio chama a winmm.dll que o
        // Linux não tem: essa exceção vai ao Application.ThreadException do programa.
        Exception? error = null;
        try { Raise(Field<Control>(form, "_micBtn"), "OnClick", EventArgs.Empty); } catch (Exception e) { error = e; }
        watch.Dispose();
        Assert.True(error is null or TargetInvocationException { InnerException: DllNotFoundException }, error?.ToString());
        Assert.StartsWith("Não foi possível acessar o microfone", shown);
        Assert.False(Field<bool>(form, "_recording"));
        Assert.True(Field<Control>(form, "_inputRow").Visible);
        // Fechar a janela limpa o gravador de novo: a mesma exceção vai ao tratador do programa.
        form.Close();
        lock (Escaped) Assert.All(Escaped, e => Assert.IsType<DllNotFoundException>(e));
    });
}
