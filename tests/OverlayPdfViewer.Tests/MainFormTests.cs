using OverlayPdfViewer.WinForms;
using System.Windows.Forms;

namespace OverlayPdfViewer.Tests
{
    /// <summary>
    /// Needs a display (xvfb-run on a machine without a screen).
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void MainWindowStartsWithItsHelpMenu()
        {
            using var form = new MainForm();
            form.Show();

            Assert.True(form.Visible);
            Assert.Equal("ヘルプ(&H)", form.MainMenuStrip!.Items[0].Text);
        }

        [Fact]
        public void HelpAboutShowsNameAndVersionAndOkClosesIt()
        {
            using var form = new MainForm();
            form.Show();
            string shown = "";
            using var timer = new Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.OfType<AboutDialog>().FirstOrDefault();
                if (dialog == null) return;
                timer.Stop();
                shown = string.Join("\n", dialog.Controls.OfType<Label>().Select(l => l.Text));
                ((Button)dialog.AcceptButton).PerformClick();
            };
            timer.Start();

            var help = (ToolStripMenuItem)form.MainMenuStrip!.Items[0];
            help.DropDownItems[0].PerformClick();

            Assert.Contains("Overlay PDF Viewer", shown);
            Assert.Contains("1.0.0.0", shown);
        }
    }
}
