using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Evtelio.Client.AppStreaming
{
    /// <summary>
    /// Builds the streaming form of a package with the Packager beside the client.
    /// </summary>
    public class StreamingBuilderForm : Form
    {
        private TextBox tbFileName = new TextBox() { Width = 360 };

        public StreamingBuilderForm()
        {
            Button btnBrowse = new Button() { Text = "Browse..." };
            btnBrowse.Click += (s, e) => {
                using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "Packages (*.exe)|*.exe|All files (*.*)|*.*" }) {
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                        FileName = ofd.FileName;
                }
            };
            Button btnBuild = new Button() { Text = "Build" };
            btnBuild.Click += (s, e) => Build();
            FormLayout.Lay(this, "Streaming builder",
                new Control[] { new Label() { AutoSize = true, Text = "Package:" }, tbFileName },
                btnBrowse, btnBuild, new Button() { Text = "Close", DialogResult = DialogResult.Cancel });
        }

        /// <summary>
        /// The package shown.
        /// </summary>
        public string FileName
        {
            get { return tbFileName.Text; }
            set { tbFileName.Text = value; }
        }

        private void Build()
        {
            string packager = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Packager.exe");
            int exitCode = 0;
            Cursor = Cursors.WaitCursor;
            bool ok = Utils.ExecProg(packager, "-StreamBuild \"" + FileName + "\"", ref exitCode, true) && exitCode == 0;
            Cursor = Cursors.Default;
            if (ok)
                MessageBox.Show(this, "The streaming package was built.");
            else
                MessageBox.Show(this, "Failed building the streaming package of '" + FileName + "'.");
        }
    }
}
