/*
 * Runs the real app against Programa and checks, through the lines it prints, startup navigation
 * and profile folder, the missing-runtime dialog, external links handed to the system browser,
 * permissions, refusal of window audio capture, global push-to-talk, and the update check. Each
 * test starts its own Programa, writes page events to stdin and waits for matching output. Because
 * Espera discards non-matching lines, each assertion depends on the order in which the app prints.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // um Xvfb e um teclado pra todos

namespace CallDosCria.Tests;

public class ProgramaTests
{
    /// <summary>
    /// 99.0.0 is above the 1.0.0 the app reports at startup, so this response triggers an update;
    /// the url is a path on the test server.
    /// </summary>
    private const string Versao = "{\"versao\":\"99.0.0\",\"url\":\"/app/instalador.exe\"}";

    [Fact]
    public void AbreOServidorComOPerfilEAVersao()
    {
        using var p = new Programa().Iniciar();
        Assert.StartsWith("script window.callDosCriaApp = { versao: '1.0.0'", p.Espera("script"));
        Assert.Equal("navegou " + p.Url, p.Espera("navegou"));
        Assert.True(Directory.Exists(Path.Combine(p.Home, ".local/share/CallDosCria/WebView2")));
    }

    [Fact]
    public void SemRuntimeAvisaEFecha()
    {
        using var p = new Programa().Iniciar(("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nao/existe"));
        // Waits for a visible window titled exactly CallDosCria, the error dialog, before pressing
        // Return on it.
        Assert.True(Programa.Ate(() => Programa.X("search --onlyvisible --name ^CallDosCria$") != ""));
        Programa.X("key Return"); // o OK da mensagem
        Assert.True(p.Processo.WaitForExit(20000));
        // With 0 ms, only lines already queued are checked, so this proves no navigation happened.
        Assert.Null(p.Espera("navegou", 0));
    }

    [Fact]
    public void PaginaDeForaVaiProNavegadorDoSistema()
    {
        using var p = new Programa().Iniciar();
        p.Espera("navegou");
        p.Escreve("navegar https://example.com/fora");
        p.Escreve("janela https://example.com/janela");
        p.Escreve("navegar " + p.Url + "sala");
        Assert.Equal("navegou " + p.Url + "sala", p.Espera("navegou"));
        var abertas = new[] { p.Espera("https://"), p.Espera("https://") }; // o BROWSER=echo do xdg-open
        // Sorted because the two browser launches can print in either order.
        Assert.Equal(new[] { "https://example.com/fora", "https://example.com/janela" }, abertas.Order());
    }

    [Fact]
    public void MicrofoneLiberadoSemPerguntarEMaisNada()
    {
        using var p = new Programa().Iniciar();
        p.Espera("navegou");
        p.Escreve("permissao Microphone");
        // Microphone requests come back Allow, while camera requests are left at Default.
        Assert.Equal("permissao Microphone Allow", p.Espera("permissao"));
        p.Escreve("permissao Camera");
        Assert.Equal("permissao Camera Default", p.Espera("permissao"));
    }

    [Fact]
    public void AudioDaTelaRecusaJanelaQueNaoExisteEAPropria()
    {
        using var p = new Programa().Iniciar();
        p.Espera("navegou");
        p.Escreve("mensagem {\"type\":\"tela-audio-iniciar\",\"modo\":\"janela\",\"janela\":0}");
        Assert.Equal("mensagem {\"type\":\"tela-audio-erro\",\"mensagem\":\"janela n\\u00E3o encontrada\"}", p.Espera("mensagem"));
        // The first id from the search is the app's own window.
        var propria = Programa.X("search --onlyvisible --name ^CallDosCria$").Split('\n')[0];
        p.Escreve("mensagem {\"type\":\"tela-audio-iniciar\",\"modo\":\"janela\",\"janela\":" + propria + "}");
        Assert.StartsWith("mensagem {\"type\":\"tela-audio-erro\",\"mensagem\":\"a janela do CallDosCria n", p.Espera("mensagem"));
    }

    [Fact]
    public void PttGlobalAvisaDescidaESubidaDaTeclaEDoBotao()
    {
        using var p = new Programa().Iniciar();
        p.Espera("navegou");
        p.Escreve("mensagem {\"type\":\"ptt-config\",\"vk\":17}"); // VK_CONTROL: vale o Control da esquerda
        Assert.True(Ptt(p, "key", "Control_L"));
        p.Escreve("mensagem {\"type\":\"ptt-config\",\"vk\":6}"); // VK_XBUTTON2: o botão 9 do X
        Assert.True(Ptt(p, "mouse", "9"));
        // vk 0 turns push-to-talk off.
        p.Escreve("mensagem {\"type\":\"ptt-config\",\"vk\":0}");
        p.Escreve("permissao Camera"); // a resposta diz que a mensagem anterior já passou
        p.Espera("permissao");
        Programa.X("keydown Control_L");
        Programa.X("keyup Control_L");
        // Silence for 1.5 s after a real Control press shows the hook no longer reports.
        Assert.Null(p.Espera("mensagem", 1500));
    }

    // aperta e solta até o hook estar ouvindo; true se a página soube das duas coisas
    private static bool Ptt(Programa p, string tipo, string qual)
    {
        // Up to 20 tries with a 500 ms wait each, since the hook may not be installed yet; the
        // release is always sent so no key or button is left held.
        for (var i = 0; i < 20; i++)
        {
            Programa.X($"{tipo}down {qual}");
            var desceu = p.Espera("mensagem", 500);
            Programa.X($"{tipo}up {qual}");
            if (desceu is not null)
                return desceu == "mensagem {\"type\":\"ptt\",\"down\":true}" && p.Espera("mensagem") == "mensagem {\"type\":\"ptt\",\"down\":false}";
        }
        return false;
    }

    [Fact]
    public void VersaoNovaBaixaRodaOInstaladorEFecha()
    {
        using var p = new Programa();
        p.Arquivos["/app/versao"] = System.Text.Encoding.UTF8.GetBytes(Versao);
        p.Arquivos["/app/instalador.exe"] = File.ReadAllBytes(Path.Combine(Programa.Raiz, "stubs/servidor/app/instalador.exe"));
        p.Iniciar();
        // The installer prints this line with the app's pid once the app has exited; 60 s allows
        // for the download.
        Assert.StartsWith($"instalador: o processo {p.Processo.Id} saiu", p.Espera("instalador:", 60000));
        Assert.True(p.Processo.HasExited);
    }

    [Fact]
    public void MesmaVersaoNaoAtualiza()
    {
        using var p = new Programa();
        // The served versao file matches the app's own version.
        p.Arquivos["/app/versao"] = File.ReadAllBytes(Path.Combine(Programa.Raiz, "stubs/servidor/app/versao"));
        p.Iniciar();
        Assert.True(Programa.Ate(() => p.Pedidos.Contains("/app/versao")));
        // Gives a download time to show up in Pedidos before checking that none was requested.
        Thread.Sleep(1000);
        Assert.DoesNotContain("/app/instalador.exe", p.Pedidos);
        Assert.False(p.Processo.HasExited);
    }

    [Fact]
    public void DownloadQueFalhaDeixaAPaginaPedirDeNovo()
    {
        using var p = new Programa();
        p.Arquivos["/app/versao"] = System.Text.Encoding.UTF8.GetBytes(Versao); // e o instalador dá 404
        p.Iniciar();
        // The first, automatic download fails with 404; the page message below must cause a second
        // request without the app exiting.
        Assert.True(Programa.Ate(() => p.Pedidos.Contains("/app/instalador.exe")));
        p.Escreve("mensagem {\"type\":\"app-atualizar\"}");
        Assert.True(Programa.Ate(() => p.Pedidos.Count(c => c == "/app/instalador.exe") == 2));
        Assert.False(p.Processo.HasExited);
    }
}
