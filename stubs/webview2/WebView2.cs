// SUBSTITUTO do Microsoft.Web.WebView2 (Core e WinForms) para fora do Windows; não é o da Microsoft.
// Só o que o Principal usa. Faz a parte do hospedeiro do jeito mais simples:
//   . cada nome de host mapeado para uma pasta é servido num porto de loopback (http://127.0.0.1:<porto>/);
//   . Navigate abre a página no chromium do Debian (--app), em cima do controle, e ele acaba junto com o controle;
//   . window.chrome.webview entra na página por um script: postMessage vira WebMessageReceived na thread da
//     janela, e PostWebMessageAsJson chega à página como evento 'message' (pelo EventSource do mesmo porto).
// Permissões, janelas novas e título: nada aqui os provoca, os eventos existem e não disparam.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal string PastaDados;
        internal CoreWebView2EnvironmentOptions Opcoes;

        // o chromium não precisa do WebView2Loader.dll
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// browserExecutableFolder is ignored here, and the browser is always the chromium found on
        /// PATH when Navigate runs, whereas WebView2 uses the runtime in the given folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment { PastaDados = userDataFolder, Opcoes = options ?? new CoreWebView2EnvironmentOptions() });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        // o window.chrome.webview da página: manda por POST e recebe pelo EventSource
        const string SCRIPT = @"(function(){
var ouvintes=[],fila=[],aberto=false;
function enviar(m){fetch('/__webview2/mensagem',{method:'POST',body:m});}
var es=new EventSource('/__webview2/eventos');
es.onopen=function(){aberto=true;fila.splice(0).forEach(enviar);};
es.onmessage=function(e){var ev={data:JSON.parse(e.data)};ouvintes.slice().forEach(function(f){f(ev);});};
window.chrome=window.chrome||{};
window.chrome.webview={
postMessage:function(x){var m=JSON.stringify(x);if(aberto)enviar(m);else fila.push(m);},
addEventListener:function(t,f){if(t==='message')ouvintes.push(f);},
removeEventListener:function(t,f){var i=ouvintes.indexOf(f);if(i>=0)ouvintes.splice(i,1);}};
})();";

        readonly Control controle;
        readonly CoreWebView2Environment ambiente;
        readonly Dictionary<string, string> portos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<Stream> escutas = new List<Stream>();
        Process navegador;

        internal CoreWebView2(Control controle, CoreWebView2Environment ambiente)
        {
            this.controle = controle;
            this.ambiente = ambiente;
            controle.HandleDestroyed += delegate { Fechar(); };
            AppDomain.CurrentDomain.ProcessExit += delegate { Fechar(); };
        }

        /// <summary>
        /// The settings are only stored: none of them reaches the chromium that is launched,
        /// whereas WebView2 applies each one to the page (for example, no DevTools when
        /// AreDevToolsEnabled is false).
        /// </summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable 67
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;
#pragma warning restore 67
        /// <summary>
        /// This event is raised only by Navigate, once, before the browser starts, so links
        /// followed inside the page never raise it, unlike WebView2, which raises it for every
        /// navigation.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + porto + "/");
            http.Start();
            portos[hostName] = "http://127.0.0.1:" + porto;
            string pasta = Path.GetFullPath(folderPath);
            Task.Run(delegate
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    Task.Run(delegate { Servir(c, pasta); });
                }
            });
        }

        void Servir(HttpListenerContext c, string pasta)
        {
            HttpListenerResponse r = c.Response;
            try
            {
                string caminho = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                if (caminho == "/__webview2/mensagem")
                {
                    string json;
                    using (var ler = new StreamReader(c.Request.InputStream, Encoding.UTF8)) json = ler.ReadToEnd();
                    r.Close();
                    controle.BeginInvoke((Action)delegate
                    {
                        var h = WebMessageReceived;
                        if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
                    });
                    return;
                }
                if (caminho == "/__webview2/eventos")
                {
                    r.ContentType = "text/event-stream";
                    r.SendChunked = true;
                    r.OutputStream.Write(new byte[] { (byte)':', (byte)'\n', (byte)'\n' }, 0, 3);
                    r.OutputStream.Flush();
                    lock (escutas) escutas.Add(r.OutputStream);
                    return;
                }
                string f = Path.GetFullPath(Path.Combine(pasta, caminho.TrimStart('/')));
                if (caminho.EndsWith("/")) f = Path.Combine(f, "index.html");
                if (!f.StartsWith(pasta) || !File.Exists(f)) { r.StatusCode = 404; r.Close(); return; }
                byte[] b = File.ReadAllBytes(f);
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".html")
                {
                    string html = Encoding.UTF8.GetString(b);
                    int i = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                    i = i < 0 ? 0 : i + 6;
                    b = Encoding.UTF8.GetBytes(html.Insert(i, "<script>" + SCRIPT + "</script>"));
                }
                r.ContentType = ext == ".html" ? "text/html; charset=utf-8" : ext == ".css" ? "text/css" : ext == ".js" ? "text/javascript"
                    : ext == ".svg" ? "image/svg+xml" : "application/octet-stream";
                r.Headers["Cache-Control"] = "no-store";
                r.Close(b, false);
            }
            catch { try { r.Abort(); } catch { } }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            byte[] b = Encoding.UTF8.GetBytes("data: " + webMessageAsJson.Replace("\n", "\ndata: ") + "\n\n");
            lock (escutas)
                foreach (Stream s in escutas.ToArray())
                {
                    try { s.Write(b, 0, b.Length); s.Flush(); }
                    catch { escutas.Remove(s); }
                }
        }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            var h = NavigationStarting;
            if (h != null) h(this, e);
            if (e.Cancel) return;
            Uri u = new Uri(uri);
            string endereco = portos.ContainsKey(u.Host) ? portos[u.Host] + u.PathAndQuery : uri;
            Fechar();
            Rectangle onde = controle.RectangleToScreen(controle.ClientRectangle);
            // como root o chromium só roda sem sandbox; o --test-type tira o aviso disso de cima da página
            string args = "--app=" + endereco + " --user-data-dir=\"" + ambiente.PastaDados + "\"" +
                " --window-position=" + onde.X + "," + onde.Y + " --window-size=" + onde.Width + "," + onde.Height +
                " --no-first-run --no-default-browser-check --disable-background-networking --disable-component-update --disable-sync" +
                (Environment.UserName == "root" ? " --no-sandbox --test-type" : "") + " " + ambiente.Opcoes.AdditionalBrowserArguments;
            navegador = Process.Start(new ProcessStartInfo(CoreWebView2Controle.Chromium(), args) { UseShellExecute = false });
        }

        void Fechar()
        {
            try { if (navegador != null && !navegador.HasExited) navegador.Kill(); } catch { }
            navegador = null;
        }
    }

    static class CoreWebView2Controle
    {
        // o chromium do Debian, pelo PATH
        internal static string Chromium()
        {
            foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string f = Path.Combine(d, "chromium");
                if (d.Length > 0 && File.Exists(f)) return f;
            }
            throw new Exception("não achei o chromium");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2Controle.Chromium();
            // The returned task is already complete, and a missing chromium throws here at once,
            // unlike WebView2, whose task finishes only when the browser is ready.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? CoreWebView2Environment.CreateAsync().Result);
            return Task.FromResult(0);
        }
    }
}
