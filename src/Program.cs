/*
 * Runs MainForm with visual styles on a single-threaded apartment thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace ApiCal_Upgrade_Utility
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
