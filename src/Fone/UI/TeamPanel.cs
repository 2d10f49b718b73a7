/*
 * Shows a team roster either as a searchable list grouped by department or as a narrow strip with
 * per-state counts. SetMembers stores the latest members, rebuilds the header summary, refills the
 * list through Fill and repaints the strip. Typing in the search box also calls Fill, which
 * filters and sorts that shared members field. The panel acts only by raising events:
 * double-clicking a row asks to dial, and clicking a row's DND or AA area, or using the
 * right-click menu, asks to toggle that flag for the member's Id. SetCollapsed swaps visibility
 * between the expanded area and the strip, and a timer repaints the list every 30 seconds.
 */
using IxleRix.Fone.Online;

namespace IxleRix.Fone.UI;

/// <summary>
/// The collapsible "team" column on the right of the window (Teams-like). Shows every
/// office member with their live state: online, busy, ringing, "don't disturb" or offline.
/// Collapses to a narrow strip with a per-state count.
/// </summary>
internal sealed class TeamPanel : Panel
{
    /// <summary>
    /// Also sizes the summary label: 250 - 56 = 194 wide until the header's first Resize
    /// recalculates it.
    /// </summary>
    public const int ExpandedWidth = 250;
    public const int CollapsedWidth = 34;

    /// <summary>
    /// Sort rank of each state within a department. Codes not listed rank 99, after all six, so a
    /// ringing member ("recebendo", rank 0) comes first.
    /// </summary>
    private static readonly string[] Order =
        ["recebendo", "em_chamada", "online", "dnd", "sem_registro", "offline"];

    /// <summary>
    /// Maps a state code to its display label and dot color. Unknown codes fall back to the raw
    /// code in StateText and to gray in StateColor.
    /// </summary>
    private static readonly Dictionary<string, (string Label, Color Color)> States = new()
    {
        ["recebendo"] = ("Recebendo ligação", Color.FromArgb(0x1E, 0x73, 0xE8)),
        ["em_chamada"] = ("Em ligação", Color.FromArgb(0x1E, 0x73, 0xE8)),
        ["online"] = ("Disponível", Color.FromArgb(0x1C, 0xA4, 0x5A)),
        ["dnd"] = ("Não perturbe", Color.FromArgb(0xE2, 0x40, 0x46)),
        ["sem_registro"] = ("Sem registro SIP", Color.FromArgb(0xEA, 0x8E, 0x14)),
        ["offline"] = ("Offline", Color.FromArgb(0xA0, 0xA8, 0xB4)),
    };

    private readonly Panel header, strip, expandedArea;
    private readonly Label title, summary;
    private readonly FlatButton collapseBtn, expandBtn;
    private readonly TextBox search;
    private readonly TeamList list;
    private readonly ToolTip tips = new() { InitialDelay = 400, AutoPopDelay = 15000 };
    private readonly System.Windows.Forms.Timer clock = new() { Interval = 30000 };
    /// <summary>
    /// Read by Fill, PaintStrip and CountState and replaced as a whole by SetMembers. It starts
    /// empty, so any paint before the first SetMembers shows zero counts.
    /// </summary>
    private List<TeamMember> members = [];
    private bool collapsed;

    /// <summary>Fires when the user collapses/expands the panel, so it can be remembered.</summary>
    public event Action<bool>? CollapsedChanged;

    /// <summary>
    /// Toggle events carry the member Id and the requested new value, which is always the negation
    /// of the member's current flag.
    /// </summary>
    public event Action<string>? DialRequested;
    public event Action<int, bool>? DndChangeRequested;
    public event Action<int, bool>? AutoAnswerChangeRequested;

    public TeamPanel()
    {
        BackColor = Theme.Surface;
        // The 1-pixel left padding keeps docked children off the border line that OnPaint draws at
        // x = 0.
        Padding = new Padding(1, 0, 0, 0);

        expandedArea = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };

        header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Header };
        title = Ui.Label("Equipe", Theme.Bold, Theme.HeaderText);
        title.Location = new Point(12, 9);
        summary = Ui.Label("", Theme.Small, Color.FromArgb(185, 196, 212));
        summary.AutoSize = false;
        summary.AutoEllipsis = true;
        summary.Bounds = new Rectangle(12, 32, ExpandedWidth - 56, 17);
        collapseBtn = new FlatButton
        {
            Glyph = "\uE76C", GlyphSize = 10f, BaseColor = Theme.Header,
            ForeColor = Color.White, Size = new Size(32, 32),
        };
        collapseBtn.Click += (_, _) => SetCollapsed(true, user: true);
        tips.SetToolTip(collapseBtn, "Recolher a equipe");
        header.Controls.AddRange([title, summary, collapseBtn]);
        header.Resize += (_, _) =>
        {
            // Right-aligns the button with a DPI-scaled 8-unit margin, then narrows the summary so
            // its ellipsis stops 4 pixels before the button.
            collapseBtn.Location = new Point(header.ClientSize.Width - collapseBtn.Width - LogicalToDeviceUnits(8),
                LogicalToDeviceUnits(12));
            summary.Width = collapseBtn.Left - summary.Left - 4;
        };

        var searchBar = new Panel
        {
            Dock = DockStyle.Top, Height = 42,
            Padding = new Padding(8, 7, 8, 7), BackColor = Theme.Surface,
        };
        var (wrap, input) = Ui.StyledInput("Pesquisar nome ou ramal", false, 6);
        search = input;
        search.TabStop = false;
        wrap.Dock = DockStyle.Fill;
        wrap.Padding = new Padding(8, 2, 8, 2);
        // Every keystroke rebuilds the list from the current members.
        search.TextChanged += (_, _) => Fill();
        searchBar.Controls.Add(wrap);

        list = new TeamList { Dock = DockStyle.Fill, TabStop = false };
        list.MouseMove += (_, e) =>
        {
            var i = list.IndexFromPoint(e.Location);
            var text = i >= 0 && i < list.Items.Count && list.Items[i] is TeamMember m ? Describe(m) : "";
            // The comparison avoids calling SetToolTip on every mouse move while the pointer stays
            // on one row; an empty string clears the tip over group rows and blank space.
            if (tips.GetToolTip(list) != text) tips.SetToolTip(list, text);
        };
        list.DoubleClick += (_, _) =>
        {
            // Members without an extension are ignored.
            if (list.SelectedItem is TeamMember m && m.Ramal.Length > 0) DialRequested?.Invoke(m.Ramal);
        };
        // Click the DND or AA dot of a row to toggle it for that member.
        list.MouseClick += (_, e) =>
        {
            var i = list.IndexFromPoint(e.Location);
            if (i < 0 || i >= list.Items.Count || list.Items[i] is not TeamMember m) return;
            var r = list.GetItemRectangle(i);
            // Worked example at 100% scale with a row whose right edge is 250: aaX = 242, so the
            // AA area spans x 214–242 and the DND area spans x 182–210. Both start 29 units below
            // the row top and are 16 units high.
            int aaX = r.Right - list.LogicalToDeviceUnits(8), y = r.Top + list.LogicalToDeviceUnits(29);
            int clickH = list.LogicalToDeviceUnits(16), slot = list.LogicalToDeviceUnits(28),
                pad = list.LogicalToDeviceUnits(4);
            var aaRect = new Rectangle(aaX - slot, y, slot, clickH);
            var dndRect = new Rectangle(aaX - slot * 2 - pad, y, slot, clickH);
            // The two areas are separated by a 4-unit gap, so a click hits at most one of them.
            if (aaRect.Contains(e.Location)) AutoAnswerChangeRequested?.Invoke(m.Id, !m.Aa);
            else if (dndRect.Contains(e.Location)) DndChangeRequested?.Invoke(m.Id, !m.Dnd);
        };

        // Right-click menu; a right-click first selects the row under the mouse.
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        var ctxDnd = new ToolStripMenuItem();
        var ctxAa = new ToolStripMenuItem();
        menu.Items.Add(ctxDnd);
        menu.Items.Add(ctxAa);
        menu.Opening += (_, e) =>
        {
            // Cancelling on group or placeholder rows keeps the menu from opening when no member
            // is selected.
            if (list.SelectedItem is not TeamMember m) { e.Cancel = true; return; }
            ctxDnd.Text = m.Dnd ? "Desativar Não perturbe" : "Ativar Não perturbe";
            ctxAa.Text = m.Aa ? "Desativar Atendimento automático" : "Ativar Atendimento automático";
        };
        ctxDnd.Click += (_, _) =>
        {
            if (list.SelectedItem is TeamMember m)
                DndChangeRequested?.Invoke(m.Id, !m.Dnd);
        };
        ctxAa.Click += (_, _) =>
        {
            if (list.SelectedItem is TeamMember m)
                AutoAnswerChangeRequested?.Invoke(m.Id, !m.Aa);
        };
        list.MouseDown += (_, e) =>
        {
            // Opening and both menu item handlers read SelectedItem, so this selection decides
            // which member they act on.
            if (e.Button != MouseButtons.Right) return;
            var i = list.IndexFromPoint(e.Location);
            if (i >= 0 && i < list.Items.Count && list.Items[i] is TeamMember)
                list.SelectedIndex = i;
        };
        list.ContextMenuStrip = menu;

        var hint = Ui.Label("Duplo clique para ligar · DND/AA clicáveis por membro", Theme.Small, Theme.MutedText);
        hint.AutoSize = false;
        hint.Dock = DockStyle.Bottom;
        hint.Height = 22;
        hint.TextAlign = ContentAlignment.MiddleCenter;

        // Docking is laid out from the last-added control backwards: the header takes the top, the
        // search bar sits below it, the hint takes the bottom, and the list fills the rest.
        expandedArea.Controls.Add(list);
        expandedArea.Controls.Add(hint);
        expandedArea.Controls.Add(searchBar);
        expandedArea.Controls.Add(header);

        // Collapsed strip: a vertical band with an expand chevron on top and one
        // colored dot + count per state underneath. Clicking anywhere on it expands.
        strip = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Header, Visible = false, Cursor = Cursors.Hand };
        expandBtn = new FlatButton
        {
            Glyph = "\uE76B", GlyphSize = 10f, BaseColor = Theme.Header,
            ForeColor = Color.White, Size = new Size(30, 32), Location = new Point(2, 12),
        };
        expandBtn.Click += (_, _) => SetCollapsed(false, user: true);
        strip.Click += (_, _) => SetCollapsed(false, user: true);
        tips.SetToolTip(expandBtn, "Mostrar a equipe");
        tips.SetToolTip(strip, "Mostrar a equipe");
        strip.Controls.Add(expandBtn);
        strip.Paint += PaintStrip;

        Controls.Add(expandedArea);
        Controls.Add(strip);

        clock.Tick += (_, _) => list.Invalidate();
        clock.Start();
        // The timer is disposed together with the panel.
        Disposed += (_, _) => clock.Dispose();
    }

    public bool Collapsed => collapsed;

    public void SetCollapsed(bool value, bool user = false)
    {
        // Programmatic calls that match the current state do nothing. User calls always apply and
        // raise CollapsedChanged, even if unchanged; programmatic calls never raise it.
        if (collapsed == value && !user) return;
        collapsed = value;
        expandedArea.Visible = !value;
        strip.Visible = value;
        if (user) CollapsedChanged?.Invoke(value);
    }

    public void SetMembers(List<TeamMember> newMembers)
    {
        members = newMembers;
        // Ringing members count as available and are also reported separately. Example: 3 online,
        // 1 em_chamada, 2 recebendo and 1 dnd give "6 online · 2 recebendo · 1 em ligação · 1 não
        // perturbe". sem_registro appears in none of these counts.
        int available = CountState("online") + CountState("em_chamada") + CountState("recebendo");
        int ringing = CountState("recebendo");
        summary.Text = members.Count == 0
            ? "Ninguém nos seus departamentos"
            : $"{available} online" + (ringing > 0 ? $" · {ringing} recebendo" : "")
              + $" · {CountState("em_chamada")} em ligação · {CountState("dnd")} não perturbe";
        Fill();
        strip.Invalidate();
    }

    /// <summary>Filter + sort + group, preserving the selection and scroll position.</summary>
    private void Fill()
    {
        // A blank or whitespace-only query matches every member.
        string q = search.Text.Trim();
        var rows = members
            .Where(m => q.Length == 0
                        || m.Nome.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                        || m.Ramal.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || m.Departamento.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(m => m.Departamento)
            .ThenBy(m => { int i = Array.IndexOf(Order, m.Estado); return i < 0 ? 99 : i; })
            .ThenBy(m => m.Nome)
            .ToList();

        // Headers appear only when the filtered rows span more than one department; otherwise the
        // list is flat.
        bool grouped = rows.Select(m => m.Departamento).Distinct().Count() > 1;
        // Members are rebuilt, so selection is restored by Id rather than by object. With nothing
        // selected keep is null and no row matches.
        int? keep = (list.SelectedItem as TeamMember)?.Id;
        int scroll = list.TopIndex;
        list.BeginUpdate();
        list.Items.Clear();
        string? lastGroup = null;
        foreach (var m in rows)
        {
            // Works because rows are sorted by Departamento first, which keeps each department
            // contiguous and gives it exactly one header.
            if (grouped && m.Departamento != lastGroup)
            {
                lastGroup = m.Departamento;
                list.Items.Add(new TeamList.Group(lastGroup.Length > 0 ? lastGroup : "Sem departamento"));
            }
            list.Items.Add(m);
        }
        // The placeholder row is blank when there are no members at all, and reads "Nada
        // encontrado" when the search excludes everyone. Row handlers ignore it because it is not
        // a TeamMember.
        if (list.Items.Count == 0)
            list.Items.Add(new TeamList.Group(members.Count == 0 ? "" : "Nada encontrado"));
        for (int i = 0; i < list.Items.Count; i++)
            if (list.Items[i] is TeamMember m && m.Id == keep)
            {
                list.SelectedIndex = i;
                break;
            }
        // The old scroll position is restored only if it is still in range after filtering.
        if (scroll < list.Items.Count) list.TopIndex = scroll;
        list.EndUpdate();
    }

    /// <summary>
    /// Builds the multi-line tooltip for a row: name and extension, department, state text, today's
    /// call counts, and talk time when it is non-zero.
    /// </summary>
    private static string Describe(TeamMember m)
    {
        var s = m.Nome + (m.Ramal.Length > 0 ? $" — ramal {m.Ramal}" : "")
                + (m.Departamento.Length > 0 ? $"\n{m.Departamento}" : "");
        s += $"\n{StateText(m)}";
        s += $"\nHoje: {m.Chamadas} chamada(s) — {m.Recebidas} recebida(s), {m.Efetuadas} efetuada(s), {m.Perdidas} perdida(s)";
        if (m.Falado > 0)
            s += $"\nTempo falado: {(m.Falado >= 3600 ? $"{m.Falado / 3600} h {m.Falado % 3600 / 60:00} min" : $"{Math.Max(1, m.Falado / 60)} min")}";
        return s;
    }

    internal static string StateText(TeamMember m)
    {
        string label = States.TryGetValue(m.Estado, out var s) ? s.Label : m.Estado;
        // Without a Desde timestamp, only the label is returned.
        if (m.Desde is not { } since) return label;
        var dt = since.LocalDateTime;
        if (m.Estado == "offline")
            return $"Offline desde {(dt.Date == DateTime.Today ? dt.ToString("HH:mm") : dt.ToString("dd/MM HH:mm"))}";
        var age = DateTime.Now - dt;
        // Examples: 45 minutes ago gives "há 45 min", 2 h 5 min gives "há 2 h 05", and a day or
        // more gives an absolute "desde dd/MM HH:mm".
        string approx = age.TotalMinutes < 1 ? "agora"
            : age.TotalHours < 1 ? $"há {(int)age.TotalMinutes} min"
            : age.TotalDays < 1 ? $"há {(int)age.TotalHours} h {age.Minutes:00}"
            : $"desde {dt:dd/MM HH:mm}";
        // Members in a call get the bare label, with no time suffix.
        return m.Estado is "em_chamada" ? label : $"{label} {approx}";
    }

    internal static Color StateColor(string estado)
        => States.TryGetValue(estado, out var s) ? s.Color : Color.Gray;

    private void PaintStrip(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int yPos = LogicalToDeviceUnits(58);
        // The strip shows only four dots. sem_registro is counted under the online dot, and
        // recebendo has no dot of its own.
        foreach (var estado in new[] { "em_chamada", "online", "dnd", "offline" })
        {
            int count = estado == "online"
                ? members.Count(m => m.Estado is "online" or "sem_registro")
                : members.Count(m => m.Estado == estado);
            int dot = LogicalToDeviceUnits(8);
            using (var brush = new SolidBrush(StateColor(estado)))
                g.FillEllipse(brush, (strip.Width - dot) / 2, yPos, dot, dot);
            TextRenderer.DrawText(g, count.ToString(), Theme.Small,
                new Rectangle(0, yPos + dot + 1, strip.Width, LogicalToDeviceUnits(16)),
                Color.FromArgb(0xCD, 0xD6, 0xE2), TextFormatFlags.HorizontalCenter);
            // Each state takes 36 logical units: an 8-unit dot, its count below it, then a gap.
            yPos += LogicalToDeviceUnits(36);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(Theme.Border);
        // Draws the panel's left border the full height of the panel.
        e.Graphics.DrawLine(border, 0, 0, 0, Height);
    }

    /// <summary>
    /// Counts exact, case-sensitive matches of the state code.
    /// </summary>
    private int CountState(string estado) => members.Count(m => m.Estado == estado);
}
