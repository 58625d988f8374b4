namespace OrganizadorProyectos.Models;

/// <summary>
/// One value of a pick list (a row of LookupValues).
/// </summary>
internal sealed class LookupItem
{
    public int Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
