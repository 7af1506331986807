/*
 * Serves files from a local HTTP server on a free loopback port and launches the app's start
 * script with that URL, redirecting stdin and stdout so a test can act as the page. Each request
 * path is recorded in Pedidos and answered from Arquivos, or with 404. Output lines go into a
 * blocking queue that Espera consumes. Dispose kills the process tree, stops the server and
 * deletes the temporary home.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CallDosCria.Tests;

// O CallDosCria de verdade, iniciado pelo stubs/calldoscria no Xvfb, contra um servidor local do
// teste; o teste faz o papel da página: escreve eventos na entrada e lê a saída.
sealed class Programa : IDisposable
{
    /// <summary>
    /// Four levels up from the build output (e.g. tests/bin/Debug/&lt;framework&gt;/) gives the
    /// repository root.
    /// </summary>
    public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    public readonly Dictionary<string, byte[]> Arquivos = new() { ["/"] = "<p>sala</p>"u8.ToArray() };
    public readonly ConcurrentQueue<string> Pedidos = new();
    public readonly string Url, Home = Directory.CreateTempSubdirectory().FullName;
    public Process Processo = null!;
    private readonly BlockingCollection<string> _saida = new();
    private readonly HttpListener _servidor = new();

    public Programa()
    {
        // Binding port 0 lets the OS pick a free port, which is then released for HttpListener to
        // claim.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)livre.LocalEndpoint).Port}/";
        livre.Stop();
        _servidor.Prefixes.Add(Url);
        _servidor.Start();
        Task.Run(async () =>
        {
            while (_servidor.IsListening)
            {
                var c = await _servidor.GetContextAsync();
                Pedidos.Enqueue(c.Request.Url!.AbsolutePath);
                if (Arquivos.TryGetValue(c.Request.Url.AbsolutePath, out var corpo)) c.Response.OutputStream.Write(corpo);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
    }

    public Programa Iniciar(params (string, string)[] ambiente)
    {
        var info = new ProcessStartInfo(Path.Combine(Raiz, "stubs/calldoscria"), Url)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["HOME"] = Home, ["TMPDIR"] = Home, ["BROWSER"] = "echo", ["XDG_DATA_HOME"] = null },
        };
        // Caller pairs are applied last, so they override these defaults.
        foreach (var (nome, valor) in ambiente) info.Environment[nome] = valor;
        Processo = Process.Start(info)!;
        // The handler is attached before BeginOutputReadLine, so no line is missed.
        Processo.OutputDataReceived += (_, e) => { if (e.Data is not null) _saida.Add(e.Data); };
        Processo.BeginOutputReadLine();
        return this;
    }

    public void Escreve(string linha) => Processo.StandardInput.WriteLine(linha);

    // a próxima linha da saída que começa assim (as de antes são descartadas), ou null se não vier
    public string? Espera(string inicio, int ms = 20000)
    {
        var fim = DateTime.Now.AddMilliseconds(ms);
        // The remaining time is recomputed on each pass and clamped at 0; every non-matching line
        // taken is dropped for good.
        while (_saida.TryTake(out var linha, Math.Max(0, (int)(fim - DateTime.Now).TotalMilliseconds)))
            if (linha.StartsWith(inicio)) return linha;
        return null;
    }

    public static string X(string argumentos)
    {
        using var xdotool = Process.Start(new ProcessStartInfo("xdotool", argumentos) { RedirectStandardOutput = true })!;
        var saida = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return saida;
    }

    /// <summary>
    /// Polls every 100 ms; the condition is checked at least once even when ms is 0.
    /// </summary>
    public static bool Ate(Func<bool> condicao, int ms = 20000)
    {
        for (var fim = DateTime.Now.AddMilliseconds(ms); !condicao(); Thread.Sleep(100))
            if (DateTime.Now > fim) return false;
        return true;
    }

    public void Dispose()
    {
        // Kill(true) also ends the children the launcher script started.
        if (Processo is { HasExited: false }) Processo.Kill(true);
        _servidor.Stop();
        Directory.Delete(Home, true);
    }
}
