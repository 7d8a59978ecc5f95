/*
 * Lets an administrator view and change one Windows user's page-limiting profile: whether limiting
 * is on, the maximum and currently used page counts, the reset period, and what happens when a
 * job's page count is unknown. Construction builds the designer controls, adds a checkbox at
 * runtime and shifts the layout to fit it, then copies the stored profile from UserProfileStorage
 * into the controls. Saving validates the values, reads the profile again, writes the edited
 * fields back, and removes a first-run marker file. The form closes with DialogResult OK after a
 * save or Cancel after a cancel.
 */
using CyleVel.Licensing;

namespace CyleVel.Admin
{
    // Pantalla de configuración de CyleVel (Admin).
    public class SettingsForm : System.Windows.Forms.Form
    {
        // Estado del formulario
        private readonly string userKey;
        /// <summary>
        /// Display name shown in the subtitle and messages, and also passed to
        /// UserProfileStorage.GetProfile together with userKey; after construction it is never
        /// blank.
        /// </summary>
        private readonly string userName;

        // Diseñador
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Created and positioned by InitializeComponent; lblTitle and lblSubtitle sit inside
        /// pnlHeader rather than directly in the form's Controls.
        /// </summary>
        private System.Windows.Forms.Panel pnlHeader;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblMaxPages;
        private System.Windows.Forms.NumericUpDown nudMaxPages;
        private System.Windows.Forms.Label lblResetPeriod;
        private System.Windows.Forms.Label lblUnknownPages;
        private System.Windows.Forms.ComboBox cboResetPeriod;
        private System.Windows.Forms.ComboBox cboUnknownPages;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblUsedPages;
        private System.Windows.Forms.NumericUpDown nudUsedPages;

        // Constructor
        public SettingsForm() : this(GetDefaultIdentity())
        {
        }

        /// <summary>
        /// Receives the first known user, or a placeholder identity when the catalog returns none,
        /// so the form can open with no user listed.
        /// </summary>
        private SettingsForm(WindowsUserIdentity identity) : this(identity.UserKey, identity.UserName)
        {
        }

        /// <summary>
        /// Created by the field initializer instead of InitializeComponent, so the designer layout
        /// does not include it; ConfigureLimiterEnabledControl places and adds it after that layout
        /// exists.
        /// </summary>
        private readonly System.Windows.Forms.CheckBox chkLimiterEnabled = new System.Windows.Forms.CheckBox();

        public SettingsForm(string userKey, string userName)
        {
            // A blank key has no profile to load or save, so construction fails before any control
            // exists.
            System.ArgumentException.ThrowIfNullOrWhiteSpace(userKey);

            this.userKey = userKey;
            // Only the display name gets a placeholder; the key passed to storage is kept exactly
            // as given.
            this.userName = string.IsNullOrWhiteSpace(userName) ? "(desconocido)" : userName;

            InitializeComponent();
            AppIconHelper.Apply(this);
            // Must follow InitializeComponent because it moves the designer controls and rewrites
            // lblSubtitle, and must precede LoadCurrentConfig, which sets the checkbox state.
            ConfigureLimiterEnabledControl();
            // The minimum must be set before loading so the clamp below uses the range the control
            // really enforces.
            nudMaxPages.Minimum = 0;
            // If loading fails, the form still opens with Save disabled, so only Cancel can close
            // it normally.
            LoadCurrentConfig();
            // Select-all handlers are hooked after loading, so setting the values above does not
            // trigger them.
            ConfigureNumericInput(nudMaxPages);
            ConfigureNumericInput(nudUsedPages);
            // Shown fires once, on first display, after the window handle exists, which the
            // deferred selection needs.
            Shown += SettingsForm_Shown;
        }

        /// <summary>
        /// Static because it runs inside constructor chaining before any instance exists. The
        /// fallback key is non-blank, so it passes the check in the public constructor.
        /// </summary>
        private static WindowsUserIdentity GetDefaultIdentity()
        {
            var users = WindowsUserCatalog.GetKnownUsers();
            return users.Count > 0 ? users[0] : new WindowsUserIdentity("unresolved-current-user", "Usuario actual");
        }

        /// <summary>
        /// Worked example: lblMaxPages at Y 92 moves to 134, nudMaxPages from 121 to 163, and both
        /// buttons from 320 to 362, while the client height grows from 381 to 423. The checkbox is
        /// added only after the loop, so the loop does not move it.
        /// </summary>
        private void ConfigureLimiterEnabledControl()
        {
            // Every control placed at or below the first field row moves down 42 pixels to make
            // room for the checkbox at Y 91; the header panel is kept in place.
            foreach (System.Windows.Forms.Control control in Controls)
            {
                // Only pnlHeader needs excluding, because the title and subtitle labels are its
                // children and never appear in this collection.
                if (control != pnlHeader && control.Top >= 90)
                {
                    control.Top += 42;
                }
            }

            // The form grows by the same 42 pixels, so the buttons pushed down by the loop stay
            // visible.
            ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height + 42);

            chkLimiterEnabled.AutoSize = true;
            chkLimiterEnabled.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold);
            chkLimiterEnabled.Location = new System.Drawing.Point(17, 91);
            chkLimiterEnabled.Text = "Activar limitación para este usuario";
            chkLimiterEnabled.CheckedChanged += ChkLimiterEnabled_CheckedChanged;

            Controls.Add(chkLimiterEnabled);
            chkLimiterEnabled.BringToFront();
            // The leading space matches the one in the designer's subtitle text.
            lblSubtitle.Text = $" Usuario: {userName}";
        }

        /// <summary>
        /// Fires when the user toggles the checkbox, and also when LoadCurrentConfig sets a value
        /// that differs from the current state.
        /// </summary>
        private void ChkLimiterEnabled_CheckedChanged(object? sender, System.EventArgs e)
        {
            SetLimiterControlsEnabled(chkLimiterEnabled.Checked);
        }

        /// <summary>
        /// Toggles the four inputs together with their labels; the checkbox and both buttons stay
        /// enabled. Disabled fields keep their values, and the save handler still writes them.
        /// </summary>
        private void SetLimiterControlsEnabled(bool enabled)
        {
            nudMaxPages.Enabled = enabled;
            nudUsedPages.Enabled = enabled;
            cboResetPeriod.Enabled = enabled;
            cboUnknownPages.Enabled = enabled;
            lblMaxPages.Enabled = enabled;
            lblUsedPages.Enabled = enabled;
            lblResetPeriod.Enabled = enabled;
            lblUnknownPages.Enabled = enabled;
        }

        private void SettingsForm_Shown(object? sender, System.EventArgs e)
        {
            // Nothing is selected when limiting is off, because the page fields are disabled then.
            if (chkLimiterEnabled.Checked)
            {
                SelectAllNumericValue(nudMaxPages);
            }
        }

        /// <summary>
        /// Enter covers focus gained by Tab, and Click covers a click on a control that already has
        /// focus, where Enter does not fire again.
        /// </summary>
        private static void ConfigureNumericInput(System.Windows.Forms.NumericUpDown numericUpDown)
        {
            numericUpDown.Enter += NumericUpDown_SelectAll;
            numericUpDown.Click += NumericUpDown_SelectAll;
        }

        private static void NumericUpDown_SelectAll(object? sender, System.EventArgs e)
        {
            // Anything other than a NumericUpDown is ignored; only the two numeric controls are
            // hooked.
            if (sender is not System.Windows.Forms.NumericUpDown numericUpDown)
            {
                return;
            }

            SelectAllNumericValue(numericUpDown);
        }

        private static void SelectAllNumericValue(System.Windows.Forms.NumericUpDown numericUpDown)
        {
            // NumericUpDown selecciona su contenido internamente al activarse. Diferimos la selección para que no se pierda.
            numericUpDown.BeginInvoke(new System.Action(() => numericUpDown.Select(0, numericUpDown.Text.Length)));
        }

        private void LoadCurrentConfig()
        {
            try
            {
                // Each list is cleared and then filled, so it holds exactly these entries in this
                // order, which the index mappings below depend on.
                cboResetPeriod.Items.Clear();
                cboResetPeriod.Items.AddRange(
                [
                    "Manual",
                    "Diario",
                    "Semanal",
                    "Mensual",
                ]);

                // Index 0 means allow and index 1 means block; the load and save handlers both
                // rely on this order.
                cboUnknownPages.Items.Clear();
                cboUnknownPages.Items.AddRange(
                [
                    "Permitir impresión",
                    "Bloquear impresión",
                ]);

                // Loaded only after both lists are filled, because assigning a SelectedIndex that
                // has no matching item throws.
                var profile = UserProfileStorage.GetProfile(userKey, userName);
                // Stored values outside the control range are clamped rather than rejected, since
                // setting Value out of range throws. A stored 250000 shows as 100000 and is
                // written back that way on save.
                decimal maxPages = System.Math.Clamp(profile.Config.MaxPages, nudMaxPages.Minimum, nudMaxPages.Maximum);
                nudMaxPages.Value = maxPages;
                // The minimum is left at the NumericUpDown default of 0, so a stored used count of
                // -5 shows as 0.
                decimal usedPages = System.Math.Clamp(profile.State.UsedPages, nudUsedPages.Minimum, nudUsedPages.Maximum);
                nudUsedPages.Value = usedPages;
                // The list order above must match these indices and the reverse switch in the save
                // handler; an unknown period shows as Manual.
                cboResetPeriod.SelectedIndex = profile.Config.ResetPeriod switch
                {
                    ResetPeriod.Manual => 0,
                    ResetPeriod.Daily => 1,
                    ResetPeriod.Weekly => 2,
                    ResetPeriod.Monthly => 3,
                    _ => 0,
                };

                cboUnknownPages.SelectedIndex = profile.Config.BlockWhenPageCountUnknown ? 1 : 0;
                // The checkbox starts unchecked, so an enabled profile fires CheckedChanged here.
                chkLimiterEnabled.Checked = profile.Config.IsEnabled;
                // Called explicitly because CheckedChanged does not fire when the stored value
                // equals the checkbox's current state, which would leave the fields enabled for a
                // disabled profile.
                SetLimiterControlsEnabled(profile.Config.IsEnabled);
            }
            catch (System.Exception ex)
            {
                // Some fields may still hold the designer's placeholders, and saving them would
                // overwrite the stored profile.
                btnSave.Enabled = false;

                System.Windows.Forms.MessageBox.Show(
                    "No se pudo cargar la configuración de CyleVel.\n\n" +
                    ex.Message,
                    "CyleVel",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void lblUnknownPages_Click(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Validates, re-reads the profile, copies every control value into it, saves it, removes
        /// the marker, and then closes. If any step throws, the error is shown and the form stays
        /// open with the edits intact.
        /// </summary>
        private void btnSave_Click(object sender, System.EventArgs e)
        {
            try
            {
                // The used-versus-limit check runs only with limiting on; a disabled profile may
                // keep a used count above its limit.
                if (chkLimiterEnabled.Checked && nudUsedPages.Value > nudMaxPages.Value)
                {
                    // Example: with limiting on, 120 used against a limit of 100 shows this
                    // warning, moves focus to the used field, and writes nothing.
                    System.Windows.Forms.MessageBox.Show(
                        "Las páginas utilizadas no pueden superar el límite máximo configurado.",
                        "CyleVel",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);

                    nudUsedPages.Focus();
                    return;
                }

                // The profile is read again instead of reused from loading, so fields this form
                // does not edit keep their latest stored values.
                var profile = UserProfileStorage.GetProfile(userKey, userName);
                // Values from disabled fields are copied as shown, so turning limiting off keeps
                // the other settings.
                profile.Config.IsEnabled = chkLimiterEnabled.Checked;
                // Both counters fit easily in Int64 because the controls cap them at 100000 with
                // no decimals.
                profile.Config.MaxPages = decimal.ToInt64(nudMaxPages.Value);
                // A SelectedIndex of -1, meaning no selection, falls to the default arm and is
                // stored as Manual.
                profile.Config.ResetPeriod = cboResetPeriod.SelectedIndex switch
                {
                    0 => ResetPeriod.Manual,
                    1 => ResetPeriod.Daily,
                    2 => ResetPeriod.Weekly,
                    3 => ResetPeriod.Monthly,
                    _ => ResetPeriod.Manual,
                };

                // No selection (-1) counts as allow, the same as index 0.
                profile.Config.BlockWhenPageCountUnknown = cboUnknownPages.SelectedIndex == 1;

                profile.State.UsedPages = decimal.ToInt64(nudUsedPages.Value);

                UserProfileStorage.SaveProfile(profile);
                // The first-run marker is removed only after a successful save; if saving throws,
                // the marker stays.
                TryDeleteInitialSetupFlag();

                System.Windows.Forms.MessageBox.Show(
                    $"La configuración de {userName} se guardó correctamente.",
                    "CyleVel",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);

                // Setting DialogResult before Close lets the caller tell a save from a cancel.
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            catch (System.Exception ex)
            {
                // DialogResult is left unchanged and the form stays open, so the user can retry or
                // cancel.
                System.Windows.Forms.MessageBox.Show(
                    "No se pudo guardar la configuración de CyleVel.\n\n" +
                    ex.Message,
                    "CyleVel",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void lblUsedPages_Click(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// A failed delete is swallowed so it cannot turn a completed save into an error message.
        /// </summary>
        private static void TryDeleteInitialSetupFlag()
        {
            // Exists and Delete both sit inside the try, because either one can throw, for example
            // on denied access.
            try
            {
                if (System.IO.File.Exists(InitialSetupFlagFilePath))
                {
                    System.IO.File.Delete(InitialSetupFlagFilePath);
                }
            }
            catch
            {
                // Si no se puede borrar el archivo, la configuración ya guardada sigue siendo válida.
            }
        }

        /// <summary>
        /// Nothing is written; the stored profile keeps whatever was last saved.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Coordinates here are before the runtime shift; any control at Y 90 or below it in the
        /// form ends up 42 pixels lower. Both numeric controls allow 0 to 100000 with no decimals,
        /// and nudMaxPages starts at 10 until a profile is loaded.
        /// </summary>
        private void InitializeComponent()
        {
            pnlHeader = new System.Windows.Forms.Panel();
            lblSubtitle = new System.Windows.Forms.Label();
            lblTitle = new System.Windows.Forms.Label();
            lblMaxPages = new System.Windows.Forms.Label();
            nudMaxPages = new System.Windows.Forms.NumericUpDown();
            lblResetPeriod = new System.Windows.Forms.Label();
            lblUnknownPages = new System.Windows.Forms.Label();
            cboResetPeriod = new System.Windows.Forms.ComboBox();
            cboUnknownPages = new System.Windows.Forms.ComboBox();
            btnSave = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            lblUsedPages = new System.Windows.Forms.Label();
            nudUsedPages = new System.Windows.Forms.NumericUpDown();
            pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)nudMaxPages).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudUsedPages).BeginInit();
            SuspendLayout();
            // 
            // pnlHeader
            // 
            pnlHeader.BackColor = System.Drawing.Color.White;
            pnlHeader.Controls.Add(lblSubtitle);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            pnlHeader.Location = new System.Drawing.Point(0, 0);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Size = new System.Drawing.Size(504, 75);
            pnlHeader.TabIndex = 0;
            // 
            // lblSubtitle
            // 
            lblSubtitle.AutoSize = true;
            lblSubtitle.Location = new System.Drawing.Point(12, 45);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Size = new System.Drawing.Size(310, 15);
            lblSubtitle.TabIndex = 1;
            lblSubtitle.Text = " Administrá los límites y el comportamiento de impresión";
            // 
            // lblTitle
            // 
            lblTitle.AutoSize = true;
            lblTitle.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lblTitle.ForeColor = System.Drawing.Color.RoyalBlue;
            lblTitle.Location = new System.Drawing.Point(12, 9);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new System.Drawing.Size(177, 32);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "Configuración";
            // 
            // lblMaxPages
            // 
            lblMaxPages.AutoSize = true;
            lblMaxPages.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lblMaxPages.Location = new System.Drawing.Point(12, 92);
            lblMaxPages.Name = "lblMaxPages";
            lblMaxPages.Size = new System.Drawing.Size(172, 17);
            lblMaxPages.TabIndex = 1;
            lblMaxPages.Text = "Límite máximo de páginas";
            // 
            // nudMaxPages
            // 
            nudMaxPages.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            nudMaxPages.Location = new System.Drawing.Point(17, 121);
            nudMaxPages.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            nudMaxPages.Name = "nudMaxPages";
            nudMaxPages.Size = new System.Drawing.Size(150, 27);
            nudMaxPages.TabIndex = 2;
            nudMaxPages.Value = new decimal(new int[] { 10, 0, 0, 0 });
            // 
            // lblResetPeriod
            // 
            lblResetPeriod.AutoSize = true;
            lblResetPeriod.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lblResetPeriod.Location = new System.Drawing.Point(17, 169);
            lblResetPeriod.Name = "lblResetPeriod";
            lblResetPeriod.Size = new System.Drawing.Size(124, 17);
            lblResetPeriod.TabIndex = 3;
            lblResetPeriod.Text = "Periodo de reseteo";
            // 
            // lblUnknownPages
            // 
            lblUnknownPages.AutoEllipsis = true;
            lblUnknownPages.AutoSize = true;
            lblUnknownPages.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lblUnknownPages.Location = new System.Drawing.Point(17, 247);
            lblUnknownPages.Name = "lblUnknownPages";
            lblUnknownPages.Size = new System.Drawing.Size(313, 17);
            lblUnknownPages.TabIndex = 4;
            lblUnknownPages.Text = "Si no se puede determinar la cantidad de páginas";
            lblUnknownPages.Click += lblUnknownPages_Click;
            // 
            // cboResetPeriod
            // 
            cboResetPeriod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboResetPeriod.Font = new System.Drawing.Font("Segoe UI", 10F);
            cboResetPeriod.FormattingEnabled = true;
            cboResetPeriod.Location = new System.Drawing.Point(17, 198);
            cboResetPeriod.Name = "cboResetPeriod";
            cboResetPeriod.Size = new System.Drawing.Size(150, 25);
            cboResetPeriod.TabIndex = 5;
            // 
            // cboUnknownPages
            // 
            cboUnknownPages.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboUnknownPages.Font = new System.Drawing.Font("Segoe UI", 10F);
            cboUnknownPages.FormattingEnabled = true;
            cboUnknownPages.Location = new System.Drawing.Point(17, 276);
            cboUnknownPages.Name = "cboUnknownPages";
            cboUnknownPages.Size = new System.Drawing.Size(220, 25);
            cboUnknownPages.TabIndex = 6;
            // 
            // btnSave
            // 
            btnSave.AutoSize = true;
            btnSave.BackColor = System.Drawing.Color.RoyalBlue;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnSave.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            btnSave.ForeColor = System.Drawing.Color.White;
            btnSave.Location = new System.Drawing.Point(49, 320);
            btnSave.Name = "btnSave";
            btnSave.Size = new System.Drawing.Size(140, 42);
            btnSave.TabIndex = 7;
            btnSave.Text = "Guardar";
            btnSave.UseVisualStyleBackColor = false;
            btnSave.Click += btnSave_Click;
            // 
            // btnCancel
            // 
            btnCancel.AutoSize = true;
            btnCancel.BackColor = System.Drawing.Color.Red;
            btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnCancel.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            btnCancel.ForeColor = System.Drawing.Color.White;
            btnCancel.Location = new System.Drawing.Point(312, 320);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(140, 42);
            btnCancel.TabIndex = 8;
            btnCancel.Text = "Cancelar";
            btnCancel.UseVisualStyleBackColor = false;
            btnCancel.Click += btnCancel_Click;
            // 
            // lblUsedPages
            // 
            lblUsedPages.AutoSize = true;
            lblUsedPages.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lblUsedPages.Location = new System.Drawing.Point(276, 92);
            lblUsedPages.Name = "lblUsedPages";
            lblUsedPages.Size = new System.Drawing.Size(199, 17);
            lblUsedPages.TabIndex = 9;
            lblUsedPages.Text = "Páginas utilizadas actualmente";
            lblUsedPages.Click += lblUsedPages_Click;
            // 
            // nudUsedPages
            // 
            nudUsedPages.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            nudUsedPages.Location = new System.Drawing.Point(325, 121);
            nudUsedPages.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            nudUsedPages.Name = "nudUsedPages";
            nudUsedPages.Size = new System.Drawing.Size(150, 27);
            nudUsedPages.TabIndex = 10;
            // 
            // SettingsForm
            // 
            Font = new System.Drawing.Font("Segoe UI", 9F);
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(504, 381);
            Controls.Add(nudUsedPages);
            Controls.Add(lblUsedPages);
            Controls.Add(btnCancel);
            Controls.Add(btnSave);
            Controls.Add(cboUnknownPages);
            Controls.Add(cboResetPeriod);
            Controls.Add(lblUnknownPages);
            Controls.Add(lblResetPeriod);
            Controls.Add(nudMaxPages);
            Controls.Add(lblMaxPages);
            Controls.Add(pnlHeader);
            Cursor = System.Windows.Forms.Cursors.Hand;
            DoubleBuffered = true;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SettingsForm";
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Configuración - CyleVel";
            pnlHeader.ResumeLayout(false);
            pnlHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)nudMaxPages).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudUsedPages).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// This folder and name must match whatever creates the marker, and the folder the storage
        /// lock uses.
        /// </summary>
        private static readonly string DataDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "GPL", "Data");
        /// <summary>
        /// Static initializers run in textual order, so DataDirectory must be declared above this
        /// line; otherwise Path.Combine would receive null and type initialization would fail.
        /// </summary>
        private static readonly string InitialSetupFlagFilePath = System.IO.Path.Combine(DataDirectory, "initial-setup-required.flag");
    }
}
