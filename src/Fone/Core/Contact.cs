namespace IxleRix.Fone.Core;

public sealed class Contact
{
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public string Company { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>Veio da agenda da empresa (painel): só se altera lá.</summary>
    public bool Shared { get; set; }
}

/// <summary>Departamento da empresa: fila e/ou telefone para onde ligar.</summary>
public sealed class Department
{
    public string Name { get; set; } = "";
    public string Queue { get; set; } = "";
    public string Phone { get; set; } = "";
}
