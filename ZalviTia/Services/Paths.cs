/*
 * Centralizes plugin and utility locations. Three candidate ApplicationPlugins roots are probed in
 * order, and the first one holding the bundle decides where the bundle and its version.json are
 * read. Every path is a property recomputed on each access, so an install or removal while running
 * shows on the next read. VersionInfo mirrors version.json, and UpdateManifest models a package
 * manifest with notes, hash and URL fields.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace ZalviTia.Services;

/// <summary>
/// Caminhos e constantes usados pelo utilitário.
/// </summary>
public static class Paths
{
    /// <summary>
    /// Folder name looked for inside each ApplicationPlugins root.
    /// </summary>
    public const string BundleNome       = "ProjetoEletrico.bundle";
    /// <summary>
    /// Relative path, opened and deleted under HKEY_CURRENT_USER by the uninstaller.
    /// </summary>
    public const string RegistroPlugin   = @"Software\ProjetoEletricoAutoCAD";
    public const string PastaMarca       = "SolraLix";

    public static string AppData       => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string ProgramData   => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public static string ProgramFiles  => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public static string ApplicationPluginsProgramFiles => Path.Combine(ProgramFiles,  "Autodesk", "ApplicationPlugins");
    public static string ApplicationPluginsComum        => Path.Combine(ProgramData,   "Autodesk", "ApplicationPlugins");
    public static string ApplicationPluginsUsuario      => Path.Combine(AppData,       "Autodesk", "ApplicationPlugins");

    /// <summary>
    /// Pasta ApplicationPlugins onde o bundle está instalado: verifica Program Files,
    /// ProgramData e Application Data, nessa ordem.
    /// </summary>
    public static string ApplicationPlugins
    {
        get
        {
            if (Directory.Exists(Path.Combine(ApplicationPluginsProgramFiles, BundleNome))) return ApplicationPluginsProgramFiles;
            if (Directory.Exists(Path.Combine(ApplicationPluginsComum,        BundleNome))) return ApplicationPluginsComum;
            if (Directory.Exists(Path.Combine(ApplicationPluginsUsuario,      BundleNome))) return ApplicationPluginsUsuario;
            // With no copy anywhere, the Program Files path is still returned even though it does
            // not exist, so callers test existence themselves.
            return ApplicationPluginsProgramFiles; // padrão se nada instalado
        }
    }

    public static string BundleInstalado => Path.Combine(ApplicationPlugins, BundleNome);
    /// <summary>
    /// Follows the chosen root, so a bundle present only under ProgramData gives
    /// ProgramData\Autodesk\ApplicationPlugins\ProjetoEletrico.bundle\version.json.
    /// </summary>
    public static string VersionJson     => Path.Combine(BundleInstalado, "version.json");

    public static string EstadoAppData => Path.Combine(AppData,     PastaMarca);
    public static string EstadoTemp    => Path.Combine(Path.GetTempPath(), PastaMarca);

    /// <summary>Pasta de instalação do utilitário.</summary>
    public static string PastaInstalacaoUtilitario => Path.Combine(ProgramFiles, PastaMarca);
}

/// <summary>
/// Properties bind to the camelCase JSON keys. Missing string keys keep their empty defaults, and
/// an empty UrlUpdate makes the update check stop before any request.
/// </summary>
public class VersionInfo
{
    [JsonPropertyName("produto")] public string Produto { get; set; } = "";
    [JsonPropertyName("versao")] public string Versao { get; set; } = "";
    [JsonPropertyName("canal")] public string Canal { get; set; } = "";
    [JsonPropertyName("modoDemo")] public bool ModoDemo { get; set; }
    [JsonPropertyName("dataExpiracao")] public string DataExpiracao { get; set; } = "";
    [JsonPropertyName("autocadAlvos")] public List<string> AutocadAlvos { get; set; } = new();
    [JsonPropertyName("sha256Dll")] public string Sha256Dll { get; set; } = "";
    [JsonPropertyName("urlUpdate")] public string UrlUpdate { get; set; } = "";
}

/// <summary>
/// Same key style as VersionInfo. ResultadoChecagem carries one of these as its Manifest.
/// </summary>
public class UpdateManifest
{
    [JsonPropertyName("produto")] public string Produto { get; set; } = "";
    [JsonPropertyName("versao")] public string Versao { get; set; } = "";
    [JsonPropertyName("canal")] public string Canal { get; set; } = "";
    [JsonPropertyName("notas")] public string Notas { get; set; } = "";
    [JsonPropertyName("arquivoPacote")] public string ArquivoPacote { get; set; } = "";
    [JsonPropertyName("sha256Pacote")] public string Sha256Pacote { get; set; } = "";
    [JsonPropertyName("urlPacote")] public string UrlPacote { get; set; } = "";
}
