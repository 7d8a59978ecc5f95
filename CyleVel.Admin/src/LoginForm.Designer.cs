using System.Drawing;
using System.Windows.Forms;

namespace CyleVel.Admin;

partial class LoginForm
{
    private System.ComponentModel.IContainer components = null;
    private Panel pnlLogin;
    private Label lblTitle;
    private Label lblPassword;
    private Label lblBrand;
    private Button buttonLogin;
    private TextBox txtPassword;
    private Panel panelSeparador;
    private Label lblAdminOnly;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        this.pnlLogin = new Panel();
        this.panelSeparador = new Panel();
        this.lblAdminOnly = new Label();
        this.buttonLogin = new Button();
        this.txtPassword = new TextBox();
        this.lblPassword = new Label();
        this.lblBrand = new Label();
        this.lblTitle = new Label();
        this.pnlLogin.SuspendLayout();
        this.SuspendLayout();

        this.pnlLogin.BackColor = Color.White;
        this.pnlLogin.Controls.Add(this.panelSeparador);
        this.pnlLogin.Controls.Add(this.lblAdminOnly);
        this.pnlLogin.Controls.Add(this.buttonLogin);
        this.pnlLogin.Controls.Add(this.txtPassword);
        this.pnlLogin.Controls.Add(this.lblPassword);
        this.pnlLogin.Controls.Add(this.lblBrand);
        this.pnlLogin.Controls.Add(this.lblTitle);
        this.pnlLogin.Location = new Point(44, 50);
        this.pnlLogin.Name = "pnlLogin";
        this.pnlLogin.Size = new Size(352, 390);
        this.pnlLogin.TabIndex = 0;

        this.panelSeparador.BackColor = Color.LightGray;
        this.panelSeparador.Location = new Point(45, 100);
        this.panelSeparador.Name = "panelSeparador";
        this.panelSeparador.Size = new Size(260, 1);
        this.panelSeparador.TabIndex = 6;

        this.lblAdminOnly.AutoSize = true;
        this.lblAdminOnly.Font = new Font("Segoe UI", 8F);
        this.lblAdminOnly.ForeColor = SystemColors.InactiveCaption;
        this.lblAdminOnly.Location = new Point(80, 352);
        this.lblAdminOnly.Name = "lblAdminOnly";
        this.lblAdminOnly.Size = new Size(197, 13);
        this.lblAdminOnly.TabIndex = 5;
        this.lblAdminOnly.Text = "Acceso exclusivo para Administración";

        this.buttonLogin.BackColor = SystemColors.HotTrack;
        this.buttonLogin.Cursor = Cursors.Hand;
        this.buttonLogin.FlatAppearance.BorderSize = 0;
        this.buttonLogin.FlatStyle = FlatStyle.Flat;
        this.buttonLogin.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        this.buttonLogin.ForeColor = Color.White;
        this.buttonLogin.Location = new Point(45, 297);
        this.buttonLogin.Name = "buttonLogin";
        this.buttonLogin.Size = new Size(260, 42);
        this.buttonLogin.TabIndex = 4;
        this.buttonLogin.Text = "Ingresar";
        this.buttonLogin.UseVisualStyleBackColor = false;
        this.buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);

        this.txtPassword.Font = new Font("Segoe UI", 11F);
        this.txtPassword.Location = new Point(45, 202);
        this.txtPassword.Name = "txtPassword";
        this.txtPassword.Size = new Size(260, 27);
        this.txtPassword.TabIndex = 3;
        this.txtPassword.UseSystemPasswordChar = true;

        this.lblPassword.AutoSize = true;
        this.lblPassword.ForeColor = Color.Gray;
        this.lblPassword.Location = new Point(115, 170);
        this.lblPassword.Name = "lblPassword";
        this.lblPassword.Size = new Size(145, 15);
        this.lblPassword.TabIndex = 2;
        this.lblPassword.Text = "Ingresá la contraseña";

        this.lblBrand.AutoSize = true;
        this.lblBrand.Font = new Font("Segoe UI", 10F);
        this.lblBrand.ForeColor = Color.FromArgb(192, 0, 0);
        this.lblBrand.Location = new Point(119, 62);
        this.lblBrand.Name = "lblBrand";
        this.lblBrand.Size = new Size(102, 19);
        this.lblBrand.TabIndex = 1;
        this.lblBrand.UseMnemonic = false;
        this.lblBrand.Text = "Evriria Hard & Soft";

        this.lblTitle.AutoSize = true;
        this.lblTitle.Font = new Font("Segoe UI", 20.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
        this.lblTitle.ForeColor = SystemColors.Highlight;
        this.lblTitle.Location = new Point(60, 25);
        this.lblTitle.Name = "lblTitle";
        this.lblTitle.Size = new Size(229, 37);
        this.lblTitle.TabIndex = 0;
        this.lblTitle.Text = "CyleVel";

        this.AutoScaleDimensions = new SizeF(7F, 15F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackColor = Color.FromArgb(245, 247, 250);
        this.ClientSize = new Size(444, 501);
        this.Controls.Add(this.pnlLogin);
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "LoginForm";
        this.Opacity = 0.98D;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "CyleVel";
        this.pnlLogin.ResumeLayout(false);
        this.pnlLogin.PerformLayout();
        this.ResumeLayout(false);
    }

    #endregion
}
