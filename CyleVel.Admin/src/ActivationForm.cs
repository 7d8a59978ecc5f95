namespace CyleVel.Admin;

/// <summary>
/// Shown while no valid licence is installed: it tells why and installs a licence file. It returns
/// OK only once the installed licence is valid.
/// </summary>
internal sealed class ActivationForm : Form
{
    private readonly Label lblTitle;
    private readonly Label lblMessage;
    private readonly Button btnInstall;
    private readonly Button btnCancel;

    public ActivationForm(string message)
    {
        Text = "Activación - CyleVel";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(480, 240);
        AppIconHelper.Apply(this);

        lblTitle = new Label
        {
            Text = "Activación del producto",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(25, 20)
        };

        lblMessage = new Label
        {
            Name = "lblMessage",
            Text = message,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            AutoSize = false,
            Size = new Size(430, 100),
            Location = new Point(25, 60)
        };

        btnInstall = new Button
        {
            Text = "Seleccionar licencia...",
            Location = new Point(210, 185),
            Size = new Size(150, 30)
        };

        btnCancel = new Button
        {
            Text = "Cancelar",
            Location = new Point(370, 185),
            Size = new Size(85, 30)
        };

        btnInstall.Click += btnInstall_Click;
        btnCancel.Click += btnCancel_Click;

        Controls.Add(lblTitle);
        Controls.Add(lblMessage);
        Controls.Add(btnInstall);
        Controls.Add(btnCancel);

        AcceptButton = btnInstall;
        CancelButton = btnCancel;
    }

    /// <summary>
    /// The licence is validated before it replaces the installed one; a refused file leaves the
    /// dialog open with the reason.
    /// </summary>
    private void btnInstall_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Seleccionar archivo de licencia",
            Filter = "Licencia de CyleVel (*.dat;*.lic;*.json)|*.dat;*.lic;*.json|Todos los archivos (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var result = AdminLicenseGuard.InstallLicenseFromFile(dialog.FileName);

        if (!result.IsValid)
        {
            lblMessage.ForeColor = Color.Firebrick;
            lblMessage.Text = result.Message;
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
