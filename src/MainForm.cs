/*
 * Hosts the server's page in a WebView2 inside one window and connects it to native features
 * through JSON web messages. InitAsync builds the browser, confines navigation and permissions to
 * the start address's scheme and authority, and routes page messages to capture, push-to-talk and
 * update handlers. Captured PCM arrives on another thread, is cut into fixed chunks under a lock
 * on _pending, and is posted back on the UI thread. The _paradas counter ties each asynchronous
 * capture start to the stop calls it must respect. Global low-level hooks report the chosen key's
 * press state back to the page.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using WinFormsWebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

namespace CallDosCria;

// Uma janela só, com o servidor do CallDosCria dentro de um WebView2 — sem barra de endereços,
// sem abas. Além de abrir a página, o app:
//
// 1) guarda o perfil do WebView2 (cookies, cache) em %LocalAppData%\CallDosCria\WebView2;
//
// 2) captura o áudio pro compartilhamento de tela — a máquina inteira menos o próprio WebView2,
//    ou só o processo dono da janela escolhida — e conversa com o front por mensagens;
//
// 3) escuta a tecla de PTT no sistema inteiro, mesmo com a janela fora de foco;
//
// 4) esconde a barra "está compartilhando" que o browser abre durante a captura;
//
// 5) pergunta ao servidor se tem versão nova e se atualiza sozinho.

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Worked value: 48000 samples/s × 0.02 s = 960 frames, × 2 channels × 2 bytes = 3840.
    /// </summary>
    private const int ChunkBytes = 3840; // 20 ms a 48 kHz estéreo 16 bits

    /// <summary>
    /// Base for IsOurs checks and for resolving the relative update endpoint and installer URLs.
    /// </summary>
    private readonly Uri _start;
    private readonly bool _devTools;
    private readonly string _dataDir;
    private readonly WinFormsWebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
    /// <summary>
    /// Holds the PCM bytes left over after whole chunks are sent; the capture thread and StopAudio
    /// both touch it, always under lock(_pending).
    /// </summary>
    private readonly MemoryStream _pending = new();
    /// <summary>
    /// The running capture, or null; only the UI thread assigns it, in StartAudioAsync and
    /// StopAudio.
    /// </summary>
    private ProcessLoopback? _loopback;
    private int _paradas; // cada StopAudio conta uma: captura pedida antes dela não vale mais
    private readonly Panel _updateBar;
    private readonly Label _updateText;
    private readonly Button _updateButton;
    /// <summary>
    /// Non-null once a newer version is known; it also stops CheckUpdateAsync from running a second
    /// time and registering a second click handler.
    /// </summary>
    private Uri? _pendingDownload;
    private readonly System.Windows.Forms.Timer _captureBarTimer = new() { Interval = 700 };
    /// <summary>
    /// Zero means push-to-talk is off; the hook procedures read it on every event, so changing it
    /// takes effect without reinstalling hooks.
    /// </summary>
    private int _pttVk;
    /// <summary>
    /// Last state sent to the page, so auto-repeat key-downs do not produce repeated messages.
    /// </summary>
    private bool _pttDown;
    /// <summary>
    /// Zero while no hook is installed; SetPtt tests it to decide whether hooks still need
    /// installing.
    /// </summary>
    private IntPtr _kbHook;
    private IntPtr _mouseHook;
    private readonly HookProc _kbProc;
    private readonly HookProc _mouseProc;

    /// <summary>
    /// Standard Win32 hook ids, mouse message ids and virtual-key codes used by the hook
    /// procedures.
    /// </summary>
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_MBUTTONUP = 0x0208;
    private const int WM_XBUTTONDOWN = 0x020B;
    private const int WM_XBUTTONUP = 0x020C;

    private const int VK_MBUTTON = 0x04;
    private const int VK_XBUTTON1 = 0x05;
    private const int VK_XBUTTON2 = 0x06;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LSHIFT = 0xA0;
    private const int VK_RSHIFT = 0xA1;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;
    private const int VK_LMENU = 0xA4;
    private const int VK_RMENU = 0xA5;

    private const int SW_HIDE = 0;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc enumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int cmd);

    public MainForm(Uri start, bool devTools, string? dataDir = null)
    {
        _start = start;
        _devTools = devTools;
        // An explicit dataDir overrides the default profile folder under local application data.
        _dataDir = dataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallDosCria", "WebView2");

        Text = "CallDosCria";
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(900, 600);
        BackColor = Color.Black;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // A barra de atualização fica escondida até o servidor anunciar uma versão nova do
        // CallDosCria — aí aparece no topo da janela e o clique baixa e roda o instalador.
        _updateBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(0x58, 0x65, 0xF2), Visible = false };
        _updateText = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0),
            Font = new Font("Segoe UI", 10F),
        };
        _updateButton = new Button
        {
            Dock = DockStyle.Right,
            Width = 150,
            Text = "Atualizar agora",
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(0x28, 0x28, 0x3C),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        };
        _updateButton.FlatAppearance.BorderSize = 0;
        _updateBar.Controls.Add(_updateText);
        _updateBar.Controls.Add(_updateButton);

        // The fill control goes in before the top bar; WinForms docks the last-added control
        // first, so the bar takes the top strip and the page fills what remains.
        Controls.Add(_web);
        Controls.Add(_updateBar);

        // The update check waits for InitAsync, so it starts only after the browser is created or
        // the window has closed.
        Load += async (_, _) =>
        {
            await InitAsync();
            if (!IsDisposed) await CheckUpdateAsync(automatico: true); // sem o runtime o InitAsync já fechou a janela
        };
        FormClosing += (_, _) =>
        {
            StopAudio();
            UnhookPtt();
        };

        // os delegates ficam em campos pra não serem coletados enquanto os hooks estão ativos
        _kbProc = KeyboardHook;
        _mouseProc = MouseHook;
    }

    private async Task InitAsync()
    {
        try
        {
            // The profile folder and the autoplay flag have to be set here; they apply when the
            // environment is created and cannot be changed on a running one.
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: _dataDir,
                options: new CoreWebView2EnvironmentOptions(
                    // deixa a página tocar áudio sem esperar um clique do usuário
                    additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required"));
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // sem o runtime do WebView2 não tem como abrir o servidor: avisa onde baixar e fecha
            MessageBox.Show(
                "Este PC não tem o Microsoft Edge WebView2, que o CallDosCria usa pra abrir o "
                + "servidor.\n\nInstale em: https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                "CallDosCria", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        var core = _web.CoreWebView2;
        // Developer tools and the default context menu come and go together with the devTools
        // flag.
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = _devTools;
        core.Settings.AreDefaultContextMenusEnabled = _devTools;

        // avisa o front que ele está dentro do app, com a versão e o que o app oferece
        // (áudio da tela e PTT global)
        await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.callDosCriaApp = { versao: '" + Application.ProductVersion + "', audioDaTela: true, pttGlobal: true };");

        core.PermissionRequested += OnPermissionRequested;

        core.NewWindowRequested += (_, e) =>
        {
            // Um link que abriria uma janela nova dentro do WebView, sem barra de endereços,
            // vai pro browser padrão da máquina no lugar.
            e.Handled = true;
            OpenExternal(e.Uri);
        };

        core.NavigationStarting += (_, e) =>
        {
            // Qualquer página que não seja o nosso servidor vai pro browser de verdade — o WebView não vira browser.
            if (IsOurs(e.Uri))
            {
                // Any navigation within our own server, including a reload, also ends the running
                // capture.
                StopAudio(); // navegar pra outra página (inclusive recarregar) derruba a captura
                return;
            }

            // Cancelling before OpenExternal keeps the WebView on the current page while the
            // foreign address opens outside it.
            e.Cancel = true;
            OpenExternal(e.Uri);
        };

        core.WebMessageReceived += OnWebMessage;

        // Polls every 700 ms for the whole life of the window, because the sharing bar can appear
        // at any time during capture.
        _captureBarTimer.Tick += (_, _) => HideCaptureBar();
        _captureBarTimer.Start();

        core.Navigate(_start.ToString());
    }

    // § Atualização

    // Pergunta pro servidor do CallDosCria (/app/versao) e compara com a versão do assembly.
    // Se o servidor responde com algo maior, guarda o endereço do instalador e mostra a barra.
    //
    // automatico = true já baixa e instala na hora; o botão da barra faz o mesmo quando clicado.
    private async Task CheckUpdateAsync(bool automatico)
    {
        if (_pendingDownload is not null) return; // já baixando / já aguardando a troca

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Resolved against _start, so the path replaces the start address's path but keeps its
            // scheme and host.
            var json = await http.GetStringAsync(new Uri(_start, "/app/versao"));

            using var doc = JsonDocument.Parse(json);
            var servidor = Version.Parse(doc.RootElement.GetProperty("versao").GetString()!);
            var atual = typeof(Program).Assembly.GetName().Version!;
            // Version comparison goes field by field: for example, 1.2.10 is greater than 1.2.9,
            // so a server answering 1.2.10 to a 1.2.9 app moves on to the download.
            if (servidor <= atual) return;

            // The installer URL may be relative or absolute; a relative one resolves against the
            // start address.
            _pendingDownload = new Uri(_start, doc.RootElement.GetProperty("url").GetString()!);

            _updateText.Text = $"Nova versão do CallDosCria disponível ({servidor.ToString(3)}).";
            _updateButton.Click += async (_, _) => await UpdateAsync(_pendingDownload);
            _updateBar.Visible = true;

            if (automatico)
            {
                _updateText.Text = $"Atualizando o CallDosCria pra versão {servidor.ToString(3)}...";
                await UpdateAsync(_pendingDownload);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or KeyNotFoundException or FormatException or ArgumentException)
        {
            // sem internet, servidor parado, resposta fora do contrato: o app abre normal do mesmo jeito
        }
    }

    /// <summary>
    /// The button's Enabled state serves as the single-download lock for clicks, page messages and
    /// the automatic path alike.
    /// </summary>
    private async Task UpdateAsync(Uri download)
    {
        if (!_updateButton.Enabled) return; // segundo clique enquanto ainda baixa
        _updateButton.Enabled = false;

        // A fixed name in the temp folder, so each attempt overwrites the previous download.
        var target = Path.Combine(Path.GetTempPath(), "CallDosCria-atualizacao.exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead lets the body be streamed straight to disk instead of being
            // buffered in memory first.
            using var res = await http.GetAsync(download, HttpCompletionOption.ResponseHeadersRead);
            res.EnsureSuccessStatusCode();

            // Zero when the server sends no Content-Length; the percentage is then skipped rather
            // than divided by zero.
            var total = res.Content.Headers.ContentLength ?? 0;
            using var src = await res.Content.ReadAsStreamAsync();
            using (var dst = File.Create(target))
            {
                var buffer = new byte[80 * 1024];
                long feito = 0;
                int lido;
                while ((lido = await src.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await dst.WriteAsync(buffer, 0, lido);
                    feito += lido;
                    // Worked example: 4,000,000 of 16,000,000 bytes gives 4,000,000 × 100 /
                    // 16,000,000 = 25%.
                    if (total > 0) _updateText.Text = $"Baixando atualização... {feito * 100 / total}%";
                }
            }

            _updateText.Text = "Instalando atualização...";

            // The installer receives this process's id after --atualizar; UseShellExecute=false
            // starts the downloaded file directly.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target, $"--atualizar {System.Diagnostics.Process.GetCurrentProcess().Id}")
            {
                UseShellExecute = false,
            });
            Close(); // o FormClosing derruba o áudio e o PTT antes do instalador trocar o app
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or UnauthorizedAccessException)
        {
            _updateText.Text = "Não deu pra baixar a atualização agora. Tente de novo mais tarde.";
            // _pendingDownload stays set, so the button and the app-atualizar message both retry
            // the same URL.
            _updateButton.Enabled = true; // deixa tentar de novo: talvez tenha sido só a conexão no meio do caminho
        }
    }

    // só o nosso servidor (mesmo esquema e host do endereço inicial) ou about:
    private bool IsOurs(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u)
           && (u.Scheme == "about" || (u.Scheme == _start.Scheme && u.Authority.Equals(_start.Authority, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Only http and https addresses go to the default browser; other schemes and unparseable
    /// strings are dropped without notice.
    /// </summary>
    private static void OpenExternal(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return;
        if (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.ToString()) { UseShellExecute = true });
    }

    /// <summary>
    /// Permissions other than the microphone, and requests from foreign pages, are left in their
    /// default state.
    /// </summary>
    private void OnPermissionRequested(object? _, CoreWebView2PermissionRequestedEventArgs e)
    {
        // o microfone é liberado sem perguntar, mas só pras páginas do nosso servidor
        if (IsOurs(e.Uri) && e.PermissionKind == CoreWebView2PermissionKind.Microphone)
            e.State = CoreWebView2PermissionState.Allow;
    }

    private void OnWebMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Source is the sending document's address; the same check as for navigation applies.
        if (!IsOurs(e.Source)) return; // só aceita mensagens do nosso servidor

        string type;
        string? mode = null;
        long window = 0;
        int ptt = 0;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A missing "type" throws KeyNotFoundException, and a non-string value throws
            // InvalidOperationException; both are caught below and the message is ignored.
            type = root.GetProperty("type").GetString()!;
            if (root.TryGetProperty("modo", out var m)) mode = m.GetString();
            if (root.TryGetProperty("janela", out var janela) && janela.ValueKind == JsonValueKind.Number)
                window = janela.GetInt64();
            // Codes are accepted only in 1..254; anything else leaves ptt at 0, which SetPtt
            // treats as turning push-to-talk off.
            if (root.TryGetProperty("vk", out var vk) && vk.ValueKind == JsonValueKind.Number
                && vk.TryGetInt32(out var code) && code is > 0 and < 255)
                ptt = code;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return;
        }

        switch (type)
        {
            case "tela-audio-iniciar":
                // Fire-and-forget: StartAudioAsync reports its own outcome to the page as
                // tela-audio-ok or tela-audio-erro.
                _ = StartAudioAsync(mode, window);
                break;
            case "tela-audio-parar":
                StopAudio();
                break;
            case "ptt-config":
                SetPtt(ptt);
                break;
            case "app-atualizar":
                // A known download is started again; otherwise the server is asked first, and a
                // newer version is installed at once.
                if (_pendingDownload is not null) _ = UpdateAsync(_pendingDownload);
                else _ = CheckUpdateAsync(automatico: true); // ainda não sabe de versão nova: pergunta de novo
                break;
        }
    }

    private async Task StartAudioAsync(string? mode, long window)
    {
        StopAudio(); // uma captura por vez: compartilhar de novo substitui a anterior
        // Snapshots the stop counter after this method's own StopAudio; any later StopAudio
        // changes it and makes this attempt obsolete.
        var paradas = _paradas;

        try
        {
            int browserPid = (int)_web.CoreWebView2.BrowserProcessId;
            Func<ProcessLoopback> criar;

            if (mode == "janela")
            {
                // só o áudio do processo dono da janela escolhida; a janela do próprio app
                // (ou o browser dele) levaria a própria call de volta pro compartilhamento
                GetWindowThreadProcessId((IntPtr)window, out var pid);
                if (pid == 0)
                    throw new InvalidOperationException("janela não encontrada");
                if (pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id || pid == (uint)browserPid)
                    throw new InvalidOperationException("a janela do CallDosCria não leva áudio (seria a própria call)");
                criar = () => ProcessLoopback.StartIncluding((int)pid);
            }
            else
            {
                // o áudio da máquina inteira menos o do próprio WebView2
                criar = () => ProcessLoopback.StartExcluding(browserPid);
            }

            // Creating the capture runs on the thread pool so the UI thread stays responsive; the
            // continuation returns to the UI thread.
            var loopback = await Task.Run(criar);
            // Example: _paradas is 5 at the snapshot, the user stops while creation runs, so
            // _paradas becomes 6; the new capture is disposed and never attached.
            if (paradas != _paradas) { loopback.Dispose(); return; } // parou (ou navegou/começou outra) enquanto criava

            // The handler is attached only after the staleness check, so an abandoned capture
            // never feeds _pending.
            loopback.Data += OnPcm;
            _loopback = loopback;

            Post("{\"type\":\"tela-audio-ok\"}");
        }
        catch (Exception ex)
        {
            // Every failure, including the two window checks above, reaches the page as its
            // exception message.
            Post(JsonSerializer.Serialize(new { type = "tela-audio-erro", mensagem = ex.Message }));
        }
    }

    // Chega na thread da captura: junta com o que sobrou, manda pro front cada pedaço inteiro de
    // 20 ms (na thread da janela) e guarda o resto pra próxima leva.
    private void OnPcm(byte[] pcm)
    {
        var pedacos = new List<string>();
        lock (_pending)
        {
            _pending.Write(pcm, 0, pcm.Length);
            // Worked trace: 1000 leftover bytes plus 8000 new give 9000; two chunks (7680 bytes)
            // are encoded, and the remaining 1320 are written back for the next call.
            var tudo = _pending.ToArray();
            int feito = 0;
            for (; feito + ChunkBytes <= tudo.Length; feito += ChunkBytes)
                pedacos.Add(Convert.ToBase64String(tudo, feito, ChunkBytes));
            _pending.SetLength(0);
            _pending.Write(tudo, feito, tudo.Length - feito);
        }
        if (pedacos.Count > 0)
            BeginInvoke(new Action(() => pedacos.ForEach(p => Post("{\"type\":\"tela-audio-pcm\",\"pcm\":\"" + p + "\"}"))));
    }

    // O browser abre uma barra própria ("está compartilhando" / "is sharing") enquanto a tela
    // é capturada. Varre as janelas do processo do browser e esconde essa barra.
    private void HideCaptureBar()
    {
        if (_web.CoreWebView2 is null) return;

        // Only top-level windows of the browser process are checked, so other applications'
        // windows with similar titles are never hidden.
        var browserPid = _web.CoreWebView2.BrowserProcessId;
        EnumWindows((hWnd, _) =>
        {
            GetWindowThreadProcessId(hWnd, out var pid);
            if (pid != browserPid || !IsWindowVisible(hWnd)) return true;

            var titulo = new StringBuilder(256);
            // The title is cut to the 256-character buffer; the match relies only on the two
            // phrases appearing within it.
            GetWindowText(hWnd, titulo, titulo.Capacity);
            var texto = titulo.ToString();
            if (texto.Contains(" está compartilhando ") || texto.Contains(" is sharing "))
                ShowWindow(hWnd, SW_HIDE);
            return true;
        }, IntPtr.Zero);
    }

    // § PTT global
    //
    // O front manda a tecla configurada pro PTT (ptt-config). Com uma tecla definida, hooks de
    // teclado e mouse da máquina inteira (WH_KEYBOARD_LL/WH_MOUSE_LL) avisam o front quando ela
    // desce e sobe, sem engolir nada — funciona mesmo com o CallDosCria fora de foco.
    private void SetPtt(int vk)
    {
        _pttVk = vk;
        if (vk == 0)
        {
            UnhookPtt();
            return;
        }
        // Hooks are installed once for both keyboard and mouse; a failed install leaves the handle
        // at zero, so the next SetPtt tries again.
        if (_kbHook != IntPtr.Zero) return; // só troca de tecla, o hook já está lá

        // Passing null gets the handle of the module that started this process, which low-level
        // hooks take as their hMod argument.
        var module = GetModuleHandle(null);
        _kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbProc, module, 0);
        _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
    }

    private void UnhookPtt()
    {
        if (_kbHook != IntPtr.Zero) UnhookWindowsHookEx(_kbHook);
        if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
        _kbHook = _mouseHook = IntPtr.Zero;
        // Clearing the state means the next press after re-hooking is always reported as down.
        _pttDown = false;
    }

    // O hook de teclado recebe a versão esquerda/direita (VK_LSHIFT, VK_RSHIFT, VK_LCONTROL,
    // VK_RCONTROL, VK_LMENU, VK_RMENU) — normaliza pra genérica (VK_SHIFT, VK_CONTROL, VK_MENU)
    // antes de comparar, pra o mesmo PTT funcionar com qualquer lado.
    private IntPtr KeyboardHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && _pttVk != 0)
        {
            // lParam points to the low-level keyboard hook structure, whose first field is the
            // virtual-key code.
            var exact = Marshal.ReadInt32(lParam);
            int normalizado = exact switch
            {
                VK_LSHIFT or VK_RSHIFT => VK_SHIFT,
                VK_LCONTROL or VK_RCONTROL => VK_CONTROL,
                VK_LMENU or VK_RMENU => VK_MENU,
                _ => exact,
            };

            // Both forms are checked, so a PTT set to VK_LSHIFT matches only the left key, while
            // VK_SHIFT matches either side.
            if (exact == _pttVk || normalizado == _pttVk)
                PttState(wParam.ToInt32() is WM_KEYDOWN or WM_SYSKEYDOWN);
        }
        // Events are always passed on, so the PTT key still reaches other applications.
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && _pttVk is VK_MBUTTON or VK_XBUTTON1 or VK_XBUTTON2)
        {
            var msg = wParam.ToInt32();
            if (msg is WM_MBUTTONDOWN or WM_MBUTTONUP or WM_XBUTTONDOWN or WM_XBUTTONUP)
            {
                int botao = msg is WM_MBUTTONDOWN or WM_MBUTTONUP
                    ? VK_MBUTTON
                    : ((Marshal.ReadInt32(lParam, 8) >> 16) & 0xFFFF) == 1
                        ? VK_XBUTTON1
                        : VK_XBUTTON2;
                if (botao == _pttVk)
                    PttState(msg is WM_MBUTTONDOWN or WM_XBUTTONDOWN);
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private void PttState(bool down)
    {
        // Only changes are reported, for example down, down, down, up becomes a single down and a
        // single up.
        if (down == _pttDown) return;
        _pttDown = down;
        _web.CoreWebView2?.PostWebMessageAsJson(down ? "{\"type\":\"ptt\",\"down\":true}" : "{\"type\":\"ptt\",\"down\":false}");
    }

    private void StopAudio()
    {
        // Bumping the counter invalidates any StartAudioAsync still creating its capture.
        _paradas++;
        var loopback = _loopback;
        _loopback = null;
        loopback?.Dispose();
        // Dropping leftover bytes keeps a partial chunk from one capture out of the next one.
        lock (_pending) _pending.SetLength(0);
    }

    private void Post(string json)
    {
        // Queued BeginInvoke posts and async continuations may run after the window closes; this
        // skips them.
        if (IsDisposed) return; // janela já fechada
        _web.CoreWebView2?.PostWebMessageAsJson(json);
    }
}
