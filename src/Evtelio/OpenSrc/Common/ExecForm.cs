/*
 * A WinForms dialog that asks for a program path and its parameters. The caller can set Title,
 * show the form, and read tbCommand and tbParams directly after it closes. Browse fills the path
 * from a file picker.
 */
using System.Windows.Forms;
using Evtelio.Client;

namespace Evtelio.OpenSrc.Common
{
    /// <summary>
    /// Asks for a program to run and its parameters.
    /// </summary>
    public class ExecForm : Form
    {
        /// <summary>
        /// Holds the caption set through Title, which shows above the fields.
        /// </summary>
        private Label lblTitle = new Label() { AutoSize = true };
        /// <summary>
        /// Public so the caller can read the chosen path, and the typed parameters below, once the
        /// dialog returns.
        /// </summary>
        public TextBox tbCommand = new TextBox() { Width = 360 };
        public TextBox tbParams = new TextBox() { Width = 360 };

        public ExecForm()
        {
            Button btnBrowse = new Button() { Text = "Browse...", AutoSize = true };
            btnBrowse.Click += (s, e) => {
                // Programs (.exe and .msi) are the first filter, so they are what the picker shows
                // first.
                using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "Programs (*.exe;*.msi)|*.exe;*.msi|All files (*.*)|*.*" }) {
                    // Only OK overwrites the path; cancelling the picker keeps whatever was typed.
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                        tbCommand.Text = ofd.FileName;
                }
            };
            // The OK and Cancel buttons carry a DialogResult, so a click on either closes a form
            // shown with ShowDialog and returns that result.
            FormLayout.Lay(this, "Run",
                new Control[] { lblTitle, new Label() { AutoSize = true, Text = "Program:" }, tbCommand, btnBrowse,
                    new Label() { AutoSize = true, Text = "Parameters:" }, tbParams },
                new Button() { Text = "OK", DialogResult = DialogResult.OK },
                new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel });
        }

        public string Title
        {
            get { return lblTitle.Text; }
            set { lblTitle.Text = value; }
        }
    }
}
