namespace OrganizadorProyectos;

/// <summary>
/// Where the program keeps its data: a folder under the user's local application data.
/// </summary>
internal static class AppConstants
{
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrganizadorProyectos");
    public static string DatabasePath => Path.Combine(DataDirectory, "organizador.db");
    public static string ImageDirectory => Path.Combine(DataDirectory, "Imagenes");
}
