/*
 * Opens three xlogo windows (a 500x400 one with a title, a 150x100 one and one with an empty
 * title) plus a form of this process, and then asks the bridge for /janelas. It checks that only
 * the large xlogo is listed, with its title, app name and a JPEG data URL thumbnail. The form and
 * the xlogo processes are closed in the finally block, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// A lista de janelas (/janelas): as de outros programas, com miniatura; sem as pequenas, as sem título e as nossas
public class JanelasTestes
{
    public JanelasTestes() { Apoio.Preparar(); }

    [Fact]
    public void ListaAsJanelasDosOutrosComMiniatura()
    {
        long grande, pequena, semNome;
        var ps = new[] { Apoio.Janela("Resenha teste", "500x400+0+0", out grande), Apoio.Janela("pequena", "150x100+600+0", out pequena), Apoio.Janela("", "300x300+800+0", out semNome) };
        Form minha = Apoio.Abrir(() => new Form { Text = "Janela do teste", Size = new Size(400, 300) });
        try
        {
            // This waits up to 20 s for the test form to be visible, so that its absence from the
            // list is really checked.
            Apoio.JanelaDe(System.Diagnostics.Process.GetCurrentProcess().Id);
            var r = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(new Ponte().Tratar("{\"id\":2,\"rota\":\"/janelas\"}"));
            var lista = (System.Collections.ArrayList)((Dictionary<string, object>)r["resp"])["janelas"];
            var hwnds = new List<string>();
            Dictionary<string, object> achada = null;
            foreach (Dictionary<string, object> j in lista)
            {
                hwnds.Add((string)j["hwnd"]);
                if ((string)j["hwnd"] == grande.ToString()) achada = j;
                Assert.NotEqual("Janela do teste", j["titulo"]);
            }
            Assert.NotNull(achada);
            Assert.Equal("Resenha teste", achada["titulo"]);
            Assert.Equal("xlogo", achada["app"]);
            string foto = (string)achada["foto"];
            Assert.StartsWith("data:image/jpeg;base64,", foto);
            // Substring(23) drops the 23-character prefix "data:image/jpeg;base64,". The expected
            // 320x256 keeps the 5:4 shape of the 500x400 window (500/400 = 320/256 = 1.25).
            using (var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(foto.Substring(23)))))
                Assert.Equal(new Size(320, 256), img.Size);
            Assert.DoesNotContain(pequena.ToString(), hwnds);
            Assert.DoesNotContain(semNome.ToString(), hwnds);
        }
        finally { Apoio.Fechar(minha); foreach (var p in ps) Apoio.Acabar(p); }
    }
}
