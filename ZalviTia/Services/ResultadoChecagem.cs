/*
 * Holds an update check outcome: the manifest, the installed and available versions, release notes
 * and a message for display.
 */
namespace ZalviTia.Services;

public class ResultadoChecagem
{
    public bool TemNova { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public string VersaoInstalada { get; set; } = "";
    public string VersaoDisponivel { get; set; } = "";
    public string Notas { get; set; } = "";
    public string Mensagem { get; set; } = "";
}
