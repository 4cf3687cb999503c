/*
 * Turns a JSON request from the embedded page into a JSON reply. Tratar parses the request, reads
 * its id, route and optional body, and passes the route and body to Rota. It wraps the result, or
 * the message of any exception, in an envelope that repeats the same id, so each reply can be
 * matched to its request. Rota returns an object to serialize, or null when no route matches, and
 * every transmission route goes through the one Tx instance.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>Pedidos vindos do site (WebMessage). Tratar devolve o resultado num
/// envelope {"id":..,"resp":..} ou, se der errado,
/// envelope {"id":..,"erro":..}</summary>
internal class Ponte
{
    /// <summary>
    /// Raises the serializer's length limit to 64 * 1024 * 1024 = 67,108,864 characters, for both
    /// parsing and serializing.
    /// </summary>
    private readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    public readonly Transmissor Tx = new Transmissor();

    public string Tratar(string json)
    {
        // Declared outside the try so the error envelope can still echo it; it stays null if
        // parsing fails first.
        object id = null;
        try
        {
            var p = js.Deserialize<Dictionary<string, object>>(json);
            id = p.ContainsKey("id") ? p["id"] : null;
            string rota = Convert.ToString(p["rota"]);
            var corpo = p.ContainsKey("corpo") ? p["corpo"] as Dictionary<string, object> : null;
            object resp = Rota(rota, corpo);
            // Null here means no case in Rota matched, which is reported as an error.
            if (resp == null) throw new Exception("Pedido desconhecido.");
            return js.Serialize(new Dictionary<string, object> { { "id", id }, { "resp", resp } });
        }
        catch (Exception e)
        {
            Programa.Log("pedido: " + e.Message);
            return js.Serialize(new Dictionary<string, object> { { "id", id }, { "erro", e.Message } });
        }
    }

    private object Rota(string rota, Dictionary<string, object> d)
    {
        switch (rota)
        {
            case "/oi": return new { app = "resenha", a = Programa.VERSAO, nova = Programa.VersaoNova };
            case "/baixar-nova": // abre a pagina do site no navegador de fora, como qualquer link
                try { System.Diagnostics.Process.Start(Programa.SITE); } catch { }
                return new { ok = true };
            case "/janelas": return new { janelas = Janelas.Listar() };
            case "/estado": return Tx.Estado();
            case "/parar": Tx.Parar(); return new { ok = true };
            case "/componente": return new { pronto = Transmissor.TemFfmpeg() };
            case "/instalar": return Transmissor.InstalarFfmpeg();
            case "/transmitir":
                // A value that does not parse leaves hwnd at 0, which the check below rejects.
                long hwnd; long.TryParse(Convert.ToString(d["hwnd"]), out hwnd);
                string whip = Convert.ToString(d["whip"]).Trim('\uFEFF', ' ', '\r', '\n');
                string ver = d.ContainsKey("ver") ? Convert.ToString(d["ver"]).Trim('\uFEFF', ' ', '\r', '\n') : null;
                int alt = Convert.ToInt32(d["altura"]), fps = Convert.ToInt32(d["fps"]);
                if (hwnd == 0 || !whip.StartsWith("https://")) throw new Exception("Pedido de transmissão inválido.");
                Tx.Comecar(new IntPtr(hwnd), whip, ver, alt, fps);
                return new { ok = true };
        }
        return null;
    }
}
