/*
 * Drives the utility window. It shows the installed plugin version read from version.json and
 * checks a configured update folder for a newer installer. It then downloads or picks an installer
 * and launches it, or it uninstalls. Each path that successfully starts an installer or
 * uninstaller shuts the application down afterwards. _urlExeDisponivel carries the found installer
 * URL from the check button to the apply button.
 */
using System;
using System.Windows;
using ZalviTia.Services;

namespace ZalviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only when the last check found a newer version. It is cleared at the start of every
    /// check, so apply never uses a URL from an earlier check.
    /// </summary>
    private string? _urlExeDisponivel;

    public MainWindow()
    {
        InitializeComponent();
        AtualizarStatus();
    }

    /// <summary>
    /// Dispatcher.Invoke lets this be called from any thread. Entries are joined with newlines,
    /// without a leading blank line, and the view scrolls to the newest entry.
    /// </summary>
    private void Log(string s) => Dispatcher.Invoke(() =>
    {
        TxtLog.Text += (TxtLog.Text.Length > 0 ? "\n" : "") + s;
        LogScroll.ScrollToEnd();
    });

    /// <summary>
    /// A missing or unreadable version.json disables uninstall. Otherwise the detail line is built
    /// piece by piece: ModoDemo true, no expiry and targets ["X","Y"] give "modo demo · AutoCAD
    /// X/Y".
    /// </summary>
    private void AtualizarStatus()
    {
        var v = Installed.LerVersao();
        if (v == null)
        {
            TxtVersao.Text = "não instalado";
            TxtDetalhe.Text = "Não encontrei o plugin em ApplicationPlugins.";
            BtnDesinstalar.IsEnabled = false;
            return;
        }
        TxtVersao.Text = v.Versao + "  (" + v.Canal + ")";
        var det = "";
        if (v.ModoDemo) det += "modo demo · ";
        if (!string.IsNullOrWhiteSpace(v.DataExpiracao)) det += "expira " + v.DataExpiracao + " · ";
        det += "AutoCAD " + string.Join("/", v.AutocadAlvos);
        TxtDetalhe.Text = det;
    }

    /// <summary>
    /// Errors are caught here so they do not reach the application-wide handler. The check button
    /// stays disabled during the request and is re-enabled in finally.
    /// </summary>
    private async void BtnChecar_Click(object sender, RoutedEventArgs e)
    {
        var v = Installed.LerVersao();
        if (v == null) { Log("Plugin não instalado."); return; }

        Log("Verificando atualização em " + v.UrlUpdate + " …");
        BtnChecar.IsEnabled = false;
        _urlExeDisponivel = null;
        BtnAplicarUrl.IsEnabled = false;
        try
        {
            var r = await InstallerUpdate.ChecarAsync(v.UrlUpdate, v.Canal, v.Versao);
            Log(r.Mensagem);
            // Only a strictly newer version enables apply. An equal or older version leaves it
            // disabled.
            if (r.TemNova) { _urlExeDisponivel = r.UrlExe; BtnAplicarUrl.IsEnabled = true; }
        }
        catch (Exception ex) { Log("Erro: " + ex.Message); }
        finally { BtnChecar.IsEnabled = true; }
    }

    private async void BtnAplicarUrl_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_urlExeDisponivel)) return;
        // Both installer paths require the user to confirm that AutoCAD is closed. Answering No
        // cancels before anything is downloaded or started.
        if (!ConfirmarAutoCADFechado()) return;

        BtnAplicarUrl.IsEnabled = false;
        try
        {
            await InstallerUpdate.BaixarEExecutarAsync(_urlExeDisponivel, Log);
            Log("Instalador iniciado. Encerrando o utilitário para a atualização…");
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log("Erro: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Falhou", MessageBoxButton.OK, MessageBoxImage.Error);
            // Shutdown happens only after a successful launch. On failure the button is re-enabled
            // so the user can retry.
            BtnAplicarUrl.IsEnabled = true;
        }
    }

    private void BtnArquivo_Click(object sender, RoutedEventArgs e)
    {
        // The first filter entry narrows the dialog to installer names. The second accepts any
        // .exe, and that choice is started as is.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Instalador SOLRALIX (ElbeZo-*.exe)|ElbeZo-*.exe|Executável (*.exe)|*.exe",
            Title = "Escolher o instalador (.exe)"
        };
        if (dlg.ShowDialog(this) != true) return;
        if (!ConfirmarAutoCADFechado()) return;

        try
        {
            InstallerUpdate.ExecutarLocal(dlg.FileName);
            Log("Instalador iniciado. Encerrando o utilitário para a atualização…");
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log("Erro: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Falhou", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Lists the traces found for confirmation. If a registered uninstaller exists on disk, it is
    /// started and the app exits. Otherwise cleanup runs here, the status is refreshed, and the app
    /// exits after the message.
    /// </summary>
    private void BtnDesinstalar_Click(object sender, RoutedEventArgs e)
    {
        var rast = Uninstaller.ListarRastros();
        var texto = rast.Count > 0 ? string.Join("\n", rast.ConvertAll(r => "• " + r)) : "(nada encontrado)";
        var msg = "Isto vai remover o SOLRALIX e TODOS os rastros:\n\n" + texto + "\n\nDeseja continuar?";
        if (MessageBox.Show(this, msg, "Desinstalar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        if (Uninstaller.ExecutarDesinstaladorInno(silencioso: false))
        {
            Log("Desinstalador iniciado. Encerrando o utilitário para liberar a remoção…");
            Application.Current.Shutdown();
            return;
        }

        Log("Desinstalador padrão não encontrado — limpeza manual.");
        Uninstaller.DesinstalarManual(Log);
        AtualizarStatus();
        MessageBox.Show(this, "Rastros removidos. O utilitário será encerrado.", "SOLRALIX", MessageBoxButton.OK, MessageBoxImage.Information);
        Application.Current.Shutdown();
    }

    private bool ConfirmarAutoCADFechado()
    {
        var r = MessageBox.Show(this,
            "Feche o AutoCAD antes de continuar.\n\nJá está fechado?",
            "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Returns true only when the user chose Yes.
        return r == MessageBoxResult.Yes;
    }
}
