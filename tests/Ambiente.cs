using System.Net;
using System.Net.Sockets;
using System.Text;

// Os testes mudam variáveis de ambiente e a pasta atual: nenhum roda em paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Pastas novas para ApplicationData (XDG_CONFIG_HOME), TEMP (TMPDIR) e a pasta atual, onde a
/// raiz de Program Files cai nesta máquina. Dispose põe tudo de volta.
/// </summary>
sealed class Ambiente : IDisposable
{
    readonly string _raiz = Directory.CreateTempSubdirectory("solralix_").FullName;
    readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string? _tmp = Environment.GetEnvironmentVariable("TMPDIR");
    readonly string _cwd = Environment.CurrentDirectory;

    public string AppData => Path.Combine(_raiz, "config");
    public string Temp => Path.Combine(_raiz, "tmp");
    public string Atual => Path.Combine(_raiz, "atual");
    public string Bundle => Path.Combine(AppData, "Autodesk", "ApplicationPlugins", "ProjetoEletrico.bundle");

    public Ambiente()
    {
        foreach (var d in new[] { AppData, Temp, Atual }) Directory.CreateDirectory(d);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
        Environment.CurrentDirectory = Atual;
    }

    /// <summary>Grava o version.json de um bundle instalado em ApplicationData.</summary>
    public void Instalar(string versionJson)
    {
        Directory.CreateDirectory(Bundle);
        File.WriteAllText(Path.Combine(Bundle, "version.json"), versionJson);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _cwd;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        Environment.SetEnvironmentVariable("TMPDIR", _tmp);
        Directory.Delete(_raiz, true);
    }
}

/// <summary>Uma pasta web em 127.0.0.1, numa porta livre: caminho → conteúdo, o resto é 404.</summary>
sealed class PastaWeb : IDisposable
{
    readonly HttpListener _http = new();
    public string Url { get; }

    public PastaWeb(params (string Caminho, byte[] Corpo)[] arquivos)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        _http.Prefixes.Add(Url);
        _http.Start();
        var mapa = arquivos.ToDictionary(a => a.Caminho, a => a.Corpo);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { return; }
                var achou = mapa.TryGetValue(ctx.Request.Url!.AbsolutePath, out var corpo);
                ctx.Response.StatusCode = achou ? 200 : 404;
                if (achou) await ctx.Response.OutputStream.WriteAsync(corpo);
                ctx.Response.Close();
            }
        });
    }

    public static byte[] Texto(string s) => Encoding.UTF8.GetBytes(s);

    public void Dispose() => _http.Close();
}
