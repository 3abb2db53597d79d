/*
 * Test helpers for the game window. Servidor runs a local HTTP listener on a given or free port
 * and answers each request on a background loop, recording every path in Pedidos. Only /launcher/
 * can be made to fail, through StatusLauncher. Apoio points XDG_DATA_HOME at a fresh temp folder
 * and prepares the engine once, before any window opens. It then opens JanelaJogo windows and
 * waits on them by pumping the WinForms message loop until a condition holds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZeroRaid.Tests;

// O servidor do jogo nos testes: cada página diz o próprio caminho e traz um título que não é "ZeroRaid".
internal sealed class Servidor : IDisposable
{
    private readonly HttpListener ouvinte = new();
    private volatile bool fechado;
    public readonly ConcurrentQueue<string> Pedidos = new();
    public readonly int Porta;
    public int StatusLauncher = 200;

    public Servidor(int porta = 0)
    {
        // Port 0 means ask the system for a port that is free right now.
        Porta = porta != 0 ? porta : PortaLivre();
        ouvinte.Prefixes.Add($"http://127.0.0.1:{Porta}/");
        ouvinte.Start();
        Task.Run(Atender);
    }

    public string Url(string caminho) => $"http://127.0.0.1:{Porta}{caminho}";

    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    private async Task Atender()
    {
        while (!fechado)
        {
            try
            {
                HttpListenerContext c = await ouvinte.GetContextAsync();
                string caminho = c.Request.Url.AbsolutePath;
                Pedidos.Enqueue(caminho);
                // The field is read on every request, so a test can make the launcher fail (say,
                // 404) after the server has started while game pages stay 200.
                c.Response.StatusCode = caminho == "/launcher/" ? StatusLauncher : 200;
                byte[] corpo = Encoding.UTF8.GetBytes($"<title>Outro título</title><p>página {caminho}</p>");
                c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                c.Response.Close();
            }
            catch (Exception) { } // cliente que caiu; fechado, o ouvinte também cai aqui
        }
    }

    public void Dispose()
    {
        fechado = true;
        ouvinte.Close();
    }
}

internal static class Apoio
{
    /// <summary>
    /// The Guid keeps each test run's data apart from earlier runs.
    /// </summary>
    public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "zeroraid-testes-" + Guid.NewGuid().ToString("N"));

    static Apoio()
    {
        // The static constructor runs before any use of Apoio, so the window's profile
        // (ZeroRaid/Dados, checked in Janela) lands under Pasta.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Pasta);
        // Como Program.Main faz antes de abrir a janela.
        typeof(Program).GetMethod("PrepararMotor", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
    }

    public static void Esperar(Func<bool> condicao)
    {
        DateTime fim = DateTime.Now.AddSeconds(15);
        DateTime ini = DateTime.Now;
        while (!condicao())
        {

            Assert.True(DateTime.Now < fim, "a janela não chegou ao estado esperado");
            // Lets the window's queued work, such as navigation continuations and engine events,
            // run on this thread while the test waits.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Como Program.Rodar abre a janela.
    public static JanelaJogo Mostrar(string url, bool launcher)
    {
        var janela = new JanelaJogo(url, null, launcher);
        janela.Show();
        return janela;
    }

    public static JanelaJogo Abrir(string url, bool launcher, string pagina)
    {
        JanelaJogo janela = Mostrar(url, launcher);
        Esperar(() => Web(janela).Text.Contains(pagina));
        return janela;
    }

    /// <summary>
    /// This assumes the WebView2 is the window's first control.
    /// </summary>
    public static WebView2 Web(JanelaJogo janela) => (WebView2)janela.Controls[0];

    /// <summary>
    /// True only when the window covers the whole screen, not just its working area.
    /// </summary>
    public static bool Maximizada(Form janela) => janela.Bounds.Contains(Screen.FromControl(janela).Bounds);
}
