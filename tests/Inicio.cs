/*
 * Checks ZeroRaid.exe as a real process. Each test copies the program assembly alone into an empty
 * temp folder and runs it under mono, with its data directed to a dados subfolder. It waits until
 * the test server receives the page expected from the given arguments, then kills the process. The
 * tests check which page the arguments lead to and when the embedded WebView2Loader.dll gets
 * written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZeroRaid.Tests;

// O ZeroRaid.exe sozinho numa pasta vazia, iniciado como processo.
public class Inicio
{
    private readonly string pasta = Path.Combine(Path.GetTempPath(), "zeroraid-exe-" + Guid.NewGuid().ToString("N"));
    private string Loader => Path.Combine(pasta, "dados", "ZeroRaid", "motor", "WebView2Loader.dll");

    public Inicio()
    {
        Directory.CreateDirectory(pasta);
        File.Copy(typeof(JanelaJogo).Assembly.Location, Path.Combine(pasta, "ZeroRaid.exe"));
    }

    // Roda o exe até o servidor receber o pedido da página esperada.
    private void Rodar(Servidor servidor, string pagina, params string[] args)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(pasta, "ZeroRaid.exe")}\" {string.Join(" ", args)}") { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(pasta, "dados");
        // Empties the queue, so only this run's requests count.
        while (servidor.Pedidos.TryDequeue(out _)) { }
        using Process processo = Process.Start(info)!;
        // The finally kills the process even when Esperar fails on timeout, so no run outlives its
        // test.
        try { Apoio.Esperar(() => servidor.Pedidos.Contains(pagina)); }
        finally { processo.Kill(); processo.WaitForExit(); }
    }

    [Fact]
    public void Abre_o_launcher_ou_o_jogo_da_ultima_url()
    {
        using var servidor = new Servidor();
        Rodar(servidor, "/launcher/", "--url", servidor.Url("/play"));
        Assert.True(File.Exists(Loader));
        // The last --url with a value wins and the trailing bare --url is ignored; with
        // --sem-launcher, /novo is the only request made.
        Rodar(servidor, "/novo", "--url", servidor.Url("/velho"), "--sem-launcher", "--url", servidor.Url("/novo"), "--url");
        Assert.Equal(new[] { "/novo" }, servidor.Pedidos);
    }

    [Fact]
    public void Grava_o_loader_so_quando_falta_ou_difere()
    {
        using var servidor = new Servidor();
        Rodar(servidor, "/launcher/", "--url", servidor.Url("/play"));
        byte[] embutido = File.ReadAllBytes(Loader);
        var antiga = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // An old timestamp that survives the next run shows identical bytes are not rewritten.
        File.SetLastWriteTimeUtc(Loader, antiga);
        Rodar(servidor, "/launcher/", "--url", servidor.Url("/play"));
        Assert.Equal(antiga, File.GetLastWriteTimeUtc(Loader));
        byte[] outro = (byte[])embutido.Clone();
        // Flipping one bit makes the file differ, so the next run must restore the embedded bytes.
        outro[0] ^= 1;
        File.WriteAllBytes(Loader, outro);
        Rodar(servidor, "/launcher/", "--url", servidor.Url("/play"));
        Assert.Equal(embutido, File.ReadAllBytes(Loader));
    }
}
