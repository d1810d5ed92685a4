/*
 * Reads build metadata from the first embedded resource whose name ends in build.json, and falls
 * back to built-in defaults when that resource is missing, unreadable or not valid JSON.
 * Properties absent from the JSON keep their default values.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeZo.Services;

/// <summary>
/// Lê o build.json embutido no instalador, com a versão e os alvos que este instalador cobre.
/// </summary>
public class BuildMeta
{
    [JsonPropertyName("versao")] public string Versao { get; set; } = "0.0.0";
    [JsonPropertyName("canal")]  public string Canal  { get; set; } = "Beta";
    /// <summary>
    /// Years this build supports; MainWindow passes them to AutoCadDetect.Detectar.
    /// </summary>
    [JsonPropertyName("alvos")]  public string[] Alvos { get; set; } = { "2025", "2026" };

    public static BuildMeta Carregar()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var r in asm.GetManifestResourceNames())
            {
                if (r.EndsWith("build.json", StringComparison.OrdinalIgnoreCase))
                {
                    using var fs = asm.GetManifestResourceStream(r);
                    if (fs == null) continue;
                    using var reader = new StreamReader(fs);
                    // A JSON null literal deserializes to null, hence the fallback to defaults.
                    return JsonSerializer.Deserialize<BuildMeta>(reader.ReadToEnd()) ?? new BuildMeta();
                }
            }
        }
        catch { }
        return new BuildMeta();
    }
}
