/*
 * Starts the Windows Forms application with the Explorer monitoring window.
 */
namespace ShellMonitor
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
