/*
 * Entry point: turns on visual styles and runs the Main form on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace Bootloader_730
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main());
        }
    }
}
