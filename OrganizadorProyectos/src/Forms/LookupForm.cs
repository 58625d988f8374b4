/*
 * Edits one pick list, chosen in the combo box, through a grid bound to a BindingList of that
 * list's items. Cell edits are recorded in _changed. Guardar saves new rows (Id 0) and changed
 * rows, then reloads. Switching lists, saving or deleting reloads from the database, which
 * discards any unsaved edits still in the grid.
 */
using System.ComponentModel;
using Microsoft.Data.Sqlite;
using OrganizadorProyectos.Data;
using OrganizadorProyectos.Models;

namespace OrganizadorProyectos.Forms;

/// <summary>
/// Edits the values of one pick list at a time: value, order and whether it is offered.
/// </summary>
internal sealed class LookupForm : Form
{
    private readonly AppDatabase _database;
    private readonly ComboBox _categoryBox = new();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// LookupItem has no equality override, so rows are matched by reference; a reload makes new
    /// objects, which is why LoadItems clears the set.
    /// </summary>
    private readonly HashSet<LookupItem> _changed = [];
    private BindingList<LookupItem> _items = [];

    public LookupForm(AppDatabase database)
    {
        _database = database;
        BuildInterface();
        LoadItems();
    }

    /// <summary>
    /// Needs a selected item; BuildInterface selects the first list before the constructor calls
    /// LoadItems.
    /// </summary>
    private LookupCategory Category => (LookupCategory)_categoryBox.SelectedItem;

    private void BuildInterface()
    {
        Text = "Listas";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 420);

        _categoryBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _categoryBox.Width = 200;
        _categoryBox.Margin = new Padding(0, 6, 8, 0);
        _categoryBox.DisplayMember = nameof(LookupCategory.Caption);
        _categoryBox.Items.AddRange([.. LookupCategories.All]);
        _categoryBox.SelectedIndex = 0;
        // The handler is attached after the first selection, so building the interface does not
        // load, and the constructor loads once.
        _categoryBox.SelectedIndexChanged += (_, _) => LoadItems();

        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LookupItem.Value), HeaderText = "Valor", Width = 220 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(LookupItem.SortOrder), HeaderText = "Orden" });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(LookupItem.IsActive), HeaderText = "Activo" });
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                // Row index -1 is the header row and maps to no item.
                _changed.Add(_items[e.RowIndex]);
            }
        };

        MainForm.LayOut(
            this,
            _grid,
            _categoryBox,
            LoginForm.CreateButton("Nuevo", AddItem),
            LoginForm.CreateButton("Guardar", SaveItems),
            LoginForm.CreateButton("Eliminar", DeleteItems));
    }

    private void LoadItems()
    {
        _changed.Clear();
        _items = new BindingList<LookupItem>(_database.GetLookupItems(Category.Key).ToList());
        _grid.DataSource = _items;
    }

    private void AddItem(object? sender, EventArgs e)
    {
        // A new row has Id 0, so Guardar inserts it even if it is never edited.
        _items.Add(new LookupItem { Category = Category.Key });
    }

    private void SaveItems(object? sender, EventArgs e)
    {
        // Commits the cell being edited, so its value reaches the item and its change is recorded
        // before the loop.
        _grid.EndEdit();
        foreach (var item in _items.Where(item => item.Id == 0 || _changed.Contains(item)))
        {
            try
            {
                // Storing the returned Id means that, after a failure further down, saving again
                // updates this row instead of inserting it twice.
                item.Id = _database.SaveLookupItem(item);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
            {
                // UNIQUE(Category, Value): the rows stay as typed, to be mended and saved again.
                MessageBox.Show(this, "El valor \"" + item.Value + "\" ya esta en la lista " + Category.Caption + ".", "Listas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returns before LoadItems, so rows saved before the duplicate keep their new Ids
                // and later rows stay unsaved in the grid.
                return;
            }
        }

        LoadItems();
    }

    private void DeleteItems(object? sender, EventArgs e)
    {
        foreach (var item in _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => (LookupItem)row.DataBoundItem))
        {
            // Each selected row is deleted at once, without confirmation.
            _database.DeleteLookupItem(item.Id);
        }

        LoadItems();
    }
}
