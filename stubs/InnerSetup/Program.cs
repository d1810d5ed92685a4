// Stand-in do setup interno Inno Setup (SolraLixSetup.inner.exe) que o instalador ElbeZo
// embute e roda em silêncio. O instalador real é outro produto e não está neste projeto: este
// instala o ProjetoEletrico.bundle para o usuário atual (sem elevação), com um DLL de marcação.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

var opcoes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
foreach (var a in args)
{
    // /NOME=valor, com ou sem aspas no valor; /VERYSILENT e afins não têm valor.
    var i = a.IndexOf('=');
    if (a.StartsWith('/') && i > 0) opcoes[a[1..i]] = a[(i + 1)..].Trim('"');
}
string Opcao(string nome, string padrao) => opcoes.TryGetValue(nome, out var v) && v.Length > 0 ? v : padrao;

var log = Opcao("LOG", Path.Combine(Path.GetTempPath(), "dravonex_setup.log"));
void Log(string msg) => File.AppendAllText(log, $"{DateTime.Now:o}  {msg}\n");

try
{
    var alvos = Opcao("Alvos", "2025-2026").Split('-', StringSplitOptions.RemoveEmptyEntries);
    string sMin = Opcao("SMin", "R25.0"), sMax = Opcao("SMax", "R25.1");

    using var recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("build.json")!;
    var build = JsonNode.Parse(recurso)!;

    Log($"Setup interno: /DIR={Opcao("DIR", "")} /Alvos={string.Join("-", alvos)} /SMin={sMin} /SMax={sMax}");
    var bundle = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Autodesk", "ApplicationPlugins", "ProjetoEletrico.bundle");
    Directory.CreateDirectory(Path.Combine(bundle, "Contents"));

    var versao = new JsonObject
    {
        ["versao"] = (string?)build["versao"],
        ["canal"] = (string?)build["canal"],
        ["autocadAlvos"] = new JsonArray(alvos.Select(a => (JsonNode?)a).ToArray()),
    };
    File.WriteAllText(Path.Combine(bundle, "version.json"), versao.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    File.WriteAllText(Path.Combine(bundle, "PackageContents.xml"),
        $"""
        <?xml version="1.0" encoding="utf-8"?>
        <ApplicationPackage SchemaVersion="1.0" Name="ProjetoEletrico" AppVersion="{versao["versao"]}">
          <Components>
            <RuntimeRequirements OS="Win64" Platform="AutoCAD" SeriesMin="{sMin}" SeriesMax="{sMax}" />
            <ComponentEntry AppName="ProjetoEletrico" ModuleName="./Contents/ProjetoEletricoAutoCAD.dll" LoadOnAutoCADStartup="True" />
          </Components>
        </ApplicationPackage>
        """);

    // O plugin em si é outro produto: aqui fica só um arquivo de marcação no lugar do DLL.
    File.WriteAllText(Path.Combine(bundle, "Contents", "ProjetoEletricoAutoCAD.dll"), "stand-in\n");

    Log("Plugin instalado em " + bundle);
    return 0;
}
catch (Exception ex)
{
    try { Log("Falhou: " + ex.Message); } catch { }
    Console.Error.WriteLine(ex.Message);
    return 1;
}
