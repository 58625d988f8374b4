/*
 * Shows every project in one editable grid whose columns come from ProjectItem's properties.
 * Pick-list fields are drop-downs filled from AppDatabase. As in LookupForm, edited rows are
 * collected by reference in _changed, and Guardar saves new and changed rows before reloading.
 * Deleting, clearing "en curso" and saving go through AppDatabase and then reload, which discards
 * unsaved edits. The licence button closes this window, which ends the application loop, when the
 * licence is no longer ready.
 */
using System.ComponentModel;
using OrganizadorProyectos.Data;
using OrganizadorProyectos.Licensing;
using OrganizadorProyectos.Models;

namespace OrganizadorProyectos.Forms;

internal sealed class MainForm : Form
{
    private readonly AppDatabase _database;
    private readonly DataGridView _grid = new();
    private readonly HashSet<ProjectItem> _changed = [];
    private BindingList<ProjectItem> _projects = [];

    public MainForm(AppDatabase database)
    {
        _database = database;
        BuildInterface();
        LoadProjects();
    }

    private void BuildInterface()
    {
        Text = "Organizador de Proyectos";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 640);

        // One column per ProjectItem field, captioned and made read only by its attributes.
        foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(typeof(ProjectItem)))
        {
            // Bool properties get check boxes. Properties named by a LookupCategory key
            // (ApplicationType, Technology, AiTool, Status) get drop-downs, and all others get
            // text boxes; for example, IsHidden becomes a check box and Status a drop-down.
            DataGridViewColumn column = property.PropertyType == typeof(bool)
                ? new DataGridViewCheckBoxColumn()
                : LookupCategories.All.Any(category => category.Key == property.Name) ? new DataGridViewComboBoxColumn() : new DataGridViewTextBoxColumn();
            column.Name = property.Name;
            column.DataPropertyName = property.Name;
            column.HeaderText = property.DisplayName;
            // Only properties marked ReadOnly(true) (Id, CreatedAt, UpdatedAt) become read-only
            // columns.
            column.ReadOnly = property.IsReadOnly;
            _grid.Columns.Add(column);
        }

        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                // Header row events (-1) are ignored; any other edit marks its project for the
                // next Guardar.
                _changed.Add(_projects[e.RowIndex]);
            }
        };

        var loginCheck = new CheckBox
        {
            Text = "Pedir clave al entrar",
            AutoSize = true,
            Checked = _database.IsLoginRequired(),
            Margin = new Padding(8, 9, 0, 0)
        };
        // The setting is saved on each toggle, without waiting for Guardar.
        loginCheck.CheckedChanged += (_, _) => _database.SetLoginRequired(loginCheck.Checked);
        LayOut(
            this,
            _grid,
            LoginForm.CreateButton("Nuevo", AddProject),
            LoginForm.CreateButton("Guardar", SaveProjects),
            LoginForm.CreateButton("Eliminar", DeleteProjects),
            LoginForm.CreateButton("Quitar en curso", ResetInProgress),
            LoginForm.CreateButton("Imagen...", ImportImage),
            LoginForm.CreateButton("Listas...", EditLookups),
            LoginForm.CreateButton("Cambiar clave...", ChangePassword),
            LoginForm.CreateButton("Licencia", ShowLicense),
            loginCheck);
    }

    /// <summary>
    /// The layout that the main and the lists window share: a row of tools above a grid of
    /// items whose columns the form adds.
    /// </summary>
    internal static void LayOut(Form form, DataGridView grid, params Control[] tools)
    {
        grid.Dock = DockStyle.Fill;
        // Without automatic columns, only the columns each form adds appear. With no user-added
        // rows, new items come only through the forms' own Nuevo buttons.
        grid.AutoGenerateColumns = false;
        grid.AllowUserToAddRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(6),
            WrapContents = false
        };
        // WrapContents false keeps all tools on one row.
        toolbar.Controls.AddRange(tools);

        // The grid fills what the top-docked tools leave, so it is added first.
        form.Controls.Add(grid);
        form.Controls.Add(toolbar);
    }

    /// <summary>
    /// Shows the stored projects in the stored order; unsaved edits are dropped.
    /// </summary>
    private void LoadProjects()
    {
        _changed.Clear();
        _projects = new BindingList<ProjectItem>(_database.GetProjects().ToList());
        // The pick lists are filled before binding, so each stored value is already among its
        // column's items when the cells are bound.
        RefreshPickLists();
        _grid.DataSource = _projects;
    }

    /// <summary>
    /// Each pick-list column offers the active values of its list, and still the values that
    /// projects hold and the list no longer does.
    /// </summary>
    private void RefreshPickLists()
    {
        foreach (var category in LookupCategories.All)
        {
            // Looks up the project property by the category's key; each pick-list property is a
            // string, which the cast below relies on.
            var property = TypeDescriptor.GetProperties(typeof(ProjectItem))[category.Key];
            var column = (DataGridViewComboBoxColumn)_grid.Columns[category.Key];
            column.Items.Clear();
            // The items are the empty string, then the active list values, then the values
            // projects hold. Distinct keeps the first occurrence, so with active values Pendiente
            // and Terminado and a project holding a value removed from the list, that value is
            // still offered after Terminado.
            column.Items.AddRange(
            [
                .. new[] { string.Empty }
                    .Concat(_database.GetActiveLookupValues(category.Key))
                    .Concat(_projects.Select(project => (string)property.GetValue(project)))
                    .Distinct()
            ]);
        }
    }

    private void AddProject(object? sender, EventArgs e)
    {
        // A new project starts with Id 0 and AiTool set to "Vacio"; refreshing adds that value to
        // its column even when the list does not offer it.
        _projects.Add(new ProjectItem());
        RefreshPickLists();
    }

    private void SaveProjects(object? sender, EventArgs e)
    {
        // Commits the cell being edited so its value is saved and its row counted as changed.
        _grid.EndEdit();
        foreach (var project in _projects.Where(project => project.Id == 0 || _changed.Contains(project)))
        {
            // Storing the returned Id records that the row now exists in the database.
            project.Id = _database.SaveProject(project);
        }

        // Reloading brings back the stored order and the database-set timestamps.
        LoadProjects();
    }

    private void DeleteProjects(object? sender, EventArgs e)
    {
        // Ids are taken from the selected rows before asking, so the confirmation shows how many
        // rows are selected.
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => ((ProjectItem)row.DataBoundItem).Id).ToList();
        if (ids.Count == 0
            || MessageBox.Show(this, "Proyectos seleccionados: " + ids.Count + ". Eliminarlos?", "Eliminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        var deleted = _database.DeleteProjects(ids);
        // Reports the count the database returned, which can differ from the number of rows
        // selected.
        MessageBox.Show(this, "Proyectos eliminados: " + deleted + ".", "Eliminar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        LoadProjects();
    }

    private void ResetInProgress(object? sender, EventArgs e)
    {
        // Clears IsInProgress on every stored project, not only the selected rows, and reports how
        // many changed.
        var changed = _database.ResetAllInProgress();
        MessageBox.Show(this, "Proyectos que dejan de estar en curso: " + changed + ".", "Quitar en curso", MessageBoxButtons.OK, MessageBoxIcon.Information);
        LoadProjects();
    }

    /// <summary>
    /// Copies the picked image into the data folder; Guardar stores the new path with the project.
    /// </summary>
    private void ImportImage(object? sender, EventArgs e)
    {
        // Nothing happens when no row is current.
        if (_grid.CurrentRow?.DataBoundItem is not ProjectItem project)
        {
            return;
        }

        using var dialog = new OpenFileDialog { Title = "Imagen del proyecto" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        project.ImagePath = _database.ImportProjectImage(dialog.FileName);
        // Setting the property directly raises no CellValueChanged, so the project is marked here.
        // ProjectItem raises no change notice, so Refresh repaints the grid.
        _changed.Add(project);
        _grid.Refresh();
    }

    private void EditLookups(object? sender, EventArgs e)
    {
        using (var lookupForm = new LookupForm(_database))
        {
            lookupForm.ShowDialog(this);
        }

        // The lists window may have added, renamed or deactivated values, so the drop-downs are
        // rebuilt while values projects hold are kept.
        RefreshPickLists();
        _grid.Refresh();
    }

    private void ChangePassword(object? sender, EventArgs e)
    {
        var password = AskNewPassword();
        // An empty answer comes from Cancel or from a blank entry; either leaves the password
        // unchanged.
        if (password.Length == 0)
        {
            return;
        }

        _database.ChangePassword(password);
        MessageBox.Show(this, "Clave cambiada.", "Cambiar clave", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A small masked prompt; Cancel gives an empty answer.
    /// </summary>
    private string AskNewPassword()
    {
        using var prompt = new Form
        {
            Text = "Cambiar clave",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(340, 120)
        };
        var passwordBox = new TextBox { PasswordChar = '*', Location = new Point(14, 38), Width = 312 };
        var okButton = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Location = new Point(164, 80) };
        var cancelButton = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(250, 80) };
        prompt.Controls.AddRange([new Label { Text = "Nueva clave:", Location = new Point(14, 14), AutoSize = true }, passwordBox, okButton, cancelButton]);
        prompt.AcceptButton = okButton;
        prompt.CancelButton = cancelButton;
        // Closing the prompt any way other than Aceptar returns an empty string.
        return prompt.ShowDialog(this) == DialogResult.OK ? passwordBox.Text : string.Empty;
    }

    private void ShowLicense(object? sender, EventArgs e)
    {
        using var licenseForm = new LicenseForm();
        licenseForm.ShowDialog(this);
        // LicenseForm may close with OK after a seat block, so LicenseReady decides.
        if (!licenseForm.LicenseReady)
        {
            // Closing the main window ends the Application.Run loop that Program started.
            Close();
        }
    }
}
