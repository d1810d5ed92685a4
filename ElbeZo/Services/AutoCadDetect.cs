/*
 * Detects which releases from a fixed set are present by checking for their series keys under
 * HKLM, and marks each one as supported when its year is in the build's target list.
 * TemVersaoAntiga separately scans the same registry branch for any series older than the oldest
 * known one.
 */
using Microsoft.Win32;

namespace ElbeZo.Services;

public class VersaoAutoCad
{
    public string Ano = "", Serie = "";   // Ano = "2025" | Serie = "R25.0" = chave no Registry LM
    /// <summary>
    /// True when the series key exists under HKLM.
    /// </summary>
    public bool Instalado;
    /// <summary>
    /// True when the year appears in the build's target list.
    /// </summary>
    public bool Suportado;
}

public static class AutoCadDetect
{
    /// <summary>
    /// This order sets both the chip order and the order in which the window searches for the
    /// program file.
    /// </summary>
    private static readonly (string Ano, string Serie)[] Conhecidas =
    {
        ("2025", "R25.0"),
        ("2026", "R25.1"),
    };

    /// <summary>
    /// Each known pair yields one entry, so the list always holds these two years; years in
    /// alvosSuportados that are not known are ignored, and duplicates make no difference.
    /// </summary>
    public static List<VersaoAutoCad> Detectar(string[] alvosSuportados)
    {
        var lista = new List<VersaoAutoCad>();
        var set = new HashSet<string>(alvosSuportados);
        foreach (var (ano, serie) in Conhecidas)
        {
            lista.Add(new VersaoAutoCad
            {
                Ano = ano,
                Serie = serie,
                Instalado = ChaveExiste(serie),
                Suportado = set.Contains(ano),
            });
        }
        return lista;
    }

    /// <summary>Há AutoCAD instalado, mas em versão menor que a mais antiga suportada.</summary>
    public static bool TemVersaoAntiga()
    {
        using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD");
        // No branch at all means nothing older is installed.
        if (root is null) return false;
        foreach (var nome in root.GetSubKeyNames())
        {
            // Only series names beginning with R2 are compared.
            if (!nome.StartsWith("R2")) continue;
            // "R24.3" < "R25.0" na comparação de strings.
            if (string.Compare(nome, "R25.0") < 0)
                return true;
        }
        return false;
    }

    private static bool ChaveExiste(string serie)
    {
        using var k = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\AutoCAD\{serie}");
        return k is not null;
    }
}
