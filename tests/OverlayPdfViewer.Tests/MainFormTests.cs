/*
 * Drives a shown MainForm through its controls on the test thread. A WinForms timer ticks every
 * 100 ms to answer Mono's file dialog and close any other extra window, while WaitFor pumps
 * messages until a condition holds or 20 seconds pass. Controls are found by type and nesting, not
 * by name, so the tests depend on the form's layout.
 */
using OverlayPdfViewer.WinForms;
using System.Windows.Forms;

namespace OverlayPdfViewer.Tests
{
    /// <summary>
    /// Needs a display (xvfb-run on a machine without a screen).
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// Clicks 「PDF 読み込み」, answers Mono's file dialog with path and waits until the button is
        /// enabled again. Returns the captions of the message boxes that it closed on the way.
        /// </summary>
        private static List<string> Open(MainForm form, string path)
        {
            // The load button is taken to be the first button inside any top-level panel.
            var button = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).First();
            var captions = new List<string>();
            using var timer = new Timer { Interval = 100 };
            // Ticks run on the UI thread, also inside the modal loop of a dialog opened by the
            // click, which is how the dialog gets answered before PerformClick returns.
            timer.Tick += (_, _) =>
            {
                // ToList copies the open forms first, since closing one changes
                // Application.OpenForms during the loop.
                foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    if (other.Text == "Open")
                    {
                        // The file name box is taken to be the combo box whose text is still
                        // empty.
                        other.Controls.OfType<ComboBox>().First(c => c.Text == "").Text = path;
                        other.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                        continue;
                    }
                    captions.Add(other.Text);
                    other.Close();
                }
            };
            timer.Start();
            button.PerformClick();
            WaitFor(() => button.Enabled);
            return captions;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(20);
            // DoEvents lets timer ticks and other queued UI work run here, and the final assert
            // turns a 20-second timeout into a test failure instead of a hang.
            while (!condition() && DateTime.Now < until)
                Application.DoEvents();
            Assert.True(condition());
        }

        [Fact]
        public void MainWindowStartsWithItsHelpMenu()
        {
            using var form = new MainForm();
            form.Show();

            Assert.True(form.Visible);
            Assert.Equal("ヘルプ(&H)", form.MainMenuStrip!.Items[0].Text);
        }

        [Fact]
        public void UncheckingEveryPageEmptiesThePreview()
        {
            using var form = new MainForm();
            form.Show();
            Open(form, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.pdf"));
            var preview = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Panel>()).Single().Controls.OfType<PictureBox>().Single();
            WaitFor(() => preview.Image != null);

            form.Controls.OfType<ListView>().Single().Items[0].Checked = false;
            WaitFor(() => preview.Image == null);
        }

        [Fact]
        public void APdfThatFailsToOpenIsReportedAndTheButtonComesBack()
        {
            string path = Path.Combine(Path.GetTempPath(), "broken.pdf");
            File.WriteAllText(path, "not a pdf");
            using var form = new MainForm();
            form.Show();

            // A PDF that cannot be opened should raise exactly one message box, titled like the
            // button, and Open returning at all shows that the button was enabled again.
            Assert.Equal(new[] { "PDF 読み込み" }, Open(form, path));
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
            // The assertions below rely on this click returning only after the timer has read the
            // labels and clicked OK.
            help.DropDownItems[0].PerformClick();

            Assert.Contains("Overlay PDF Viewer", shown);
            Assert.Contains("1.0.0.0", shown);
        }
    }
}
