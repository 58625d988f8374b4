/*
 * Drives the WinForms screens against a real database in a fresh data folder. Each form is opened
 * with Show, so the test keeps control. FormDriver then sets control values, clicks buttons by
 * their text and closes any modal box the click opens with a chosen answer, returning how many it
 * closed. Results are checked both in the controls (dialog result, labels, grid rows, combo items)
 * and through AppDatabase.
 */
using OrganizadorProyectos.Data;
using OrganizadorProyectos.Forms;
using OrganizadorProyectos.Models;
using Xunit;

namespace OrganizadorProyectos.Tests;

public sealed class FormTests
{
    private readonly AppDatabase _database = new();

    public FormTests()
    {
        TestEnvironment.UseNewDataFolder();
        _database.Initialize();
    }

    [Fact]
    public void LoginForm_RefusesAWrongPassword_AndAcceptsTheRightOne()
    {
        using var form = new LoginForm(_database);
        form.Show();
        var passwordBox = FormDriver.Find<TextBox>(form);

        passwordBox.Text = "incorrecta";
        FormDriver.Click(form, "Entrar");
        // A wrong password leaves DialogResult at None, so the form stays open. The error appears
        // in a label that is neither empty nor the caption.
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.Equal("Clave incorrecta.", FormDriver.Find<Label>(form, label => label.Text.Length > 0 && label.Text != "Clave de entrada").Text);

        passwordBox.Text = "CHANGE_ME_DEFAULT_PASSWORD";
        FormDriver.Click(form, "Entrar");
        Assert.Equal(DialogResult.OK, form.DialogResult);
    }

    [Fact]
    public void LoginForm_RestablecerOriginalNeedsTheCurrentPassword()
    {
        _database.ChangePassword("nueva");
        using var form = new LoginForm(_database);
        form.Show();

        // With the box empty, nothing is reset and no confirmation opens.
        Assert.Equal(0, FormDriver.Click(form, "Restablecer original", DialogResult.Yes));
        Assert.True(_database.ValidatePassword("nueva"));

        FormDriver.Find<TextBox>(form).Text = "nueva";
        // With the current password typed, one confirmation opens and is answered Yes, and the
        // default password is back.
        Assert.Equal(1, FormDriver.Click(form, "Restablecer original", DialogResult.Yes));
        Assert.True(_database.ValidatePassword("CHANGE_ME_DEFAULT_PASSWORD"));
    }

    [Fact]
    public void MainForm_GuardarStoresNewAndChangedRowsOnly_AndEliminarDeletesTheSelectedOnes()
    {
        _database.SaveProject(new ProjectItem { Name = "Sin cambios" });
        // Kept so the test can later show that Guardar left an unedited row alone.
        var untouched = Assert.Single(_database.GetProjects()).UpdatedAt;
        _database.SaveProject(new ProjectItem { Name = "Cambiado" });
        using var form = new MainForm(_database);
        form.Show();
        var grid = FormDriver.Find<DataGridView>(form);

        // The grid lists newest change first, so rows 0 and 1 hold Cambiado and Sin cambios, and
        // Nuevo adds row 2.
        FormDriver.Click(form, "Nuevo");
        grid.Rows[2].Cells[nameof(ProjectItem.Name)].Value = "Nuevo";
        grid.Rows[0].Cells[nameof(ProjectItem.Client)].Value = "ACME";
        FormDriver.Click(form, "Guardar");

        var projects = _database.GetProjects();
        Assert.Equal(["Nuevo", "Cambiado", "Sin cambios"], projects.Select(project => project.Name));
        Assert.Equal("ACME", projects[1].Client);
        // The untouched row keeps its change time, which shows that Guardar wrote only new and
        // edited rows.
        Assert.Equal(untouched, projects[2].UpdatedAt);
        Assert.Equal(3, grid.Rows.Count);

        grid.ClearSelection();
        grid.Rows[0].Selected = true;
        grid.Rows[2].Selected = true;
        // After the save, rows 0 and 2 are Nuevo and Sin cambios. One confirmation answered Yes
        // deletes both, leaving Cambiado.
        FormDriver.Click(form, "Eliminar", DialogResult.Yes);

        Assert.Equal("Cambiado", Assert.Single(_database.GetProjects()).Name);
        Assert.Equal(1, grid.Rows.Count);
    }

    [Fact]
    public void MainForm_PickListsOfferActiveValuesAndStoredOnes_AndShowListChangesWhenListasCloses()
    {
        // Archivado is not a default status, so it can only reach the combo because a project
        // stores it.
        _database.SaveProject(new ProjectItem { Name = "Viejo", Status = "Archivado" });
        using var form = new MainForm(_database);
        form.Show();
        var status = (DataGridViewComboBoxColumn)FormDriver.Find<DataGridView>(form).Columns[nameof(ProjectItem.Status)];
        Assert.Contains("Archivado", status.Items.Cast<string>());
        Assert.Contains("Pausado", status.Items.Cast<string>());

        var paused = _database.GetLookupItems("Status").Single(item => item.Value == "Pausado");
        paused.IsActive = false;
        _database.SaveLookupItem(paused);
        // The list change made directly in the database shows only after the Listas window opens
        // and is closed with Cancel.
        Assert.Equal(1, FormDriver.Click(form, "Listas...", DialogResult.Cancel));

        Assert.DoesNotContain("Pausado", status.Items.Cast<string>());
        Assert.Contains("Archivado", status.Items.Cast<string>());
    }

    [Fact]
    public void LookupForm_ShowsADuplicateValueAsAMessage_AndStaysUsable()
    {
        using var form = new LookupForm(_database);
        form.Show();
        // Picks Status by its position in LookupCategories.All, which the combo is expected to
        // list in the same order.
        FormDriver.Find<ComboBox>(form).SelectedIndex = LookupCategories.All.ToList().FindIndex(category => category.Key == "Status");
        var grid = FormDriver.Find<DataGridView>(form);

        FormDriver.Click(form, "Nuevo");
        var newRow = grid.Rows[grid.Rows.Count - 1];
        newRow.Cells[0].Value = "Pendiente";
        // Pendiente already exists, so Guardar shows one message box and stores no second copy.
        Assert.Equal(1, FormDriver.Click(form, "Guardar"));
        Assert.Single(_database.GetLookupItems("Status"), item => item.Value == "Pendiente");

        // The same new row, given a free value, saves without any message and is active.
        newRow.Cells[0].Value = "Archivado";
        Assert.Equal(0, FormDriver.Click(form, "Guardar"));
        Assert.Contains("Archivado", _database.GetActiveLookupValues("Status"));
    }
}
