namespace IxleRix.Fone.Online;

/// <summary>Aviso publicado no painel (id, tipo, título e texto).</summary>
public sealed record PanelNotice(int Id, string Tipo, string Titulo, string Mensagem);
