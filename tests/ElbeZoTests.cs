/*
 * Checks two ElbeZo services against files a build produces. BuildMeta must agree, field by field,
 * with the build.json copied beside the test assembly. InstalledInfo must read the bundle's
 * version.json inside a throwaway Ambiente.
 */
using System.Text.Json;
using ElbeZo.Services;

namespace Tests;

public class ElbeZoTests
{
    [Fact]
    public void BuildMeta_le_o_build_json_embutido()
    {
        var arquivo = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "build.json"))).RootElement;
        var meta = BuildMeta.Carregar();

        // Rules out the 0.0.0 value, so the matches below cannot pass just because that value was
        // returned.
        Assert.NotEqual("0.0.0", meta.Versao);
        Assert.Equal(arquivo.GetProperty("versao").GetString(), meta.Versao);
        Assert.Equal(arquivo.GetProperty("canal").GetString(), meta.Canal);
        Assert.Equal(arquivo.GetProperty("alvos").EnumerateArray().Select(a => a.GetString()), meta.Alvos);
    }

    [Fact]
    public void InstalledInfo_le_a_instalacao_e_ignora_version_json_invalido()
    {
        using var amb = new Ambiente();
        // A fresh Ambiente has no bundle yet, so there is nothing to read.
        Assert.Null(InstalledInfo.Ler());

        amb.Instalar("""{ "versao": "1.2.3", "canal": "Release" }""");
        var info = InstalledInfo.Ler();
        Assert.Equal(("1.2.3", "Release"), (info?.Versao, info?.Canal));

        // Each Instalar overwrites the same version.json. A whitespace-only versao, like the
        // unparseable text below, is treated as no installation.
        amb.Instalar("""{ "versao": " ", "canal": "Beta" }""");
        Assert.Null(InstalledInfo.Ler());

        amb.Instalar("{ quebrado");
        Assert.Null(InstalledInfo.Ler());
    }
}
