using System;
using System.Windows.Forms;

namespace E_SysLauncher
{
    static class Program
    {
        /// <summary>
        /// Windows Forms dialogs and OLE drag and drop need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any control is created.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
