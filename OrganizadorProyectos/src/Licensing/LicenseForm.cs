/*
 * Runs a Windows Forms dialog that shows the stored license state and lets the user activate with
 * a typed key or online, start a reactivation, or release this machine's seat. The constructor
 * builds the controls, then LoadStatus reads the stored license through LicenseManager and
 * switches the form between a licensed view and a pending view. Both activation paths check the
 * key locally with TryActivate and then ask the web check; if the web refuses, the local
 * activation is cleared. Each async action is wrapped in SetBusy, and on success it sets
 * LicenseReady, returns DialogResult.OK and closes the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OrganizadorProyectos.Licensing;

internal sealed class LicenseForm : Form
{
    /// <summary>
    /// The tax-ID field upper-cases typed input, holds at most 20 characters, and becomes read-only
    /// while a license is active.
    /// </summary>
    private readonly TextBox _taxIdBox = new();
    /// <summary>
    /// The installation code comes from the stored status and is read-only. The online path sends
    /// it, and the user copies it for phone activation.
    /// </summary>
    private readonly TextBox _installationCodeBox = new();
    private readonly TextBox _activationCodeBox = new();
    private readonly Label _statusLabel = new();
    private readonly Button _activatePhoneButton = new();
    private readonly Button _activateOnlineButton = new();
    private readonly Button _reactivateButton = new();
    private readonly Button _releaseButton = new();
    private readonly Button _closeButton = new();
    /// <summary>
    /// Set only by BeginReactivation. It changes only the success text of the phone path, and
    /// LoadStatus does not reset it.
    /// </summary>
    private bool _reactivating;

    private static readonly Color SurfaceColor = Color.White;
    private static readonly Color BackgroundColor = Color.FromArgb(245, 247, 250);
    private static readonly Color BorderColor = Color.FromArgb(213, 219, 228);
    private static readonly Color TextColor = Color.FromArgb(34, 40, 49);
    private static readonly Color MutedTextColor = Color.FromArgb(92, 102, 117);
    private static readonly Color AccentColor = Color.FromArgb(22, 121, 108);
    private static readonly Color NavyColor = Color.FromArgb(18, 54, 91);

    /// <summary>
    /// Layout comes first so that LoadStatus applies its visibility, read-only and caption choices
    /// to controls that already exist and are styled.
    /// </summary>
    public LicenseForm()
    {
        BuildInterface();
        LoadStatus();
    }

    /// <summary>
    /// True when the stored license is active or an activation has just succeeded. It is false in
    /// the pending view and after a release, even though a release also closes with
    /// DialogResult.OK.
    /// </summary>
    public bool LicenseReady { get; private set; }

    private void BuildInterface()
    {
        Text = "Licencia - " + LicenseManager.ProductName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(780, 500);
        MinimumSize = new Size(780, 500);
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = BackgroundColor;
        Font = new Font("Segoe UI", 9.5F);

        // The rows are, from top to bottom: header 78 px, notice 72 px, fields 174 px, status
        // taking the remaining height, and footer 64 px.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BackgroundColor,
            RowCount = 5,
            ColumnCount = 1
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 174));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));

        layout.Controls.Add(CreateHeader(), 0, 0);
        layout.Controls.Add(CreateNotice(), 0, 1);
        layout.Controls.Add(CreateFields(), 0, 2);
        layout.Controls.Add(CreateStatusPanel(), 0, 3);
        layout.Controls.Add(CreateFooter(), 0, 4);

        Controls.Add(layout);
        // Enter runs phone activation. Esc clicks the close button, whose DialogResult is Cancel.
        AcceptButton = _activatePhoneButton;
        CancelButton = _closeButton;
    }

    private static Control CreateHeader()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = NavyColor,
            Padding = new Padding(22, 12, 22, 10)
        };

        var title = new Label
        {
            Text = "LICENCIA PARA PRODUCTO: " + LicenseManager.ProductCode,
            Dock = DockStyle.Top,
            Height = 32,
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        };

        var subtitle = new Label
        {
            Text = "Activacion telefonica u online",
            Dock = DockStyle.Top,
            Height = 22,
            ForeColor = Color.FromArgb(218, 230, 245),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // WinForms docks the last-added control first, so adding the subtitle before the title
        // places the title above it.
        panel.Controls.Add(subtitle);
        panel.Controls.Add(title);
        return panel;
    }

    private static Control CreateNotice()
    {
        return new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 12, 22, 8),
            BackColor = Color.FromArgb(255, 247, 222),
            ForeColor = Color.FromArgb(116, 77, 0),
            Text = "El CIF/NIF debe coincidir con el titular dado de alta en la WEB. Por telefono escriba la clave facilitada; online la WEB la obtendra automaticamente si hay puestos disponibles.",
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Builds a 3×3 grid with a 170 px label column, a stretching field column and a 92 px button
    /// column, using 52 px rows. The tax-ID box spans the last two columns because it has no copy
    /// button.
    /// </summary>
    private Control CreateFields()
    {
        const int buttonWidth = 92;
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BackgroundColor,
            Padding = new Padding(22, 16, 22, 6),
            ColumnCount = 3,
            RowCount = 3
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, buttonWidth));
        for (var index = 0; index < 3; index++)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        }

        ConfigureTextBox(_taxIdBox);
        _taxIdBox.CharacterCasing = CharacterCasing.Upper;
        _taxIdBox.MaxLength = 20;

        ConfigureTextBox(_installationCodeBox);
        _installationCodeBox.ReadOnly = true;
        _installationCodeBox.Font = new Font("Consolas", 11F);

        ConfigureTextBox(_activationCodeBox);
        _activationCodeBox.CharacterCasing = CharacterCasing.Upper;
        // MaxLength limits only what the user types. A key assigned to Text by the online path is
        // not cut to 24 characters.
        _activationCodeBox.MaxLength = 24;
        _activationCodeBox.Font = new Font("Consolas", 12F);

        grid.Controls.Add(CreateLabel("CIF / NIF del titular:"), 0, 0);
        grid.Controls.Add(_taxIdBox, 1, 0);
        grid.SetColumnSpan(_taxIdBox, 2);

        grid.Controls.Add(CreateLabel("Codigo de instalacion:"), 0, 1);
        grid.Controls.Add(_installationCodeBox, 1, 1);
        grid.Controls.Add(CreateCopyButton(_installationCodeBox), 2, 1);

        grid.Controls.Add(CreateLabel("Clave de activacion:"), 0, 2);
        grid.Controls.Add(_activationCodeBox, 1, 2);
        grid.Controls.Add(CreateCopyButton(_activationCodeBox), 2, 2);

        return grid;
    }

    private Control CreateStatusPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BackgroundColor,
            Padding = new Padding(22, 2, 22, 10)
        };
        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.BackColor = SurfaceColor;
        _statusLabel.BorderStyle = BorderStyle.FixedSingle;
        _statusLabel.Padding = new Padding(14, 10, 14, 10);
        _statusLabel.ForeColor = MutedTextColor;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        panel.Controls.Add(_statusLabel);
        return panel;
    }

    /// <summary>
    /// With right-to-left flow, the first control added sits at the far right. The order from the
    /// right is close, online, phone, reactivate and release.
    /// </summary>
    private Control CreateFooter()
    {
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BackgroundColor,
            Padding = new Padding(18, 10, 22, 10),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        ConfigureButton(_closeButton, "CERRAR");
        _closeButton.DialogResult = DialogResult.Cancel;

        ConfigureButton(_activateOnlineButton, "ACTIVAR ONLINE", true);
        // Async lambdas make these handlers fire-and-forget. Each called method catches its own
        // exceptions and re-enables the buttons in finally.
        _activateOnlineButton.Click += async (_, _) => await ActivateOnlineAsync();

        ConfigureButton(_activatePhoneButton, "ACTIVAR POR TELEFONO", true);
        _activatePhoneButton.Click += async (_, _) => await ActivateByPhoneAsync();

        ConfigureButton(_reactivateButton, "REACTIVAR");
        _reactivateButton.Click += (_, _) => BeginReactivation();

        ConfigureButton(_releaseButton, "BLOQUEAR LICENCIA");
        // This runs after ConfigureButton so the red fill and matching border replace the default
        // surface styling.
        _releaseButton.BackColor = Color.FromArgb(181, 54, 54);
        _releaseButton.ForeColor = Color.White;
        _releaseButton.FlatAppearance.BorderColor = _releaseButton.BackColor;
        _releaseButton.Click += async (_, _) => await ReleaseCurrentSeatAsync();

        footer.Controls.AddRange([_closeButton, _activateOnlineButton, _activatePhoneButton, _reactivateButton, _releaseButton]);
        return footer;
    }

    /// <summary>
    /// Re-reads the stored license and redraws the form. It is called from the constructor and
    /// after a failed phone activation or a failed release.
    /// </summary>
    private void LoadStatus()
    {
        var status = LicenseManager.Load();
        _taxIdBox.Text = status.TaxId;
        _installationCodeBox.Text = status.InstallationCode;

        // Licensed view: shows the stored key read-only and leaves only the reactivate and release
        // buttons visible.
        if (status.IsLicensed)
        {
            _statusLabel.Text = "Licencia activa para " + status.TaxId + ".\r\n" + status.Detail;
            _statusLabel.ForeColor = AccentColor;
            _taxIdBox.ReadOnly = true;
            _activationCodeBox.Text = status.ActivationCode;
            _activationCodeBox.ReadOnly = true;
            _activatePhoneButton.Visible = false;
            _activateOnlineButton.Visible = false;
            _reactivateButton.Visible = true;
            _releaseButton.Visible = true;
            LicenseReady = true;
            return;
        }

        // A blank or whitespace Detail falls back to the generic pending text.
        _statusLabel.Text = string.IsNullOrWhiteSpace(status.Detail)
            ? "Licencia pendiente de activar."
            : status.Detail;
        _statusLabel.ForeColor = Color.FromArgb(166, 98, 0);
        _taxIdBox.ReadOnly = false;
        _activationCodeBox.ReadOnly = false;
        // The pending view clears the key box and puts back the default phone caption, undoing the
        // caption set by BeginReactivation.
        _activationCodeBox.Clear();
        _activatePhoneButton.Text = "ACTIVAR POR TELEFONO";
        _activatePhoneButton.Visible = true;
        _activateOnlineButton.Visible = true;
        _reactivateButton.Visible = false;
        _releaseButton.Visible = false;
        LicenseReady = false;
    }

    /// <summary>
    /// Switches to an editable view like the pending one without changing the stored license.
    /// Nothing is written until an activation succeeds, and closing the form keeps the old license.
    /// </summary>
    private void BeginReactivation()
    {
        _reactivating = true;
        _statusLabel.Text = "Reactivacion iniciada. Revise el CIF/NIF e introduzca la nueva clave o active online.";
        _statusLabel.ForeColor = Color.FromArgb(166, 98, 0);
        _taxIdBox.ReadOnly = false;
        _activationCodeBox.ReadOnly = false;
        _activationCodeBox.Clear();
        // The phone button keeps its handler and only its caption changes, so confirming a
        // reactivation runs the same ActivateByPhoneAsync.
        _activatePhoneButton.Text = "CONFIRMAR REACTIVACION";
        _activatePhoneButton.Visible = true;
        _activateOnlineButton.Visible = true;
        _reactivateButton.Visible = false;
        _releaseButton.Visible = false;
        _taxIdBox.Focus();
        _taxIdBox.SelectAll();
    }

    /// <summary>
    /// Validates the typed key against the tax ID locally, then asks the web whether it may be
    /// used. On a local failure it warns and returns; the early return still passes through
    /// finally, so the buttons are re-enabled and the typed key stays for correction.
    /// </summary>
    private async Task ActivateByPhoneAsync()
    {
        SetBusy(true, "Comprobando la clave...");
        try
        {
            if (!LicenseManager.TryActivate(_taxIdBox.Text, _activationCodeBox.Text, out var message))
            {
                MessageBox.Show(this, message, "Clave no valida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _activationCodeBox.Focus();
                _activationCodeBox.SelectAll();
                return;
            }

            // ConfigureAwait(true) resumes on the UI thread, which the control updates and
            // MessageBox calls after it need.
            var decision = await LicenseManager.CheckWebAccessAsync().ConfigureAwait(true);
            if (!decision.AllowUse)
            {
                // Clearing before the throw stops a key the web rejected from staying stored. The
                // catch then calls LoadStatus, which shows the pending view.
                LicenseManager.ClearLocalActivation();
                throw new InvalidOperationException(decision.Message);
            }

            LicenseReady = true;
            MessageBox.Show(this, _reactivating ? "Licencia reactivada correctamente." : "Licencia activada correctamente.", "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "No se pudo activar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Redrawing from stored state throws away the typed key and puts the captions back for
            // the current license.
            LoadStatus();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sends the tax ID and installation code, places the returned key in the key box, then applies
    /// the same local check and web check as the phone path.
    /// </summary>
    private async Task ActivateOnlineAsync()
    {
        SetBusy(true, "Conectando con la WEB de licencias...");
        try
        {
            var response = await LicenseManager.ActivateOnlineAsync(_taxIdBox.Text, _installationCodeBox.Text).ConfigureAwait(true);
            // A null key becomes an empty string and is passed to the local check like any other
            // value.
            _activationCodeBox.Text = response.ActivationCode ?? string.Empty;
            if (!LicenseManager.TryActivate(_taxIdBox.Text, _activationCodeBox.Text, out var message))
            {
                // A key received from the web must still pass local validation. The client's
                // message is added after the fixed explanation.
                throw new InvalidDataException("La clave recibida de la WEB no supero la validacion local. " + message);
            }

            var decision = await LicenseManager.CheckWebAccessAsync().ConfigureAwait(true);
            if (!decision.AllowUse)
            {
                LicenseManager.ClearLocalActivation();
                throw new InvalidOperationException(decision.Message);
            }

            LicenseReady = true;
            // If the response carries no message, a default success text is shown.
            MessageBox.Show(this, response.Message ?? "Licencia activada online correctamente.", "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "No se pudo activar online", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Unlike the phone path, this catch does not call LoadStatus. The tax ID and any
            // received key stay in the fields, and only the status text changes to a red retry
            // prompt.
            _statusLabel.Text = "Activacion online no completada. Puede reintentarlo o activar por telefono.";
            _statusLabel.ForeColor = Color.FromArgb(183, 38, 38);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Asks for confirmation, then releases this machine's seat on the web. On success the dialog
    /// closes with DialogResult.OK but with LicenseReady false.
    /// </summary>
    private async Task ReleaseCurrentSeatAsync()
    {
        const string confirmation =
            "Se bloqueara esta licencia en la WEB y este equipo dejara de contar como puesto activo.\r\n\r\n" +
            "No podra reactivarse desde el programa hasta pasadas 48 horas, salvo desbloqueo desde la WEB.\r\n\r\n" +
            "Desea continuar?";
        // Button2 makes "No" the default, so pressing Enter does not confirm the release.
        if (MessageBox.Show(this, confirmation, "Bloquear licencia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        SetBusy(true, "Bloqueando la licencia en la WEB...");
        try
        {
            var message = await LicenseManager.ReleaseCurrentSeatAsync().ConfigureAwait(true);
            // Set before closing so a caller checking LicenseReady sees that the seat is gone.
            LicenseReady = false;
            MessageBox.Show(this, message, "Licencia bloqueada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "No se pudo bloquear la licencia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            LoadStatus();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Disables all five buttons, including close, while an await is pending so a second action
    /// cannot start. The status text changes only for a non-blank message, so SetBusy(false) keeps
    /// whatever the catch block or the action last wrote.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _activatePhoneButton.Enabled = !busy;
        _activateOnlineButton.Enabled = !busy;
        _reactivateButton.Enabled = !busy;
        _releaseButton.Enabled = !busy;
        _closeButton.Enabled = !busy;
        if (!string.IsNullOrWhiteSpace(message))
        {
            _statusLabel.Text = message;
            _statusLabel.ForeColor = MutedTextColor;
        }
    }

    private static Label CreateLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 9.5F),
            ForeColor = TextColor
        };
    }

    /// <summary>
    /// Creates a copy button bound to one text box.
    /// </summary>
    private static Button CreateCopyButton(TextBox source)
    {
        var button = new Button
        {
            Text = "COPIAR",
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 3, 0, 10)
        };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = SurfaceColor;
        button.ForeColor = TextColor;
        button.FlatAppearance.BorderColor = BorderColor;
        button.Click += (_, _) =>
        {
            // Clipboard.SetText rejects an empty string, so blank or whitespace text is never
            // copied.
            if (!string.IsNullOrWhiteSpace(source.Text))
            {
                Clipboard.SetText(source.Text);
            }
        };
        return button;
    }

    private static void ConfigureTextBox(TextBox textBox)
    {
        textBox.Dock = DockStyle.Fill;
        textBox.Margin = new Padding(0, 3, 0, 10);
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.ForeColor = TextColor;
    }

    /// <summary>
    /// Primary buttons get the accent fill with white text and a darker accent on hover. The others
    /// get the surface fill with normal text. AutoSize lets long captions widen the button.
    /// </summary>
    private static void ConfigureButton(Button button, string text, bool primary = false)
    {
        button.Text = text;
        button.AutoSize = true;
        button.Height = 38;
        button.Padding = new Padding(12, 0, 12, 0);
        button.Margin = new Padding(8, 3, 0, 3);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? AccentColor : SurfaceColor;
        button.ForeColor = primary ? Color.White : TextColor;
        button.FlatAppearance.BorderColor = primary ? AccentColor : BorderColor;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(18, 102, 91) : BackgroundColor;
    }
}
