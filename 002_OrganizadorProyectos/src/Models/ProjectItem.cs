namespace OrganizadorProyectos.Models;

/// <summary>
/// One row of the Projects table; the defaults match the table's. FtpPassword is plain here and
/// stored protected by AppDatabase.
/// </summary>
internal sealed class ProjectItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Client { get; set; } = string.Empty;
    public string ApplicationType { get; set; } = string.Empty;
    public string Technology { get; set; } = string.Empty;
    public string PlatformVersion { get; set; } = string.Empty;
    public string AiTool { get; set; } = "Vacio";
    public bool IsInProgress { get; set; }
    public string Status { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public int ImportanceLevel { get; set; }
    public string RecordColor { get; set; } = string.Empty;
    public bool IsHidden { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string PublishPath { get; set; } = string.Empty;
    public string ProductionUrl { get; set; } = string.Empty;
    public string DevelopmentUrl { get; set; } = string.Empty;
    public string RepositoryUrl { get; set; } = string.Empty;
    public string FtpHost { get; set; } = string.Empty;
    public string FtpUser { get; set; } = string.Empty;
    public string FtpPassword { get; set; } = string.Empty;
    public string FtpPath { get; set; } = string.Empty;
    public string DatabaseInfo { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
