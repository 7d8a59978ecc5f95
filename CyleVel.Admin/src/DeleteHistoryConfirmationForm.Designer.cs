namespace CyleVel.Admin
{
    partial class DeleteHistoryConfirmationForm
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private Label lblMessage;
        private Button btnCancel;
        private Button btnDelete;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblTitle = new Label();
            lblMessage = new Label();
            btnCancel = new Button();
            btnDelete = new Button();
            SuspendLayout();
            // 
            // lblTitle
            // 
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("Segoe UI", 15.75F, FontStyle.Bold);
            lblTitle.ForeColor = Color.Firebrick;
            lblTitle.Location = new Point(22, 20);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(190, 30);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "Eliminar historial";
            // 
            // lblMessage
            // 
            lblMessage.Font = new Font("Segoe UI", 10.5F);
            lblMessage.ForeColor = SystemColors.ControlText;
            lblMessage.Location = new Point(25, 67);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(466, 66);
            lblMessage.TabIndex = 1;
            lblMessage.Text = "¿Estás seguro de eliminar todo el historial de impresiones?\r\n\r\nEsta opción no se puede deshacer.";
            // 
            // btnCancel
            // 
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            btnCancel.ForeColor = Color.RoyalBlue;
            btnCancel.Location = new Point(173, 157);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(125, 38);
            btnCancel.TabIndex = 2;
            btnCancel.Text = "Cancelar";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // btnDelete
            // 
            btnDelete.BackColor = Color.Firebrick;
            btnDelete.Cursor = Cursors.Hand;
            btnDelete.FlatAppearance.BorderSize = 0;
            btnDelete.FlatStyle = FlatStyle.Flat;
            btnDelete.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            btnDelete.ForeColor = Color.White;
            btnDelete.Location = new Point(312, 157);
            btnDelete.Name = "btnDelete";
            btnDelete.Size = new Size(179, 38);
            btnDelete.TabIndex = 3;
            btnDelete.Text = "Eliminar definitivamente";
            btnDelete.UseVisualStyleBackColor = false;
            btnDelete.Click += btnDelete_Click;
            // 
            // DeleteHistoryConfirmationForm
            // 
            AcceptButton = btnDelete;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(520, 219);
            Controls.Add(btnDelete);
            Controls.Add(btnCancel);
            Controls.Add(lblMessage);
            Controls.Add(lblTitle);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DeleteHistoryConfirmationForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Confirmar eliminación";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
