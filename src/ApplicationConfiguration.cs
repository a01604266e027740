using System.Windows.Forms;

namespace TantraLauncher
{
    /// <summary>
    /// Application-wide Windows Forms defaults, which newer Windows Forms generates and net48 doesn't.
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
