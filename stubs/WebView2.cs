// Stand-in do runtime do Microsoft Edge WebView2, que só existe no Windows: só o que o MainForm
// chama, nos mesmos namespaces e tipos. O "browser" roda no próprio processo e a página é a entrada
// e a saída padrão, um evento por linha (veja o README).
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException(string mensagem) : Exception(mensagem);

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The extra browser arguments are ignored in this stub, while the real runtime passes them
        /// to the browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        // como o runtime de verdade, WEBVIEW2_BROWSER_EXECUTABLE_FOLDER diz onde está o browser
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            var pasta = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(pasta) && !Directory.Exists(pasta))
                throw new WebView2RuntimeNotFoundException("nenhum runtime do WebView2 em " + pasta);
            if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; } = "";
        public string WebMessageAsJson { get; internal set; } = "";
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        private string _pagina = "about:blank";

        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>
        /// The real runtime reports the id of its separate browser process, while here it is the
        /// host's own process.
        /// </summary>
        public uint BrowserProcessId { get; } = (uint)Process.GetCurrentProcess().Id; // o browser roda aqui dentro
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

        // cada linha da entrada vira um evento da página, levantado na thread da janela
        internal CoreWebView2(Control janela) => new Thread(() =>
        {
            for (string? linha; (linha = Console.ReadLine()) is not null;)
            {
                var partes = linha.Split(new[] { ' ' }, 2);
                janela.BeginInvoke(new Action(() => Evento(partes[0], partes.Length > 1 ? partes[1] : "")));
            }
        }) { IsBackground = true }.Start();

        private void Evento(string tipo, string valor)
        {
            switch (tipo)
            {
                case "mensagem":
                    WebMessageReceived?.Invoke(this, new() { Source = _pagina, WebMessageAsJson = valor });
                    break;
                case "navegar":
                    Navigate(valor);
                    break;
                case "janela":
                    NewWindowRequested?.Invoke(this, new() { Uri = valor });
                    break;
                case "permissao":
                    Enum.TryParse(valor, out CoreWebView2PermissionKind tipoPermissao);
                    var pedido = new CoreWebView2PermissionRequestedEventArgs { Uri = _pagina, PermissionKind = tipoPermissao };
                    PermissionRequested?.Invoke(this, pedido);
                    Console.WriteLine($"permissao {valor} {pedido.State}");
                    break;
            }
        }

        public void Navigate(string uri)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel) return;
            _pagina = uri;
            Console.WriteLine("navegou " + uri);
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Console.WriteLine("script " + javaScript);
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// The real runtime delivers the message to the page's script, while this stub only prints
        /// it to standard output.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine("mensagem " + webMessageAsJson);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // o controle é um painel liso na cor de fundo; a página é a entrada e a saída padrão
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // The environment argument is ignored here, while the real control creates its browser
            // with it.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
