/*
 * Starts the WinForms application with the launcher window, passing command-line arguments through
 * to it.
 */
using System;
using System.Windows.Forms;

namespace TantraLauncher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm(args));
        }
    }
}
