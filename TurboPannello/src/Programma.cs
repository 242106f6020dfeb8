/*
 * Starts the Windows Forms application with visual styles enabled and runs a PannelloDestro window
 * on the message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace TurboPannello
{
    internal static class Programma
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or WinForms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PannelloDestro());
        }
    }
}
