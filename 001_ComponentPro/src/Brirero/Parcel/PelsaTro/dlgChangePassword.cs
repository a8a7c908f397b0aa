/*
 * A fixed-size dialog with a prompt, a masked text box, a red error label and OK/Cancel buttons,
 * which Enter and Escape also trigger; the caller sets ErrorText, shows it modally, then reads
 * Password and HasCancel.
 */
using System.Windows.Forms;

namespace Brirero.Parcel.PelsaTro
{
    /// <summary>
    /// Asks for a new password when the SFTP server forces a password change. OK accepts the typed
    /// password; Cancel or closing the window sets HasCancel.
    /// </summary>
    internal class dlgChangePassword : Form
    {
        private Label lblPrompt;
        private TextBox txtPassword;
        private Label lblError;
        private Button btnOK;
        private Button btnCancel;

        public dlgChangePassword()
        {
            InitializeComponent();
        }

        public string ErrorText { set => lblError.Text = value; }
        public string Password => txtPassword.Text;
        public bool HasCancel => DialogResult != DialogResult.OK;

        private void InitializeComponent()
        {
            this.lblPrompt = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblError = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // lblPrompt
            //
            this.lblPrompt.Location = new System.Drawing.Point(12, 12);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(360, 32);
            this.lblPrompt.Text = "The DRAVARIO SFTP server requires a new password for this account. Enter the new password:";
            //
            // txtPassword
            //
            this.txtPassword.Location = new System.Drawing.Point(12, 48);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(360, 20);
            this.txtPassword.UseSystemPasswordChar = true;
            //
            // lblError
            //
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(12, 76);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(360, 44);
            //
            // btnOK
            //
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(216, 128);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 128);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            //
            // dlgChangePassword
            //
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 163);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "dlgChangePassword";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Change Password";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
