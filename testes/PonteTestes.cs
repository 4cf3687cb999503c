using Xunit;

// O envelope da ponte (Ponte.Tratar) e a fila do som (Fila)
public class PonteTestes
{
    public PonteTestes() { Apoio.Preparar(); }

    [Fact]
    public void EnvelopeRespondeOuDaErro()
    {
        var ponte = new Ponte();
        Assert.Equal("{\"id\":1,\"resp\":{\"app\":\"resenha\",\"a\":\"" + Programa.VERSAO + "\",\"nova\":null}}",
            ponte.Tratar("{\"id\":1,\"rota\":\"/oi\",\"corpo\":{}}"));
        Assert.Equal("{\"id\":\"x\",\"erro\":\"Pedido desconhecido.\"}", ponte.Tratar("{\"id\":\"x\",\"rota\":\"/nada\"}"));
        Assert.StartsWith("{\"id\":null,\"erro\":\"", ponte.Tratar("isso não é json"));
    }

    static byte[] Bytes(int de, int n) { var b = new byte[n]; for (int i = 0; i < n; i++) b[i] = (byte)(de + i); return b; }

    [Fact]
    public void FilaGuardaQuadrosInteiros()
    {
        var f = new Fila(36);                  // vira 32 bytes: 4 quadros
        var saida = new byte[64];
        f.Por(Bytes(0, 12), 12);               // um quadro e meio
        Assert.Equal(8, f.Tirar(saida, 10));   // só o quadro inteiro sai
        Assert.Equal(Bytes(0, 8), Primeiros(saida, 8));
        f.Por(Bytes(12, 28), 28);              // cheia: 4 + 28 = 32, passando pela volta do anel
        Assert.Equal(32, f.Tirar(saida, 10));
        Assert.Equal(Bytes(8, 32), Primeiros(saida, 32));

        f.Por(Bytes(0, 24), 24);
        f.Por(Bytes(24, 20), 20);              // estoura 12: descarta os 2 quadros mais antigos (16 bytes)
        Assert.Equal(28, f.Tamanho());
        Assert.Equal(24, f.Tirar(saida, 10));
        Assert.Equal(Bytes(16, 24), Primeiros(saida, 24));

        f.Por(Bytes(0, 24), 24);
        f.ManterSo(10);                        // fica com os mais novos, em quadros inteiros
        Assert.Equal(8, f.Tirar(saida, 10));
        Assert.Equal(Bytes(12, 8), Primeiros(saida, 8));
        Assert.Equal(0, f.Tirar(saida, 10));   // o meio quadro que sobrou não sai
    }

    static byte[] Primeiros(byte[] b, int n) { var r = new byte[n]; System.Array.Copy(b, r, n); return r; }
}
