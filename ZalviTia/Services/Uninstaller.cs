using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ZalviTia.Services;

/// <summary>
/// Remove o plugin e os rastros encontrados:
///   1) Plugin: ProjetoEletrico.bundle em ApplicationPlugins (Program Files, ProgramData ou usuário)
///   2) Registro: HKCU\Software\ProjetoEletricoAutoCAD
///   3) Preferências: %APPDATA%\SolraLix
///   4) Logs: %TEMP%\SolraLix
///   5) Desinstalador Inno Setup do utilitário, quando registrado
///   6) Pasta do utilitário: %ProgramFiles%\SolraLix
/// </summary>
public static class Uninstaller
{
    public const string AppIdIs1 = "SolraLix_is1";

    public static List<string> ListarRastros()
    {
        var achados = new List<string>();
        if (Directory.Exists(Paths.BundleInstalado))
            achados.Add("Plugin: " + Paths.BundleInstalado);

        using (var k = Registry.CurrentUser.OpenSubKey(Paths.RegistroPlugin))
            if (k != null) achados.Add($"Registro: HKCU\\{Paths.RegistroPlugin}");

        if (Directory.Exists(Paths.EstadoAppData)) achados.Add("Preferências: " + Paths.EstadoAppData);
        if (Directory.Exists(Paths.EstadoTemp))    achados.Add("Logs: " + Paths.EstadoTemp);
        if (Directory.Exists(Paths.PastaInstalacaoUtilitario))
            achados.Add("Utilitário: " + Paths.PastaInstalacaoUtilitario);

        return achados;
    }

    /// <summary>
    /// Apaga plugin, registro e estado do app SEM abrir o desinstalador Inno Setup.
    /// Idempotente: se nada existe, não faz nada.
    /// </summary>
    public static void PurgarRastrosRuntime(Action<string> log)
    {
        RemoverPasta(Path.Combine(Paths.ApplicationPluginsProgramFiles, Paths.BundleNome), "plugin (.bundle, Program Files)", log);
        RemoverPasta(Path.Combine(Paths.ApplicationPluginsComum,        Paths.BundleNome), "plugin (.bundle, ProgramData legado)", log);
        RemoverPasta(Path.Combine(Paths.ApplicationPluginsUsuario,      Paths.BundleNome), "plugin (.bundle, usuário)", log);
        RemoverChaveRegistro(Paths.RegistroPlugin, log);
        RemoverPasta(Paths.EstadoAppData, "preferências (%APPDATA%\\SolraLix)", log);
        RemoverPasta(Paths.EstadoTemp,    "logs (%TEMP%\\SolraLix)", log);
    }

    private static readonly string[] ChavesUninstall =
    {
        $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{AppIdIs1}",
        $@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{AppIdIs1}"
    };

    public static string? AcharDesinstaladorInno()
    {
        foreach (var chave in ChavesUninstall)
        {
            using var k = Registry.CurrentUser.OpenSubKey(chave) ?? Registry.LocalMachine.OpenSubKey(chave);
            var v = k?.GetValue("UninstallString") as string;
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim('"');
        }
        return null;
    }

    /// <summary>
    /// Lança o desinstalador do Inno Setup; com silencioso, passa /VERYSILENT.
    /// </summary>
    public static bool ExecutarDesinstaladorInno(bool silencioso = false)
    {
        var exe = AcharDesinstaladorInno();
        if (exe == null || !File.Exists(exe)) return false;
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Arguments       = silencioso ? "/VERYSILENT" : ""
        };
        Process.Start(psi);
        return true;
    }

    /// <summary>
    /// Última saída se a Inno Setup não estiver registrada: faz a remoção manual
    /// completa dos rastros e agenda a remoção da pasta do utilitário em segundo plano.
    /// </summary>
    public static void DesinstalarManual(Action<string> log)
    {
        PurgarRastrosRuntime(log);

        foreach (var chave in ChavesUninstall)
            RemoverChaveRegistro(chave, log);

        AgendarAutoRemocaoPasta(Paths.PastaInstalacaoUtilitario, log);
    }

    /// <summary>
    /// Um processo não pode apagar a própria pasta (o .exe está em uso). Grava um
    /// .bat num diretório temporário que espera ~2s (ping) e então executa
    /// rmdir /s /q no destino, e se apaga no final.
    /// </summary>
    public static void AgendarAutoRemocaoPasta(string pasta, Action<string> log)
    {
        try
        {
            if (!Directory.Exists(pasta)) return;
            var bat = Path.Combine(Path.GetTempPath(), "argo_cleanup_" + Guid.NewGuid().ToString("N") + ".bat");
            var conteudo =
                "@echo off\r\n" +
                "ping 127.0.0.1 -n 3 > nul\r\n" +
                "rmdir /s /q \"" + pasta.Replace("%", "%%") + "\"\r\n" +
                "del \"%~f0\"\r\n";
            File.WriteAllText(bat, conteudo);
            Process.Start(new ProcessStartInfo(bat) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            log("Agendada a remoção final do utilitário.");
        }
        catch (Exception ex)
        {
            log("Aviso: não foi possível agendar auto-remoção: " + ex.Message);
        }
    }

    private static void RemoverPasta(string caminho, string rotulo, Action<string> log)
    {
        try
        {
            if (Directory.Exists(caminho))
            {
                Directory.Delete(caminho, true);
                log($"Removido {rotulo}.");
            }
        }
        catch (Exception ex) { log($"Falha ao remover {rotulo}: " + ex.Message); }
    }

    private static void RemoverChaveRegistro(string chave, Action<string> log)
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(chave))
                if (k == null) return;
            Registry.CurrentUser.DeleteSubKeyTree(chave, throwOnMissingSubKey: false);
            log($"Removido registro HKCU\\{chave}.");
        }
        catch (Exception ex) { log($"Falha ao remover registro {chave}: " + ex.Message); }
    }
}
