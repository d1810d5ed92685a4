/*
 * Exercises ZalviTia's update and removal services against a temporary Ambiente and local PastaWeb
 * servers. The tests cover numeric version comparison, reading the installed bundle, finding a
 * newer installer in a web folder, checking a remote manifest, downloading and applying a .argoupd
 * zip, and purging runtime traces. Tests that need an installed bundle write Instalado first, and
 * the update checks compare published versions against its 1.9.0.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using ZalviTia.Services;

namespace Tests;

public class ZalviTiaTests
{
    /// <summary>
    /// Installed bundle at 1.9.0 on the Beta channel, with every field that LerVersao is expected
    /// to return.
    /// </summary>
    const string Instalado = """
        { "versao": "1.9.0", "canal": "Beta", "modoDemo": true, "dataExpiracao": "2027-01-31",
          "autocadAlvos": ["2025", "2026"], "urlUpdate": "http://exemplo/pasta/" }
        """;

    [Fact]
    public void VersaoCompare_compara_parte_a_parte_como_numero()
    {
        // Parts compare as numbers, and 10 > 9, so "1.10" is newer even though it sorts lower as
        // text.
        Assert.True(VersaoCompare.Comparar("1.10", "1.9") > 0);
        Assert.True(VersaoCompare.Comparar("1.9", "1.10") < 0);
        // Missing trailing parts count as zero.
        Assert.Equal(0, VersaoCompare.Comparar("1.2", "1.2.0"));
        // A non-numeric part like "x" compares as 0, so "1.x" equals "1.0" and is below "1.1".
        Assert.Equal(0, VersaoCompare.Comparar("1.x", "1.0"));
        Assert.True(VersaoCompare.Comparar("1.x", "1.1") < 0);
    }

    [Fact]
    public void Installed_le_a_versao_do_bundle_instalado()
    {
        using var amb = new Ambiente();
        Assert.Null(Installed.LerVersao());

        amb.Instalar(Instalado);
        var v = Installed.LerVersao()!;
        Assert.Equal(("1.9.0", "Beta", true, "2027-01-31", "http://exemplo/pasta/"),
            (v.Versao, v.Canal, v.ModoDemo, v.DataExpiracao, v.UrlUpdate));
        Assert.Equal(new[] { "2025", "2026" }, v.AutocadAlvos);
    }

    [Fact]
    public async Task InstallerUpdate_acha_a_versao_publicada_na_pasta_web()
    {
        // First source is latest-<channel>.txt. Its trailing newline is dropped, and the installer
        // URL becomes folder + ElbeZo-<version>-<channel>.exe.
        using (var web = new PastaWeb(("/latest-beta.txt", PastaWeb.Texto("1.10.0\n"))))
        {
            var r = await InstallerUpdate.ChecarAsync(web.Url, "Beta", "1.9.0");
            Assert.True(r.TemNova);
            Assert.Equal(web.Url + "ElbeZo-1.10.0-Beta.exe", r.UrlExe);

            // An equal version is not reported as new.
            Assert.False((await InstallerUpdate.ChecarAsync(web.Url, "Beta", "1.10.0")).TemNova);
        }

        // With no latest file, the folder listing is read instead. The test expects 1.10.0 to win
        // over 1.2.0 numerically and the Release entry to be ignored for the Beta channel.
        var listagem = """
            <a href="ElbeZo-1.2.0-Beta.exe">ElbeZo-1.2.0-Beta.exe</a>
            <a href="ElbeZo-1.10.0-Beta.exe">ElbeZo-1.10.0-Beta.exe</a>
            <a href="ElbeZo-2.0.0-Release.exe">ElbeZo-2.0.0-Release.exe</a>
            """;
        using (var web = new PastaWeb(("/", PastaWeb.Texto(listagem))))
        {
            var r = await InstallerUpdate.ChecarAsync(web.Url, "Beta", "1.9.0");
            Assert.Equal(("1.10.0", true), (r.VersaoDisponivel, r.TemNova));
        }

        // Every path returns 404 here, and the message names the missing latest-beta.txt.
        using (var web = new PastaWeb())
        {
            var r = await InstallerUpdate.ChecarAsync(web.Url, "Beta", "1.9.0");
            Assert.False(r.TemNova);
            Assert.Contains("latest-beta.txt", r.Mensagem);
        }

        // A blank folder URL returns a fixed message before any request is made.
        Assert.Equal("Nenhuma pasta de atualização cadastrada nesta versão.",
            (await InstallerUpdate.ChecarAsync(" ", "Beta", "1.9.0")).Mensagem);
    }

    [Fact]
    public async Task InstallerUpdate_baixa_o_instalador_para_o_TEMP()
    {
        // Ambiente points TMPDIR at amb.Temp, so the download lands there.
        using var amb = new Ambiente();
        var exe = new byte[] { 0x4D, 0x5A, 1, 2, 3 };
        using var web = new PastaWeb(("/ElbeZo-1.10.0-Beta.exe", exe));

        // Abrir o .exe é o shell do Windows, que não existe aqui.
        await Assert.ThrowsAsync<Win32Exception>(() => InstallerUpdate.BaixarEExecutarAsync(web.Url + "ElbeZo-1.10.0-Beta.exe", _ => { }));
        // The file is written before the launch throws, so its bytes can still be checked.
        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(amb.Temp, "ElbeZo-1.10.0-Beta.exe")));
    }

    [Fact]
    public async Task UpdateService_checa_o_manifesto_remoto()
    {
        // The installed 1.9.0 is what the manifest's 1.10.0 is compared against.
        using var amb = new Ambiente();
        amb.Instalar(Instalado);
        using var web = new PastaWeb(
            ("/manifesto.json", PastaWeb.Texto("""{ "versao": "1.10.0", "notas": "Correções." }""")),
            ("/vazio.json", PastaWeb.Texto("""{ "notas": "sem versão" }""")));

        var r = await UpdateService.ChecarPorUrlAsync(web.Url + "manifesto.json");
        Assert.Equal((true, "1.10.0", "Correções."), (r.TemNova, r.VersaoDisponivel, r.Notas));

        // A manifest without versao counts as invalid.
        Assert.Equal("O manifesto remoto está vazio ou inválido.",
            (await UpdateService.ChecarPorUrlAsync(web.Url + "vazio.json")).Mensagem);
        Assert.Equal("Nenhuma URL de atualização cadastrada nesta versão.",
            (await UpdateService.ChecarPorUrlAsync("")).Mensagem);
    }

    [Fact]
    public async Task UpdateService_aplica_o_pacote_na_pasta_instalada_e_recusa_pacote_ruim()
    {
        using var amb = new Ambiente();
        amb.Instalar(Instalado);
        // Valid layout: a zip holding ProjetoEletrico.bundle/version.json.
        var pacote = Pacote("ProjetoEletrico.bundle/", """{ "versao": "1.10.0" }""");
        using var web = new PastaWeb(("/p.argoupd", pacote));
        // A hash of "00" cannot match, so the apply below throws and the installed version must
        // stay at 1.9.0.
        var manifesto = new UpdateManifest { UrlPacote = web.Url + "p.argoupd", Sha256Pacote = "00" };

        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.BaixarEAplicarAsync(manifesto, _ => { }));
        Assert.Equal("1.9.0", Installed.LerVersao()?.Versao);

        // A package without the ProjetoEletrico.bundle folder is refused, and the installation is
        // left untouched.
        var semBundle = Path.Combine(amb.Temp, "sem.argoupd");
        File.WriteAllBytes(semBundle, Pacote("Outra.bundle/", "{}"));
        Assert.Throws<InvalidOperationException>(() => UpdateService.AplicarPacote(semBundle, _ => { }));
        Assert.Equal("1.9.0", Installed.LerVersao()?.Versao);

        // Convert.ToHexString gives the real digest as uppercase hex.
        manifesto.Sha256Pacote = Convert.ToHexString(SHA256.HashData(pacote));
        // O nome do pacote vale só como nome de arquivo, dentro da pasta do download.
        manifesto.ArquivoPacote = "1.10.0/p.argoupd";
        Assert.Equal("1.10.0", await UpdateService.BaixarEAplicarAsync(manifesto, _ => { }));
        Assert.Contains("1.10.0", File.ReadAllText(Path.Combine(amb.Bundle, "version.json")));
        // Exactly one folder remains in ApplicationPlugins, so no temporary or backup copy is left
        // beside the bundle.
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(amb.Bundle)!));
        // Nothing is written under the current directory, which Ambiente points at Atual.
        Assert.False(Directory.Exists(Path.Combine(amb.Atual, "Autodesk")));
    }

    [Fact]
    public void Purge_remove_plugin_preferencias_e_logs()
    {
        using var amb = new Ambiente();
        amb.Instalar(Instalado);
        Directory.CreateDirectory(Path.Combine(amb.AppData, "SolraLix"));
        Directory.CreateDirectory(Path.Combine(amb.Temp, "SolraLix"));

        var log = new List<string>();
        Uninstaller.PurgarRastrosRuntime(log.Add);
        Assert.False(Directory.Exists(amb.Bundle));
        Assert.False(Directory.Exists(Path.Combine(amb.AppData, "SolraLix")));
        Assert.False(Directory.Exists(Path.Combine(amb.Temp, "SolraLix")));
        // Three removals are logged: the bundle and both SolraLix folders.
        Assert.Equal(3, log.Count(l => l.StartsWith("Removido")));

        log.Clear();
        Uninstaller.PurgarRastrosRuntime(log.Add);
        // Só a falha do registro, que não existe nesta máquina, volta ao log.
        Assert.DoesNotContain(log, l => !l.StartsWith("Falha ao remover registro"));
    }

    /// <summary>Um .argoupd: zip com a pasta dada e seu version.json.</summary>
    static byte[] Pacote(string pasta, string versionJson)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry(pasta + "version.json").Open()))
            w.Write(versionJson);
        // ToArray runs only after the ZipArchive is disposed, since disposal writes the archive's
        // closing records; the bytes would be an incomplete zip before that.
        return ms.ToArray();
    }
}
