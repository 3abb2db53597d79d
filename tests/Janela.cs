/*
 * Tests the game window as Program.Rodar builds it, running against the stub engine and a local
 * Servidor. The stub's page-side calls stand in for the page's script: web messages such as
 * "jogar:cheia", "tentar" or "telacheia", DOM full screen, and new-window requests. The tests
 * check the engine profile and settings, the launcher's size and its fallback to the game, how the
 * game window opens, and the no-connection page. They also check full-screen toggling, external
 * links, the title and icon, and the missing-runtime dialog. Waits go through Apoio.Esperar,
 * because navigation completes asynchronously on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ZeroRaid.Tests;

// A janela do jogo como Program.Rodar a cria, com o lado da página feito pelo stand-in do motor.
public class Janela
{
    [Fact]
    public void Motor_usa_o_perfil_e_trava_o_navegador()
    {
        using var servidor = new Servidor();
        using JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), false, "/play");
        CoreWebView2Settings s = Apoio.Web(janela).CoreWebView2!.Settings;
        Assert.True(Directory.Exists(Path.Combine(Apoio.Pasta, "ZeroRaid", "Dados")));
        // Every browser feature listed here must end up off, including password autosave, which is
        // already off by default.
        Assert.False(s.AreDefaultContextMenusEnabled || s.AreDevToolsEnabled || s.IsZoomControlEnabled || s.IsPinchZoomEnabled
            || s.AreBrowserAcceleratorKeysEnabled || s.IsStatusBarEnabled || s.IsSwipeNavigationEnabled || s.IsBuiltInErrorPageEnabled
            || s.IsGeneralAutofillEnabled || s.IsPasswordAutosaveEnabled);
        // These two are the only settings expected on; non-client region support is off by
        // default, so the window must turn it on.
        Assert.True(s.AreDefaultScriptDialogsEnabled && s.IsNonClientRegionSupportEnabled);
    }

    [Fact]
    public void Launcher_pequeno_e_centrado_e_erro_HTTP_leva_ao_jogo()
    {
        using var servidor = new Servidor();
        using (var janela = new JanelaJogo(servidor.Url("/play"), null, true))
        {
            // Como o Load deixou a janela: depois o gerenciador de janelas do Xvfb pode mudá-la de lugar.
            Rectangle r = default, area = default;
            janela.Load += (_, __) => { r = janela.Bounds; area = Screen.FromControl(janela).WorkingArea; };
            janela.Show();
            Apoio.Esperar(() => Apoio.Web(janela).Text.Contains("/launcher/"));
            Assert.Equal(FormBorderStyle.None, janela.FormBorderStyle);
            // Checks 16:9 to within rounding: 1280x720 gives 11520 - 11520 = 0, and a height one
            // pixel off gives 16.
            Assert.InRange(r.Width * 9 - r.Height * 16, -16, 16);
            // The window is capped at 1280x720 and at 90% of the working area; on a 1024-wide
            // area, for example, the width can be at most 921.6.
            Assert.True(r.Width <= Math.Min(1280, area.Width * 0.9) && r.Height <= Math.Min(720, area.Height * 0.9));
            // The window must be centred to within a pixel: on a 1920-wide area a 1280-wide window
            // starts 320 pixels in.
            Assert.InRange(r.Left - area.Left - (area.Width - r.Width) / 2, -1, 1);
            Assert.InRange(r.Top - area.Top - (area.Height - r.Height) / 2, -1, 1);
        }
        // With the launcher page now failing, the same window opens goes straight to /play,
        // maximized and borderless.
        servidor.StatusLauncher = 404;
        using (JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), true, "/play"))
        {
            Apoio.Esperar(() => Apoio.Maximizada(janela));
            Assert.Equal(FormBorderStyle.None, janela.FormBorderStyle);
        }
    }

    [Fact]
    public void Jogar_em_tela_cheia_ou_em_janela_uma_vez_so()
    {
        using var servidor = new Servidor();
        using (JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), true, "/launcher/"))
        {
            CoreWebView2 wv = Apoio.Web(janela).CoreWebView2!;
            // Only the first choice counts: "jogar:cheia" wins, so the window ends up borderless,
            // and the later "jogar:janela" changes nothing.
            wv.PostWebMessageFromPage("jogar:cheia");
            wv.PostWebMessageFromPage("jogar:janela");
            Apoio.Esperar(() => Apoio.Web(janela).Text.Contains("/play") && Apoio.Maximizada(janela));
            Assert.Equal(FormBorderStyle.None, janela.FormBorderStyle);
            Assert.Equal(new Size(1024, 600), janela.MinimumSize);
        }
        using (JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), true, "/launcher/"))
        {
            // Windowed play still opens maximized, but with a sizable border.
            Apoio.Web(janela).CoreWebView2!.PostWebMessageFromPage("jogar:janela");
            Apoio.Esperar(() => Apoio.Web(janela).Text.Contains("/play") && Apoio.Maximizada(janela));
            Assert.Equal(FormBorderStyle.Sizable, janela.FormBorderStyle);
        }
    }

    [Fact]
    public void Sem_launcher_abre_o_jogo_em_tela_cheia()
    {
        using var servidor = new Servidor();
        using JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), false, "/play");
        Apoio.Esperar(() => Apoio.Maximizada(janela));
        Assert.Equal(FormBorderStyle.None, janela.FormBorderStyle);
        Assert.DoesNotContain("/launcher/", servidor.Pedidos);
    }

    [Fact]
    public void Sem_conexao_tenta_de_novo_e_fecha()
    {
        // The port is free but nothing listens on it yet, so the first load cannot connect and the
        // window shows its no-connection page.
        int porta = Servidor.PortaLivre();
        using JanelaJogo janela = Apoio.Abrir($"http://127.0.0.1:{porta}/play", true, "SEM CONEXÃO");
        // The server now runs on that port, so "tentar" reaches the launcher this time.
        using var servidor = new Servidor(porta);
        Apoio.Web(janela).CoreWebView2!.PostWebMessageFromPage("tentar");
        Apoio.Esperar(() => Apoio.Web(janela).Text.Contains("/launcher/"));
        Apoio.Web(janela).CoreWebView2!.PostWebMessageFromPage("fechar");
        Apoio.Esperar(() => janela.IsDisposed);
    }

    [Fact]
    public void Tela_cheia_alterna_no_jogo_e_nao_no_launcher()
    {
        using var servidor = new Servidor();
        using JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), true, "/launcher/");
        CoreWebView2 wv = Apoio.Web(janela).CoreWebView2!;
        // Exactly one script is registered to run on document creation, and it posts 'telacheia'
        // to the window.
        Assert.Contains("postMessage('telacheia')", wv.DocumentCreatedScripts.Single());
        // No launcher nada muda: se mudasse, o primeiro "telacheia" no jogo desligaria em vez de ligar.
        wv.PostWebMessageFromPage("telacheia");
        wv.SetFullScreenFromPage(true);
        wv.SetFullScreenFromPage(false);
        wv.PostWebMessageFromPage("jogar:janela");
        // After windowed play, the first "telacheia" turns full screen on and the second turns it
        // off.
        wv.PostWebMessageFromPage("telacheia");
        Assert.Equal(FormBorderStyle.None, janela.FormBorderStyle);
        wv.PostWebMessageFromPage("telacheia");
        Assert.Equal(FormBorderStyle.Sizable, janela.FormBorderStyle);
        // Da tela cheia do DOM, minimizada antes: ao sair volta maximizada, nunca minimizada, e a página sai também.
        janela.WindowState = FormWindowState.Minimized;
        Apoio.Esperar(() => janela.WindowState == FormWindowState.Minimized);
        wv.SetFullScreenFromPage(true);
        Apoio.Esperar(() => janela.WindowState != FormWindowState.Minimized && Apoio.Maximizada(janela));
        Assert.Equal(FormBorderStyle.None, janela.FormBorderStyle);
        wv.PostWebMessageFromPage("telacheia");
        Assert.Equal(FormBorderStyle.Sizable, janela.FormBorderStyle);
        // Single also proves this exitFullscreen script is the only one the window ever ran.
        Assert.Contains("exitFullscreen", wv.ExecutedScripts.Single());
        DateTime depois = DateTime.Now.AddSeconds(1);
        // Waits a second while pumping messages, to catch a late switch back to minimized.
        Apoio.Esperar(() => DateTime.Now > depois);
        Assert.NotEqual(FormWindowState.Minimized, janela.WindowState);
    }

    [Fact]
    public void Minimizar()
    {
        using var servidor = new Servidor();
        using JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), true, "/launcher/");
        Apoio.Web(janela).CoreWebView2!.PostWebMessageFromPage("minimizar");
        Apoio.Esperar(() => janela.WindowState == FormWindowState.Minimized);
    }

    [Fact]
    public void Links_de_fora_nao_abrem_na_janela()
    {
        using var servidor = new Servidor();
        using var outro = new Servidor();
        using JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), false, "/play");
        CoreWebView2 wv = Apoio.Web(janela).CoreWebView2!;
        var fins = new List<CoreWebView2NavigationCompletedEventArgs>();
        wv.NavigationCompleted += (_, e) => fins.Add(e);
        // A new window for another site is marked handled, so no window opens; outro gets no
        // request, as checked below.
        Assert.True(wv.OpenWindowFromPage(outro.Url("/janela")).Handled);
        // Another port on the same host is refused, so the navigation completes unsuccessfully.
        wv.Navigate(outro.Url("/porta"));
        Apoio.Esperar(() => fins.Count == 1);
        // The game's own port under the host name localhost is refused too, so both host and port
        // must match.
        wv.Navigate($"http://localhost:{servidor.Porta}/host");
        Apoio.Esperar(() => fins.Count == 2);
        // Canceladas não trocam a página pela de sem conexão: a próxima navegação é a única outra.
        wv.Navigate(servidor.Url("/fim"));
        Apoio.Esperar(() => Apoio.Web(janela).Text.Contains("/fim"));
        Assert.Equal(new[] { false, false, true }, fins.Select(e => e.IsSuccess));
        Assert.Empty(outro.Pedidos);
        Assert.Equal(new[] { "/play", "/fim" }, servidor.Pedidos);
    }

    [Fact]
    public void Titulo_e_icone_do_ZeroRaid()
    {
        using var servidor = new Servidor();
        using JanelaJogo janela = Apoio.Abrir(servidor.Url("/play"), false, "/play");
        // The window keeps "ZeroRaid" although each page's title is "Outro título".
        Assert.Equal("ZeroRaid", janela.Text);
        Assert.Equal(new Size(32, 32), janela.Icon.Size);
    }

    [Fact]
    public void Sem_runtime_oferece_o_download_e_fecha()
    {
        // This folder holds no msedgewebview2.exe, so the stub's CreateAsync throws
        // WebView2RuntimeNotFoundException.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Apoio.Pasta);
        try
        {
            // This is a WinForms timer, so Tick runs on the UI thread, also inside the message
            // box's own loop.
            var timer = new Timer { Interval = 100, Enabled = true };
            // Responde "Não" na caixa de mensagem.
            timer.Tick += (_, __) =>
            {
                // The lists are copied first because clicking closes the box and changes OpenForms
                // while it is being looped over.
                foreach (Form caixa in Application.OpenForms.Cast<Form>().Where(f => f is not JanelaJogo).ToList())
                    foreach (Button b in caixa.Controls.OfType<Button>().Where(b => b.Text == "No").ToList()) { timer.Dispose(); b.PerformClick(); }
            };
            using JanelaJogo janela = Apoio.Mostrar("http://127.0.0.1/play", true);
            var web = Apoio.Web(janela);
            Apoio.Esperar(() => janela.IsDisposed);
            // The engine was never created before the window closed.
            Assert.Null(web.CoreWebView2);
        }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
    }
}
