using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Um teste por vez: a tela do X, o Transmissor e o Programa são um só para o processo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// O que os testes dividem: uma pasta de dados só deles, processos de fora e um site no loopback.
static class Apoio
{
    public static readonly string Raiz;
    public static readonly string Dados;

    static Apoio()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        Raiz = d;
        // antes de qualquer uso do Programa: a pasta Resenha (log, app) e a do winget ficam aqui
        Dados = Path.Combine(Path.GetTempPath(), "resenha-testes-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(Dados);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dados);
        // o winget substituto, como na partida do programa
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Raiz, "stubs", "winget") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    // chamado por cada classe de testes antes de tudo, para valer o construtor estático
    public static void Preparar() { }

    public static Process Rodar(string exe, string args)
    {
        return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    public static void Acabar(Process p) { try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { } }

    public static bool Esperar(Func<bool> ok, int segundos)
    {
        var t = Stopwatch.StartNew();
        while (t.Elapsed.TotalSeconds < segundos) { if (ok()) return true; Thread.Sleep(100); }
        return ok();
    }

    // uma janela nossa, aberta na thread de janelas dos testes: uma só, com o seu laço de mensagens, como a
    // do Programa.Iniciar (no Mono o contexto do WinForms fica preso à primeira thread que roda um laço)
    static System.Windows.Forms.Control ui;

    public static T Abrir<T>(Func<T> criar) where T : System.Windows.Forms.Form
    {
        if (ui == null)
        {
            var pronta = new ManualResetEvent(false);
            var t = new Thread(delegate() { ui = new System.Windows.Forms.Control(); ui.Handle.ToString(); pronta.Set(); System.Windows.Forms.Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            pronta.WaitOne();
        }
        T f = null;
        ui.Invoke((Action)delegate { f = criar(); f.Show(); });
        return f;
    }

    public static void Fechar(System.Windows.Forms.Form f) { if (f != null) f.Invoke((Action)f.Close); }

    public static int PortoLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    // a janela visível do processo dado, pelo user32 (o do X11, aqui)
    public static long JanelaDe(int pid)
    {
        long achado = 0;
        Esperar(delegate
        {
            Nat.EnumWindows((h, l) => { uint dono; Nat.GetWindowThreadProcessId(h, out dono); if (dono == pid && Nat.IsWindowVisible(h)) achado = h.ToInt64(); return true; }, IntPtr.Zero);
            return achado != 0;
        }, 20);
        return achado;
    }

    // uma janela de outro programa no X: o xlogo, com o título e o tamanho dados
    public static Process Janela(string titulo, string tamanho, out long id)
    {
        Process p = Rodar("xlogo", "-geometry " + tamanho + " -title \"" + titulo + "\"");
        id = JanelaDe(p.Id);
        return p;
    }

    // um chromium de mentira: anota os argumentos em <pasta>/args e fica parado
    public static string ChromiumFalso()
    {
        string d = Path.Combine(Dados, "falso");
        Directory.CreateDirectory(d);
        File.Delete(Path.Combine(d, "args"));
        File.WriteAllText(Path.Combine(d, "chromium"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\nexec sleep 60\n");
        Rodar("chmod", "+x " + Path.Combine(d, "chromium")).WaitForExit();
        return d;
    }

    // o site: serve o que está no dicionário (caminho sem a query) e 404 no resto
    public static HttpListener Site(Dictionary<string, string> arquivos)
    {
        var h = new HttpListener();
        h.Prefixes.Add("http://127.0.0.1:" + PortoLivre() + "/");
        h.Start();
        new Thread(delegate()
        {
            while (h.IsListening)
            {
                HttpListenerContext c;
                try { c = h.GetContext(); } catch { return; }
                string v;
                if (arquivos.TryGetValue(c.Request.Url.AbsolutePath, out v)) c.Response.Close(System.Text.Encoding.UTF8.GetBytes(v), false);
                else { c.Response.StatusCode = 404; c.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
        return h;
    }

    public static string Endereco(HttpListener h) { foreach (string p in h.Prefixes) return p; return null; }
}
