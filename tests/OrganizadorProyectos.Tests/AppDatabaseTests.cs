/*
 * Checks AppDatabase end to end against a real SQLite file. The constructor gives each test a
 * fresh data folder and an initialized database. Tests then call its public methods and read the
 * results back through GetProjects and the lookup queries, or through raw SQL on a separate
 * connection where the stored form matters. The tests cover first-run setup, upgrading an older
 * Projects table, saving, ordering and deleting projects, the in-progress flag, image import,
 * pick-list items, and the login password and switch, plus PasswordService directly.
 */
using Microsoft.Data.Sqlite;
using OrganizadorProyectos.Data;
using OrganizadorProyectos.Models;
using OrganizadorProyectos.Services;
using Xunit;

namespace OrganizadorProyectos.Tests;

public sealed class AppDatabaseTests
{
    /// <summary>
    /// xUnit builds this class once for each test, so every test starts with its own instance.
    /// </summary>
    private readonly AppDatabase _database = new();

    public AppDatabaseTests()
    {
        // Must run before Initialize, so that the database file and the image folder are created
        // in the new folder and not in the user's.
        TestEnvironment.UseNewDataFolder();
        _database.Initialize();
    }

    [Fact]
    public void Initialize_OnANewDatabase_CreatesTablesPasswordLoginAndPickLists()
    {
        Assert.True(File.Exists(AppConstants.DatabasePath));
        Assert.True(Directory.Exists(AppConstants.ImageDirectory));
        Assert.Empty(_database.GetProjects());
        // The first run installs a known default password, and any other text fails.
        Assert.True(_database.ValidatePassword("CHANGE_ME_DEFAULT_PASSWORD"));
        Assert.False(_database.ValidatePassword("otra clave"));
        Assert.True(_database.IsLoginRequired());
        foreach (var category in LookupCategories.All)
        {
            // Sequence equality, so each category must start with exactly its defaults and in
            // their order.
            Assert.Equal(category.DefaultValues, _database.GetActiveLookupValues(category.Key));
        }
    }

    [Fact]
    public void Initialize_AddsTheColumnsThatAnOlderDatabaseLacks()
    {
        // Rebuilds Projects without the later columns (the AI tool, the in-progress flag and the
        // display order) and adds one old row, so the next Initialize has to add those columns.
        Execute("DROP TABLE Projects; CREATE TABLE Projects (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Client TEXT NOT NULL DEFAULT '', ApplicationType TEXT NOT NULL DEFAULT '', Technology TEXT NOT NULL DEFAULT '', Status TEXT NOT NULL DEFAULT '', SourcePath TEXT NOT NULL DEFAULT '', PublishPath TEXT NOT NULL DEFAULT '', ProductionUrl TEXT NOT NULL DEFAULT '', DevelopmentUrl TEXT NOT NULL DEFAULT '', RepositoryUrl TEXT NOT NULL DEFAULT '', FtpHost TEXT NOT NULL DEFAULT '', FtpUser TEXT NOT NULL DEFAULT '', FtpPasswordProtected TEXT NOT NULL DEFAULT '', FtpPath TEXT NOT NULL DEFAULT '', DatabaseInfo TEXT NOT NULL DEFAULT '', ImagePath TEXT NOT NULL DEFAULT '', Description TEXT NOT NULL DEFAULT '', Notes TEXT NOT NULL DEFAULT '', CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL); INSERT INTO Projects (Name, CreatedAt, UpdatedAt) VALUES ('Antiguo', '2020-01-01', '2020-01-01');");

        _database.Initialize();

        var project = Assert.Single(_database.GetProjects());
        Assert.Equal("Antiguo", project.Name);
        // The added columns give the old row their defaults: the text value for the AI tool and
        // false for in progress.
        Assert.Equal("Vacio", project.AiTool);
        Assert.False(project.IsInProgress);
    }

    [Fact]
    public void SaveProject_InsertsThenUpdates_AndKeepsTheFtpPasswordProtected()
    {
        // The spaces around the name show whether saving trims it.
        var project = new ProjectItem { Name = "  Web  ", FtpPassword = "secreto", DisplayOrder = 3 };

        // A new item is inserted and its row id comes back. Saving the item read back later, which
        // carries that id, must update the same row.
        var id = _database.SaveProject(project);
        var stored = Assert.Single(_database.GetProjects());

        Assert.True(id > 0);
        Assert.Equal(id, stored.Id);
        Assert.Equal("Web", stored.Name);
        Assert.Equal("Vacio", stored.AiTool);
        Assert.Equal("secreto", stored.FtpPassword);
        // Reads the column directly: it must hold something other than the plain password, while
        // GetProjects still gives back the plain text.
        var protectedPassword = (string)Scalar("SELECT FtpPasswordProtected FROM Projects;")!;
        Assert.NotEqual(string.Empty, protectedPassword);
        Assert.DoesNotContain("secreto", protectedPassword);

        stored.Client = "ACME";
        // Clearing the password must store it as empty, not keep the old one.
        stored.FtpPassword = string.Empty;
        Assert.Equal(id, _database.SaveProject(stored));
        var changed = Assert.Single(_database.GetProjects());
        Assert.Equal("ACME", changed.Client);
        Assert.Equal(string.Empty, changed.FtpPassword);
        // An update keeps the creation time.
        Assert.Equal(stored.CreatedAt, changed.CreatedAt);
    }

    [Fact]
    public void GetProjects_PutsInProgressFirst_ThenDisplayOrder_ThenUnorderedByLastChange()
    {
        // Expected order: the in-progress project first despite its DisplayOrder of 9, then
        // DisplayOrder 1 and 2, then the projects with no order, newest change first.
        _database.SaveProject(new ProjectItem { Name = "Sin orden antiguo" });
        _database.SaveProject(new ProjectItem { Name = "Orden 2", DisplayOrder = 2 });
        _database.SaveProject(new ProjectItem { Name = "Orden 1", DisplayOrder = 1 });
        _database.SaveProject(new ProjectItem { Name = "En curso", IsInProgress = true, DisplayOrder = 9 });
        // The pause gives the last save a later change time than the first unordered project, so
        // their order is decided by time.
        Thread.Sleep(20);
        _database.SaveProject(new ProjectItem { Name = "Sin orden reciente" });

        Assert.Equal(
            ["En curso", "Orden 1", "Orden 2", "Sin orden reciente", "Sin orden antiguo"],
            _database.GetProjects().Select(project => project.Name));
    }

    [Fact]
    public void DeleteProjects_CountsEachExistingRowOnce_AndIgnoresZeroAndMissingIds()
    {
        var first = _database.SaveProject(new ProjectItem { Name = "Uno" });
        var second = _database.SaveProject(new ProjectItem { Name = "Dos" });

        // Zero and negative ids match no row.
        Assert.Equal(0, _database.DeleteProjects([0, -1]));
        // The repeated id is deleted only once and the missing id adds nothing, so the count is 1.
        Assert.Equal(1, _database.DeleteProjects([first, first, 0, second + 100]));

        Assert.Equal(second, Assert.Single(_database.GetProjects()).Id);
    }

    [Fact]
    public void ResetAllInProgress_CountsOnlyTheProjectsItChanges()
    {
        _database.SaveProject(new ProjectItem { Name = "Uno", IsInProgress = true });
        _database.SaveProject(new ProjectItem { Name = "Dos", IsInProgress = true });
        _database.SaveProject(new ProjectItem { Name = "Tres" });

        // Only the two flagged projects change. A second call finds none and returns 0.
        Assert.Equal(2, _database.ResetAllInProgress());
        Assert.Equal(0, _database.ResetAllInProgress());
        Assert.DoesNotContain(_database.GetProjects(), project => project.IsInProgress);
    }

    [Fact]
    public void ImportProjectImage_CopiesAFileWithoutExtensionIntoTheImageFolder()
    {
        // A name made only of a GUID has no extension, so the import has to supply .img.
        var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(source, [1, 2, 3]);

        var copy = _database.ImportProjectImage(source);

        Assert.Equal(AppConstants.ImageDirectory, Path.GetDirectoryName(copy));
        Assert.Equal(".img", Path.GetExtension(copy));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(copy));
    }

    [Fact]
    public void LookupItems_AddedDeactivatedAndDeleted()
    {
        // SortOrder 70 is expected to sort after every default status.
        var item = new LookupItem { Category = "Status", Value = "Archivado", SortOrder = 70 };

        // The returned id is stored back, so the later saves update this row instead of adding
        // another one.
        item.Id = _database.SaveLookupItem(item);
        Assert.Equal("Archivado", _database.GetActiveLookupValues("Status").Last());

        item.IsActive = false;
        _database.SaveLookupItem(item);
        // An inactive item leaves the active list but stays among all the items of its category.
        Assert.DoesNotContain("Archivado", _database.GetActiveLookupValues("Status"));
        Assert.False(_database.GetLookupItems("Status").Single(stored => stored.Value == "Archivado").IsActive);

        _database.DeleteLookupItem(item.Id);
        Assert.DoesNotContain(_database.GetLookupItems("Status"), stored => stored.Value == "Archivado");
    }

    [Fact]
    public void SaveLookupItem_RefusesAValueThatStandsInItsCategory()
    {
        // Once trimmed, the value equals an existing default, so SQLite refuses it and only one
        // copy remains.
        Assert.Throws<SqliteException>(() => _database.SaveLookupItem(new LookupItem { Category = "Status", Value = " Pendiente " }));

        Assert.Single(_database.GetLookupItems("Status"), stored => stored.Value == "Pendiente");
    }

    [Fact]
    public void ChangePassword_AcceptsOnlyTheNewPassword_AlsoAfterTheNextStart()
    {
        _database.ChangePassword("nueva");
        // Initializing again, as on the next start, must not bring back the default password.
        _database.Initialize();

        Assert.True(_database.ValidatePassword("nueva"));
        Assert.False(_database.ValidatePassword("CHANGE_ME_DEFAULT_PASSWORD"));
    }

    [Fact]
    public void SetLoginRequired_TurnsTheLoginOffAndOn_AlsoAfterTheNextStart()
    {
        _database.SetLoginRequired(false);
        // The setting must survive another Initialize, just as the password does.
        _database.Initialize();
        Assert.False(_database.IsLoginRequired());

        _database.SetLoginRequired(true);
        Assert.True(_database.IsLoginRequired());
    }

    [Fact]
    public void PasswordService_RefusesBlankOrUnreadableHashes()
    {
        var hash = PasswordService.CreateHash("clave");

        Assert.True(PasswordService.Verify("clave", hash.SaltBase64, hash.HashBase64));
        Assert.False(PasswordService.Verify("clave", string.Empty, hash.HashBase64));
        // Text that is not Base64 takes the FormatException path and fails.
        Assert.False(PasswordService.Verify("clave", "no es base64!", hash.HashBase64));
        // Dropping the first four characters still leaves valid Base64, but it decodes to fewer
        // bytes, so the length comparison rejects it.
        Assert.False(PasswordService.Verify("clave", hash.SaltBase64, hash.HashBase64.Substring(4)));
    }

    private static void Execute(string sql)
    {
        // The drop, create and insert of the upgrade test all run through this single call.
        Scalar(sql);
    }

    private static object? Scalar(string sql)
    {
        // Opens its own connection to the same file that AppDatabase uses and closes it on return,
        // so the database sees the changes.
        using var connection = new SqliteConnection("Data Source=" + AppConstants.DatabasePath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }
}
