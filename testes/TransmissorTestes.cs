/*
 * Drives Transmissor only through Ponte.Tratar requests, alongside a python WHIP service on two
 * free ports and an xlogo window used as the source. The first test sets the private static field
 * ffmpeg to null and empties the WinGet packages folder, then expects /componente to report false,
 * /instalar to succeed and /componente to report true. The second streams, kills the private
 * ffmpeg process to check the restart and the recorded codecs, and then stops. The third covers
 * the error replies. The python service's lifecycle endpoint says whether a stream is live. Each
 * test calls ponte.Tx.Parar in finally before the window and the service are killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

// O ffmpeg (/componente, /instalar) e a transmissão (/transmitir, /estado, /parar) pelo Transmissor
public class TransmissorTestes
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Ponte and its own Tx.
    /// </summary>
    readonly Ponte ponte = new Ponte();

    public TransmissorTestes() { Apoio.Preparar(); }

    /// <summary>
    /// Every request carries id 1, which is why each expected reply starts with {"id":1.
    /// </summary>
    string Pedir(string rota, string corpo = "{}") { return ponte.Tratar("{\"id\":1,\"rota\":\"" + rota + "\",\"corpo\":" + corpo + "}"); }

    /// <summary>
    /// The hwnd goes as a JSON string, and the height (720) and fps (30) are fixed in every
    /// request.
    /// </summary>
    static string Corpo(long hwnd, string whip, string ver) { return "{\"hwnd\":\"" + hwnd + "\",\"whip\":\"" + whip + "\",\"ver\":\"" + ver + "\",\"altura\":720,\"fps\":30}"; }

    // o serviço WHIP substituto em dois portos livres; devolve a pasta onde ele guarda
    static Process Servico(out int https, out int http, out string pasta)
    {
        https = Apoio.PortoLivre(); http = Apoio.PortoLivre();
        pasta = Path.Combine(Apoio.Dados, "whip" + https);
        Process p = Apoio.Rodar("python3", Path.Combine(Apoio.Raiz, "stubs", "whip", "servico.py") + " " + pasta + " " + https + " " + http);
        // An out parameter cannot be used inside an anonymous method, so the port is copied to a
        // local variable first.
        int porto = http;
        // This waits up to 20 s until the service accepts a TCP connection on its http port.
        Assert.True(Apoio.Esperar(delegate { try { new TcpClient("127.0.0.1", porto).Close(); return true; } catch { return false; } }, 20));
        return p;
    }

    static bool NoAr(int http) { return new WebClient().DownloadString("http://127.0.0.1:" + http + "/sala/lifecycle").Contains("\"live\":true"); }

    [Fact]
    public void InstalaOFfmpegPeloWinget()
    {
        typeof(Transmissor).GetField("ffmpeg", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        string winget = Path.Combine(Apoio.Dados, @"Microsoft\WinGet\Packages");
        if (Directory.Exists(winget)) Directory.Delete(winget, true);
        Assert.Equal("{\"id\":1,\"resp\":{\"pronto\":false}}", Pedir("/componente"));
        Assert.Equal("{\"id\":1,\"resp\":{\"ok\":true}}", Pedir("/instalar"));
        Assert.Equal("{\"id\":1,\"resp\":{\"pronto\":true}}", Pedir("/componente"));
    }

    [Fact]
    public void TransmiteReligaEPara()
    {
        // When ffmpeg is already found, || skips the install.
        Assert.True(Transmissor.TemFfmpeg() || Pedir("/instalar").Contains("\"ok\":true"));
        long h; int https, http; string pasta;
        Process janela = Apoio.Janela("no ar", "640x360+0+0", out h), servico = Servico(out https, out http, out pasta);
        try
        {
            Assert.Equal("{\"id\":1,\"resp\":{\"ok\":true}}", Pedir("/transmitir", Corpo(h, "https://127.0.0.1:" + https + "/sala", "http://127.0.0.1:" + http + "/sala")));
            string estado = Pedir("/estado");
            Assert.Contains("\"no_ar\":true", estado);
            Assert.Contains("\"codificador\":\"libx264\"", estado);
            Assert.True(Apoio.Esperar(() => NoAr(http), 10));

            // o ffmpeg cai: a vigilância religa na mesma janela
            ((Process)typeof(Transmissor).GetField("ff", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ponte.Tx)).Kill();
            // After the kill, the service must first report the stream down and then live again
            // within 20 s, which shows the restart on the same window.
            Assert.True(Apoio.Esperar(() => !NoAr(http), 10));
            Assert.True(Apoio.Esperar(() => NoAr(http), 20));
            Assert.Contains("\"no_ar\":true", Pedir("/estado"));
            // This gives the restarted stream two seconds of recording in sala.ts before ffprobe
            // reads the file.
            System.Threading.Thread.Sleep(2000);
            // ffprobe prints one codec name per stream in the recording, and both a video and an
            // audio stream are expected.
            Process probe = Apoio.Rodar("ffprobe", "-v error -show_entries stream=codec_name -of csv=p=0 " + Path.Combine(pasta, "sala.ts"));
            string codecs = probe.StandardOutput.ReadToEnd();
            Assert.Contains("h264", codecs);
            Assert.Contains("opus", codecs);

            Assert.Equal("{\"id\":1,\"resp\":{\"ok\":true}}", Pedir("/parar"));
            Assert.Contains("\"no_ar\":false", Pedir("/estado"));
            Assert.True(Apoio.Esperar(() => !NoAr(http), 10));
        }
        finally { ponte.Tx.Parar(); Apoio.Acabar(janela); Apoio.Acabar(servico); }
    }

    [Fact]
    public void ErrosDaTransmissao()
    {
        Assert.True(Transmissor.TemFfmpeg() || Pedir("/instalar").Contains("\"ok\":true"));
        long h, fechada; int https, http; string pasta;
        Process janela = Apoio.Janela("no ar", "400x300+0+0", out h), servico = Servico(out https, out http, out pasta);
        try
        {
            // depois da outra: o X reaproveita os ids de um programa que saiu
            Apoio.Acabar(Apoio.Janela("fechada", "400x300+0+0", out fechada));
            string whip = "https://127.0.0.1:" + https + "/sala", ver = "http://127.0.0.1:" + http + "/sala";
            // The request with the closed window is sent only once X no longer knows its id.
            Assert.True(Apoio.Esperar(() => !Nat.IsWindow(new IntPtr(fechada)), 10));
            Assert.Equal("{\"id\":1,\"erro\":\"Essa janela foi fechada. Escolha outra.\"}", Pedir("/transmitir", Corpo(fechada, whip, ver)));
            // A WHIP address with http instead of https is refused before any ffmpeg starts.
            Assert.Equal("{\"id\":1,\"erro\":\"Pedido de transmissão inválido.\"}", Pedir("/transmitir", Corpo(h, "http://127.0.0.1:" + https + "/sala", ver)));
            // ninguém escuta nesse porto: o ffmpeg sai logo e as últimas linhas dele vão no erro
            string saiu = Pedir("/transmitir", Corpo(h, "https://127.0.0.1:" + Apoio.PortoLivre() + "/sala", ver));
            // The reply's "erro" field is read through JSON, and its inner address is expected
            // already masked as <url>.
            Assert.Matches(@"^A transmissão não começou \(.*<url> Connection refused\)\.$", (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(saiu)["erro"]);
            Assert.Contains("\"no_ar\":false", Pedir("/estado"));

            // a janela fecha no ar: a transmissão acaba
            Assert.Equal("{\"id\":1,\"resp\":{\"ok\":true}}", Pedir("/transmitir", Corpo(h, whip, ver)));
            // The source window is killed while live: within 10 s, /estado must show no_ar false
            // and the error text.
            Apoio.Acabar(janela);
            Assert.True(Apoio.Esperar(() => Pedir("/estado").Contains("\"no_ar\":false"), 10));
            Assert.Contains("\"erro\":\"a janela foi fechada\"", Pedir("/estado"));
        }
        finally { ponte.Tx.Parar(); Apoio.Acabar(janela); Apoio.Acabar(servico); }
    }
}
