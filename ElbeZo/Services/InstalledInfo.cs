using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElbeZo.Services;

/// <summary>
/// Le o arquivo de metadados do plug-in instalado:
///   &lt;pasta&gt;\Autodesk\ApplicationPlugins\ProjetoEletrico.bundle\version.json
///
/// Serve para o Instalador saber qual versão está instalada.
/// </summary>
public static class InstalledInfo
{
    public class Info
    {
        [JsonPropertyName("versao")]
        public string Versao { get; set; } = "";

        [JsonPropertyName("canal")]
        public string Canal { get; set; } = "";
    }

    private const string Bundle = "ProjetoEletrico.bundle";

    /// <summary>
    /// Tenta encontrar o version.json do bundle em ProgramFiles/ProgramData/ApplicationData.
    /// Retorna null se não encontrar nenhum (= plug-in não instalado).
    /// </summary>
    public static Info? Ler()
    {
        // The first readable match wins, so a ProgramFiles install hides copies in ProgramData or
        // the user's folder.
        string[] candidatos =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        };

        foreach (var raiz in candidatos)
        {
            var arquivo = Path.Combine(raiz, "Autodesk", "ApplicationPlugins", Bundle, "version.json");
            if (!File.Exists(arquivo)) continue;
            try
            {
                // Default options match "versao" and "canal" case-sensitively, and a literal JSON
                // null gives null.
                var info = JsonSerializer.Deserialize<Info>(File.ReadAllText(arquivo));
                // A file that parses but has a blank versao counts as missing, and the search
                // moves on to the next folder.
                if (info is not null && !string.IsNullOrWhiteSpace(info.Versao))
                    return info;
            }
            catch
            {
                // arquivo corrompido: ignora e tenta o próximo candidato
            }
        }
        return null;
    }
}
