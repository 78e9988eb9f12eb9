/*
 * Stores the command-line arguments in a static field, then runs a WPF application whose main
 * window is MainWindow.
 */
using System;
using System.Windows;

namespace update_ap
{
    /// <summary>
    /// 程序入口：保存播放器传入的参数（调用者名称、完整包版本）并打开更新窗口
    /// </summary>
    public static class ProgramWPF
    {
        public static string[] InputArgu;

        [STAThread]
        public static void Main(string[] args)
        {
            InputArgu = args;
            new Application().Run(new MainWindow());
        }
    }
}
