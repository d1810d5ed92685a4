/*
 * Reads the plugin's version.json from whichever ApplicationPlugins folder holds the bundle. A
 * missing file, invalid JSON or a JSON null all yield null.
 */
using System.IO;
using System.Text.Json;

namespace ZalviTia.Services;

public static class Installed
{
    public static bool EstaInstalado => Directory.Exists(Paths.BundleInstalado);

    public static VersionInfo? LerVersao()
    {
        try
        {
            if (!File.Exists(Paths.VersionJson)) return null;
            return JsonSerializer.Deserialize<VersionInfo>(File.ReadAllText(Paths.VersionJson));
        }
        catch { return null; }
    }
}
