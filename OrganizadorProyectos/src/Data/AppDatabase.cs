/*
 * Stores the app's projects, lookup lists and settings in one local SQLite file, and copies
 * project images into an image folder. Each public method opens its own connection through
 * OpenConnection and disposes it before returning, so the only state shared between calls is the
 * database file itself. Initialize must run first: it creates the folders and tables, adds any
 * Projects columns an older file lacks, and seeds lookup defaults, the password and the login
 * setting. Projects and lookup items share one save rule, where an Id of 0 means insert and any
 * other Id means update. Text is trimmed on the way in, and NULLs are read back as empty strings
 * or zero.
 */
using Microsoft.Data.Sqlite;
using OrganizadorProyectos.Models;
using OrganizadorProyectos.Services;

namespace OrganizadorProyectos.Data;

/// <summary>
/// Holds no fields; every operation works from the connection string and the rows already in the
/// file.
/// </summary>
internal sealed class AppDatabase
{
    /// <summary>
    /// Rebuilt on each read from AppConstants.DatabasePath, so each new connection uses whatever
    /// that path returns at the moment it is opened.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = AppConstants.DatabasePath
    }.ToString();

    public void Initialize()
    {
        // Both folders are created before the connection opens, because SQLite creates a missing
        // database file but not a missing parent directory.
        Directory.CreateDirectory(AppConstants.DataDirectory);
        Directory.CreateDirectory(AppConstants.ImageDirectory);

        using var connection = OpenConnection();

        using var command = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so an older file that
        // lacks some of these Projects columns gets them only through EnsureProjectSchema. The
        // UNIQUE(Category, Value) pair is what the ON CONFLICT clause in EnsureLookupDefaults
        // relies on.
        command.CommandText =
        """
        CREATE TABLE IF NOT EXISTS Settings (
            Key TEXT NOT NULL PRIMARY KEY,
            Value TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Projects (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            Client TEXT NOT NULL DEFAULT '',
            ApplicationType TEXT NOT NULL DEFAULT '',
            Technology TEXT NOT NULL DEFAULT '',
            PlatformVersion TEXT NOT NULL DEFAULT '',
            AiTool TEXT NOT NULL DEFAULT 'Vacio',
            IsInProgress INTEGER NOT NULL DEFAULT 0,
            Status TEXT NOT NULL DEFAULT '',
            DisplayOrder INTEGER NOT NULL DEFAULT 0,
            ImportanceLevel INTEGER NOT NULL DEFAULT 0,
            RecordColor TEXT NOT NULL DEFAULT '',
            IsHidden INTEGER NOT NULL DEFAULT 0,
            SourcePath TEXT NOT NULL DEFAULT '',
            PublishPath TEXT NOT NULL DEFAULT '',
            ProductionUrl TEXT NOT NULL DEFAULT '',
            DevelopmentUrl TEXT NOT NULL DEFAULT '',
            RepositoryUrl TEXT NOT NULL DEFAULT '',
            FtpHost TEXT NOT NULL DEFAULT '',
            FtpUser TEXT NOT NULL DEFAULT '',
            FtpPasswordProtected TEXT NOT NULL DEFAULT '',
            FtpPath TEXT NOT NULL DEFAULT '',
            DatabaseInfo TEXT NOT NULL DEFAULT '',
            ImagePath TEXT NOT NULL DEFAULT '',
            Description TEXT NOT NULL DEFAULT '',
            Notes TEXT NOT NULL DEFAULT '',
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS LookupValues (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
            Category TEXT NOT NULL,
            Value TEXT NOT NULL,
            SortOrder INTEGER NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 1,
            UNIQUE(Category, Value)
        );
        """;
        command.ExecuteNonQuery();

        // These steps run in this order on the one open connection. Each checks the current
        // content first, so calling Initialize again on the same file adds nothing that is already
        // present.
        EnsureProjectSchema(connection);
        EnsureLookupDefaults(connection);
        EnsureDefaultPassword(connection);
        EnsureLoginSetting(connection);
    }

    public IReadOnlyList<ProjectItem> GetProjects()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Example: A not in progress with DisplayOrder 2, B not in progress with 0, and C in
        // progress with 0 come back as C, A, B. In-progress rows come first, then rows with a
        // positive DisplayOrder in ascending order, then the rest by newest UpdatedAt and by name
        // ignoring case.
        command.CommandText =
        """
        SELECT Id, Name, Client, ApplicationType, Technology, PlatformVersion, AiTool, IsInProgress, Status, SourcePath, PublishPath,
               DisplayOrder, ImportanceLevel, RecordColor, IsHidden, ProductionUrl, DevelopmentUrl, RepositoryUrl, FtpHost, FtpUser, FtpPasswordProtected,
               FtpPath, DatabaseInfo, ImagePath, Description, Notes, CreatedAt, UpdatedAt
        FROM Projects
        ORDER BY IsInProgress DESC,
                 CASE WHEN DisplayOrder > 0 THEN 0 ELSE 1 END,
                 DisplayOrder ASC,
                 UpdatedAt DESC,
                 Name COLLATE NOCASE ASC;
        """;

        // Rows are mapped in query order, so the list keeps the sort above.
        var projects = new List<ProjectItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            projects.Add(MapProject(reader));
        }

        return projects;
    }

    public int SaveProject(ProjectItem project)
    {
        // Id 0 marks a record that is not stored yet. project.Id itself stays 0 after the insert,
        // so the returned value is the only place the new Id appears.
        if (project.Id == 0)
        {
            return InsertProject(project);
        }

        // Any other Id takes the update path, including a negative one or one with no row. If no
        // row matches, nothing changes and the same Id is still returned.
        UpdateProject(project);
        return project.Id;
    }

    public void DeleteProject(int projectId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Deleting an Id that has no row affects nothing and raises no error.
        command.CommandText = "DELETE FROM Projects WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", projectId);
        command.ExecuteNonQuery();
    }

    public int DeleteProjects(IEnumerable<int> projectIds)
    {
        // Example: the input 3, 3, -1, 5 becomes 3, 5. Zero and negative Ids are dropped, and if
        // nothing remains the method returns 0 without opening a connection.
        var ids = projectIds.Where(static id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return 0;
        }

        using var connection = OpenConnection();
        // One transaction covers every delete. If any statement throws, the transaction is
        // disposed without Commit and none of the deletes take effect.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM Projects WHERE Id = $id;";
        // One parameter is reused by rebinding its value on each pass, instead of building a
        // command per Id.
        var parameter = command.Parameters.Add("$id", SqliteType.Integer);
        var deleted = 0;

        foreach (var id in ids)
        {
            parameter.Value = id;
            // Adds the affected row count, so an Id with no row adds 0. With 3 and 5 where only 3
            // exists, the result is 1.
            deleted += command.ExecuteNonQuery();
        }

        transaction.Commit();
        return deleted;
    }

    public bool ValidatePassword(string password)
    {
        using var connection = OpenConnection();
        // A missing setting comes back as an empty string rather than null, so Verify receives two
        // strings. The salt and hash are the Base64 pair written by SavePassword.
        var salt = GetSetting(connection, "PasswordSalt");
        var hash = GetSetting(connection, "PasswordHash");
        return PasswordService.Verify(password, salt, hash);
    }

    public void ChangePassword(string newPassword)
    {
        using var connection = OpenConnection();
        // Overwrites both salt and hash; no check of the old password happens here.
        SavePassword(connection, newPassword);
    }

    public void ResetPasswordToDefault()
    {
        using var connection = OpenConnection();
        // Writes the same value that EnsureDefaultPassword seeds on a fresh file.
        SavePassword(connection, "CHANGE_ME_DEFAULT_PASSWORD");
    }

    public bool IsLoginRequired()
    {
        using var connection = OpenConnection();
        var value = GetSetting(connection, "RequireLogin");
        // Only the exact text "0" turns login off. A missing or blank value, "1" or any other text
        // counts as required; for example "false" returns true.
        return string.IsNullOrWhiteSpace(value) || !string.Equals(value, "0", StringComparison.Ordinal);
    }

    public void SetLoginRequired(bool requireLogin)
    {
        using var connection = OpenConnection();
        // Stored as "1" or "0", the values IsLoginRequired reads.
        SetSetting(connection, "RequireLogin", requireLogin ? "1" : "0");
    }

    public int ResetAllInProgress()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The WHERE clause limits the update to flagged rows. The return value therefore counts
        // only projects that changed, and unflagged rows keep their UpdatedAt.
        command.CommandText = """
        UPDATE Projects
        SET IsInProgress = 0,
            UpdatedAt = $updatedAt
        WHERE IsInProgress <> 0;
        """;
        // The "O" round-trip format matches how AddProjectParameters writes timestamps, so GetDate
        // reads both the same way.
        command.Parameters.AddWithValue("$updatedAt", DateTime.Now.ToString("O"));
        return command.ExecuteNonQuery();
    }

    public string ImportProjectImage(string sourcePath)
    {
        Directory.CreateDirectory(AppConstants.ImageDirectory);

        // The extension includes its leading dot, such as ".png"; a source with no extension gets
        // ".img".
        var extension = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".img";
        }

        // A GUID in "N" format (32 hex digits, no dashes) names the copy, so two imports of the
        // same file produce two separate copies.
        var destinationPath = Path.Combine(AppConstants.ImageDirectory, $"{Guid.NewGuid():N}{extension}");
        // File.Copy without overwrite throws if the destination exists. The source file stays
        // where it was.
        File.Copy(sourcePath, destinationPath);
        // Returns the full path of the copy, not the source path.
        return destinationPath;
    }

    public IReadOnlyList<string> GetActiveLookupValues(string category)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Only active values are returned, ordered by SortOrder and then by value ignoring case,
        // so seeded defaults at 10, 20, 30 keep their seeded order.
        command.CommandText =
        """
        SELECT Value
        FROM LookupValues
        WHERE Category = $category
          AND IsActive = 1
        ORDER BY SortOrder ASC, Value COLLATE NOCASE ASC;
        """;
        // The category is trimmed the same way it is on save, so a category passed with
        // surrounding spaces still matches stored rows.
        command.Parameters.AddWithValue("$category", Clean(category));

        var values = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            values.Add(reader.GetString(0));
        }

        return values;
    }

    public IReadOnlyList<LookupItem> GetLookupItems(string category)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Unlike GetActiveLookupValues, this also returns inactive rows, with IsActive converted
        // from the stored 0 or 1.
        command.CommandText =
        """
        SELECT Id, Category, Value, SortOrder, IsActive
        FROM LookupValues
        WHERE Category = $category
        ORDER BY SortOrder ASC, Value COLLATE NOCASE ASC;
        """;
        command.Parameters.AddWithValue("$category", Clean(category));

        var values = new List<LookupItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            values.Add(new LookupItem
            {
                Id = reader.GetInt32(0),
                Category = reader.GetString(1),
                Value = reader.GetString(2),
                SortOrder = reader.GetInt32(3),
                IsActive = reader.GetInt32(4) != 0
            });
        }

        return values;
    }

    public int SaveLookupItem(LookupItem item)
    {
        // Same Id-0 rule as SaveProject. On either path, a Category and Value pair that another
        // row already has violates UNIQUE(Category, Value), and the command throws.
        if (item.Id == 0)
        {
            return InsertLookupItem(item);
        }

        UpdateLookupItem(item);
        return item.Id;
    }

    public void DeleteLookupItem(int id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM LookupValues WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        // A deleted value that is also one of the category defaults is inserted again by
        // EnsureLookupDefaults on the next Initialize.
        command.ExecuteNonQuery();
    }

    private int InsertProject(ProjectItem project)
    {
        // Both timestamps are set on the caller's object before the insert, so after saving it
        // carries the stored times.
        project.CreatedAt = DateTime.Now;
        project.UpdatedAt = DateTime.Now;

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO Projects (
            Name, Client, ApplicationType, Technology, PlatformVersion, AiTool, IsInProgress, Status, SourcePath, PublishPath,
            DisplayOrder, ImportanceLevel, RecordColor, IsHidden, ProductionUrl, DevelopmentUrl, RepositoryUrl, FtpHost, FtpUser, FtpPasswordProtected,
            FtpPath, DatabaseInfo, ImagePath, Description, Notes, CreatedAt, UpdatedAt
        )
        VALUES (
            $name, $client, $applicationType, $technology, $platformVersion, $aiTool, $isInProgress, $status, $sourcePath, $publishPath,
            $displayOrder, $importanceLevel, $recordColor, $isHidden, $productionUrl, $developmentUrl, $repositoryUrl, $ftpHost, $ftpUser, $ftpPasswordProtected,
            $ftpPath, $databaseInfo, $imagePath, $description, $notes, $createdAt, $updatedAt
        )
        RETURNING Id;
        """;

        AddProjectParameters(command, project);
        // RETURNING Id makes the INSERT yield the new row's key as a scalar. SQLite returns it as
        // a 64-bit integer, hence the Convert.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private void UpdateProject(ProjectItem project)
    {
        // Only UpdatedAt is refreshed. The UPDATE statement sets no CreatedAt column, so the
        // stored creation time stays as first inserted.
        project.UpdatedAt = DateTime.Now;

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        UPDATE Projects SET
            Name = $name,
            Client = $client,
            ApplicationType = $applicationType,
            Technology = $technology,
            PlatformVersion = $platformVersion,
            AiTool = $aiTool,
            IsInProgress = $isInProgress,
            Status = $status,
            DisplayOrder = $displayOrder,
            ImportanceLevel = $importanceLevel,
            RecordColor = $recordColor,
            IsHidden = $isHidden,
            SourcePath = $sourcePath,
            PublishPath = $publishPath,
            ProductionUrl = $productionUrl,
            DevelopmentUrl = $developmentUrl,
            RepositoryUrl = $repositoryUrl,
            FtpHost = $ftpHost,
            FtpUser = $ftpUser,
            FtpPasswordProtected = $ftpPasswordProtected,
            FtpPath = $ftpPath,
            DatabaseInfo = $databaseInfo,
            ImagePath = $imagePath,
            Description = $description,
            Notes = $notes,
            UpdatedAt = $updatedAt
        WHERE Id = $id;
        """;

        // Binds the same named parameters the INSERT uses, then $id for the WHERE clause.
        AddProjectParameters(command, project);
        command.Parameters.AddWithValue("$id", project.Id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Text goes through Clean, so null becomes empty and spaces are trimmed, which satisfies the
    /// NOT NULL text columns. Booleans are written as 1 or 0, and dates in the "O" round-trip
    /// format.
    /// </summary>
    private static void AddProjectParameters(SqliteCommand command, ProjectItem project)
    {
        command.Parameters.AddWithValue("$name", Clean(project.Name));
        command.Parameters.AddWithValue("$client", Clean(project.Client));
        command.Parameters.AddWithValue("$applicationType", Clean(project.ApplicationType));
        command.Parameters.AddWithValue("$technology", Clean(project.Technology));
        command.Parameters.AddWithValue("$platformVersion", Clean(project.PlatformVersion));
        command.Parameters.AddWithValue("$aiTool", Clean(project.AiTool));
        command.Parameters.AddWithValue("$isInProgress", project.IsInProgress ? 1 : 0);
        command.Parameters.AddWithValue("$status", Clean(project.Status));
        command.Parameters.AddWithValue("$displayOrder", project.DisplayOrder);
        command.Parameters.AddWithValue("$importanceLevel", project.ImportanceLevel);
        command.Parameters.AddWithValue("$recordColor", Clean(project.RecordColor));
        command.Parameters.AddWithValue("$isHidden", project.IsHidden ? 1 : 0);
        command.Parameters.AddWithValue("$sourcePath", Clean(project.SourcePath));
        command.Parameters.AddWithValue("$publishPath", Clean(project.PublishPath));
        command.Parameters.AddWithValue("$productionUrl", Clean(project.ProductionUrl));
        command.Parameters.AddWithValue("$developmentUrl", Clean(project.DevelopmentUrl));
        command.Parameters.AddWithValue("$repositoryUrl", Clean(project.RepositoryUrl));
        command.Parameters.AddWithValue("$ftpHost", Clean(project.FtpHost));
        command.Parameters.AddWithValue("$ftpUser", Clean(project.FtpUser));
        // The FTP password is not trimmed. It passes through CredentialProtector.Protect and is
        // stored only in FtpPasswordProtected, which MapProject turns back with Unprotect.
        command.Parameters.AddWithValue("$ftpPasswordProtected", CredentialProtector.Protect(project.FtpPassword));
        command.Parameters.AddWithValue("$ftpPath", Clean(project.FtpPath));
        command.Parameters.AddWithValue("$databaseInfo", Clean(project.DatabaseInfo));
        command.Parameters.AddWithValue("$imagePath", Clean(project.ImagePath));
        command.Parameters.AddWithValue("$description", Clean(project.Description));
        command.Parameters.AddWithValue("$notes", Clean(project.Notes));
        command.Parameters.AddWithValue("$createdAt", project.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$updatedAt", project.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Columns are looked up by name, not position, so the column order in the GetProjects SELECT
    /// can change without breaking the mapping.
    /// </summary>
    private static ProjectItem MapProject(SqliteDataReader reader)
    {
        return new ProjectItem
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Name = GetString(reader, "Name"),
            Client = GetString(reader, "Client"),
            ApplicationType = GetString(reader, "ApplicationType"),
            Technology = GetString(reader, "Technology"),
            PlatformVersion = GetString(reader, "PlatformVersion"),
            AiTool = GetString(reader, "AiTool"),
            IsInProgress = GetBoolean(reader, "IsInProgress"),
            Status = GetString(reader, "Status"),
            DisplayOrder = GetInt32(reader, "DisplayOrder"),
            ImportanceLevel = GetInt32(reader, "ImportanceLevel"),
            RecordColor = GetString(reader, "RecordColor"),
            IsHidden = GetBoolean(reader, "IsHidden"),
            SourcePath = GetString(reader, "SourcePath"),
            PublishPath = GetString(reader, "PublishPath"),
            ProductionUrl = GetString(reader, "ProductionUrl"),
            DevelopmentUrl = GetString(reader, "DevelopmentUrl"),
            RepositoryUrl = GetString(reader, "RepositoryUrl"),
            FtpHost = GetString(reader, "FtpHost"),
            FtpUser = GetString(reader, "FtpUser"),
            FtpPassword = CredentialProtector.Unprotect(GetString(reader, "FtpPasswordProtected")),
            FtpPath = GetString(reader, "FtpPath"),
            DatabaseInfo = GetString(reader, "DatabaseInfo"),
            ImagePath = GetString(reader, "ImagePath"),
            Description = GetString(reader, "Description"),
            Notes = GetString(reader, "Notes"),
            CreatedAt = GetDate(reader, "CreatedAt"),
            UpdatedAt = GetDate(reader, "UpdatedAt")
        };
    }

    private static string Clean(string? value)
    {
        // Example: "  web  " becomes "web" and null becomes "".
        return value?.Trim() ?? string.Empty;
    }

    private static string GetString(SqliteDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        // A NULL column reads as an empty string instead of throwing.
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    private static DateTime GetDate(SqliteDataReader reader, string columnName)
    {
        // Parses with the current culture. A blank or unparseable value falls back to the current
        // time instead of failing the whole read.
        return DateTime.TryParse(GetString(reader, columnName), out var value) ? value : DateTime.Now;
    }

    private static int GetInt32(SqliteDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        // A NULL column reads as 0.
        return reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);
    }

    private static bool GetBoolean(SqliteDataReader reader, string columnName)
    {
        // Any nonzero value is true, so a stored 2 reads as true and a NULL reads as false.
        return GetInt32(reader, columnName) != 0;
    }

    /// <summary>
    /// Adds columns that an existing Projects table may lack, with definitions that match the
    /// CREATE TABLE script. Each has a DEFAULT, which SQLite requires when ADD COLUMN declares NOT
    /// NULL.
    /// </summary>
    private static void EnsureProjectSchema(SqliteConnection connection)
    {
        EnsureColumn(connection, "Projects", "PlatformVersion", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "Projects", "AiTool", "TEXT NOT NULL DEFAULT 'Vacio'");
        EnsureColumn(connection, "Projects", "IsInProgress", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, "Projects", "DisplayOrder", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, "Projects", "ImportanceLevel", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, "Projects", "RecordColor", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "Projects", "IsHidden", "INTEGER NOT NULL DEFAULT 0");
    }

    private static void EnsureLookupDefaults(SqliteConnection connection)
    {
        // Within each category, defaults get SortOrder by position: index 2 gives (2 + 1) * 10 =
        // 30. Each value is written by its own command, with no transaction around the loop.
        foreach (var definition in LookupCategories.All)
        {
            for (var index = 0; index < definition.DefaultValues.Length; index++)
            {
                using var command = connection.CreateCommand();
                // ON CONFLICT DO NOTHING keeps any existing row with the same category and value,
                // so an edited SortOrder or IsActive survives the next Initialize.
                command.CommandText =
                """
                INSERT INTO LookupValues (Category, Value, SortOrder, IsActive)
                VALUES ($category, $value, $sortOrder, 1)
                ON CONFLICT(Category, Value) DO NOTHING;
                """;
                command.Parameters.AddWithValue("$category", definition.Key);
                command.Parameters.AddWithValue("$value", definition.DefaultValues[index]);
                command.Parameters.AddWithValue("$sortOrder", (index + 1) * 10);
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Unlike the seeding in EnsureLookupDefaults, this INSERT has no ON CONFLICT clause, so a
    /// duplicate Category and Value throws.
    /// </summary>
    private int InsertLookupItem(LookupItem item)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO LookupValues (Category, Value, SortOrder, IsActive)
        VALUES ($category, $value, $sortOrder, $isActive)
        RETURNING Id;
        """;

        AddLookupParameters(command, item);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private void UpdateLookupItem(LookupItem item)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        UPDATE LookupValues SET
            Category = $category,
            Value = $value,
            SortOrder = $sortOrder,
            IsActive = $isActive
        WHERE Id = $id;
        """;

        AddLookupParameters(command, item);
        command.Parameters.AddWithValue("$id", item.Id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Category and Value are trimmed, so " Web " and "Web" count as the same value under the
    /// unique constraint.
    /// </summary>
    private static void AddLookupParameters(SqliteCommand command, LookupItem item)
    {
        command.Parameters.AddWithValue("$category", Clean(item.Category));
        command.Parameters.AddWithValue("$value", Clean(item.Value));
        command.Parameters.AddWithValue("$sortOrder", item.SortOrder);
        command.Parameters.AddWithValue("$isActive", item.IsActive ? 1 : 0);
    }

    private static void EnsureColumn(SqliteConnection connection, string tableName, string columnName, string definition)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Names are compared ignoring case, matching SQLite's case-insensitive column names.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alter = connection.CreateCommand();
        // Reached only when no existing column matched the name.
        alter.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Each call creates a new connection, already open, that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        return connection;
    }

    private static void EnsureDefaultPassword(SqliteConnection connection)
    {
        var salt = GetSetting(connection, "PasswordSalt");
        var hash = GetSetting(connection, "PasswordHash");

        // Both settings are rewritten only when either one is blank. An existing pair is left
        // alone, so a changed password survives the next Initialize.
        if (!string.IsNullOrWhiteSpace(salt) && !string.IsNullOrWhiteSpace(hash))
        {
            return;
        }

        SavePassword(connection, "CHANGE_ME_DEFAULT_PASSWORD");
    }

    private static void EnsureLoginSetting(SqliteConnection connection)
    {
        // Writes "1" only when the setting is missing or blank, so a stored "0" persists across
        // Initialize calls.
        if (string.IsNullOrWhiteSpace(GetSetting(connection, "RequireLogin")))
        {
            SetSetting(connection, "RequireLogin", "1");
        }
    }

    private static void SavePassword(SqliteConnection connection, string password)
    {
        // CreateHash supplies the salt and hash as Base64 text, stored as two separate Settings
        // rows that ValidatePassword reads back.
        var hash = PasswordService.CreateHash(password);
        SetSetting(connection, "PasswordSalt", hash.SaltBase64);
        SetSetting(connection, "PasswordHash", hash.HashBase64);
    }

    private static string GetSetting(SqliteConnection connection, string key)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key;";
        command.Parameters.AddWithValue("$key", key);
        // A missing key makes ExecuteScalar return null, which becomes an empty string.
        return command.ExecuteScalar()?.ToString() ?? string.Empty;
    }

    private static void SetSetting(SqliteConnection connection, string key, string value)
    {
        using var command = connection.CreateCommand();
        // Upserts on the Key primary key: a new key is inserted, and an existing key has its Value
        // replaced.
        command.CommandText =
        """
        INSERT INTO Settings (Key, Value)
        VALUES ($key, $value)
        ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
        """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }
}
