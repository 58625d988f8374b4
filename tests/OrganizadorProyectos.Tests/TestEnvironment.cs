using Xunit;

// Every test points the user's data folders at a new temporary folder, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrganizadorProyectos.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points local application data (Mono reads XDG_DATA_HOME) and the folder where Mono keeps
    /// ProtectedData's keys (XDG_CONFIG_HOME) at a new temporary folder, so no test touches the
    /// user's real data.
    /// </summary>
    public static string UseNewDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "organizador-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
        return folder;
    }
}
