/*
 * Finds the newest published installer for a channel in a plain web folder and compares it with
 * the installed version. It launches an installer either after downloading it to the temp folder
 * or from a local path. ChecarAsync first reads latest-<channel>.txt or latest.txt, then falls
 * back to scanning the folder listing for installer names. The installer URL is built from the
 * base URL, the version and the channel.
 */
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace ZalviTia.Services;

/// <summary>
/// UrlExe and VersaoDisponivel are filled whenever a version was found. TemNova is set only when
/// that version is greater than the installed one.
/// </summary>
public class ResultadoUpdate
{
    public bool TemNova { get; set; }
    public string VersaoInstalada { get; set; } = "";
    public string VersaoDisponivel { get; set; } = "";
    public string UrlExe { get; set; } = "";
    public string Mensagem { get; set; } = "";
}

public static class InstallerUpdate
{
    /// <summary>
    /// Shared by all requests. The 25-second timeout applies separately to each latest file, the
    /// listing and the installer download.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Group 1 captures the three-part version and group 2 the channel. IgnoreCase also matches
    /// lower-case file names in the listing.
    /// </summary>
    private static readonly Regex RxInstalador = new(
        @"ElbeZo-(\d+\.\d+\.\d+)-(Beta|Release)\.exe",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Descobre a versão mais recente publicada numa pasta simples (listagem de diretório +
    /// arquivos físicos): 1) tenta latest.txt; 2) cai na listagem do diretório.
    /// </summary>
    public static async Task<ResultadoUpdate> ChecarAsync(string baseUrl, string canal, string versaoInstalada)
    {
        var r = new ResultadoUpdate { VersaoInstalada = versaoInstalada };
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            r.Mensagem = "Nenhuma pasta de atualização cadastrada nesta versão.";
            return r;
        }
        // Normalizes to exactly one trailing slash so file names can be appended, for example
        // "a/b//" becomes "a/b/".
        baseUrl = baseUrl.TrimEnd('/') + "/";

        try
        {
            var achado = await PorLatestTxt(baseUrl, canal);
            // The listing is fetched only when neither latest file produced a version.
            if (achado.versao == null) achado = await PorListagem(baseUrl, canal);
            if (achado.versao == null)
            {
                r.Mensagem = "Não consegui descobrir a versão mais recente. Publique um " +
                             $"arquivo latest-{canal.ToLowerInvariant()}.txt em {baseUrl} " +
                             "contendo apenas a versão (ex.: " + versaoInstalada + "). O empacotador já gera esse arquivo junto do instalador.";
                return r;
            }

            r.VersaoDisponivel = achado.versao;
            // The channel keeps the case stored in version.json, even when the version came from a
            // case-insensitive listing match.
            r.UrlExe = baseUrl + $"ElbeZo-{achado.versao}-{canal}.exe";
            // Comparison is numeric per part: found 1.10.0 against installed 1.9.3 compares 10
            // with 9, so TemNova is true. Equal versions give false.
            r.TemNova = VersaoCompare.Comparar(achado.versao, versaoInstalada) > 0;
            r.Mensagem = r.TemNova
                ? $"Nova versão disponível: {achado.versao} (você tem {versaoInstalada})."
                : "Você já está na versão mais recente (" + versaoInstalada + ").";
        }
        catch (Exception ex)
        {
            r.Mensagem = "Não foi possível verificar: " + ex.Message;
        }
        return r;
    }

    /// <summary>
    /// Any failure fetching the page yields no version. Among matches for the requested channel the
    /// highest wins, so 1.2.0, 1.10.0 and 1.9.9 give 1.10.0. The url item is always null.
    /// </summary>
    private static async Task<(string? versao, string? url)> PorListagem(string baseUrl, string canal)
    {
        string html;
        try { html = await _http.GetStringAsync(baseUrl); }
        catch { return (null, null); }

        string? melhor = null;
        foreach (Match m in RxInstalador.Matches(html))
        {
            var v = m.Groups[1].Value;
            var c = m.Groups[2].Value;
            if (!string.Equals(c, canal, StringComparison.OrdinalIgnoreCase)) continue;
            if (melhor == null || VersaoCompare.Comparar(v, melhor) > 0) melhor = v;
        }
        return (melhor, null);
    }

    /// <summary>Lê a versão publicada em latest-&lt;canal&gt;.txt ou, na falta dele, em latest.txt.</summary>
    private static async Task<(string? versao, string? url)> PorLatestTxt(string baseUrl, string canal)
    {
        // The channel file wins. latest.txt is read only when the first request fails or holds no
        // x.y.z, and only the first x.y.z in the text counts.
        var arquivos = new[] { "latest-" + canal.ToLowerInvariant() + ".txt", "latest.txt" };
        foreach (var arq in arquivos)
        {
            try
            {
                var txt = (await _http.GetStringAsync(baseUrl + arq)).Trim();
                var m = Regex.Match(txt, @"\d+\.\d+\.\d+");
                if (m.Success) return (m.Value, null);
            }
            catch { }
        }
        return (null, null);
    }

    public static async Task BaixarEExecutarAsync(string urlExe, Action<string> log)
    {
        // The download keeps the URL's file name inside the temp folder, replacing an earlier file
        // of that name. The whole installer is held in memory before it is written.
        var nome = Path.GetFileName(new Uri(urlExe).LocalPath);
        var destino = Path.Combine(Path.GetTempPath(), nome);
        log("Baixando " + urlExe + " …");
        var bytes = await _http.GetByteArrayAsync(urlExe);
        await File.WriteAllBytesAsync(destino, bytes);
        log("Executando o instalador…");
        Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true });
    }

    public static void ExecutarLocal(string exePath)
    {
        Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
    }
}
