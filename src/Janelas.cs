using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

// As janelas abertas do Windows e uma miniatura de cada uma.
internal static class Janelas
{
    /// <summary>
    /// Returns one dictionary per window a user could pick, with hwnd, titulo, app and foto. A
    /// window that throws while being read is skipped, never the whole list.
    /// </summary>
    public static List<Dictionary<string, object>> Listar()
    {
        var lista = new List<Dictionary<string, object>>();
        int meu = System.Diagnostics.Process.GetCurrentProcess().Id;
        Nat.EnumWindows((h, l) =>
        {
            try
            {
                if (!Nat.IsWindowVisible(h) || Nat.IsIconic(h)) return true;
                // GW_OWNER is 4, so owned windows are dropped and only the top window of each
                // owner is listed.
                if (Nat.GetWindow(h, 4) != IntPtr.Zero) return true;            // dono: fica para o outro
                long ex = Nat.GetWindowLongPtr(h, -20).ToInt64();               // GWL_EXSTYLE
                if ((ex & 0x80L) != 0) return true;                             // WS_EX_TOOLWINDOW: painéis e balões

                int escondida;
                // The attribute is four bytes; any non-zero value means the window exists but is
                // not shown, as on another virtual desktop.
                Nat.DwmGetWindowAttribute(h, 14, out escondida, 4);             // DWMWA_CLOAKED
                if (escondida != 0) return true;

                string titulo = Nat.Texto(h);
                string classe = Nat.Classe(h);
                if (titulo.Length == 0) return true;
                if (classe == "Progman" || classe == "Shell_TrayWnd" || classe == "WorkerW") return true;

                Nat.R r; Nat.GetWindowRect(h, out r);
                if (r.Ri - r.L < 200 || r.B - r.T < 150) return true;           // janelinhas de status

                uint pid = Programa_Pid(h);
                // Drops this program's own windows so it never offers to stream itself.
                if (pid == meu) return true;

                string app = NomeDoApp(pid);
                if (app == "msedge" && titulo.StartsWith("Resenha"))           // a própria janela do Resenha
                    return true;

                var d = new Dictionary<string, object>();
                // Handles are 64-bit, while a JavaScript number holds integers exactly only up to
                // 2^53, so the value travels as text.
                d["hwnd"] = h.ToInt64().ToString();        // string: cai no JS como número perde os bits baixos
                d["titulo"] = titulo;
                d["app"] = app;
                d["foto"] = Miniatura(h, r);
                lista.Add(d);
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        return lista;
    }

    // O app do Windows 11 se apresenta num processo só seu, o ApplicationFrameHost, e o
    // programa de verdade fica num filho daquela janela. Todo mundo capturaria o mesmo
    // programa; então conta aquele de dentro.
    public static uint Programa_Pid(IntPtr h)
    {
        // Result stays the frame host's pid when no child belongs to another process.
        uint pid; Nat.GetWindowThreadProcessId(h, out pid);
        if (Nat.Classe(h) != "ApplicationFrameWindow") return pid;
        uint dentro = 0;
        Nat.EnumChildWindows(h, (c, l) =>
        {
            uint filho; Nat.GetWindowThreadProcessId(c, out filho);
            // The first child owned by a different process is taken as the real program;
            // enumeration stops there.
            if (filho != pid) { dentro = filho; return false; }
            return true;
        }, IntPtr.Zero);
        return dentro != 0 ? dentro : pid;
    }

    // O nome do programa mostrado pelo Windows: FileDescription das propriedades do .exe
    // ("Microsoft Edge", "Bloco de notas"), igual ao Gravador de Tela da Xbox Game Bar.
    // Sem isso servia o nome interno do processo: msedge, notepad, toinit.
    private static string NomeDoApp(uint pid)
    {
        try
        {
            using (var p = System.Diagnostics.Process.GetProcessById((int)pid))
            {
                try
                {
                    // MainModule can throw for processes of another bitness or higher privilege; the
                    // inner catch then falls back to ProcessName.
                    var d = p.MainModule.FileVersionInfo.FileDescription;
                    if (!string.IsNullOrWhiteSpace(d)) return d.Trim();
                }
                catch { }
                return p.ProcessName;
            }
        }
        catch { return "?"; }
    }

    // O que está desenhado agora, já encolhido para mandar pelo canal de dados.
    private static string Miniatura(IntPtr h, Nat.R r)
    {
        try
        {
            int w = r.Ri - r.L, he = r.B - r.T;
            using (var full = new Bitmap(w, he, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(full))
                {
                    IntPtr dc = g.GetHdc();
                    try { Nat.PrintWindow(h, dc, 2); }   // 2 = a janela inteira, inclusive DirectX
                    finally { g.ReleaseHdc(dc); }
                }
                // Fixed width of 320 keeping the aspect ratio: a 1920x1080 window gives 320x180.
                // Both Max(1, ...) guard against a zero size and a zero division.
                int W = 320, H = Math.Max(1, he * 320 / Math.Max(1, w));
                using (var pq = new Bitmap(W, H))
                using (var g = Graphics.FromImage(pq))
                using (var ms = new MemoryStream())
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.DrawImage(full, 0, 0, W, H);
                    ImageCodecInfo jpeg = null;
                    // The last encoder with this MIME type wins; if none exists jpeg stays null
                    // and the catch returns null.
                    foreach (var c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") jpeg = c;
                    var q = new EncoderParameters(1);
                    q.Param[0] = new EncoderParameter(Encoder.Quality, 72L);
                    pq.Save(ms, jpeg, q);
                    return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }
        catch { return null; }
    }
}
