namespace ShellMonitor
{
    /// <summary>
    /// The Windows Forms settings applied before the first form is created, which newer .NET
    /// generates and net48 does not.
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
