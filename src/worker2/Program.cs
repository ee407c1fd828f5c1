using System;
using System.Windows.Forms;

namespace worker2
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Visual styles and the text rendering default must be set before any window is
            // created, so these calls come before the form is constructed.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The log is started before the window, so that the window's log pane and the log
            // file get every line, and closed after the window.
            Log.Init();
            Application.Run(new BPLA_Form_Main());
            Log.Close();
        }
    }
}
