/*
 * Captures the audio of one process through Windows per-process loopback and streams it as
 * interleaved 32-bit float stereo at 48 kHz into a Stream, paced by a stopwatch so the amount of
 * audio written tracks elapsed wall-clock time. Iniciar starts a background thread running Rodar,
 * which gets an IAudioClient from Ativar and then pushes captured samples and padding silence into
 * a Fila ring buffer. A second writer thread drains that buffer into the output stream. Parar sets
 * the shared sair flag that both loops poll, and if activation fails the loop still runs and
 * writes only silence. Nat gathers user32, dwmapi and kernel32 imports, and Atalho declares the
 * Shell link COM types.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

partial class SomDaJanela
{
    const int RATE = 48000;
    /// <summary>
    /// Every byte count in the capture path is frames × FB; for example, 4800 frames is 38400
    /// bytes, which is 0.1 s at RATE.
    /// </summary>
    const int FB = 8; // 2 canais em f32 — um quadro

    readonly uint pid;
    readonly Stream saida;
    /// <summary>
    /// Parar writes this flag on one thread while the capture and writer loops read it on others,
    /// so it is volatile and needs no lock.
    /// </summary>
    volatile bool sair;
    Thread th;

    public SomDaJanela(uint pid, Stream saida) { this.pid = pid; this.saida = saida; }

    public void Iniciar()
    {
        // As a background thread it does not keep the process alive.
        th = new Thread(Rodar) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
        // The WASAPI objects are created and used on this thread, so its apartment is fixed before
        // it starts.
        th.SetApartmentState(ApartmentState.MTA);
        th.Start();
    }

    /// <summary>
    /// Waits at most 2 s for Rodar and then returns anyway. The writer thread is not joined here;
    /// it sees sair after its next Tirar timeout, within about 200 ms.
    /// </summary>
    public void Parar() { sair = true; if (th != null) th.Join(2000); }

    // ---- interfaces mínimas do WASAPI ----
    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioCaptureClient
    {
        /// <summary>
        /// With InterfaceIsIUnknown the methods bind by declaration position, so they must stay in
        /// vtable order. PreserveSig hands back the HRESULT, which callers pass to Ok or test for
        /// &lt; 0.
        /// </summary>
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames, out uint flags,
                                    out ulong devPos, out ulong qpcPos);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }
    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioClient
    {
        /// <summary>
        /// Methods this code never calls are still declared because each one holds a vtable slot
        /// for the ones after it.
        /// </summary>
        [PreserveSig] int Initialize(int shareMode, uint streamFlags, long bufferDuration,
                                     long periodicity, IntPtr format, IntPtr sessionGuid);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint padding);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long defPeriod, out long minPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr h);
        [PreserveSig] int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }
    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceAsyncOperation
    {
        /// <summary>
        /// The return value is the status of this call, and hr is the outcome of the activation
        /// itself; Ativar checks both.
        /// </summary>
        [PreserveSig] int GetActivateResult(out int hr, [MarshalAs(UnmanagedType.IUnknown)] out object iface);
    }
    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig] int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }

    /// <summary>
    /// This is an empty marker interface. Pronto implements it so the system can call the
    /// completion handler from its own thread without marshaling.
    /// </summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject { }

    [ComVisible(true)]
    class Pronto : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEvent Feito = new ManualResetEvent(false);
        /// <summary>
        /// Only signals Feito and returns S_OK. Ativar reads the result afterwards through the
        /// operation object.
        /// </summary>
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op) { Feito.Set(); return 0; }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams, IActivateAudioInterfaceCompletionHandler handler,
        out IActivateAudioInterfaceAsyncOperation op);

    /// <summary>
    /// A negative HRESULT means failure. The message shows it in hex, so hr = -1 appears as
    /// 0xFFFFFFFF.
    /// </summary>
    static void Ok(int hr, string o) { if (hr < 0) throw new Exception(o + " (0x" + hr.ToString("X8") + ")"); }

    /// <summary>
    /// Builds the activation parameters, starts the asynchronous activation and blocks up to 5 s
    /// for the completion callback. It returns the audio client or throws.
    /// </summary>
    IAudioClient Ativar()
    {
        // AUDIOCLIENT_ACTIVATION_PARAMS: tipo, PID e modo, levados dentro de um
        // PROPVARIANT do tipo VT_BLOB.
        IntPtr p = Marshal.AllocHGlobal(12);
        Marshal.WriteInt32(p, 0, 1);            // ActivationType = loopback por processo
        Marshal.WriteInt32(p, 4, (int)pid);
        Marshal.WriteInt32(p, 8, 0);            // incluir a árvore de processos
        // This PROPVARIANT has vt in its first two bytes, the blob length 12 at offset 8, and the
        // pointer to the 12-byte parameters at offset 16.
        IntPtr blob = Marshal.AllocHGlobal(24);  // BLOB: len + ponteiro
        // The block is zeroed first so every byte not written below is 0.
        for (int i = 0; i < 24; i++) Marshal.WriteByte(blob, i, 0);
        Marshal.WriteInt16(blob, 0, 65);         // VT_BLOB
        Marshal.WriteInt32(blob, 8, 12);
        Marshal.WriteIntPtr(blob, 16, p);
        // Both unmanaged blocks are freed on success, failure or timeout alike.
        try
        {
            Pronto pr = new Pronto();
            IActivateAudioInterfaceAsyncOperation op;
            // The virtual device path selects process loopback rather than a physical endpoint,
            // and the IID asks for an IAudioClient.
            Ok(ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClient).GUID,
                                           blob, pr, out op), "ActivateAudioInterfaceAsync");
            // If the callback never arrives, this throws after 5000 ms; Rodar logs the error and
            // runs silent.
            if (!pr.Feito.WaitOne(5000)) throw new Exception("o Windows não respondeu a captura do som");
            int hr; object o;
            Ok(op.GetActivateResult(out hr, out o), "GetActivateResult");
            Ok(hr, "ativar o som do programa");
            return (IAudioClient)o;
        }
        finally { Marshal.FreeHGlobal(blob); Marshal.FreeHGlobal(p); }
    }

    /// <summary>
    /// Runs the capture loop until sair is set. Each pass waits for the engine event or 10 ms,
    /// drains all ready packets, and keeps the frame count escritos close to elapsed seconds × RATE
    /// by padding silence, dropping packets, or dropping or doubling single frames.
    /// </summary>
    void Rodar()
    {
        IAudioClient cli = null;
        IAudioCaptureClient cap = null;
        IntPtr fmt = IntPtr.Zero;
        // AutoReset event that the audio engine signals when a packet is ready, because the stream
        // uses EVENTCALLBACK.
        EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.AutoReset);
        // Holds 0.1 s of zeros, the largest chunk of padding queued in one call.
        byte[] silencio = new byte[4800 * FB];
        // Counts stereo frames queued so far. It is compared with the frame count that elapsed
        // time calls for.
        long escritos = 0;
        Stopwatch rel = Stopwatch.StartNew();

        // O som vai por uma fila com a sua própria thread: assim uma escrita
        // travada nunca empurra o compasso da captura.
        Fila fila = new Fila(768000); // 2 s de folga
        // Writer thread: it moves bytes from the queue to the output stream, so a blocked Write
        // stalls only this thread.
        Thread escritor = new Thread(delegate()
        {
            byte[] bloco = new byte[4800 * FB];
            try
            {
                while (!sair)
                {
                    // The 200 ms timeout lets the loop recheck sair even when no audio arrives.
                    int n = fila.Tirar(bloco, 200);
                    // After each write, a backlog above 960×8×15 = 115200 bytes (0.3 s) is cut to
                    // the newest 7680 bytes (20 ms), so a slow output loses old audio instead of
                    // building latency.
                    if (n > 0) { saida.Write(bloco, 0, n); saida.Flush(); if (fila.Tamanho() > 960 * FB * 15) fila.ManterSo(960 * FB); }
                }
            }
            catch (Exception) { /* a escrita morreu — o som fica mudo, o vídeo segue */ }
        }) { IsBackground = true };
        escritor.Start();

        try
        {
            try
            {
                cli = Ativar();
                // WAVEFORMATEX explícito: f32, 48 kHz, estéreo.
                fmt = Marshal.AllocHGlobal(24);
                Marshal.WriteInt16(fmt, 0, 3);                          // IEEE float
                Marshal.WriteInt16(fmt, 2, 2);                          // canais
                Marshal.WriteInt32(fmt, 4, RATE);                       // samples/s
                // 48000 × 8 = 384000 bytes per second.
                Marshal.WriteInt32(fmt, 8, RATE * FB);                  // bytes/s
                Marshal.WriteInt16(fmt, 12, FB);                        // quadro
                Marshal.WriteInt16(fmt, 14, 32);                        // bits
                Marshal.WriteInt16(fmt, 16, 0);                         // extensão
                // With AUTOCONVERTPCM and SRC_DEFAULT_QUALITY the engine converts to the format
                // above, so the loop can treat every buffer as interleaved float stereo.
                Ok(cli.Initialize(0 /*AUDCLNT_SHAREMODE_SHARED*/,
                    0x00020000 /*LOOPBACK*/ | 0x00040000 /*EVENTCALLBACK*/ | 0x80000000 /*AUTOCONVERTPCM*/ | 0x08000000 /*SRC_DEFAULT_QUALITY*/,
                    2000000 /*0,2 s*/, 0, fmt, IntPtr.Zero), "Initialize");
                // The event stays open until the client has been stopped and released in finally.
                Ok(cli.SetEventHandle(ev.SafeWaitHandle.DangerousGetHandle()), "SetEventHandle");
                Guid gCap = typeof(IAudioCaptureClient).GUID;
                object oCap;
                Ok(cli.GetService(ref gCap, out oCap), "GetService");
                cap = (IAudioCaptureClient)oCap;
                Ok(cli.Start(), "Start");
                Programa.Log("som: só do programa (pid " + pid + ")");
            }
            catch (Exception e)
            {
                // Any setup failure lands here with cap null, so the loop below only pads silence
                // and the output still receives a timed stream of zeros. Any cli already obtained
                // is still stopped and released in finally.
                Programa.Log("som: " + e.Message + " — vai sem som");
                cap = null;
            }

            // Sized for one second of stereo samples. ajustado has 1024 extra slots for frames
            // doubled by the drift correction.
            float[] entrada = new float[RATE * 2];
            float[] ajustado = new float[RATE * 2 + 1024];
            byte[] bytesSom = new byte[ajustado.Length * 4];
            // Starting at -1000 makes the no-packet filler run from the first pass, before any
            // packet arrives.
            long ultimoPacote = -1000;
            // Frame counter that runs across packets, so the every-250th-frame correction stays
            // evenly spaced even with short packets.
            long recorte = 0;
            bool primeiro = true;
            // Time zero is set here, after setup, so the setup delay is not counted as missing
            // audio.
            rel.Restart();
            while (!sair)
            {
                ev.WaitOne(10);
                if (cap != null)
                {
                    uint frames;
                    // Drains every ready packet. It stops on an error HRESULT, on zero frames, or
                    // when sair is set.
                    while (!sair && cap.GetNextPacketSize(out frames) >= 0 && frames > 0)
                    {
                        IntPtr data; uint f2, flags; ulong devPos, qpc;
                        // On failure nothing was acquired, so the loop breaks without
                        // ReleaseBuffer.
                        if (cap.GetBuffer(out data, out f2, out flags, out devPos, out qpc) < 0) break;
                        int n = (int)f2;
                        // Grows the buffers when a packet holds more than one second of frames.
                        if (n * 2 > entrada.Length)
                        {
                            entrada = new float[n * 2];
                            ajustado = new float[n * 2 + 1024];
                            bytesSom = new byte[ajustado.Length * 4];
                        }
                        // Flag 0x2 or a null pointer means the packet counts as silence. Its
                        // frames are still written as zeros, so time stays aligned.
                        if ((flags & 0x2) != 0 || data == IntPtr.Zero) Array.Clear(entrada, 0, n * 2); // SILENT
                        else Marshal.Copy(data, entrada, 0, n * 2);
                        // The packet is released right after copying; data is not touched
                        // afterwards.
                        cap.ReleaseBuffer(f2);
                        ultimoPacote = rel.ElapsedMilliseconds;
                        // O som anda no cronômetro: cada trecho é medido contra o tempo
                        // decorrido. Onde a fonte soluça, entra o silêncio que falta;
                        // onde ela se adianta, sai o que sobra.
                        double alvo = rel.Elapsed.TotalSeconds * RATE;
                        // On the first packet, or when more than RATE/4 = 12000 frames behind,
                        // this pads silence up to 0.03 s short of the target. At 2 s the target is
                        // 96000; with escritos 80000, falta = 96000 − 1440 − 80000 = 14560, queued
                        // as 4800, 4800, 4800 and 160 frames.
                        if (primeiro || escritos < alvo - RATE / 4)
                        {
                            long falta = (long)(alvo - RATE * 0.03) - escritos;
                            while (falta > 0)
                            {
                                int este = (int)Math.Min(falta, silencio.Length / FB);
                                fila.Por(silencio, este * FB);
                                escritos += este;
                                falta -= este;
                            }
                            primeiro = false;
                        }
                        double sobra = escritos - alvo;
                        // More than 12000 frames ahead: the whole packet is skipped and escritos
                        // is left unchanged, so elapsed time catches up.
                        if (sobra > RATE / 4) continue; // adiantado demais; não escreve
                        // Atrasado mais de 0,06 s: um quadro a mais a cada 250.
                        // Adiantado mais de 0,04 s: um quadro a menos a cada 250.
                        int sinal = sobra < -RATE * 0.06 ? 1 : sobra > RATE * 0.04 ? -1 : 0;
                        // The thresholds are −2880 and +1920 frames. With sinal = 1 a 480-frame
                        // packet gains one or two frames, depending on how many multiples of 250
                        // recorte passes.
                        int m = 0;
                        for (int i = 0; i < n; i++)
                        {
                            recorte++;
                            // Dropping skips both samples of the frame, so the channels stay
                            // paired.
                            if (sinal < 0 && recorte % 250 == 0) continue;
                            ajustado[m++] = entrada[2 * i];
                            ajustado[m++] = entrada[2 * i + 1];
                            if (sinal > 0 && recorte % 250 == 0) { ajustado[m++] = entrada[2 * i]; ajustado[m++] = entrada[2 * i + 1]; }
                        }
                        // Copies the raw float bits, m samples × 4 bytes, into the byte buffer the
                        // queue takes.
                        Buffer.BlockCopy(ajustado, 0, bytesSom, 0, m * 4);
                        fila.Por(bytesSom, m * 4);
                        // m counts samples, so m / 2 is the number of stereo frames.
                        escritos += m / 2;
                    }
                }
                // Sem pacotes há mais de 60 ms: completa com silêncio até o tempo
                // decorrido, deixando 0,03 s de folga.
                if (rel.ElapsedMilliseconds - ultimoPacote > 60)
                {
                    // 1440 frames is the 0.03 s margin at 48 kHz. This fills gaps while the
                    // process plays nothing and no packets come.
                    long falta = (long)(rel.Elapsed.TotalSeconds * RATE) - 1440 - escritos;
                    while (falta > 0 && !sair)
                    {
                        int este = (int)Math.Min(falta, silencio.Length / FB);
                        fila.Por(silencio, este * FB);
                        escritos += este;
                        falta -= este;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Errors raised after Parar set sair are not logged.
            if (!sair) Programa.Log("som parou: " + e.Message);
        }
        finally
        {
            // Exceptions from Stop are ignored so the releases and the event close below still
            // run.
            try { if (cli != null) cli.Stop(); } catch { }
            if (cap != null) Marshal.ReleaseComObject(cap);
            if (cli != null) Marshal.ReleaseComObject(cli);
            if (fmt != IntPtr.Zero) Marshal.FreeHGlobal(fmt);
            ev.Close();
        }
    }
}

// Fila circular de bytes entre a captura e a thread que escreve na saída.
// Guarda quadros inteiros (8 bytes); quando enche, descarta o mais antigo.
class Fila
{
    /// <summary>
    /// anel's length is a multiple of 8. ini is the read index and qtd the number of bytes stored;
    /// both are guarded by lk.
    /// </summary>
    readonly byte[] anel;
    int ini, qtd;
    readonly object lk = new object();

    /// <summary>
    /// Rounds down to whole 8-byte frames; for example, 100 becomes 96.
    /// </summary>
    public Fila(int tamanho) { anel = new byte[tamanho - tamanho % 8]; }

    /// <summary>
    /// Appends n bytes and wakes a waiting reader. On overflow it first drops the oldest bytes,
    /// rounded up to a whole frame: with livre = 5 and n = 16, precisa = 11 becomes 16.
    /// </summary>
    public void Por(byte[] b, int n)
    {
        lock (lk)
        {
            int livre = anel.Length - qtd;
            if (n > livre) // estourou: descarta o mais antigo, sem conversa
            {
                int precisa = n - livre;
                precisa += (8 - precisa % 8) % 8;
                ini = (ini + precisa) % anel.Length;
                qtd -= precisa;
            }
            // fim is where writing starts, wrapped around the ring. The copy is split in two when
            // it crosses the end.
            int fim = (ini + qtd) % anel.Length;
            int brutoUm = Math.Min(n, anel.Length - fim);
            Buffer.BlockCopy(b, 0, anel, fim, brutoUm);
            if (n > brutoUm) Buffer.BlockCopy(b, brutoUm, anel, 0, n - brutoUm);
            qtd += n;
            // Wakes a reader blocked in Tirar's Monitor.Wait.
            Monitor.Pulse(lk);
        }
    }

    /// <summary>
    /// Waits once, up to esperaMs, if empty, then takes as many whole frames as fit in dst. It
    /// returns 0 on timeout and reads across the wrap in up to two copies.
    /// </summary>
    public int Tirar(byte[] dst, int esperaMs)
    {
        lock (lk)
        {
            if (qtd == 0) Monitor.Wait(lk, esperaMs);
            int n = Math.Min(qtd, dst.Length);
            n -= n % 8;
            int umPedaco = Math.Min(n, anel.Length - ini);
            Buffer.BlockCopy(anel, ini, dst, 0, umPedaco);
            if (n > umPedaco) Buffer.BlockCopy(anel, 0, dst, umPedaco, n - umPedaco);
            ini = (ini + n) % anel.Length;
            qtd -= n;
            return n;
        }
    }

    /// <summary>
    /// Byte count of the backlog, read under the lock.
    /// </summary>
    public int Tamanho() { lock (lk) return qtd; }

    // Descarta os bytes mais antigos, deixando na fila só os últimos.
    public void ManterSo(int bytes)
    {
        lock (lk)
        {
            // For example, with qtd = 20000 and bytes = 7680, 12320 bytes are dropped and 7680
            // remain. Nothing is dropped when qtd ≤ bytes.
            int descarta = Math.Max(0, qtd - bytes);
            descarta -= descarta % 8;
            ini = (ini + descarta) % anel.Length;
            qtd -= descarta;
        }
    }
}

/// <summary>
/// P/Invoke declarations for DPI awareness, window enumeration and state, window geometry, DWM
/// attributes, window painting and process power throttling.
/// </summary>
static class Nat
{
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int c);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    /// <summary>
    /// Callback for EnumWindows and EnumChildWindows; returning false stops the enumeration.
    /// </summary>
    public delegate bool Enum(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] public static extern bool EnumWindows(Enum f, IntPtr l);
    [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr pai, Enum f, IntPtr l);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    /// <summary>
    /// Binds to GetWindowLongPtrW by explicit entry point.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern IntPtr GetWindowLongPtr(IntPtr h, int i);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out R r);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int a, out int v, int s);
    [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);

    // Desliga o EcoQoS (PowerThrottling) do processo: o Windows deixa de reduzir
    // a velocidade de execução e a resolução do relógio dele.
    [StructLayout(LayoutKind.Sequential)] struct Economia { public uint Version, ControlMask, StateMask; }
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetProcessInformation(IntPtr h, int classe, ref Economia info, int tam);
    /// <summary>
    /// The result of SetProcessInformation is ignored, and exceptions, such as a missing entry
    /// point, are swallowed. Callers get no sign of failure.
    /// </summary>
    public static void SemEconomia(IntPtr processo)
    {
        try
        {
            Economia e = new Economia();
            e.Version = 1; e.ControlMask = 0x5; e.StateMask = 0; // controle assumido, economia desligada no estado
            SetProcessInformation(processo, 4 /*PowerThrottling*/, ref e, Marshal.SizeOf(e));
        }
        catch { }
    }
    /// <summary>
    /// Field order matches the Win32 RECT: left, top, right, bottom.
    /// </summary>
    public struct R { public int L,T,Ri,B; }
    /// <summary>
    /// Reads at most 255 characters plus the terminator and trims the surrounding whitespace.
    /// </summary>
    public static string Texto(IntPtr h) { var s = new StringBuilder(256); GetWindowText(h, s, 256); return s.ToString().Trim(); }
    public static string Classe(IntPtr h) { var s = new StringBuilder(256); GetClassName(h, s, 256); return s.ToString(); }
}

/// <summary>
/// COM declarations for creating and filling a Shell link; no helper methods are defined here.
/// </summary>
static class Atalho
{
    /// <summary>
    /// With ComImport, new ShellLink() creates the COM object for this CLSID, which can then be
    /// cast to IShellLinkW.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLink { }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    public interface IShellLinkW
    {
        /// <summary>
        /// These methods must stay in vtable order. Without PreserveSig, a failing HRESULT is
        /// thrown as an exception.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder f, int c, IntPtr fd, int fl);
        void GetIDList(out IntPtr p);
        void SetIDList(IntPtr p);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder n, int c);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string n);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder d, int c);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string d);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder a, int c);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string a);
        void GetHotkey(out short h); void SetHotkey(short h);
        void GetShowCmd(out int c); void SetShowCmd(int c);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder p, int c, out int i);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string p, int i);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string p, int r);
        void Resolve(IntPtr h, int f);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string f);
    }
}
