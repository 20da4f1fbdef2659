/*
 * Starts WVL2 Explorer on a single-threaded apartment thread with visual styles, running MainForm
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace Dorvodor.WVL2.GUI
{
    /// <summary>
    /// The start of WVL2 Explorer.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
