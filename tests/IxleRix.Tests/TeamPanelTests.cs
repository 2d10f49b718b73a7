/*
 * Drives the team panel inside a real, shown form the way a user would, and checks its list rows,
 * its summary label and the events it raises. The constructor and every test body run on the
 * shared UI thread, so all control access stays on one thread, and Dispose tears the form down
 * there too. The panel and its members are not public, so the helpers reach its fields,
 * SetMembers, its events and the protected On* handlers by reflection.
 */
using System.Reflection;
using IxleRix.Fone.Online;

namespace IxleRix.Tests;

/// <summary>
/// A coluna da equipe (TeamPanel, interna ao programa, por isso alcançada por reflexão) numa janela,
/// movida como o usuário: texto na pesquisa, cliques e duplo clique na lista, clique nos botões.
/// </summary>
public sealed class TeamPanelTests : IDisposable
{
    /// <summary>
    /// Covers public and non-public instance members, so Field and Raise can reach private fields
    /// and protected Control handlers.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    Form form;
    Control panel;
    ListBox list;

    /// <summary>
    /// Bruno has auto-answer on and Gil has do-not-disturb on, and the dot-click test expects both
    /// flags to be inverted.
    /// </summary>
    static readonly TeamMember[] Office =
    [
        new() { Id = 1, Nome = "Ana", Ramal = "201", Departamento = "Comercial", Estado = "online" },
        new() { Id = 2, Nome = "Bruno", Ramal = "202", Departamento = "Comercial", Estado = "em_chamada", Aa = true },
        new() { Id = 3, Nome = "Davi", Ramal = "203", Departamento = "Comercial", Estado = "recebendo" },
        new() { Id = 4, Nome = "Carla", Ramal = "204", Departamento = "Comercial", Estado = "recebendo" },
        new() { Id = 5, Nome = "Elisa", Ramal = "205", Departamento = "Suporte", Estado = "online" },
        new() { Id = 6, Nome = "Hugo", Ramal = "206", Departamento = "Suporte", Estado = "offline" },
        new() { Id = 7, Nome = "Gil", Ramal = "207", Departamento = "Suporte", Estado = "dnd", Dnd = true },
        new() { Id = 8, Nome = "Fábio", Ramal = "208", Departamento = "Suporte", Estado = "online" },
    ];

    public TeamPanelTests() => UiThread.Run(() =>
    {
        form = new() { ClientSize = new Size(400, 600) };
        // Passing true lets Activator use a non-public constructor; the type is looked up by name
        // in the assembly that holds TeamMember.
        panel = (Control)Activator.CreateInstance(typeof(TeamMember).Assembly.GetType("IxleRix.Fone.UI.TeamPanel")!, true)!;
        panel.Dock = DockStyle.Right;
        panel.Width = 250;
        form.Controls.Add(panel);
        form.Show();
        list = (ListBox)Field("list");
    });

    public void Dispose() => UiThread.Run(form.Dispose);

    object Field(string name) => panel.GetType().GetField(name, Any)!.GetValue(panel)!;
    void SetMembers(IEnumerable<TeamMember> members) => panel.GetType().GetMethod("SetMembers")!.Invoke(panel, [members.ToList()]);
    void On(string evt, Delegate handler) => panel.GetType().GetEvent(evt)!.AddEventHandler(panel, handler);
    /// <summary>
    /// Matches the handler whose single parameter is exactly e's runtime type: MouseEventArgs finds
    /// OnMouseClick(MouseEventArgs), and EventArgs.Empty finds OnClick(EventArgs).
    /// </summary>
    static void Raise(Control c, string on, EventArgs e) => typeof(Control).GetMethod(on, Any, null, [e.GetType()], null)!.Invoke(c, [e]);

    /// <summary>As linhas da lista: "# nome" para cabeçalhos, o nome para membros.</summary>
    string Rows() => string.Join(",", list.Items.Cast<object>()
        .Select(i => i is TeamMember m ? m.Nome : "# " + i.GetType().GetProperty("Name")!.GetValue(i)));

    [Fact]
    public void SetMembersGroupsByDepartmentAndCounts() => UiThread.Run(() =>
    {
        SetMembers(Office);
        // The expected order is receiving, then in a call, then online, then do-not-disturb, then
        // offline, with ties broken by name. The count of six online leaves out only Hugo
        // (offline) and Gil (do-not-disturb).
        Assert.Equal("# Comercial,Carla,Davi,Bruno,Ana,# Suporte,Elisa,Fábio,Gil,Hugo", Rows());
        Assert.Equal("6 online · 2 recebendo · 1 em ligação · 1 não perturbe", ((Label)Field("summary")).Text);

        // With one department the header rows go away. The summary drops the receiving count when
        // it is zero but still shows in-call as 0.
        SetMembers(Office.Where(m => m.Departamento == "Suporte"));
        Assert.Equal("Elisa,Fábio,Gil,Hugo", Rows());
        Assert.Equal("2 online · 0 em ligação · 1 não perturbe", ((Label)Field("summary")).Text);

        SetMembers([]);
        // With an empty list, one header row with a blank name remains, and the summary shows a
        // message in place of counts.
        Assert.Equal("# ", Rows());
        Assert.Equal("Ninguém nos seus departamentos", ((Label)Field("summary")).Text);
    });

    /// <summary>
    /// Matching ignores case and checks name, extension and department. No match leaves one header
    /// row and no members.
    /// </summary>
    [Theory]
    [InlineData("ANA", "Ana")]
    [InlineData("205", "Elisa")]
    [InlineData("suporte", "Elisa,Fábio,Gil,Hugo")]
    [InlineData("zz", "# Nada encontrado")]
    public void SearchFiltersByNameExtensionOrDepartment(string query, string rows) => UiThread.Run(() =>
    {
        SetMembers(Office);
        ((TextBox)Field("search")).Text = query;
        Assert.Equal(rows, Rows());
    });

    [Theory]
    [InlineData("Bruno", true)]
    [InlineData("Bruno", false)]
    [InlineData("Gil", true)]
    [InlineData("Gil", false)]
    public void ClickOnDotTogglesThatMember(string name, bool aaDot) => UiThread.Run(() =>
    {
        SetMembers(Office);
        var calls = new List<string>();
        On("DndChangeRequested", new Action<int, bool>((id, v) => calls.Add($"dnd {id} {v}")));
        On("AutoAnswerChangeRequested", new Action<int, bool>((id, v) => calls.Add($"aa {id} {v}")));
        int i = list.Items.IndexOf(Office.First(m => m.Nome == name));
        var r = list.GetItemRectangle(i);
        float k;
        // At 96 dpi k is 1. The AA dot centre is then Right-22 (its space runs from Right-36 to
        // Right-8), the DND centre is Right-54, and both sit 37 below the row top.
        using (var g = list.CreateGraphics()) k = g.DpiX / 96f;
        // Centro do ponto: AA no espaço de 28 que acaba 8 antes da borda, DND no anterior (4 de folga).
        int x = r.Right - (int)(k * (aaDot ? 22 : 54)), y = r.Top + (int)(k * 37);
        Raise(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        // This click lands on the row body, away from both dots. It must raise nothing, because
        // exactly one call is expected.
        Raise(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.Left + (int)(k * 40), y, 0));

        var m = Office.First(m => m.Nome == name);
        // The call carries the id and the inverse of the current flag. For example, Bruno's AA dot
        // gives "aa 2 False" and Gil's DND dot gives "dnd 7 False".
        Assert.Equal([aaDot ? $"aa {m.Id} {!m.Aa}" : $"dnd {m.Id} {!m.Dnd}"], calls);
    });

    [Fact]
    public void DoubleClickDialsTheExtension() => UiThread.Run(() =>
    {
        SetMembers(Office);
        var dialed = new List<string>();
        On("DialRequested", new Action<string>(dialed.Add));
        // Row 0 is the Comercial header. Only Elisa's extension is expected, so double-clicking a
        // header dials nothing.
        foreach (int i in new[] { 0, list.Items.IndexOf(Office[4]) })
        {
            var r = list.GetItemRectangle(i);
            var down = new MouseEventArgs(MouseButtons.Left, 1, r.Left + 40, r.Top + 10, 0);
            Raise(list, "OnMouseDown", down);
            Raise(list, "OnMouseUp", down);
            Raise(list, "OnDoubleClick", EventArgs.Empty);
        }
        Assert.Equal(["205"], dialed);
    });

    [Fact]
    public void CollapseAndExpandRaiseCollapsedChanged() => UiThread.Run(() =>
    {
        var changes = new List<bool>();
        On("CollapsedChanged", new Action<bool>(changes.Add));
        var collapsed = panel.GetType().GetProperty("Collapsed")!;
        // Each button flips Collapsed and raises CollapsedChanged with the new value, so the
        // changes arrive as true, then false.
        Raise((Control)Field("collapseBtn"), "OnClick", EventArgs.Empty);
        Assert.True((bool)collapsed.GetValue(panel)!);
        Assert.True(((Control)Field("strip")).Visible);
        Raise((Control)Field("expandBtn"), "OnClick", EventArgs.Empty);
        Assert.False((bool)collapsed.GetValue(panel)!);
        Assert.Equal([true, false], changes);
    });
}
