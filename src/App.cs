/*
 * Starts a WPF Application on an STA thread showing MainWindow until it closes.
 */
using System;
using System.Windows;

namespace DrareNo
{
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            application.Run(new MainWindow());
        }
    }
}
