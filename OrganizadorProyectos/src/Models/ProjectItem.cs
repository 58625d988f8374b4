/*
 * Holds one project exactly as the main grid shows and edits it. MainForm reads these properties
 * through TypeDescriptor to build its columns and to fill the drop-downs, and AppDatabase saves
 * and loads them. The class raises no change notifications, so code that sets a property directly
 * must repaint the grid itself.
 */
using System.ComponentModel;

namespace OrganizadorProyectos.Models;

/// <summary>
/// One row of the Projects table; the defaults match the table's. FtpPassword is plain here and
/// stored protected by AppDatabase. DisplayName and ReadOnly shape the main window's columns.
/// </summary>
internal sealed class ProjectItem
{
    /// <summary>
    /// Id 0 marks a project not yet saved; Guardar inserts it and stores the Id that AppDatabase
    /// returns.
    /// </summary>
    [DisplayName("Id"), ReadOnly(true)]
    public int Id { get; set; }
    [DisplayName("Nombre")]
    public string Name { get; set; } = string.Empty;
    [DisplayName("Cliente")]
    public string Client { get; set; } = string.Empty;
    /// <summary>
    /// This name, like Technology, AiTool and Status, is a LookupCategory key. LookupCategories
    /// uses nameof, so a rename follows there, and MainForm then makes the column a drop-down.
    /// </summary>
    [DisplayName("Tipo")]
    public string ApplicationType { get; set; } = string.Empty;
    [DisplayName("Tecnologia")]
    public string Technology { get; set; } = string.Empty;
    [DisplayName("Version")]
    public string PlatformVersion { get; set; } = string.Empty;
    /// <summary>
    /// New projects start with this value, and MainForm's pick list keeps it available even when
    /// the list no longer offers it.
    /// </summary>
    [DisplayName("Herramienta IA")]
    public string AiTool { get; set; } = "Vacio";
    /// <summary>
    /// Shown as a check box; the main window's "Quitar en curso" clears it on every stored project
    /// at once.
    /// </summary>
    [DisplayName("En curso")]
    public bool IsInProgress { get; set; }
    [DisplayName("Estado")]
    public string Status { get; set; } = string.Empty;
    [DisplayName("Orden")]
    public int DisplayOrder { get; set; }
    [DisplayName("Importancia")]
    public int ImportanceLevel { get; set; }
    [DisplayName("Color")]
    public string RecordColor { get; set; } = string.Empty;
    [DisplayName("Oculto")]
    public bool IsHidden { get; set; }
    [DisplayName("Ruta fuentes")]
    public string SourcePath { get; set; } = string.Empty;
    [DisplayName("Ruta publicacion")]
    public string PublishPath { get; set; } = string.Empty;
    [DisplayName("URL produccion")]
    public string ProductionUrl { get; set; } = string.Empty;
    [DisplayName("URL desarrollo")]
    public string DevelopmentUrl { get; set; } = string.Empty;
    [DisplayName("Repositorio")]
    public string RepositoryUrl { get; set; } = string.Empty;
    [DisplayName("Servidor FTP")]
    public string FtpHost { get; set; } = string.Empty;
    [DisplayName("Usuario FTP")]
    public string FtpUser { get; set; } = string.Empty;
    [DisplayName("Clave FTP")]
    public string FtpPassword { get; set; } = string.Empty;
    [DisplayName("Ruta FTP")]
    public string FtpPath { get; set; } = string.Empty;
    [DisplayName("Base de datos")]
    public string DatabaseInfo { get; set; } = string.Empty;
    [DisplayName("Imagen")]
    public string ImagePath { get; set; } = string.Empty;
    [DisplayName("Descripcion")]
    public string Description { get; set; } = string.Empty;
    [DisplayName("Notas")]
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Read-only in the grid; the value shown is whatever AppDatabase loaded on the last reload.
    /// </summary>
    [DisplayName("Creado"), ReadOnly(true)]
    public DateTime CreatedAt { get; set; }
    [DisplayName("Modificado"), ReadOnly(true)]
    public DateTime UpdatedAt { get; set; }
}
