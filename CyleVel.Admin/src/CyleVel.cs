namespace CyleVel.Admin;

/// <summary>
/// Main window opened after the login: the users GPLService knows, and the admin tools.
/// </summary>
public class CyleVel : Form
{
    private readonly ListBox lstUsers;

    public CyleVel()
    {
        Text = "CyleVel";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(560, 400);
        BackColor = Color.FromArgb(245, 247, 250);
        Font = new Font("Segoe UI", 9F);
        AppIconHelper.Apply(this);

        var pnlHeader = new Panel
        {
            BackColor = Color.White,
            Dock = DockStyle.Top,
            Size = new Size(560, 75)
        };

        pnlHeader.Controls.Add(new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Color.RoyalBlue,
            Location = new Point(12, 9),
            Text = "CyleVel"
        });

        pnlHeader.Controls.Add(new Label
        {
            AutoSize = true,
            Location = new Point(14, 47),
            Text = "Panel de administración de impresiones"
        });

        var lblUsers = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9.75F, FontStyle.Bold),
            Location = new Point(20, 90),
            Text = "Usuarios"
        };

        lstUsers = new ListBox
        {
            DisplayMember = nameof(WindowsUserIdentity.UserName),
            Location = new Point(20, 115),
            Name = "lstUsers",
            Size = new Size(320, 260)
        };
        lstUsers.DoubleClick += (_, _) => OpenSettings();

        Controls.Add(pnlHeader);
        Controls.Add(lblUsers);
        Controls.Add(lstUsers);

        AddToolButton("Configurar límites", 115, OpenSettings);
        AddToolButton("Historial", 165, () => OpenTool(new HistoryForm()));
        AddToolButton("Seguridad", 215, () => OpenTool(new SecurityForm()));
        AddToolButton("Diagnóstico", 265, () => OpenTool(new DiagnosticsForm()));
        AddToolButton("Cerrar", 335, Close);

        Load += (_, _) => LoadUsers();
    }

    private void AddToolButton(string text, int top, Action action)
    {
        var button = new Button
        {
            BackColor = Color.RoyalBlue,
            Cursor = Cursors.Hand,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.75F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(360, top),
            Size = new Size(180, 40),
            Text = text,
            UseVisualStyleBackColor = false
        };

        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => action();
        Controls.Add(button);
    }

    private void LoadUsers()
    {
        try
        {
            lstUsers.DataSource = WindowsUserCatalog.GetKnownUsers().ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudieron cargar los usuarios de CyleVel.\n\n" + ex.Message,
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void OpenSettings()
    {
        if (lstUsers.SelectedItem is not WindowsUserIdentity user)
        {
            MessageBox.Show(
                "Seleccioná un usuario. Cada usuario aparece después de su primera impresión.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return;
        }

        OpenTool(new SettingsForm(user.UserKey, user.UserName));
    }

    private void OpenTool(Form tool)
    {
        using (tool)
        {
            tool.ShowDialog(this);
        }
    }
}
