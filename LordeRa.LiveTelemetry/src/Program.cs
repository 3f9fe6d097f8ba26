/*
 * Starts the app: it runs Velopack's startup hook first, then creates the WPF App, initialises it
 * and runs it on this STA thread.
 */
using System;
using Velopack;
using System.Windows;

namespace LordeRa.LiveTelemetry
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack's own early-out, kept at the very front of Main because the update
            // pipeline requires it to run before the app has anything of its own to set up.
            VelopackApp.Build().Run();

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
