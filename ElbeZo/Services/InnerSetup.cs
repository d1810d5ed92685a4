using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ElbeZo.Services;

/// <summary>
/// Extrai o setup interno (Inno Setup) embutido neste instalador e o roda em modo
/// silencioso, com log em TEMP.
/// </summary>
public static class InnerSetup
{
    private const string RecursoSufixo = "SolraLixSetup.inner.exe";

    /// <summary>
    /// Maps years to series and returns the lowest and highest in ordinal order. For example,
    /// ["2026"] gives (R25.1, R25.1). Unknown years are ignored.
    /// </summary>
    private static (string SerieMin, string SerieMax) SeriesMinMax(string[] alvos)
    {
        var series = new List<string>();
        foreach (var a in alvos)
        {
            if (a == "2025") series.Add("R25.0");
            if (a == "2026") series.Add("R25.1");
        }
        if (series.Count == 0) return ("R25.0", "R25.1");
        series.Sort(StringComparer.Ordinal);
        return (series[0], series[^1]);
    }

    public static string Extrair()
    {
        var asm = Assembly.GetExecutingAssembly();
        string? recurso = null;
        foreach (var r in asm.GetManifestResourceNames())
            if (r.EndsWith(RecursoSufixo, StringComparison.OrdinalIgnoreCase)) { recurso = r; break; }
        if (recurso is null)
            throw new InvalidOperationException("Setup interno não embutido neste instalador.");

        // A fresh GUID per run means a file left over from an earlier run is never reused or
        // overwritten.
        var destino = Path.Combine(Path.GetTempPath(), "DravonexInner_" + Guid.NewGuid().ToString("N") + ".exe");
        using (var fonte = asm.GetManifestResourceStream(recurso)!)
        using (var saida = File.Create(destino))
            fonte.CopyTo(saida);
        return destino;
    }

    /// <summary>
    /// Roda o executável extraído acima como processo separado e devolve o código de saída.
    /// </summary>
    public static async Task<int> ExecutarAsync(string pastaInstalacao, string[] alvos, Action<string> log)
    {
        var inner = Extrair();

        // Years are joined with '-', for example "2025-2026", so the list stays one argument with
        // no spaces.
        string lista = string.Join("-", alvos);
        // Faixa de séries dos anos marcados; sem nenhum ano conhecido, usa R25.0–R25.1.
        var (min, max) = SeriesMinMax(alvos);

        // Quotes are stripped because /DIR wraps the path in quotes, and an inner quote would end
        // it early.
        string pasta = (pastaInstalacao ?? "").Replace("\"", "");

        var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART " +
                   $"/DIR=\"{pasta}\" /Alvos={lista} " +
                   $"/SMin={min} /SMax={max} " +
                   "/LOG=\"" + Path.Combine(Path.GetTempPath(), "dravonex_setup.log") + "\"";

        log("Instalando componentes…");

        var psi = new ProcessStartInfo(inner, args)
        {
            UseShellExecute = true,
            CreateNoWindow = true,
        };

        int codigo;
        try
        {
            using var proc = Process.Start(psi)!;
            await proc.WaitForExitAsync();
            codigo = proc.ExitCode;
        }
        finally
        {
            // Deleted only after the process exits, since a running exe cannot be removed, and
            // also when the start fails. A failed delete is ignored.
            try { File.Delete(inner); } catch { }
        }

        log(codigo == 0 ? "Componentes instalados." : $"Setup interno retornou código {codigo}.");
        return codigo;
    }
}
