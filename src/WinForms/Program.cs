/*
 * Starts the application: it applies the project's application configuration, then runs MainForm
 * on an STA thread.
 */
namespace OverlayPdfViewer.WinForms
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }

}
