namespace IxleRix.Fone.Online;

/// <summary>Um membro da equipe como o painel o envia em <c>equipe</c> (nomes em snake_case).</summary>
public sealed class TeamMember
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Ramal { get; set; } = "";
    public string Departamento { get; set; } = "";
    /// <summary>recebendo, em_chamada, online, dnd, sem_registro ou offline.</summary>
    public string Estado { get; set; } = "offline";
    /// <summary>Desde quando está no estado atual.</summary>
    public DateTimeOffset? Desde { get; set; }
    public bool Dnd { get; set; }
    public bool Aa { get; set; }
    public int Chamadas { get; set; }
    public int Recebidas { get; set; }
    public int Efetuadas { get; set; }
    public int Perdidas { get; set; }
    /// <summary>Tempo falado hoje, em segundos.</summary>
    public int Falado { get; set; }
}
