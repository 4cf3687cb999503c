/*
 * Starts a single-instance desktop app. Main reads profile and site overrides from the environment
 * and takes a named mutex per profile; if another process already holds it, Main brings that
 * process's windows forward and exits. Otherwise it starts a background version check and extracts
 * the embedded "arq/" resources into a per-version folder. It then resolves assemblies from that
 * folder, copies the exe and creates shortcuts, and runs the main form. Log is called from several
 * threads and serializes its writes with a lock, and VersaoNova is written by the thread-pool
 * check and read later by the bridge.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Resenha: programa do PC que abre o site e faz a ponte com a transmissao.
///   . abre o site dentro da propria janelinha (WebView2, o mesmo motor do Edge)
///   . manda a janela escolhida por WebRTC WHIP
/// Compila num exe so, daí ele mesmo extrai o que precisa na 1a vez (%LOCALAPPDATA%\Resenha).
/// </summary>
internal static class Programa
{
    public const string VERSAO = "1.0.2";
    public static string SITE = "https://site.example/";
    public static readonly string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Resenha");
    public static string PastaApp;
    public static string Perfil = "";
    /// <summary>
    /// Volatile so a value set on the thread pool is seen by other threads; it stays null unless
    /// the check finds a greater version.
    /// </summary>
    public static volatile string VersaoNova; // se o site tem uma versao maior que a nossa
    private static readonly object llk = new object();

    public static void Log(string s)
    {
        lock (llk)
        {
            try
            {
                Directory.CreateDirectory(Pasta);
                string f = Path.Combine(Pasta, "log.txt");
                // Once the file passes 2,000,000 bytes it is deleted, and this line starts a fresh
                // one.
                if (File.Exists(f) && new FileInfo(f).Length > 2000000) File.Delete(f);
                File.AppendAllText(f, DateTime.Now.ToString("dd/MM HH:mm:ss") + " " + Regex.Replace(s, @"https?://\S+", "<url>") + Environment.NewLine);
            }
            catch { }
        }
    }

    [STAThread]
    static void Main()
    {
        try { Nat.SetProcessDPIAware(); } catch { }
        Perfil = Environment.GetEnvironmentVariable("RESENHA_PERFIL") ?? "";
        SITE = Environment.GetEnvironmentVariable("RESENHA_SITE") ?? SITE;
        bool primeiro;
        // Perfil is part of the mutex name, so each profile gets its own single instance; primeiro
        // is false when another process already created this mutex.
        Mutex mx = new Mutex(true, "Resenha_App_UmSo" + Perfil, out primeiro);
        if (!primeiro)
        {
            TrazerPraFrente();
            return;
        }
        Log("==== abrindo " + VERSAO);
        Nat.SemEconomia(Process.GetCurrentProcess().Handle);
        // If combining the two flags throws, it falls back to TLS 1.2 alone.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }
        try { string vel = Application.ExecutablePath + ".velho"; if (File.Exists(vel)) File.Delete(vel); } catch { }

        // Confere a versao la no site, em segundo plano: se for mais nova, a janela avisa e da um botao.
        ThreadPool.QueueUserWorkItem(delegate { VersaoNova = ConferirVersao(); });

        // Extrair must run first because it sets PastaApp, which the resolver below reads.
        try { Extrair(); }
        catch (Exception e)
        {
            MessageBox.Show("Não consegui preparar o Resenha: " + e.Message, "Resenha");
            return;
        }
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
        {
            // Maps a requested assembly to "<name>.dll" inside PastaApp; returning null lets the
            // normal load failure go on.
            string nome = new System.Reflection.AssemblyName(e.Name).Name + ".dll";
            string p = Path.Combine(PastaApp, nome);
            return File.Exists(p) ? System.Reflection.Assembly.LoadFrom(p) : null;
        };
        Instalar();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Iniciar();
        // Keeps the mutex reachable until Run returns, so it is not collected and released while
        // the window is open.
        GC.KeepAlive(mx);
    }

    static string ConferirVersao()
    {
        try
        {
            string txt;
            using (Baixador c = new Baixador(5000)) txt = c.DownloadString(SITE + "versao.txt?t=" + DateTime.Now.Ticks).Trim();
            // Only a plain three-number version counts: "1.0.10" against "1.0.2" gives 10 > 2, so
            // it is newer.
            if (Regex.IsMatch(txt, @"^\d+\.\d+\.\d+$") && MaisNova(txt, VERSAO)) { Log("versão nova no site: " + txt); return txt; }
        }
        catch (Exception e) { Log("conferir versão: " + e.Message); }
        return null;
    }

    /// <summary>
    /// Compares the three parts as integers, left to right, at the first difference; equal versions
    /// return false. It expects at least three dot-separated numbers in each string.
    /// </summary>
    static bool MaisNova(string a, string b)
    {
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < 3; i++)
        {
            int nx = int.Parse(x[i]), ny = int.Parse(y[i]);
            if (nx != ny) return nx > ny;
        }
        return false;
    }

    // fica num metodo proprio pra carregar o WinForms (principal.cs) so aqui, depois de instalar o resolvedor
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Iniciar()
    {
        Application.Run(new Principal());
    }

    static void Extrair()
    {
        // Each version extracts into its own folder, so a new version starts from an empty one.
        PastaApp = Path.Combine(Pasta, "app", VERSAO);
        System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (string nome in a.GetManifestResourceNames())
        {
            if (!nome.StartsWith("arq/")) continue;
            string rel = nome.Substring(4).Replace('/', Path.DirectorySeparatorChar);
            string f = Path.Combine(PastaApp, rel);
            using (Stream s = a.GetManifestResourceStream(nome))
            {
                // Files outside ui are skipped when one of the same length exists; files under ui
                // are always rewritten.
                if (File.Exists(f) && new FileInfo(f).Length == s.Length && !rel.StartsWith("ui")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                using (FileStream o = File.Create(f)) s.CopyTo(o);
            }
        }
    }

    static void Instalar()
    {
        try
        {
            string dir = Path.Combine(Pasta, "app");
            string alvo = Path.Combine(dir, "Resenha.exe");
            string eu = Application.ExecutablePath;
            // Copies only when running from somewhere else, and only if the target is missing or
            // older than the running exe.
            if (!string.Equals(Path.GetFullPath(eu), Path.GetFullPath(alvo), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(dir);
                if (!File.Exists(alvo) || File.GetLastWriteTimeUtc(eu) > File.GetLastWriteTimeUtc(alvo)) File.Copy(eu, alvo, true);
            }
            string[] pastas = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
            foreach (string onde in pastas)
            {
                string atalho = Path.Combine(onde, "Resenha.lnk");
                // An existing shortcut is left alone, so this runs once per folder.
                if (File.Exists(atalho)) continue;
                Atalho.IShellLinkW l = (Atalho.IShellLinkW)new Atalho.ShellLink();
                l.SetPath(alvo);
                l.SetWorkingDirectory(dir);
                l.SetIconLocation(alvo, 0);
                l.SetDescription("Resenha: voz e transmissão da galera");
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)l).Save(atalho, true);
                Log("atalho criado: " + atalho);
            }
        }
        catch (Exception e) { Log("instalar: " + e.Message); }
    }

    static void TrazerPraFrente()
    {
        int eu = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcessesByName("Resenha"))
        {
            // Skips this process and any process without a main window.
            if (p.Id == eu || p.MainWindowHandle == IntPtr.Zero) continue;
            Nat.ShowWindow(p.MainWindowHandle, 9);
            Nat.SetForegroundWindow(p.MainWindowHandle);
        }
    }
}
