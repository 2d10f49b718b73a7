using IxleRix.Fone.Core;
using IxleRix.Fone.Sip;

namespace IxleRix.Fone.UI;

/// <summary>
/// Transferência da chamada: para um número ou contato, direta (Blind) ou falando antes com o
/// destino (Consult), ou para uma das outras chamadas conectadas (ToCall).
/// </summary>
sealed class TransferForm : DialogForm
{
    public enum Mode { Blind, Consult, ToCall }

    public Mode Selected { get; private set; }
    public string Target { get; private set; } = "";
    public SipCall? TargetCall { get; private set; }
    readonly TextBox number;
    readonly ListBox contactList, callList;

    public TransferForm(SipCall call, List<SipCall> others, ContactBook contacts) : base("Transferir chamada", 420, 420)
    {
        var layout = new TableLayoutPanel { ColumnCount = 1, Padding = new Padding(12, 10, 12, 0) };
        layout.Controls.Add(new Label { Text = $"Transferir {call.Display} para:", AutoSize = true, Font = Theme.Bold });
        number = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11) };
        number.PlaceholderText = "Número ou nome do contato";
        layout.Controls.Add(number);
        contactList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, FormattingEnabled = true };
        contactList.Format += (_, e) => { if (e.ListItem is Contact c) e.Value = c.Name + "  ·  " + c.Number; };
        layout.Controls.Add(contactList);
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var everyone = contacts.All.Concat(contacts.DepartmentEntries).ToList();
        void Fill()
        {
            // o texto digitado filtra a lista, a não ser que venha de um contato escolhido
            string filter = number.Text.Trim();
            if (contactList.SelectedItem is Contact picked && picked.Number == filter) return;
            contactList.BeginUpdate();
            contactList.Items.Clear();
            foreach (var c in everyone.Where(c => filter.Length == 0 || c.Number.Contains(filter)
                                                  || c.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
                contactList.Items.Add(c);
            contactList.EndUpdate();
        }
        number.TextChanged += (_, _) => Fill();
        contactList.SelectedIndexChanged += (_, _) => { if (contactList.SelectedItem is Contact c) number.Text = c.Number; };
        contactList.DoubleClick += (_, _) => Choose(Mode.Blind);
        Fill();

        callList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, FormattingEnabled = true };
        if (others.Count > 0)
        {
            layout.Controls.Add(new Label { Text = "Ou una à outra chamada (transferência assistida):", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            callList.Format += (_, e) => { if (e.ListItem is SipCall c) e.Value = c.Display + "  ·  " + c.Status; };
            callList.Items.AddRange(others.ToArray());
            callList.Height = 60;
            callList.DoubleClick += (_, _) => Choose(Mode.ToCall);
            layout.Controls.Add(callList);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        }
        SetContent(layout);

        OkButton.Text = "Transferir";
        var consult = new Button { Text = "Consultar", Size = new Size(96, 30) };
        consult.Click += (_, _) => Choose(Mode.Consult);
        ButtonRow.Controls.Add(consult);
        if (others.Count > 0)
        {
            var toCall = new Button { Text = "Unir", Size = new Size(70, 30) };
            toCall.Click += (_, _) => Choose(Mode.ToCall);
            ButtonRow.Controls.Add(toCall);
        }
        Apply.Add(() =>
        {
            Target = number.Text.Trim();
            TargetCall = Selected == Mode.ToCall ? callList.SelectedItem as SipCall : null;
        });
    }

    // o OK da base é a transferência direta
    protected override void OnOk() => Choose(Mode.Blind);

    void Choose(Mode mode)
    {
        Selected = mode;
        Accept(DialogResult.OK);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        number.Select();
    }

    protected override string? Refuse() => Selected == Mode.ToCall
        ? (callList.SelectedItem == null ? "Escolha a outra chamada." : null)
        : (number.Text.Trim().Length == 0 ? "Informe um número ou escolha um contato." : null);
}
