/*
 * Starts the WPF application on an STA thread, loading App resources, then shows MainWindow until
 * it closes.
 */
using System;
using System.Windows;

namespace WorksetReleaser.Launcher;

public partial class App : System.Windows.Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run(new MainWindow());
    }
}
