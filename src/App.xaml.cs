using System;
using System.Windows;
using Velopack;

namespace SelsaTor;

public partial class App : Application
{
    /// <summary>
    /// Velopack handles its install, update and uninstall hooks before any window opens.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
