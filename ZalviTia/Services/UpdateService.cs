/*
 * Installs updates for a plugin bundle. A remote JSON manifest is read and compared with the
 * installed version, and a package described by that manifest can be downloaded, checked against
 * its SHA-256 hash and applied. BaixarEAplicarAsync downloads into a temporary folder, verifies
 * the hash and hands the file to AplicarPacote. AplicarPacote extracts the zip, moves the current
 * bundle to a backup folder, copies the new bundle in, and moves the backup back if the copy
 * fails. Each step builds its own uniquely named temporary folder and deletes it in a finally
 * block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalviTia.Services;

public static class UpdateService
{
    /// <summary>
    /// One client serves both the manifest and the package downloads. A request that runs past 20
    /// seconds ends in an exception.
    /// </summary>
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>SHA-256 de um arquivo, em hex minúsculo.</summary>
    public static string Sha256(string arquivo)
    {
        using var fs = File.OpenRead(arquivo);
        using var sha = SHA256.Create();
        // The hash bytes become 64 hex characters, lowercased so they can be compared as text.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>Baixa e lê o manifesto remoto de uma URL específica.</summary>
    public static async Task<ResultadoChecagem> ChecarPorUrlAsync(string url)
    {
        var res = new ResultadoChecagem();
        var inst = Installed.LerVersao();
        // The installed version is also read when no URL is given, so the caller can always
        // display something.
        res.VersaoInstalada = inst?.Versao ?? "(desconhecida)";

        if (string.IsNullOrWhiteSpace(url))
        {
            res.Mensagem = "Nenhuma URL de atualização cadastrada nesta versão.";
            return res;
        }

        // Any network or JSON error becomes the message text, so this method always returns a
        // result rather than throwing.
        try
        {
            var json = await _http.GetStringAsync(url);
            var man = JsonSerializer.Deserialize<UpdateManifest>(json);
            if (man == null || string.IsNullOrWhiteSpace(man.Versao)) { res.Mensagem = "O manifesto remoto está vazio ou inválido."; return res; }
            res.Manifest = man; res.VersaoDisponivel = man.Versao; res.Notas = man.Notas;
            // When the installed version cannot be read, TemNova stays false even for a valid
            // manifest. Otherwise the remote version must compare strictly greater.
            res.TemNova = inst != null && VersaoCompare.Comparar(man.Versao, inst.Versao) > 0;
            res.Mensagem = res.TemNova ? $"Nova versão disponível: {man.Versao}." : "Você já está na versão mais recente.";
        }
        catch (Exception ex) { res.Mensagem = "Não foi possível checar: " + ex.Message; }
        return res;
    }

    /// <summary>Baixa o pacote do manifesto, confere o hash e aplica. Retorna a nova versão.</summary>
    public static async Task<string> BaixarEAplicarAsync(UpdateManifest manifest, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(manifest.UrlPacote))
            throw new InvalidOperationException("O manifesto não traz a URL do pacote (urlPacote).");
        if (string.IsNullOrWhiteSpace(manifest.Sha256Pacote))
            throw new InvalidOperationException("O manifesto não traz o hash SHA-256 do pacote (sha256Pacote).");

        // A GUID in "N" format gives a fresh folder name on every call. The finally block removes
        // the folder on success and on failure alike.
        var dir = Path.Combine(Path.GetTempPath(), "DravonexUpd_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Do nome do pacote vale só o nome do arquivo: o download fica sempre dentro de dir.
        var nome = Path.GetFileName(manifest.ArquivoPacote);
        // An empty package file name falls back to a fixed name inside the same folder.
        var destino = Path.Combine(dir, nome.Length > 0 ? nome : "pacote.argoupd");

        try
        {
            log($"Baixando {manifest.UrlPacote}…");
            var bytes = await _http.GetByteArrayAsync(manifest.UrlPacote);
            await File.WriteAllBytesAsync(destino, bytes);

            // The manifest hash is trimmed and compared without case, so uppercase hex still
            // matches. On a mismatch the method throws before anything is installed.
            if (!string.Equals(Sha256(destino), manifest.Sha256Pacote.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Hash do pacote não confere — download corrompido ou adulterado.");
            log("Hash SHA-256 conferido.");

            // The package is extracted before the finally block deletes the download folder.
            return AplicarPacote(destino, log);
        }
        finally
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Aplica um pacote .argoupd (zip com ProjetoEletrico.bundle\ e seu version.json).
    /// Faz backup da versão atual e restaura em caso de falha. Retorna a versão aplicada.
    /// </summary>
    public static string AplicarPacote(string argoupd, Action<string> log)
    {
        if (!File.Exists(argoupd)) throw new FileNotFoundException("Pacote não encontrado.", argoupd);

        var dir = Path.Combine(Path.GetTempPath(), "DravonexApply_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            log("Extraindo o pacote…");
            ZipFile.ExtractToDirectory(argoupd, dir, overwriteFiles: true);

            var bundleOrigem = Path.Combine(dir, Paths.BundleNome);
            if (!Directory.Exists(bundleOrigem))
                throw new InvalidOperationException("O pacote não contém a pasta ProjetoEletrico.bundle.");

            var novaVerPath = Path.Combine(bundleOrigem, "version.json");
            // A missing version.json does not stop the install. The returned version is then
            // "(?)".
            string novaVer = "(?)";
            if (File.Exists(novaVerPath))
                novaVer = JsonSerializer.Deserialize<VersionInfo>(File.ReadAllText(novaVerPath))?.Versao ?? "(?)";

            // A pasta de instalação é lida uma vez, antes do backup: depois dele nenhum bundle existe
            // e Paths responderia o padrão (Program Files).
            var plugins = Paths.ApplicationPlugins;
            var bundle = Path.Combine(plugins, Paths.BundleNome);
            string? backup = null;
            if (Directory.Exists(bundle))
            {
                // The suffix uses local time formatted yyyyMMddHHmmss, so backups made in
                // different seconds get different names.
                backup = bundle + ".bak_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                log("Fazendo backup da versão atual…");
                // Moving rather than copying empties the bundle location, so the new copy does not
                // mix with old files.
                Directory.Move(bundle, backup);
            }

            try
            {
                log("Instalando a nova versão…");
                Directory.CreateDirectory(plugins);
                CopiarPasta(bundleOrigem, bundle);
            }
            catch
            {
                // restaura o backup
                if (backup != null)
                {
                    // The partial copy is removed first, because Directory.Move needs the target
                    // to be absent. With or without a backup, the exception is rethrown to the
                    // caller.
                    if (Directory.Exists(bundle)) Directory.Delete(bundle, recursive: true);
                    Directory.Move(backup, bundle);
                    log("Falha ao instalar — versão anterior restaurada.");
                }
                throw;
            }

            // sucesso: remove o backup
            if (backup != null && Directory.Exists(backup))
            {
                // A backup that cannot be deleted is left next to the bundle, and the update still
                // counts as successful.
                try { Directory.Delete(backup, recursive: true); } catch { /* fica — não é erro crítico */ }
            }

            log($"Atualizado para {novaVer}. Reinicie o AutoCAD.");
            return novaVer;
        }
        finally
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Copies a folder tree recursively, overwriting any files that already exist.
    /// </summary>
    static void CopiarPasta(string origem, string destino)
    {
        Directory.CreateDirectory(destino);
        // Target folders are created before any file is copied. Each path is mapped by replacing
        // the origem text with destino.
        foreach (var d in Directory.GetDirectories(origem, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(origem, destino));
        foreach (var f in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(origem, destino), overwrite: true);
    }
}
