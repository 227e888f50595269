using System;
using Velopack;

namespace OtrosHimnarios.Desktop;

public static class Program
{
    /// <summary>
    /// WPF needs the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Must run before anything else; handles install/update/uninstall
        // hooks and does nothing on a regular launch.
        VelopackApp.Build().Run();

        // The App is created by hand because Main is declared here, after the Velopack hook has
        // had its chance to exit.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
