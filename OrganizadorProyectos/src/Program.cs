using OrganizadorProyectos.Data;
using OrganizadorProyectos.Forms;
using OrganizadorProyectos.Licensing;

namespace OrganizadorProyectos;

internal static class Program
{
    /// <summary>
    /// Opens the database, then the licence gate and the login, and only then the main window.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var database = new AppDatabase();
        database.Initialize();

        // One web check first, so HasActiveLicense sees the web's answer.
        LicenseManager.CheckWebAccessAsync().GetAwaiter().GetResult();
        if (!LicenseManager.HasActiveLicense())
        {
            using var licenseForm = new LicenseForm();
            licenseForm.ShowDialog();
            if (!licenseForm.LicenseReady)
            {
                return;
            }
        }

        if (database.IsLoginRequired())
        {
            using var loginForm = new LoginForm(database);
            if (loginForm.ShowDialog() != DialogResult.OK)
            {
                return;
            }
        }

        Application.Run(new MainForm(database));
    }
}
