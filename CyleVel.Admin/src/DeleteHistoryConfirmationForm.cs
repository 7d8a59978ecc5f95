/*
 * Modal confirmation dialog for deleting the whole print history. Delete (or Enter) closes it with
 * OK, and Cancel (or Escape) closes it with Cancel.
 */
namespace CyleVel.Admin
{
    internal partial class DeleteHistoryConfirmationForm : Form
    {
        public DeleteHistoryConfirmationForm()
        {
            InitializeComponent();
            AppIconHelper.Apply(this);
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
