using System.Windows.Forms;

namespace Evtelio.Client
{
    /// <summary>
    /// Lays out the client's Windows Forms dialogs: their rows top-down, their buttons in a row at the bottom.
    /// </summary>
    internal static class FormLayout
    {
        internal static void Lay(Form form, string title, Control[] rows, params Button[] buttons)
        {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FlowLayoutPanel buttonRow = new FlowLayoutPanel() { AutoSize = true, Anchor = AnchorStyles.Right };
            foreach (Button button in buttons) {
                button.AutoSize = true;
                buttonRow.Controls.Add(button);
                if (button.DialogResult == DialogResult.OK)
                    form.AcceptButton = button;
                if (button.DialogResult == DialogResult.Cancel)
                    form.CancelButton = button;
            }
            FlowLayoutPanel panel = new FlowLayoutPanel() {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12), WrapContents = false
            };
            panel.Controls.AddRange(rows);
            panel.Controls.Add(buttonRow);
            form.Controls.Add(panel);
        }
    }
}
