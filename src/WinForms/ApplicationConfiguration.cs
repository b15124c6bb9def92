namespace OverlayPdfViewer.WinForms
{
    /// <summary>
    /// What the .NET 6+ source generator writes for Program.Main, as far as net48 has it.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
