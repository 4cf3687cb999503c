/*
 * Serves files from an HttpListener on a free loopback port and points Programa.SITE at it.
 * Through reflection, it then calls Programa.ConferirVersao and Principal.AtualizarTelas, which
 * are private static. The first test stores the result in Programa.VersaoNova and reads it back
 * through the /oi reply. The second checks that the ui/ files under Programa.PastaApp are replaced
 * only once the site has all four, and that index.html then gets ?v= digits on its css and js
 * links.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

// O site: a versão nova (Programa.ConferirVersao e /oi) e as telas (Principal.AtualizarTelas)
public class SiteTestes
{
    public SiteTestes() { Apoio.Preparar(); }

    /// <summary>
    /// This works only for parameterless static methods that are not public, because
    /// BindingFlags.NonPublic | BindingFlags.Static is used and null is passed as the arguments.
    /// </summary>
    static object Chamar(System.Type t, string metodo) { return t.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }

    /// <summary>
    /// The trailing newline in "1.0.10\n" is not part of the reported version. The other three
    /// inputs must all leave "nova" null, including text that is not a version.
    /// </summary>
    [Theory]
    [InlineData("1.0.10\n", "1.0.10")]     // por número: 10 > 2
    [InlineData("1.0.2", null)]
    [InlineData("0.9.9", null)]
    [InlineData("versão 2", null)]
    public void VersaoNovaChegaNoOi(string noSite, string nova)
    {
        var site = Apoio.Site(new Dictionary<string, string> { { "/versao.txt", noSite } });
        try
        {
            Programa.SITE = Apoio.Endereco(site);
            // VersaoNova is set to null again in finally, because other tests expect "nova":null
            // from /oi.
            Programa.VersaoNova = (string)Chamar(typeof(Programa), "ConferirVersao");
            string oi = new Ponte().Tratar("{\"id\":1,\"rota\":\"/oi\"}");
            Assert.Contains("\"nova\":" + (nova == null ? "null" : "\"" + nova + "\""), oi);
        }
        finally { site.Stop(); Programa.VersaoNova = null; }
    }

    [Fact]
    public void TelasVemDoSiteOuFicamAsDeDentro()
    {
        // The screens go to a folder of this test, so no real app folder is touched.
        Programa.PastaApp = Path.Combine(Apoio.Dados, "telas");
        string ui = Path.Combine(Programa.PastaApp, "ui");
        Directory.CreateDirectory(ui);
        var nomes = new[] { "index.html", "estilo.css", "app.js", "icone.svg" };
        foreach (string n in nomes) File.WriteAllText(Path.Combine(ui, n), "de dentro");

        // At first the site has only the css and js, without the index and the icon.
        var arquivos = new Dictionary<string, string> { { "/ui/estilo.css", "css do site" }, { "/ui/app.js", "js do site" } };
        var site = Apoio.Site(arquivos);
        try
        {
            Programa.SITE = Apoio.Endereco(site);
            Chamar(typeof(Principal), "AtualizarTelas");        // falta o index.html e o ícone: nada muda
            foreach (string n in nomes) Assert.Equal("de dentro", File.ReadAllText(Path.Combine(ui, n)));

            // The key "/ui/" is the address of the index, since the site matches the path exactly.
            arquivos["/ui/"] = "<link href=\"estilo.css\"><script src=\"app.js\"></script>";
            arquivos["/ui/icone.svg"] = "<svg/>";
            Chamar(typeof(Principal), "AtualizarTelas");
            Assert.Matches("^<link href=\"estilo.css\\?v=\\d+\"><script src=\"app.js\\?v=\\d+\"></script>$", File.ReadAllText(Path.Combine(ui, "index.html")));
            Assert.Equal("css do site", File.ReadAllText(Path.Combine(ui, "estilo.css")));
            Assert.Equal("<svg/>", File.ReadAllText(Path.Combine(ui, "icone.svg")));
        }
        finally { site.Stop(); }
    }
}
