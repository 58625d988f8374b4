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

        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // One column per ProjectItem field, captioned and made read only by its attributes.
        foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(typeof(ProjectItem)))
        {
            DataGridViewColumn column = property.PropertyType == typeof(bool) ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
            column.Name = property.Name;
            column.DataPropertyName = property.Name;
            column.HeaderText = property.DisplayName;
            column.ReadOnly = property.IsReadOnly;
            _grid.Columns.Add(column);
        }

        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                _changed.Add(_projects[e.RowIndex]);
            }
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(6),
            WrapContents = false
        };
        buttons.Controls.Add(CreateButton("Nuevo", AddProject));
        buttons.Controls.Add(CreateButton("Guardar", SaveProjects));
        buttons.Controls.Add(CreateButton("Eliminar", DeleteProjects));
        buttons.Controls.Add(CreateButton("Quitar en curso", ResetInProgress));
        buttons.Controls.Add(CreateButton("Imagen...", ImportImage));
        buttons.Controls.Add(CreateButton("Licencia", ShowLicense));

        // The grid fills what the top-docked buttons leave, so it is added first.
        Controls.Add(_grid);
        Controls.Add(buttons);
    }

    private static Button CreateButton(string text, EventHandler handler)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 30,
            Margin = new Padding(0, 0, 6, 0)
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Shows the stored projects in the stored order; unsaved edits are dropped.
    /// </summary>
    private void LoadProjects()
    {
        _changed.Clear();
        _projects = new BindingList<ProjectItem>(_database.GetProjects().ToList());
        _grid.DataSource = _projects;
    }

    private void AddProject(object? sender, EventArgs e)
    {
        _projects.Add(new ProjectItem());
    }

    private void SaveProjects(object? sender, EventArgs e)
    {
        _grid.EndEdit();
        foreach (var project in _projects.Where(project => project.Id == 0 || _changed.Contains(project)))
        {
            project.Id = _database.SaveProject(project);
        }

        LoadProjects();
    }

    private void DeleteProjects(object? sender, EventArgs e)
    {
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => ((ProjectItem)row.DataBoundItem).Id).ToList();
        if (ids.Count == 0
            || MessageBox.Show(this, "Proyectos seleccionados: " + ids.Count + ". Eliminarlos?", "Eliminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        var deleted = _database.DeleteProjects(ids);
        MessageBox.Show(this, "Proyectos eliminados: " + deleted + ".", "Eliminar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        LoadProjects();
    }

    private void ResetInProgress(object? sender, EventArgs e)
    {
        var changed = _database.ResetAllInProgress();
        MessageBox.Show(this, "Proyectos que dejan de estar en curso: " + changed + ".", "Quitar en curso", MessageBoxButtons.OK, MessageBoxIcon.Information);
        LoadProjects();
    }

    /// <summary>
    /// Copies the picked image into the data folder; Guardar stores the new path with the project.
    /// </summary>
    private void ImportImage(object? sender, EventArgs e)
    {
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
        _changed.Add(project);
        _grid.Refresh();
    }

    private void ShowLicense(object? sender, EventArgs e)
    {
        using var licenseForm = new LicenseForm();
        licenseForm.ShowDialog(this);
        // LicenseForm may close with OK after a seat block, so LicenseReady decides.
        if (!licenseForm.LicenseReady)
        {
            Close();
        }
    }
}
