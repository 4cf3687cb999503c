/*
 * Starts Resenha.exe under mono as its own process, with its data folder, profile, site address
 * and PATH set through environment variables. It then checks the visible window, the browser
 * launch, the log line and the files copied under app/. After the process is killed, it writes a
 * log line with two addresses through Programa.Log in this process and checks that both are
 * masked.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// A partida (Programa.Main): log, arquivos extraídos, a cópia em app/ e a janela principal
public class ProgramaTestes
{
    public ProgramaTestes() { Apoio.Preparar(); }

    [Fact]
    public void AbreAJanelaDepoisDePreparar()
    {
        string dados = Path.Combine(Apoio.Dados, "partida"), falso = Apoio.ChromiumFalso();
        var ps = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resenha.exe") + "\"") { UseShellExecute = false };
        // The child writes under dados/Resenha, apart from the Apoio.Dados folder that this test
        // process uses.
        ps.EnvironmentVariables["XDG_DATA_HOME"] = dados;
        ps.EnvironmentVariables["RESENHA_PERFIL"] = "teste";
        ps.EnvironmentVariables["RESENHA_SITE"] = "http://127.0.0.1:" + Apoio.PortoLivre() + "/";
        ps.EnvironmentVariables["PATH"] = falso + ":" + Environment.GetEnvironmentVariable("PATH");
        Process p = Process.Start(ps);
        try
        {
            // JanelaDe waits up to 20 s and gives 0 if the process never shows a visible window.
            Assert.NotEqual(0, Apoio.JanelaDe(p.Id));
            string pasta = Path.Combine(dados, "Resenha");
            Assert.True(Apoio.Esperar(() => File.Exists(Path.Combine(falso, "args")), 20));
            Assert.Contains("==== abrindo " + Programa.VERSAO, File.ReadAllText(Path.Combine(pasta, "log.txt")));
            Assert.True(File.Exists(Path.Combine(pasta, "app", "Resenha.exe")));
            foreach (string n in new[] { "index.html", "estilo.css", "app.js", "icone.svg" })
                Assert.True(File.Exists(Path.Combine(pasta, "app", Programa.VERSAO, "ui", n)), n);
        }
        finally { Apoio.Acabar(p); }

        // o log não guarda endereços
        Programa.Log("indo a https://site.example/a?b=1 e http://127.0.0.1:9/");
        string[] linhas = File.ReadAllLines(Path.Combine(Programa.Pasta, "log.txt"));
        // Both the https address with its query and the loopback address with a port become <url>.
        Assert.EndsWith(" indo a <url> e <url>", linhas[linhas.Length - 1]);
    }
}
