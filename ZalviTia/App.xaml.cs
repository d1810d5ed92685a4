/*
 * Starts the utility: with a --purge argument it silently removes plugin traces and exits without
 * a window, otherwise it opens the main window. Unhandled exceptions from any thread or from the
 * dispatcher are appended to a temp log and shown in a message box.
 */
using System;
using System.IO;
using System.Windows;
using ZalviTia.Services;

namespace ZalviTia;

public partial class App : Application
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ZalviTia.log");

    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Registrar(e.ExceptionObject as Exception);
        // Marking the exception handled keeps the application running after the error is logged
        // and shown.
        DispatcherUnhandledException += (_, e) => { Registrar(e.Exception); e.Handled = true; };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        foreach (var a in e.Args)
            if (string.Equals(a, "--purge", StringComparison.OrdinalIgnoreCase))
            {
                // Purge failures are swallowed and the empty logger discards progress, so exit
                // code 0 is returned whether or not anything was removed.
                try { Uninstaller.PurgarRastrosRuntime(_ => { }); } catch { }
                Shutdown(0);
                return;
            }

        new MainWindow().Show();
    }

    private void Registrar(Exception? ex)
    {
        try { File.AppendAllText(LogPath, $"{DateTime.Now:o}  {ex}\n\n"); } catch { }
        try
        {
            MessageBox.Show("O utilitário encontrou um erro:\n\n" + (ex?.Message ?? "desconhecido")
                          + "\n\nLog: " + LogPath, "SOLRALIX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { }
    }
}
