/*
 * Drives a four-step installer window: step 1 shows which known CAD versions the registry reports
 * and any existing installation, step 2 picks the target years and the folder, step 3 shows
 * progress while the embedded setup runs, and step 4 offers to open the program. The constructor
 * reads the build metadata and the detection results once, then builds the chips, checkboxes and
 * step dots from them. _passo is the shared state: IrPara sets it, and the button handlers read it
 * to decide what Next, Back and Cancel do. Instalar turns the checked years into targets, runs the
 * inner setup, and moves to step 4 only when both the exit code and a file check succeed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElbeZo.Services;

namespace ElbeZo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Colors are parsed once and shared; Border here is a brush, which is why the Border control
    /// below is written with its full namespace.
    /// </summary>
    private static readonly Brush Cyan   = (Brush)new BrushConverter().ConvertFrom("#FF25C3FF")!;
    private static readonly Brush Weak   = (Brush)new BrushConverter().ConvertFrom("#FF8B98A9")!;
    private static readonly Brush Border = (Brush)new BrushConverter().ConvertFrom("#FF1E2836")!;

    /// <summary>
    /// Loaded once at construction; Versao feeds the title and the comparison with the existing
    /// install, and Alvos decides which years count as supported.
    /// </summary>
    private readonly BuildMeta _meta = BuildMeta.Carregar();
    private List<VersaoAutoCad> _versoes = new();
    /// <summary>
    /// Maps a target year such as "2025" to its checkbox; MontarAlvos fills it and Instalar reads
    /// it to collect the checked years.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _chkAlvos = new();
    /// <summary>
    /// Current step, from 1 to 4; the button handlers branch on it.
    /// </summary>
    private int _passo = 1;
    /// <summary>
    /// Set by MostrarInstalado when an installation is found; it only changes the step 2 button
    /// label to the update wording.
    /// </summary>
    private bool _instalado;

    public MainWindow()
    {
        InitializeComponent();
        Title = "Instalador SOLRALIX " + _meta.Versao;

        // Detection must run before the chips and checkboxes are built, since both read _versoes.
        _versoes = AutoCadDetect.Detectar(_meta.Alvos);
        // The default folder is set before any step change, because entering step 2 reads it to
        // show free space.
        TxtPasta.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SolraLix");

        MontarChips();
        MontarAlvos();
        // Runs before the first IrPara so that _instalado is already known when step 2 labels its
        // button.
        MostrarInstalado();
        MontarDots();
        IrPara(1);
    }

    /// <summary>Se já existe uma instalação, avisa na tela 1 e deixa claro que isto é atualização.</summary>
    private void MostrarInstalado()
    {
        var ja = InstalledInfo.Ler();
        if (ja == null) return;

        _instalado = true;

        string texto;
        // Positive means this build is newer than the installed one, zero means equal, and
        // negative means older; for example, build 1.10.0 against installed 1.9 gives 1 and the
        // update wording.
        int cmp = CompararVersao(_meta.Versao, ja.Versao);
        if (cmp > 0)      texto = $"Já instalado: {ja.Versao} ({ja.Canal})  →  esta instalação vai ATUALIZAR para {_meta.Versao}.";
        else if (cmp == 0) texto = $"Já instalado: {ja.Versao} ({ja.Canal})  →  mesma versão (vai REINSTALAR).";
        else               texto = $"Já instalado: {ja.Versao} ({ja.Canal})  →  esta é MAIS ANTIGA ({_meta.Versao}).";

        TxtInstalado.Text = texto;
        TxtInstalado.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Compares dot-separated versions part by part as integers; missing or non-numeric parts count
    /// as 0, so "1.2" equals "1.2.0", and "1.10" beats "1.9" where a plain string compare would
    /// not. A null version acts as an empty string, which compares equal to "0".
    /// </summary>
    private static int CompararVersao(string a, string b)
    {
        var pa = (a ?? "").Split('.');
        var pb = (b ?? "").Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = i < pa.Length && int.TryParse(pa[i], out var xi) ? xi : 0;
            int y = i < pb.Length && int.TryParse(pb[i], out var yi) ? yi : 0;
            // The first differing part decides, and later parts are not looked at.
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    // ---------------- UI ----------------

    private void MontarChips()
    {
        // Clearing first lets the method run again without duplicating chips.
        ChipsVersoes.Children.Clear();
        // Every known version gets a chip, supported or not; its dot and text are highlighted only
        // when its registry key was found.
        foreach (var v in _versoes)
        {
            var chip = new System.Windows.Controls.Border
            {
                Background = (Brush)new BrushConverter().ConvertFrom("#FF0D1420")!,
                BorderBrush = Border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 7, 14, 7),
                Margin = new Thickness(0, 0, 10, 0),
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0),
                Fill = v.Instalado ? Cyan : Weak, VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(new TextBlock
            {
                Text = "AutoCAD " + v.Ano,
                Foreground = v.Instalado ? Brushes.White : Weak,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = v.Instalado ? FontWeights.SemiBold : FontWeights.Normal,
            });
            chip.Child = sp;
            ChipsVersoes.Children.Add(chip);
        }

        // The warning is set only when no version is both installed and supported by this build;
        // otherwise TxtAviso1 keeps its existing text.
        if (!_versoes.Any(v => v.Instalado && v.Suportado))
        {
            // Versão antiga (< 2025) é bloqueio de verdade: o plugin nem carrega ali.
            bool temAntiga = AutoCadDetect.TemVersaoAntiga();
            TxtAviso1.Text = temAntiga
                ? "⚠ Detectei uma versão do AutoCAD anterior a 2025 — não é compatível com este plugin."
                : "⚠ Não detectei AutoCAD 2025 ou 2026. Você pode instalar, mas o plugin só carrega nessas versões.";
        }
    }

    private void MontarAlvos()
    {
        PainelAlvos.Children.Clear();
        _chkAlvos.Clear();
        // Only years listed in the build's targets get a checkbox; a target that was not detected
        // is still offered, unchecked, with a different label.
        foreach (var v in _versoes.Where(v => v.Suportado))
        {
            var cb = new CheckBox
            {
                Content = $"AutoCAD {v.Ano} ({v.Serie})",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 20, 0),
                IsChecked = v.Instalado,
                IsEnabled = true,
            };
            if (!v.Instalado) cb.Content = "AutoCAD " + v.Ano + " (não detectado)";
            // Keyed by year, so these keys are what Instalar passes on as targets.
            _chkAlvos[v.Ano] = cb;
            PainelAlvos.Children.Add(cb);
        }
    }

    private void MontarDots()
    {
        Dots.Children.Clear();
        // There are always three dots, for steps 1 to 3; on step 4 none of them matches _passo, so
        // all are drawn narrow and dim.
        for (int i = 1; i <= 3; i++)
        {
            Dots.Children.Add(new System.Windows.Controls.Border
            {
                Width = i == _passo ? 22 : 8, Height = 6,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 6, 0),
                Background = i == _passo ? Cyan : Border,
            });
        }
    }

    /// <summary>
    /// Shows the panel for the given step and hides the others, then sets which buttons show: Back
    /// only on step 2, Cancel on steps 1 and 2, and Next hidden during step 3 so the install cannot
    /// be started twice.
    /// </summary>
    private void IrPara(int passo)
    {
        _passo = passo;
        Tela1.Visibility = passo == 1 ? Visibility.Visible : Visibility.Collapsed;
        Tela2.Visibility = passo == 2 ? Visibility.Visible : Visibility.Collapsed;
        Tela3.Visibility = passo == 3 ? Visibility.Visible : Visibility.Collapsed;
        Tela4.Visibility = passo == 4 ? Visibility.Visible : Visibility.Collapsed;

        BtnVoltar.Visibility  = passo == 2 ? Visibility.Visible : Visibility.Collapsed;
        BtnCancelar.Visibility = passo is 1 or 2 ? Visibility.Visible : Visibility.Collapsed;
        BtnAvancar.Visibility  = passo == 3 ? Visibility.Collapsed : Visibility.Visible;
        // On step 4 the button reads Concluir and closes the window through Avancar_Click.
        BtnAvancar.Content = passo switch { 1 => "Avançar", 2 => _instalado ? "Atualizar" : "Instalar", 4 => "Concluir", _ => "Avançar" };

        // Step 4 has no step counter.
        TxtPasso.Text = passo <= 3 ? $"PASSO {passo} DE 3" : "";

        // Free space is refreshed each time step 2 is entered, since the folder may have changed.
        if (passo == 2) AtualizarEspaco();
        MontarDots();
    }

    /// <summary>
    /// Reads the drive root of the chosen folder and shows its free space in whole gigabytes; for
    /// D:\Apps\SolraLix with 53,687,091,200 bytes free, this gives D:\ and 50 GB.
    /// </summary>
    private void AtualizarEspaco()
    {
        try
        {
            // A relative or empty path gives an empty root, which DriveInfo rejects; the catch
            // then blanks the text instead of failing.
            var raiz = Path.GetPathRoot(TxtPasta.Text) ?? "C:\\";
            var di = new DriveInfo(raiz);
            // Dividing bytes by 1024 three times gives gibibytes, and the format rounds to a whole
            // number.
            double livre = di.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            TxtEspaco.Text = $"Disponível em {raiz}: {livre:0} GB";
        }
        catch { TxtEspaco.Text = ""; }
    }

    /// <summary>
    /// Next goes to step 2 from step 1, starts the install from step 2, and closes the window from
    /// step 4; step 3 never reaches here because the button is hidden.
    /// </summary>
    private void Avancar_Click(object sender, RoutedEventArgs e)
    {
        // The install task is started without awaiting; Instalar catches its own failures and
        // changes the step itself.
        if (_passo == 1) IrPara(2);
        else if (_passo == 2) _ = Instalar();
        else if (_passo == 4) Close();
    }

    private void Voltar_Click(object sender, RoutedEventArgs e) { if (_passo == 2) IrPara(1); }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Cancelar a instalação?", "SOLRALIX", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            Close();
    }

    private void Procurar_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts at the current folder; choosing a folder replaces the text and
        // refreshes free space, while cancelling leaves both as they were.
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Pasta de instalação", InitialDirectory = TxtPasta.Text };
        if (d.ShowDialog(this) == true) { TxtPasta.Text = d.FolderName; AtualizarEspaco(); }
    }

    // ---------------- Instalação ----------------

    private async Task Instalar()
    {
        // Collects the year keys of the checked boxes, for example ["2025", "2026"] when both are
        // ticked; with none checked, the user stays on step 2.
        var alvos = _chkAlvos.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToArray();
        if (alvos.Length == 0)
        {
            MessageBox.Show(this, "Selecione ao menos uma versão do AutoCAD.", "SOLRALIX", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Switching to step 3 hides Next, Back and Cancel while the setup runs.
        IrPara(3);
        try
        {
            // The folder is trimmed before use; progress strings go through Dispatcher.Invoke so
            // the callback can update the text whichever thread calls it.
            int code = await InnerSetup.ExecutarAsync(TxtPasta.Text.Trim(), alvos, s => Dispatcher.Invoke(() => TxtEtapa.Text = s));
            // Any non-zero exit code returns to step 2 so the user can change the options and
            // retry.
            if (code != 0)
            {
                MessageBox.Show(this, $"A instalação retornou o código {code}. Veja %TEMP%\\dravonex_setup.log.",
                    "SOLRALIX", MessageBoxButton.OK, MessageBoxImage.Warning);
                IrPara(2);
                return;
            }

            // O código de saída sozinho engana: um antivírus pode bloquear a extração do .bundle
            // e o instalador interno ainda assim reportar sucesso parcial.
            if (!PluginFoiInstalado())
            {
                MessageBox.Show(this,
                    "O instalador terminou, mas não encontrei o plugin em ApplicationPlugins. " +
                    "O AutoCAD não vai reconhecê-lo.\n\nVerifique o antivírus/permissões e o log em %TEMP%\\dravonex_setup.log.",
                    "SOLRALIX", MessageBoxButton.OK, MessageBoxImage.Warning);
                IrPara(2);
                return;
            }
            // Step 4 is reached only when the exit code was 0 and the plugin file exists.
            IrPara(4);
        }
        catch (Exception ex)
        {
            // Errors thrown while extracting or starting the setup land here and also return to
            // step 2.
            MessageBox.Show(this, ex.Message, "Falhou", MessageBoxButton.OK, MessageBoxImage.Error);
            IrPara(2);
        }
    }

    /// <summary>
    /// Looks for the plugin DLL inside the bundle folder under three roots (program files,
    /// all-users data and the current user's roaming data); finding it under any one of them counts
    /// as installed.
    /// </summary>
    private static bool PluginFoiInstalado()
    {
        var raizes = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        };
        foreach (var r in raizes)
            if (File.Exists(Path.Combine(r, "Autodesk", "ApplicationPlugins", "ProjetoEletrico.bundle", "Contents", "ProjetoEletricoAutoCAD.dll")))
                return true;
        return false;
    }

    /// <summary>
    /// The window closes whether or not the program file was found or the launch succeeded.
    /// </summary>
    private void AbrirAutoCad_Click(object sender, RoutedEventArgs e)
    {
        // Abre o acad.exe que o instalador detectou, direto.
        string? exe = AcharAcadExe();
        if (exe != null)
        {
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); }
            catch { /* se falhar, o usuário abre pelo atalho */ }
        }
        Close();
    }

    /// <summary>
    /// Opens a web page in the default browser through the shell, and any failure is ignored.
    /// </summary>
    private void Guia_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://www.solralix.example") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Acha o acad.exe da(s) versão(ões) que foi instalada(s) — reusa o mapeamento
    /// ano→série que o detector já resolveu e vai buscar AcadLocation no HKLM.
    /// </summary>
    private string? AcharAcadExe()
    {
        // Goes through the detected versions in the order of the known list, so 2025 is tried
        // before 2026; each subkey under the series key is checked for an AcadLocation value, and
        // the first folder that really contains acad.exe wins.
        foreach (var v in _versoes.Where(v => v.Instalado))
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\AutoCAD\{v.Serie}");
            if (root is null) continue;
            foreach (var rel in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(rel);
                string? loc = k?.GetValue("AcadLocation") as string;
                // Subkeys without a location value are skipped rather than ending the search.
                if (string.IsNullOrEmpty(loc)) continue;
                string exe = Path.Combine(loc, "acad.exe");
                if (File.Exists(exe)) return exe;
            }
        }
        // Null makes AbrirAutoCad_Click just close the window.
        return null;
    }
}
