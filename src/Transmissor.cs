using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Pega uma janela só (um jogo, um navegador) e manda para o Cloudflare por WHIP.
//
// O ffmpeg capta a janela pelo gfxcapture do Windows, com o foco em qualquer outra, e o som
// do mesmo programa entra pela entrada padrão do ffmpeg.
//
// Se o ffmpeg cai, a vigilância religa na mesma janela; se a janela fecha, a transmissão para.
//
// O ffmpeg.exe vem da pasta do Resenha, do PATH ou da instalação pelo winget.
internal class Transmissor
{
    private readonly object lk = new object();
    private Process ff;
    private SomDaJanela som;
    private string erro;
    private string codificador;          // descoberto uma vez: h264_nvenc, h264_amf, h264_qsv ou libx264
    private DateTime desde;
    private volatile bool ligado;

    // o que precisa funcionar de novo quando o ffmpeg cai
    private IntPtr hwnd;
    private string whip, ver;
    private int altura, fps;
    private Thread vigia;

    private static string ffmpeg;

    // A parada espera a religada da vigilância que estiver no meio, para desligar o ffmpeg dela.
    private readonly object troca = new object();

    public object Estado()
    {
        // Seconds on air are counted only while ligado; otherwise 0.
        lock (lk) return new
        {
            no_ar = ligado,
            segundos = ligado ? (long)(DateTime.UtcNow - desde.ToUniversalTime()).TotalSeconds : 0,
            erro = erro, codificador = codificador
        };
    }

    // a banda por qualidade
    private static int Kbps(int altura, int fps)
    {
        // Base kbps by height, then scaled by frame rate: 1080p60 is 9000, 1080p30 is 6000,
        // 1080p120 is 15000.
        int b = altura >= 1440 ? 13000 : altura >= 1080 ? 9000 : 5000;
        if (fps <= 30) b = b * 2 / 3;
        else if (fps >= 120) b = b * 5 / 3;
        return b;
    }

    public void Comecar(IntPtr h, string whipUrl, string verUrl, int alt, int q)
    {
        // Any earlier session, with its watcher, is stopped before the new one replaces the shared
        // fields.
        Parar();
        if (!Nat.IsWindow(h)) throw new Exception("Essa janela foi fechada. Escolha outra.");
        if (Nat.IsIconic(h)) throw new Exception("Essa janela está minimizada. Abra ela e tente de novo.");

        if (ffmpeg == null) ffmpeg = AcharFfmpeg();
        if (ffmpeg == null) throw new Exception("Falta o ffmpeg na pasta do Resenha. Baixe o Resenha de novo.");
        // The encoder probe runs once per Transmissor and is reused on every reconnect.
        if (codificador == null) codificador = EscolherCodificador();

        string err;
        lock (lk)
        {
            hwnd = h; whip = whipUrl; ver = verUrl;
            // Only 720, 1080 or 1440 and 30, 60 or 120 are accepted; anything else falls back to
            // 1080p60.
            altura = alt == 720 || alt == 1080 || alt == 1440 ? alt : 1080;
            fps = q == 30 || q == 60 || q == 120 ? q : 60;
            erro = null;
        }
        // On failure Parar clears the ffmpeg and audio that Ligar may have left running.
        if ((err = Ligar()) != null) { Parar(); throw new Exception(err); }
        // ligado is set only after the first start works, so the watcher loop starts with a live
        // process.
        ligado = true;
        desde = DateTime.Now;

        vigia = new Thread(Vigiar) { IsBackground = true };
        vigia.Start();
    }

    // Dois pedidos de instalação não rodam juntos: o segundo espera o primeiro terminar.
    private static readonly object instalando = new object();

    // O ffmpeg pelo winget. Lento; devolve o que dizer à tela.
    public static object InstalarFfmpeg()
    {
        lock (instalando)
        {
            // A second caller waiting on the lock returns at once if the first already installed
            // it.
            if (TemFfmpeg()) return new { ok = true };
            Programa.Log("instalando o ffmpeg pelo winget");
            try
            {
                var ps = new ProcessStartInfo("winget",
                    "install --id Gyan.FFmpeg -e --scope user --silent --accept-source-agreements --accept-package-agreements --disable-interactivity")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(ps))
                {
                    // stderr is read on its own while stdout is read here, so neither pipe fills
                    // up and leaves winget waiting.
                    var erros = p.StandardError.ReadToEndAsync();
                    string sai = p.StandardOutput.ReadToEnd() + erros.Result;
                    // Waits up to 15 minutes.
                    p.WaitForExit(900000);
                    // Output is collapsed to single spaces and cut to 300 characters for the log.
                    Programa.Log("winget terminou (" + p.ExitCode + "): " + Regex.Replace(sai, @"\s+", " ").Trim().Substring(0, Math.Min(300, Regex.Replace(sai, @"\s+", " ").Trim().Length)));
                }
            }
            catch (Exception e) { return new { ok = false, erro = "Não consegui instalar (" + e.Message + "). Instale o \"winget\" pela Microsoft Store (App Installer)." }; }
            // Re-searched because winget installs to its own package folder, not next to the exe.
            ffmpeg = AcharFfmpeg();
            return ffmpeg != null ? new { ok = true } : new { ok = false, erro = "A instalação não terminou. Tente de novo." };
        }
    }

    private string Ligar()
    {
        // Width follows 16:9 from the height: 1080 gives 1920, 720 gives 1280.
        int w = altura * 16 / 9, kb = Kbps(altura, fps);
        string enc;
        // Every encoder uses GOP = 2 seconds (fps*2), no B-frames and bufsize of one sixth of the
        // bitrate, to keep latency low.
        if (codificador == "h264_nvenc")
            enc = "-c:v h264_nvenc -preset p4 -tune ull -profile:v baseline -rc cbr -b:v " + kb + "k -maxrate " + kb + "k -bufsize " + (kb / 6) + "k -g " + (fps * 2) + " -bf 0" + " -zerolatency 1 -forced-idr 1";
        else if (codificador == "h264_amf")
            enc = "-c:v h264_amf -usage ultralowlatency -quality speed -profile:v constrained_baseline -rc cbr -b:v " + kb + "k -maxrate " + kb + "k -bufsize " + (kb / 6) + "k -g " + (fps * 2) + " -bf 0";
        else if (codificador == "h264_qsv")
            enc = "-c:v h264_qsv -preset veryfast -profile:v baseline -b:v " + kb + "k -maxrate " + kb + "k -bufsize " + (kb / 6) + "k -g " + (fps * 2) + " -bf 0";
        else
            enc = "-c:v libx264 -preset veryfast -tune zerolatency -profile:v baseline -b:v " + kb + "k -maxrate " + kb + "k -bufsize " + (kb / 6) + "k -g " + (fps * 2) + " -bf 0";

        // A janela entra pelo gfxcapture. A saída do hwdownload é BGRA, e onde a janela inteira
        // não cabe o ffmpeg a encolhe para caber. O áudio entra pela entrada padrão.
        string args =
            "-hide_banner -loglevel warning -y " +
            "-f lavfi -i \"gfxcapture=hwnd=" + hwnd.ToInt64() +
            ":max_framerate=" + fps + ":width=" + w + ":height=" + altura + ":resize_mode=scale_aspect:scale_mode=bicubic:capture_cursor=0,hwdownload,format=bgra,fps=" + fps + "\" " +
            "-f f32le -ar 48000 -ac 2 -i pipe:0 " +
            "-map 0:v -map 1:a -pix_fmt yuv420p " + enc + " " +
            "-af asetpts=N/SR/TB " +
            "-c:a libopus -b:a 160k -ar 48000 -ac 2 -application lowdelay -max_interleave_delta 1 " +
            "-f whip -ts_buffer_size 16777216 \"" + (whip ?? "").Replace("\"", "%22") + "\"";

        Programa.Log("ligando " + altura + "p" + fps + " " + kb + "k " + codificador + " janela " + hwnd.ToInt64());
        // Keeps only the last four stderr lines to explain an early exit.
        var ultimas = new System.Collections.Generic.Queue<string>();
        var ps = new ProcessStartInfo(ffmpeg, args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true };
        var p = new Process { StartInfo = ps };
        p.ErrorDataReceived += (o, e) =>
        {
            if (e.Data == null) return;
            // URLs are masked before logging because the WHIP address goes to the log otherwise.
            Programa.Log("ffmpeg: " + Regex.Replace(e.Data, @"https?://\S+", "<url>"));
            lock (ultimas) { ultimas.Enqueue(e.Data); while (ultimas.Count > 4) ultimas.Dequeue(); }
        };
        p.Start();
        p.BeginErrorReadLine();
        // Prioridade alta para o ffmpeg não perder quadros disputando com o jogo.
        try { p.PriorityClass = ProcessPriorityClass.High; } catch { }
        Nat.SemEconomia(p.Handle);
        // O som do programa da mesma janela, pela entrada do ffmpeg.
        var s = new SomDaJanela(Janelas.Programa_Pid(hwnd), p.StandardInput.BaseStream);
        s.Iniciar();
        lock (lk) { ff = p; som = s; }

        // Up to 4 seconds in 100 ms steps, leaving early if ffmpeg exits.
        for (int i = 0; i < 40; i++) { Thread.Sleep(100); if (p.HasExited) break; }
        if (p.HasExited)
        {
            string l; lock (ultimas) { l = string.Join(" | ", ultimas.ToArray()); }
            return "A transmissão não começou (" + (l.Length > 0 ? Regex.Replace(l, @"https?://\S+", "<url>") : "ffmpeg saiu " + p.ExitCode) + ").";
        }
        // Não dá para saber em 4 segundos que o Cloudflare aceitou a sessão. O erro, caso
        // aconteça, aparece depois na consulta que o Vigiar faz e que manda religar.
        return null;
    }

    // Tira o ffmpeg fora sem dar aviso: quem quer a transmissão de volta é o mesmo Vigiar que
    // percebeu a queda, em outra chamada, mais abaixo.
    private void Desligar()
    {
        Process p; SomDaJanela o;
        // Fields are taken and cleared under the lock, so the stop work runs outside it and a
        // second call finds nothing to stop.
        lock (lk) { p = ff; ff = null; o = som; som = null; }
        if (o != null) o.Parar();
        if (p != null)
        {
            // Closing stdin ends the audio input, letting ffmpeg finish on its own before the
            // 3-second kill.
            try { p.StandardInput.Close(); } catch { }                  // sem o pipe o ffmpeg encerra o arquivo
            try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
        }
    }

    // Dá por encerrada e manda quem for ficar olhando desligar também.
    public void Parar()
    {
        // Logs only on the transition from on to off, so repeated calls stay quiet.
        bool foi = ligado;
        lock (troca) ligado = false;
        Desligar();
        if (foi) Programa.Log("transmissão parada");
    }

    // De hora em quando: a janela fechou ou o ffmpeg caiu (o Windows recolhe a captura ao
    // minimizar, e com os DPCs inflados o jogo pode derrubá-la). Então tira o ffmpeg e religa
    // na mesma janela. A transmissão volta sozinha e o jogo não fica refém dela.
    //
    // Há ainda a queda que o ffmpeg não percebe: o Cloudflare largou a sessão e ele continua
    // mandando pacote sem sair no ar. O único sinal vem da consulta que pergunta se a
    // transmissão está no ar: a segunda negativa seguida religa. (Segunda, não primeira:
    // uma falha isolada não deve derrubar uma sessão já aceita.)
    private void Vigiar()
    {
        int caidas = 0, noar = 0;
        // Reset after each reconnect, so the live check waits 20 seconds for the new session.
        DateTime aceito = DateTime.Now;     // o Cloudflare leva um tempo para aceitar a sessão
        while (ligado)
        {
            Thread.Sleep(2500);
            if (!ligado) return;
            // A closed window ends the session for good instead of reconnecting.
            if (!Nat.IsWindow(hwnd)) { lock (lk) erro = "a janela foi fechada"; Parar(); return; }

            Process p; lock (lk) p = ff;
            bool cair = false;
            if (p == null || p.HasExited) { cair = true; Programa.Log("ffmpeg caiu"); }
            else if (ver != null && (DateTime.Now - aceito).TotalSeconds > 20)
            {
                try
                {
                    using (var w = new WebClient())
                    {
                        // Ticks in the query string keep a cached answer from being reused.
                        string r = w.DownloadString(ver + "/lifecycle?t=" + DateTime.Now.Ticks);
                        // Any live answer resets the counter; each non-live answer adds one.
                        noar = r.Contains("\"live\":true") ? 0 : noar + 1;
                    }
                    // DNS, reinício da Cloudflare, qualquer vacilo numa consulta: uma falha
                    // isolada não pode derrubar a transmissão.
                    if (noar >= 2) { cair = true; noar = 0; Programa.Log("a Cloudflare largou a sessão: religando"); }
                }
                catch { }   // a consulta a gente refaz daqui a pouco
            }

            if (cair)
            {
                // caidas is never reset in this loop, so the seventh drop of the session ends it,
                // even if spread out.
                if (++caidas > 6) { lock (lk) erro = "caiu várias vezes seguidas"; Parar(); return; }
                Desligar();
                Thread.Sleep(1500);
                // Parar may have been called during the pause; without this check a stopped
                // session would restart. The check and the start hold the same lock as Parar, so
                // a stop that comes meanwhile waits and then takes down the new ffmpeg.
                lock (troca)
                {
                    if (!ligado) return;
                    string e2 = Ligar(); aceito = DateTime.Now;
                    if (e2 != null) Programa.Log(e2);
                }
            }
        }
    }

    // ================= o ffmpeg na máquina =================

    // Acha o ffmpeg.exe ao lado do Resenha.exe, no PATH ou na instalação do winget.
    private static string AcharFfmpeg()
    {
        string pasta = Path.GetDirectoryName(Application.ExecutablePath);
        string[] esperado = new[]
        {
            Path.Combine(pasta, "ffmpeg.exe"),
            Path.Combine(pasta, "ffmpeg", "ffmpeg.exe"),
            Path.Combine(pasta, "ffmpeg", "bin", "ffmpeg.exe"),
        };
        // Copies next to the exe win over PATH and winget, in this order.
        foreach (string f in esperado) if (File.Exists(f)) return f;

        // o PATH de quem abriu o Resenha
        var caminhos = new System.Collections.Generic.List<string>();
        foreach (string p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')) caminhos.Add(p.Trim());
        foreach (string c in caminhos)
        {
            if (c.Length == 0) continue;
            try { string f = Path.Combine(c, "ffmpeg.exe"); if (File.Exists(f)) return f; }
            catch { }
        }
        // a instalação do winget
        try
        {
            string cw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     @"Microsoft\WinGet\Packages");
            // The first ffmpeg.exe found anywhere under the winget packages folder is returned.
            foreach (string f in Directory.GetFiles(cw, "ffmpeg.exe", SearchOption.AllDirectories))
                return f;
        }
        catch { }
        return null;
    }

    // Prova cada codificador por hardware com 10 quadros pretos em 720p; se nenhum serve,
    // fica o libx264.
    private static string EscolherCodificador()
    {
        foreach (string enc in new[] { "h264_nvenc", "h264_amf", "h264_qsv" })
        {
            try
            {
                // A black test source through each encoder; exit code 0 means the hardware encoder
                // works on this machine.
                var ps = new ProcessStartInfo(ffmpeg, "-hide_banner -loglevel error -f lavfi -i color=black:s=1280x720:r=30 -frames:v 10 -pix_fmt yuv420p -c:v " + enc + " -f null -")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                using (var p = Process.Start(ps))
                {
                    // stderr is drained so the probe cannot block on a full pipe.
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    if (p.ExitCode == 0) { Programa.Log("codificador: " + enc); return enc; }
                }
            }
            catch { }
        }
        Programa.Log("codificador: libx264 (processador)");
        return "libx264";
    }

    // o botão Instalar do ffmpeg
    public static bool TemFfmpeg() { if (ffmpeg == null) ffmpeg = AcharFfmpeg(); return ffmpeg != null; }
}
