namespace IxleRix.Fone.Core;

/// <summary>
/// Agenda: os contatos do usuário (contacts.json) e, quando logado no painel, a agenda da
/// empresa e os departamentos, que só se alteram no painel (guardados em company.json junto
/// com a versão que o painel tem deles).
/// </summary>
public sealed class ContactBook
{
    public const string QueueEntry = "Fila do departamento";
    public const string PhoneEntry = "Telefone do departamento";

    /// <summary>Contatos do próprio usuário.</summary>
    public List<Contact> Items { get; } = Storage.Load<List<Contact>>("contacts.json");
    public List<Contact> Shared { get; private set; }
    public List<Department> Departments { get; private set; }

    public ContactBook()
    {
        var company = Storage.Load<Company>("company.json");
        Shared = company.Contacts;
        Departments = company.Departments;
    }

    sealed class Company
    {
        public List<Contact> Contacts { get; set; } = new();
        public List<Department> Departments { get; set; } = new();
    }

    public event Action? Changed;

    /// <summary>Próprios primeiro, depois os da empresa, cada parte em ordem de nome.</summary>
    public IEnumerable<Contact> All =>
        Items.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Concat(Shared.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase));

    /// <summary>Cada departamento vira até duas entradas: a fila e o telefone.</summary>
    public IEnumerable<Contact> DepartmentEntries =>
        Departments.Where(d => d.Queue.Length > 0)
            .Select(d => new Contact { Name = d.Name, Number = d.Queue, Company = QueueEntry, Shared = true })
            .Concat(Departments.Where(d => d.Phone.Length > 0)
                .Select(d => new Contact { Name = d.Name, Number = d.Phone, Company = PhoneEntry, Shared = true }));

    public void SetShared(List<Contact> list, List<Department> departments)
    {
        foreach (var c in list) c.Shared = true;
        Shared = list;
        Departments = departments;
        Storage.Save("company.json", new Company { Contacts = list, Departments = departments });
        Changed?.Invoke();
    }

    /// <summary>Nome do contato (próprio ou da empresa) com este número, ou null.</summary>
    public string? FindName(string number)
    {
        number = number.Trim();
        return Items.Concat(Shared).FirstOrDefault(c => c.Number.Trim() == number && c.Name.Length > 0)?.Name;
    }

    public void Save()
    {
        Storage.Save("contacts.json", Items);
        Changed?.Invoke();
    }

    /// <summary>Uma linha "Nome;Número" por contato; devolve quantos entraram.</summary>
    public int ImportCsv(string path)
    {
        int added = 0;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] parts = line.Split(';');
            if (parts.Length < 2) continue;
            string name = parts[0].Trim().Trim('"'), number = parts[1].Trim().Trim('"');
            // linha sem número (ou o cabeçalho) e números já na agenda ficam de fora
            if (number.Length == 0 || !number.Any(char.IsDigit) || Items.Any(c => c.Number == number)) continue;
            Items.Add(new Contact { Name = name.Length > 0 ? name : number, Number = number });
            added++;
        }
        if (added > 0) Save();
        return added;
    }

    public void ExportCsv(string path) =>
        File.WriteAllLines(path, Items.Select(c => c.Name + ";" + c.Number), System.Text.Encoding.UTF8);
}
