using IxleRix.Fone.Core;

namespace IxleRix.Fone.UI;

/// <summary>Novo contato ou edição de um contato próprio: nome, número e observação.</summary>
sealed class ContactForm : DialogForm
{
    /// <summary>Os valores editados (uma cópia; quem chama decide onde gravar).</summary>
    public Contact Result { get; }
    readonly TextBox name, number, note;

    public ContactForm(Contact? existing, string number = "") : base(existing == null ? "Novo contato" : "Editar contato", 340, 210)
    {
        Result = existing == null ? new Contact { Number = number }
            : new Contact { Name = existing.Name, Number = existing.Number, Company = existing.Company, Note = existing.Note };
        var grid = Grid();
        name = Row(grid, "Nome", new TextBox());
        this.number = Row(grid, "Número", new TextBox());
        note = Row(grid, "Observação", new TextBox { Multiline = true, Height = 50 });
        var host = new Panel();
        host.Controls.Add(grid);
        SetContent(host);
        Apply.Add(() =>
        {
            Result.Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : this.number.Text.Trim();
            Result.Number = this.number.Text.Trim();
            Result.Note = note.Text.Trim();
        });
    }

    // Result pode ter sido preenchido depois do construtor (nome vindo do histórico)
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        name.Text = Result.Name;
        number.Text = Result.Number;
        note.Text = Result.Note;
        (name.Text.Length == 0 ? name : number).Select();
    }

    protected override string? Refuse() => number.Text.Trim().Length == 0 ? "Informe o número do contato." : null;
}
