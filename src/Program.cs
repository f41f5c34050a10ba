/*
 * Starts the Windows Forms app: visual styles and text rendering are set before any window exists,
 * then the first argument picks which form runs the message loop.
 */
using System;
using System.Windows.Forms;

namespace PriroZa
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。参数 FormKCHLaiYa 打开蓝牙窗体，否则打开无线卡尺窗体。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Checking the length first keeps an empty argument list from throwing; any other
            // argument opens FormKCH.
            if (args.Length > 0 && args[0] == "FormKCHLaiYa")
            {
                Application.Run(new FormKCHLaiYa());
            }
            else
            {
                Application.Run(new FormKCH());
            }
        }
    }
}
