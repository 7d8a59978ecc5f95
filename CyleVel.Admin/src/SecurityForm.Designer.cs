namespace CyleVel.Admin;

partial class SecurityForm
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        pnlHeader = new Panel();
        lblSubtitle = new Label();
        lblTitle = new Label();
        lblChangePassword = new Label();
        lblCurrentPassword = new Label();
        txtCurrentPassword = new TextBox();
        lblConfirmPassword = new Label();
        lblNewPassword = new Label();
        txtNewPassword = new TextBox();
        txtConfirmPassword = new TextBox();
        btnSavePassword = new Button();
        btnCancel = new Button();
        pnlHeader.SuspendLayout();
        SuspendLayout();
        // 
        // pnlHeader
        // 
        pnlHeader.BackColor = Color.White;
        pnlHeader.Controls.Add(lblSubtitle);
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Location = new Point(0, 0);
        pnlHeader.Name = "pnlHeader";
        pnlHeader.Size = new Size(504, 75);
        pnlHeader.TabIndex = 0;
        // 
        // lblSubtitle
        // 
        lblSubtitle.AutoSize = true;
        lblSubtitle.Location = new Point(12, 45);
        lblSubtitle.Name = "lblSubtitle";
        lblSubtitle.Size = new Size(298, 15);
        lblSubtitle.TabIndex = 2;
        lblSubtitle.Text = "Administrá las credenciales y opciones de recuperación";
        // 
        // lblTitle
        // 
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Segoe UI", 18F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblTitle.ForeColor = Color.RoyalBlue;
        lblTitle.Location = new Point(12, 9);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(130, 32);
        lblTitle.TabIndex = 0;
        lblTitle.Text = "Seguridad";
        // 
        // lblChangePassword
        // 
        lblChangePassword.AutoSize = true;
        lblChangePassword.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblChangePassword.Location = new Point(12, 99);
        lblChangePassword.Name = "lblChangePassword";
        lblChangePassword.Size = new Size(223, 17);
        lblChangePassword.TabIndex = 2;
        lblChangePassword.Text = "Cambiar contraseña administrativa";
        // 
        // lblCurrentPassword
        // 
        lblCurrentPassword.AutoSize = true;
        lblCurrentPassword.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lblCurrentPassword.Location = new Point(12, 158);
        lblCurrentPassword.Name = "lblCurrentPassword";
        lblCurrentPassword.Size = new Size(102, 15);
        lblCurrentPassword.TabIndex = 3;
        lblCurrentPassword.Text = "Contraseña actual";
        // 
        // txtCurrentPassword
        // 
        txtCurrentPassword.Font = new Font("Segoe UI", 10F);
        txtCurrentPassword.Location = new Point(154, 153);
        txtCurrentPassword.Name = "txtCurrentPassword";
        txtCurrentPassword.Size = new Size(260, 25);
        txtCurrentPassword.TabIndex = 4;
        txtCurrentPassword.UseSystemPasswordChar = true;
        // 
        // lblConfirmPassword
        // 
        lblConfirmPassword.AutoSize = true;
        lblConfirmPassword.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lblConfirmPassword.Location = new Point(12, 249);
        lblConfirmPassword.Name = "lblConfirmPassword";
        lblConfirmPassword.Size = new Size(122, 15);
        lblConfirmPassword.TabIndex = 5;
        lblConfirmPassword.Text = "Confirmar contraseña";
        // 
        // lblNewPassword
        // 
        lblNewPassword.AutoSize = true;
        lblNewPassword.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lblNewPassword.Location = new Point(12, 205);
        lblNewPassword.Name = "lblNewPassword";
        lblNewPassword.Size = new Size(104, 15);
        lblNewPassword.TabIndex = 6;
        lblNewPassword.Text = "Nueva Contraseña";
        // 
        // txtNewPassword
        // 
        txtNewPassword.Font = new Font("Segoe UI", 10F);
        txtNewPassword.Location = new Point(154, 200);
        txtNewPassword.Name = "txtNewPassword";
        txtNewPassword.Size = new Size(260, 25);
        txtNewPassword.TabIndex = 7;
        txtNewPassword.UseSystemPasswordChar = true;
        // 
        // txtConfirmPassword
        // 
        txtConfirmPassword.Font = new Font("Segoe UI", 10F);
        txtConfirmPassword.Location = new Point(154, 244);
        txtConfirmPassword.Name = "txtConfirmPassword";
        txtConfirmPassword.Size = new Size(260, 25);
        txtConfirmPassword.TabIndex = 8;
        txtConfirmPassword.UseSystemPasswordChar = true;
        // 
        // btnSavePassword
        // 
        btnSavePassword.AutoSize = true;
        btnSavePassword.BackColor = Color.RoyalBlue;
        btnSavePassword.FlatAppearance.BorderSize = 0;
        btnSavePassword.FlatStyle = FlatStyle.Flat;
        btnSavePassword.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnSavePassword.ForeColor = Color.White;
        btnSavePassword.Location = new Point(49, 320);
        btnSavePassword.Name = "btnSavePassword";
        btnSavePassword.Size = new Size(140, 42);
        btnSavePassword.TabIndex = 9;
        btnSavePassword.Text = "Aceptar";
        btnSavePassword.UseVisualStyleBackColor = false;
        btnSavePassword.Click += btnSavePassword_Click;
        // 
        // btnCancel
        // 
        btnCancel.AutoSize = true;
        btnCancel.BackColor = Color.Red;
        btnCancel.FlatStyle = FlatStyle.Flat;
        btnCancel.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnCancel.ForeColor = Color.White;
        btnCancel.Location = new Point(312, 320);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(140, 42);
        btnCancel.TabIndex = 10;
        btnCancel.Text = "Cancelar";
        btnCancel.UseVisualStyleBackColor = false;
        btnCancel.Click += btnCancel_Click;
        // 
        // SecurityForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(504, 391);
        Controls.Add(btnCancel);
        Controls.Add(btnSavePassword);
        Controls.Add(txtConfirmPassword);
        Controls.Add(txtNewPassword);
        Controls.Add(lblNewPassword);
        Controls.Add(lblConfirmPassword);
        Controls.Add(txtCurrentPassword);
        Controls.Add(lblCurrentPassword);
        Controls.Add(lblChangePassword);
        Controls.Add(pnlHeader);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SecurityForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Seguridad - CyleVel";
        pnlHeader.ResumeLayout(false);
        pnlHeader.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    private Panel pnlHeader;
    private Label lblTitle;
    private Label lblSubtitle;
    private Label lblChangePassword;
    private Label lblCurrentPassword;
    private TextBox txtCurrentPassword;
    private Label lblConfirmPassword;
    private Label lblNewPassword;
    private TextBox txtNewPassword;
    private TextBox txtConfirmPassword;
    private Button btnSavePassword;
    private Button btnCancel;
}
