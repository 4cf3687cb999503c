/*
 * Opens Principal with the script from Apoio.ChromiumFalso first on PATH, so the launch only
 * writes its arguments to a file. The page address is read from the --app argument and fetched to
 * check what is injected. Then a bridge round trip is run over the same port: listen on the event
 * stream, post /oi, and read the reply.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

// A janela principal (Principal): a página de ui/ pelo WebView2 (o substituto) e os pedidos dela pela Ponte
public class PrincipalTestes
{
    public PrincipalTestes() { Apoio.Preparar(); }

    [Fact]
    public void PaginaAbreEOPedidoDelaVoltaRespondido()
    {
        string falso = Apoio.ChromiumFalso(), path = Environment.GetEnvironmentVariable("PATH");
        // CoreWebView2Controle.Chromium takes the first "chromium" found on PATH, so this folder
        // wins over any real browser.
        Environment.SetEnvironmentVariable("PATH", falso + ":" + path);
        Programa.SITE = "http://127.0.0.1:" + Apoio.PortoLivre() + "/";
        typeof(Programa).GetMethod("Extrair", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        Principal janela = Apoio.Abrir(() => new Principal());
        try
        {
            Assert.True(Apoio.Esperar(() => File.Exists(Path.Combine(falso, "args")), 20));
            string pagina = Regex.Match(File.ReadAllText(Path.Combine(falso, "args")), @"--app=(\S+)").Groups[1].Value;
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/index\.html\?v=\d+$", pagina);
            string html = new WebClient().DownloadString(pagina);
            Assert.Contains("window.chrome.webview", html);
            Assert.Contains("app.js", html);

            // do lado da página: escuta os eventos e manda o /oi
            Uri raiz = new Uri(pagina);
            // The event stream must be open before the POST: replies are written only to streams
            // already registered, so one opened later would miss the answer.
            var eventos = new StreamReader(WebRequest.Create(new Uri(raiz, "/__webview2/eventos")).GetResponse().GetResponseStream());
            new WebClient().UploadString(new Uri(raiz, "/__webview2/mensagem"), "{\"id\":41,\"rota\":\"/oi\",\"corpo\":{}}");
            string linha;
            // This skips the ":" comment line sent on connect and any blank lines until the first
            // "data: " line.
            while ((linha = eventos.ReadLine()) != null && !linha.StartsWith("data: ")) { }
            Assert.StartsWith("data: {\"id\":41,\"resp\":{\"app\":\"resenha\",\"a\":\"" + Programa.VERSAO + "\"", linha);
        }
        finally
        {
            // PATH is put back even on failure, because later tests in this process read it.
            Environment.SetEnvironmentVariable("PATH", path);
            Apoio.Fechar(janela);
        }
    }
}
