/*
 * Builds a fixed-size About box that shows the program name and, on a second line, the assembly
 * version, and centres it on its parent when shown.
 */
namespace OverlayPdfViewer.WinForms
{
    /// <summary>
    /// Help > About: the program's name and the version of its assembly, with an OK button.
    /// </summary>
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            Text = "バージョン情報";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 120);

            var label = new Label
            {
                Text = $"Overlay PDF Viewer\nバージョン {GetType().Assembly.GetName().Version}",
                Location = new Point(20, 20),
                AutoSize = true
            };
            // With DialogResult OK, a click closes the dialog when it is shown with ShowDialog,
            // and making it AcceptButton lets Enter click it too.
            var okButton = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(225, 80)
            };

            Controls.Add(label);
            Controls.Add(okButton);
            AcceptButton = okButton;
        }
    }
}
