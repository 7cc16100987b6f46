/*
 * Entry point: sets up WinForms rendering and runs MainForm on an STA thread until the window
 * closes.
 */
using System.Windows.Forms;

namespace InfinityInstaller
{
    static class Program
    {
        [System.STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
