using OrganizadorProyectos.Data;

namespace OrganizadorProyectos.Forms;

internal sealed class LoginForm : Form
{
    private readonly AppDatabase _database;
    private readonly TextBox _passwordBox = new();
    private readonly Label _messageLabel = new();

    public LoginForm(AppDatabase database)
    {
        _database = database;
        BuildInterface();
    }

    private void BuildInterface()
    {
        Text = "Organizador de Proyectos";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 220);

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22),
            RowCount = 5,
            ColumnCount = 1
        };
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var prompt = new Label
        {
            Text = "Clave de entrada",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 10)
        };

        _passwordBox.Dock = DockStyle.Fill;
        _passwordBox.PasswordChar = '*';
#if NET
        _passwordBox.PlaceholderText = "Introduce la clave";
#endif

        _messageLabel.Dock = DockStyle.Fill;
        _messageLabel.ForeColor = Color.Firebrick;
        _messageLabel.TextAlign = ContentAlignment.MiddleLeft;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        var okButton = CreateButton("Entrar", Login);
        var resetButton = CreateButton("Restablecer original", ResetPassword);

        buttons.Controls.Add(okButton);
        buttons.Controls.Add(resetButton);

        table.Controls.Add(prompt, 0, 0);
        table.Controls.Add(_passwordBox, 0, 1);
        table.Controls.Add(_messageLabel, 0, 2);
        table.Controls.Add(buttons, 0, 3);

        Controls.Add(table);
        AcceptButton = okButton;
    }

    internal static Button CreateButton(string text, EventHandler handler)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 32,
            Padding = new Padding(10, 0, 10, 0),
            Margin = new Padding(8, 4, 0, 4)
        };
        button.Click += handler;
        return button;
    }

    private void Login(object? sender, EventArgs e)
    {
        if (_database.ValidatePassword(_passwordBox.Text))
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        _messageLabel.ForeColor = Color.Firebrick;
        _messageLabel.Text = "Clave incorrecta.";
        _passwordBox.SelectAll();
        _passwordBox.Focus();
    }

    private void ResetPassword(object? sender, EventArgs e)
    {
        // Only someone who knows the current password may put the default back.
        if (!_database.ValidatePassword(_passwordBox.Text))
        {
            _messageLabel.ForeColor = Color.Firebrick;
            _messageLabel.Text = "Escribe la clave actual para restablecerla.";
            _passwordBox.Focus();
            return;
        }

        var answer = MessageBox.Show(
            this,
            "La clave volvera a: <DEFAULT_PASSWORD>",
            "Restablecer clave",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (answer != DialogResult.Yes)
        {
            return;
        }

        _database.ResetPasswordToDefault();
        _passwordBox.Text = string.Empty;
        _messageLabel.ForeColor = Color.SeaGreen;
        _messageLabel.Text = "Clave restablecida.";
        _passwordBox.Focus();
    }
}
