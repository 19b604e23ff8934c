/// <summary>
/// Document kinds; Fact is its only member.
/// </summary>
public enum TipoDocumento {
    
    Fact,
}
