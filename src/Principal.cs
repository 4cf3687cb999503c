using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>Janelinha do Resenha: site dentro e o elo com a transmissao.</summary>
internal class Principal : Form
{
    private const string HOST = "app.resenha";
    private WebView2 web;
    private readonly Ponte ponte = new Ponte();

    public Principal()
    {
        Text = "Resenha";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.FromArgb(11, 15, 30);
        StartPosition = FormStartPosition.CenterScreen;
        Rectangle tela = Screen.PrimaryScreen.WorkingArea;
        // Keeps a 60-pixel margin on small screens. A 1366x728 work area gives 1306x668, then
        // MinimumSize still applies.
        Size = new Size(Math.Min(1440, tela.Width - 60), Math.Min(920, tela.Height - 60));
        MinimumSize = new Size(760, 560);
        web = new WebView2();
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = Color.FromArgb(11, 15, 30);
        Controls.Add(web);
        Load += async delegate { await Preparar(); };
        FormClosing += delegate { ponte.Tx.Parar(); };
    }

    async Task Preparar()
    {
        try
        {
            // The loader DLL comes from the extracted folder, so Programa.Extrair must have set
            // PastaApp before this runs.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(Programa.PastaApp);
            // o navegador nao pode parar de desenhar quando a janela fica encoberta ou em segundo plano
            string depurar = "";
            int porta;
            // The debug port opens only when RESENHA_DEPURAR parses as a number above 1024.
            if (int.TryParse(Environment.GetEnvironmentVariable("RESENHA_DEPURAR"), out porta) && porta > 1024) depurar = " --remote-debugging-port=" + porta;
            var opcoes = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling" + depurar);
            // Each RESENHA_PERFIL value gets its own user data folder, so profiles never share
            // browser state.
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Programa.Pasta, "webview" + Programa.Perfil), opcoes);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception e)
        {
            Programa.Log("webview2: " + e.Message);
            if (MessageBox.Show("O Resenha precisa do \"Microsoft Edge WebView2\" (componente da Microsoft que já vem no Windows 11).\n\nAbrir a página da Microsoft pra instalar?", "Resenha", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { }
            }
            Close();
            return;
        }
        CoreWebView2 wv = web.CoreWebView2;
        wv.Settings.AreDevToolsEnabled = false;
        wv.Settings.AreDefaultContextMenusEnabled = false;
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.IsZoomControlEnabled = false;
        wv.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // a UI vem da pasta ui/ extraida, servida como https://app.resenha/
        wv.SetVirtualHostNameToFolderMapping(HOST, Path.Combine(Programa.PastaApp, "ui"), CoreWebView2HostResourceAccessKind.Allow);
        wv.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Only the microphone is granted, and every other permission request is denied.
            e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        };
        // nada de popup virando janela nova: sai no navegador de fora
        wv.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            AbrirFora(e.Uri);
        };
        // tudo que nao for do app sai no navegador de fora
        wv.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // The trailing slash keeps look-alike hosts such as app.resenha.other from counting as
            // the app.
            if (!e.Uri.StartsWith("https://" + HOST + "/"))
            {
                e.Cancel = true;
                AbrirFora(e.Uri);
            }
        };
        wv.DocumentTitleChanged += delegate { };
        wv.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            // A message that cannot be read is dropped without any reply.
            try { json = e.WebMessageAsJson; } catch { return; }
            // Requests run on a pool thread so slow routes don't freeze the window. CoreWebView2
            // must be touched on the UI thread, so the reply goes back through BeginInvoke.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string resp = ponte.Tratar(json);
                // BeginInvoke throws once the form's handle is gone, and the reply is then
                // dropped.
                try { BeginInvoke((Action)(delegate { try { web.CoreWebView2.PostWebMessageAsJson(resp); } catch { } })); } catch { }
            });
        };
        // antes de abrir, puxa as telas atuais do site fora da thread da janela
        await Task.Run(delegate { AtualizarTelas(); });
        // cache-buster: se trocar alguma tela, ninguem pega cache velho
        wv.Navigate("https://" + HOST + "/index.html?v=" + DateTime.Now.Ticks);
    }

    // abre no navegador de fora so endereco web (http/https)
    static void AbrirFora(string uri)
    {
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
        // Only http and https reach the shell, and every other scheme is ignored.
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(u.AbsoluteUri); } catch { }
    }

    // Antes de abrir, puxa as telas atuais do site (ui/): arquivo novo no site vira update sem rebaixar
    // nada. Falhou = fica o que ja esta la dentro, nunca trava a janela.
    static void AtualizarTelas()
    {
        string pasta = Path.Combine(Programa.PastaApp, "ui");
        // One tick value tags all four downloads and the rewritten index, so the page loads them
        // as one matching set.
        string agora = DateTime.Now.Ticks.ToString();
        var novos = new Dictionary<string, byte[]>();
        try
        {
            // All four files must download before any is written, so a single failure leaves the
            // bundled set untouched.
            using (Baixador c = new Baixador(5000))
                foreach (string nome in new[] { "index.html", "estilo.css", "app.js", "icone.svg" })
                    novos[nome] = c.DownloadData(Programa.SITE + "ui/" + (nome == "index.html" ? "" : nome) + "?v=" + agora);
        }
        catch (Exception e) { Programa.Log("telas: usando as de dentro do app (" + e.Message + ")"); return; }
        try
        {
            // Only references written as estilo.css" or app.js" get the tag, and anything written
            // differently stays as it was.
            string idx = System.Text.Encoding.UTF8.GetString(novos["index.html"]).Replace("estilo.css\"", "estilo.css?v=" + agora + "\"").Replace("app.js\"", "app.js?v=" + agora + "\"");
            novos["index.html"] = System.Text.Encoding.UTF8.GetBytes(idx);
            foreach (KeyValuePair<string, byte[]> kv in novos) File.WriteAllBytes(Path.Combine(pasta, kv.Key), kv.Value);
            Programa.Log("telas atualizadas do servidor");
        }
        catch (Exception e) { Programa.Log("telas: " + e.Message); }
    }
}
