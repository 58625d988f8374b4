namespace OrganizadorProyectos.Models;

/// <summary>
/// A pick list: Key is the ProjectItem field it fills, Caption what the lists window shows.
/// </summary>
internal sealed record LookupCategory(string Key, string Caption, string[] DefaultValues);

internal static class LookupCategories
{
    public static readonly IReadOnlyList<LookupCategory> All =
    [
        new(nameof(ProjectItem.ApplicationType), "Tipo de aplicacion", ["Escritorio", "Web", "Movil", "Servicio", "Libreria"]),
        new(nameof(ProjectItem.Technology), "Tecnologia", [".NET", "Java", "Python", "JavaScript", "PHP"]),
        new(nameof(ProjectItem.AiTool), "Herramienta IA", ["Vacio", "Asistente de codigo", "Chat IA", "Agente IA"]),
        new(nameof(ProjectItem.Status), "Estado", ["Pendiente", "En desarrollo", "En pruebas", "En produccion", "Pausado", "Terminado"])
    ];
}
