/*
 * Opens a WASAPI process-loopback capture, wraps the resulting IAudioClient in NAudio's
 * AudioClient and pumps its packets on a dedicated background thread. The capture endpoint is
 * activated asynchronously by ActivateAudioInterfaceAsync, and the constructor blocks until
 * Ativacao's callback signals it. It then initializes an event-driven shared loopback stream and
 * starts the thread, which wakes on each event and drains every pending packet into a new array
 * for Data. Dispose stops and joins the thread before stopping the client, so the capture client
 * is never touched after Stop.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace CallDosCria;

// Loopback de aplicação do Windows (10 2004+): o áudio só de um processo (e dos filhos dele) ou o
// da máquina toda menos ele, em PCM 48 kHz estéreo 16 bits, entregue pelo Data na thread da captura.
internal sealed class ProcessLoopback : IDisposable
{
    private readonly AudioClient _client;
    /// <summary>
    /// Auto-reset event that WASAPI signals when data is ready; Dispose also sets it to wake the
    /// thread so it can see _parar.
    /// </summary>
    private readonly AutoResetEvent _pronto = new(false);
    private readonly Thread _thread;
    /// <summary>
    /// Written by Dispose on the caller's thread and read by the capture thread, hence volatile.
    /// </summary>
    private volatile bool _parar;

    /// <summary>
    /// Handlers run on the capture thread, so a slow handler delays draining the next packets.
    /// </summary>
    public event Action<byte[]>? Data;

    public static ProcessLoopback StartIncluding(int pid) => new(pid, excluir: false);
    public static ProcessLoopback StartExcluding(int pid) => new(pid, excluir: true);

    private ProcessLoopback(int pid, bool excluir)
    {
        // AUDIOCLIENT_ACTIVATION_PARAMS: PROCESS_LOOPBACK, o pid e INCLUDE/EXCLUDE_TARGET_PROCESS_TREE,
        // num PROPVARIANT do tipo blob
        var parametros = Marshal.AllocHGlobal(12);
        var variante = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariant>());
        try
        {
            Marshal.WriteInt32(parametros, 0, 1);
            Marshal.WriteInt32(parametros, 4, pid);
            // true writes 1 (exclude the process tree), false writes 0 (include it).
            Marshal.WriteInt32(parametros, 8, excluir ? 1 : 0);
            // The blob points into parametros, so both buffers must stay allocated until
            // activation completes; they are freed only in the finally, after the wait.
            Marshal.StructureToPtr(new PropVariant { vt = (short)VarEnum.VT_BLOB, blobVal = new Blob { Length = 12, Data = parametros } }, variante, false);
            var ativacao = new Ativacao();
            ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClient).GUID, variante, ativacao, out _);
            // No timeout: the constructor waits as long as the completion callback takes.
            ativacao.Feito.WaitOne();
            // A negative HRESULT means failure, and it is shown as eight hex digits.
            if (ativacao.Resultado < 0)
                throw new InvalidOperationException($"o Windows não abriu a captura de áudio do processo (0x{ativacao.Resultado:X8})");
            _client = new AudioClient((IAudioClient)ativacao.Cliente!);
        }
        finally
        {
            Marshal.FreeHGlobal(variante);
            Marshal.FreeHGlobal(parametros);
        }

        // The buffer duration is in 100 ns units, so 200_000 is 20 ms; the format is fixed rather
        // than queried from the device.
        _client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
            200_000, 0, new WaveFormat(48000, 16, 2), Guid.Empty);
        _client.SetEventHandle(_pronto.SafeWaitHandle.DangerousGetHandle());
        var captura = _client.AudioCaptureClient;
        _client.Start();
        _thread = new Thread(() =>
        {
            // One event can cover several packets, so the inner loop drains until
            // GetNextPacketSize is 0; after Dispose sets _parar and signals, both loops exit.
            while (_pronto.WaitOne() && !_parar)
                while (!_parar && captura.GetNextPacketSize() > 0)
                {
                    var dados = captura.GetBuffer(out var quadros, out var flags);
                    // Four bytes per frame (2 channels × 16 bits); e.g. 480 frames, 10 ms at 48
                    // kHz, give 1920 bytes.
                    var pcm = new byte[quadros * 4];
                    // On a silent packet, nothing is copied, so Data gets a zero-filled array of
                    // the same length.
                    if ((flags & AudioClientBufferFlags.Silent) == 0) Marshal.Copy(dados, pcm, 0, pcm.Length);
                    // The buffer is released before Data runs, so handler time does not hold the
                    // WASAPI buffer.
                    captura.ReleaseBuffer(quadros);
                    Data?.Invoke(pcm);
                }
        }) { IsBackground = true, Name = "ProcessLoopback" };
        _thread.Start();
    }

    public void Dispose()
    {
        _parar = true;
        _pronto.Set();
        _thread.Join();
        _client.Stop();
        _client.Dispose();
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT from the call itself into an exception.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string path,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr parametros, IActivateAudioInterfaceCompletionHandler handler,
        out IActivateAudioInterfaceAsyncOperation operacao);

    // o handler de conclusão precisa ser ágil (IAgileObject) pra ser chamado de qualquer thread
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }

    private sealed class Ativacao : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEvent Feito = new(false);
        public int Resultado;
        public object? Cliente;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operacao)
        {
            // Fills the activation HRESULT and the interface before releasing the constructor's
            // wait.
            operacao.GetActivateResult(out Resultado, out Cliente);
            Feito.Set();
        }
    }
}
