using System.Windows.Forms;
using LoginAccount.EvtelioOnlineSvc;

namespace Evtelio.Client
{
    /// <summary>
    /// The account's client settings, shown and changed through check boxes.
    /// </summary>
    public class ClientSettingsForm : Form
    {
        public Label lblVersion = new Label() { AutoSize = true };
        private Label lblUserName = new Label() { AutoSize = true };
        internal CheckBox cbAutoDownloadMyApps = new CheckBox() { AutoSize = true, Text = "Download my favorite applications automatically" };
        internal CheckBox cbOnRemoveDeleteCarrierExe = new CheckBox() { AutoSize = true, Text = "Delete the downloaded program when an application is removed" };
        internal CheckBox cbConfirmRemove = new CheckBox() { AutoSize = true, Text = "Ask before removing an application" };
        internal Button btnOK = new Button() { Text = "OK", DialogResult = DialogResult.OK };

        public ClientSettingsForm()
        {
            FormLayout.Lay(this, "Settings",
                new Control[] { lblUserName, cbAutoDownloadMyApps, cbOnRemoveDeleteCarrierExe, cbConfirmRemove, lblVersion },
                btnOK, new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel });
        }

        public ClientSettings ClientSettings
        {
            get {
                return new ClientSettings() {
                    AutoDownloadMyApps = cbAutoDownloadMyApps.Checked,
                    OnRemoveDeleteCarrierExe = cbOnRemoveDeleteCarrierExe.Checked,
                    ConfirmRemove = cbConfirmRemove.Checked
                };
            }
            set {
                cbAutoDownloadMyApps.Checked = value.AutoDownloadMyApps;
                cbOnRemoveDeleteCarrierExe.Checked = value.OnRemoveDeleteCarrierExe;
                cbConfirmRemove.Checked = value.ConfirmRemove;
            }
        }

        public void SetUserName(string userName)
        {
            lblUserName.Text = "Account: " + userName;
        }
    }
}
