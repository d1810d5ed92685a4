using System;
using System.IO;
using System.Windows;

namespace ElbeZo;

// Ponto de entrada do instalador com rede de segurança: qualquer exceção NÃO tratada
// fora da janela é gravada no log e mostrada ao técnico.
public partial class App : Application
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ElbeZo.log");

    public App()
    {
        // This handler cannot stop the process ending; it only logs and warns first.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Registrar(e.ExceptionObject as Exception, "AppDomain");
        // Marking it handled keeps the app running after a UI-thread exception instead of WPF
        // ending it.
        DispatcherUnhandledException += (s, e) => { Registrar(e.Exception, "Dispatcher"); e.Handled = true; };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        Escrever("OnStartup — instalador iniciando");
        base.OnStartup(e);
    }

    private void Registrar(Exception? ex, string origem)
    {
        Escrever($"[{origem}] {ex}");
        try
        {
            MessageBox.Show("O instalador encontrou um erro ao iniciar:\n\n" + (ex?.Message ?? "erro desconhecido")
                + "\n\nUm log completo foi salvo em:\n" + LogPath,
                "DRAVONEX POWER — Instalador", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { /* nada pode falhar aqui */ }
    }

    private static void Escrever(string msg)
    {
        // Write failures are swallowed so logging never throws inside an exception handler.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:o}  {msg}\n\n"); } catch { }
    }
}
