using System;
using System.Windows.Forms;
using CFBatchImporter.Forms;

namespace CFBatchImporter
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PreparationForm());
        }
    }
}
