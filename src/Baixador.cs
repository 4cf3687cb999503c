using System;
using System.Net;

/// <summary>Baixador com limite de tempo pra conexao lenta nao prender o resto do programa.</summary>
internal class Baixador : WebClient
{
    private readonly int limite;
    public Baixador(int ms = 5000) { limite = ms; }
    protected override WebRequest GetWebRequest(Uri u)
    {
        WebRequest r = base.GetWebRequest(u);
        // Every request from this client gets the limit, 5000 ms by default.
        r.Timeout = limite;
        return r;
    }
}
