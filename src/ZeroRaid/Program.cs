using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ZeroRaid;

internal static class Program
{
    public const string URL_PADRAO = "https://jogo.example/play";
    public static readonly string PASTA_MOTOR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroRaid", "motor");

    // ------- runtime embutido: as DLLs do WebView2 vêm dentro do próprio .exe --------
    private static byte[]? Recurso(string nome)
    {
        using Stream? s = typeof(Program).Assembly.GetManifestResourceStream("motor." + nome);
        // Null marks a missing resource; the resolver relies on it to decline assemblies that are
        // not embedded.
        if (s == null) return null;
        var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    private static bool Igual(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // Expõe o runtime embutido: resolver de assembly + grava o WebView2Loader.dll nativo.
    // Tudo em Program para não depender de carregar outra classe antes do resolver existir.
    private static void PrepararMotor()
    {
        // This handler must be registered before any type that references WebView2 is loaded.
        // Names with no matching "motor." resource return null, which lets normal resolution fail
        // as usual.
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            byte[]? b = Recurso(new AssemblyName(e.Name).Name + ".dll");
            return b != null ? Assembly.Load(b) : null;
        };
        byte[] nativo = Recurso("WebView2Loader.dll")!;
        Directory.CreateDirectory(PASTA_MOTOR);
        string nativoFora = Path.Combine(PASTA_MOTOR, "WebView2Loader.dll");
        // The file is written only when it is absent or differs, checking length before the byte
        // compare. Repeated launches therefore leave an identical copy alone.
        if (!File.Exists(nativoFora) || new FileInfo(nativoFora).Length != nativo.Length || !Igual(File.ReadAllBytes(nativoFora), nativo))
            File.WriteAllBytes(nativoFora, nativo);
    }

    /// <summary>
    /// Windows Forms and WebView2 both need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // O .exe abre primeiro na hora, então dá tempo de preparar o motor embutido já carregado por baixo.
        PrepararMotor();
        Rodar(args);
    }

    /// <summary>
    /// NoInlining keeps Rodar a separate method, so the types it uses are only resolved after
    /// PrepararMotor has hooked AssemblyResolve. If it were inlined into Main, the WebView2
    /// assemblies could be requested before the resolver exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Rodar(string[] args)
    {
        const string mutexNome = @"ZeroRaid.Janela.Unica";
        // The mutex is created owned. createdNew is false when another copy already holds this
        // session-local name.
        Mutex mutex = new(true, mutexNome, out bool criadoAgora);
        try
        {
            if (!criadoAgora)
            {
                // Já tem uma aberta. Em vez de zumbir à toa, leva ela pra frente (recuperada se estiver no lixo) e fecha essa.
                Avisar.TrazerParaFrente();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var url = URL_PADRAO;
            // The launcher shows unless "--sem-launcher" appears anywhere in the arguments.
            bool comLauncher = Array.IndexOf(args, "--sem-launcher") < 0;
            // The loop stops one short of the end, so a trailing "--url" with no value is ignored.
            // When the flag is repeated, the last one wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--url") url = args[i + 1];
            }
            Application.Run(new JanelaJogo(url, null, comLauncher));
        }
        finally { mutex.Dispose(); }
    }
}

// Fica no Avisar pra não puxar o WebView2/WinForms de cara quando a segunda instância só precisa achar a primeira e sair.
internal static class Avisar
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int c);

    public static void TrazerParaFrente()
    {
        // Processes are matched by process name, so a copy started from a renamed exe is not
        // found.
        foreach (var p in Process.GetProcessesByName("ZeroRaid"))
        {
            if (p.Id == Process.GetCurrentProcess().Id) continue;
            // A process without a main window, such as one still starting, is skipped.
            if (p.MainWindowHandle == IntPtr.Zero) continue;
            ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE: tira do minimizado/do lixo
            SetForegroundWindow(p.MainWindowHandle);
        }
    }
}

internal class JanelaJogo : Form
{
    private readonly Uri inicio;
    private readonly string? foto;
    private readonly WebView2 web = new();
    private bool telaCheia = false;
    private FormWindowState estadoAntes = FormWindowState.Maximized;
    private static readonly Color FUNDO = Color.FromArgb(7, 11, 17);
    private bool noLauncher;
    private readonly Uri paginaLauncher;
    private Uri Atual => noLauncher ? paginaLauncher : inicio;

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int atr, ref int valor, int tam);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            p.Style |= 0x20000; // WS_MINIMIZEBOX: mantém o botão de minimizar na faixa do Win11 mesmo sem barra de cima
            return p;
        }
    }

    // Página mostrada quando o servidor não responde; os botões mandam "tentar" ou "fechar" pra janela.
    private const string PAGINA_SEM_CONEXAO = @"<!doctype html><html lang='pt-BR'><head><meta charset='utf-8'><style>
          html,body{margin:0;height:100%;background:#070b11;color:#dfe6ee;font:600 16px 'Segoe UI',sans-serif;display:grid;place-items:center;text-align:center}
          h1{font:800 22px 'Segoe UI';letter-spacing:.12em;margin:0 0 10px;color:#f6d77a}
          p{margin:0 0 22px;color:#93a3b6}
          button{font:800 14px 'Segoe UI';letter-spacing:.1em;color:#1b1203;border:0;padding:12px 26px;cursor:pointer;
            background:linear-gradient(180deg,#ffe7a0,#f2c14e 50%,#cf9a30);box-shadow:0 2px 0 #7a5410}
          button.sec{margin-left:10px;color:#dfe6ee;background:#141c26;box-shadow:inset 0 0 0 1px #ffffff2a}
        </style></head><body><div><h1>SEM CONEXÃO</h1><p>Não foi possível falar com o servidor do ZeroRaid.<br>Confira a internet e tente de novo.</p>
        <button onclick=""window.chrome.webview.postMessage('tentar')"">TENTAR DE NOVO</button>
        <button class='sec' onclick=""window.chrome.webview.postMessage('fechar')"">FECHAR</button></div></body></html>";

    public JanelaJogo(string url, string? foto, bool launcher)
    {
        inicio = new Uri(url);
        this.foto = foto;
        noLauncher = launcher;
        paginaLauncher = new Uri(inicio, "/launcher/");
        Text = "ZeroRaid";
        BackColor = FUNDO;
        // O .ico embutido deixa a cara do jogo na barra de tarefas, em vez do ícone genérico.
        try { Icon = new Icon(typeof(JanelaJogo).Assembly.GetManifestResourceStream("ZeroRaid.zeroraid.ico")!); }
        catch { }
        MinimumSize = new Size(1024, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1600, 900);
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = FUNDO;
        Controls.Add(web);
        // A janela já nasce no tamanho certo — a página carrega por baixo, então não aparece nada
        // desenhado pela metade nem a janela cresce depois.
        Load += (_, __) => { if (noLauncher) { TamanhoLauncher(); CenterToScreen(); } else TelaCheia(true); };
        // Carrega depois da janela aparecer; se carregar antes o WebView2 pode mostrar uma tela preta.
        Shown += async (_, __) => await Iniciar();
    }

    // Deixa o launcher pequeno e sem bordas: só tem esse jeito de sair do tamanho do jogo.
    private void TamanhoLauncher()
    {
        FormBorderStyle = FormBorderStyle.None;
        // The game's 1024×600 minimum is cleared so it cannot clamp the smaller launcher size.
        MinimumSize = Size.Empty;
        Rectangle area = Screen.FromControl(this).WorkingArea;
        // Com a escala do Windows alta o tamanho em pixel físico engole a tela — referência é o que aparece a 96 DPI.
        using Graphics tela = CreateGraphics();
        double escala = tela.DpiX / 96.0;
        int w = (int)Math.Min(1280 * escala, area.Width * 0.9);
        int h = (int)Math.Min(720 * escala, area.Height * 0.9);
        // Example at 150% scaling with a 1920×1040 work area: w=min(1920,1728)=1728 and
        // h=min(1080,936)=936. Since 15552 > 14976, w becomes 936*16/9 = 1664, giving 1664×936.
        if (w * 9 > h * 16) w = h * 16 / 9; else h = w * 9 / 16; // tem que casar o aspecto da tela do launcher, senão ela corta
        Size = new Size(w, h);
        try { int canto = 2; DwmSetWindowAttribute(Handle, 33, ref canto, 4); } catch { }
    }

    private void IrParaOJogo(bool cheia)
    {
        // Leaving the launcher is one-way, so repeated "jogar" messages after the first are
        // ignored.
        if (!noLauncher) return;
        noLauncher = false;
        MinimumSize = new Size(1024, 600);
        if (cheia) TelaCheia(true);
        else { FormBorderStyle = FormBorderStyle.Sizable; WindowState = FormWindowState.Maximized; }
        // Navigation happens after the window change so the game loads at its final size.
        web.CoreWebView2!.Navigate(inicio.AbsoluteUri);
    }

    private async System.Threading.Tasks.Task Iniciar()
    {
        string perfil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroRaid", "Dados");
        // Autoplay is allowed so game audio starts without a click.
        var opcoes = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
        CoreWebView2Environment env;
        try
        {
            // This must run before CreateAsync so the loader is taken from the folder
            // PrepararMotor just filled.
            CoreWebView2Environment.SetLoaderDllFolderPath(Program.PASTA_MOTOR);
            env = await CoreWebView2Environment.CreateAsync(null, perfil, opcoes);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            var r = MessageBox.Show("Para jogar o ZeroRaid falta um componente gratuito da Microsoft (WebView2).\n\nAbrir a página oficial para instalar?",
                "ZeroRaid", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes) AbrirFora("https://developer.microsoft.com/microsoft-edge/webview2/");
            // Without a runtime there is no WebView, so the window closes and nothing below
            // touches it.
            Close();
            return;
        }
        await web.EnsureCoreWebView2Async(env);
        CoreWebView2 wv = web.CoreWebView2!;

        CoreWebView2Settings s = wv.Settings;
        s.AreDefaultContextMenusEnabled = false;   // sem "voltar/recarregar/dev tools" de navegador
        s.AreDevToolsEnabled = false;              // nada de F12
        s.IsZoomControlEnabled = false;
        s.IsPinchZoomEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false; // sem Ctrl+R/F5/Ctrl+P do Edge
        s.IsStatusBarEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsBuiltInErrorPageEnabled = false;       // sem a página cinza de erro do Edge
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.AreDefaultScriptDialogsEnabled = true;   // o jogo usa confirm() em algumas ações
        s.IsNonClientRegionSupportEnabled = true;  // permite o buraco de arrastar na faixa de cima

        // F11 também liga/desliga a tela cheia, como em qualquer jogo de PC.
        await wv.AddScriptToExecuteOnDocumentCreatedAsync(@"
              addEventListener('keydown', function (e) {
                if (e.key === 'F11' || (e.altKey && e.key === 'Enter')) { e.preventDefault(); window.chrome.webview.postMessage('telacheia'); }
              }, true);");

        // Mensagens que o site por baixo manda pra cá: tela cheia, tentar de novo, minimizar, arrastar, jogar e fechar.
        wv.WebMessageReceived += (_, e) =>
        {
            string recebida = e.TryGetWebMessageAsString();
            // F11 is ignored while the launcher is showing, which keeps the launcher at its fixed
            // small size.
            if (recebida == "telacheia") { if (!noLauncher) TelaCheia(!telaCheia); }
            else if (recebida == "tentar") wv.Navigate(Atual.AbsoluteUri);
            else if (recebida == "minimizar") WindowState = FormWindowState.Minimized; // janela comum minimiza direto
            else if (recebida == "arrastar")
            {
                // Dragging applies only to the borderless launcher in its normal state.
                // ReleaseCapture frees the mouse from the WebView so the caption-drag message can
                // take over.
                if (noLauncher && WindowState == FormWindowState.Normal)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); // WM_NCLBUTTONDOWN na barra de título
                }
            }
            else if (recebida == "jogar:cheia" || recebida == "jogar:janela") IrParaOJogo(recebida == "jogar:cheia");
            else if (recebida == "fechar") BeginInvoke(new Action(Close));
        };
        // O jogo pode tentar deixar a própria tela em Fullscreen API. Em janela no Windows isso sai sem bordas;
        // por isso o host mantém a janela física, mas casa o fullscreen do browser com a tela cheia real do WinForms.
        wv.ContainsFullScreenElementChanged += (_, __) => { if (wv.ContainsFullScreenElement && !noLauncher) TelaCheia(true); };
        // The title stays fixed whatever the page sets.
        wv.DocumentTitleChanged += (_, __) => Text = "ZeroRaid";

        // Links de fora (ex.: doação) abrem no navegador real do sistema, nunca dentro do
        // jogo, e sem virar uma segunda janelinha do WebView.
        wv.NewWindowRequested += (_, e) => { e.Handled = true; AbrirFora(e.Uri); };
        wv.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? dest)) return;
            // data: and about: pages carry no host to compare, so they are let through.
            if (dest.Scheme == "data" || dest.Scheme == "about") return;
            if (!string.Equals(dest.Host, inicio.Host, StringComparison.OrdinalIgnoreCase) || dest.Port != inicio.Port)
            {
                e.Cancel = true;
                AbrirFora(e.Uri);
            }
        };
        // Se o launcher responde com erro HTTP, vai direto pro jogo; outras falhas mostram a página sem conexão.
        wv.NavigationCompleted += (_, e) =>
        {
            // Cancelled navigations, including the ones NavigationStarting cancels, must not
            // replace the page with the offline screen.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            // Only an HTTP error status from the launcher skips to the game. Other failures fall
            // through to the retry page.
            if (noLauncher && e.HttpStatusCode >= 400) IrParaOJogo(true);
            else wv.NavigateToString(PAGINA_SEM_CONEXAO);
        };

        // The first navigation starts after every handler is attached, so its failures are caught
        // too.
        wv.Navigate(Atual.AbsoluteUri);
    }

    private void TelaCheia(bool ligar)
    {
        // This guard makes repeated calls harmless, for example the F11 script and the DOM
        // full-screen event firing together.
        if (ligar == telaCheia) return;
        telaCheia = ligar;
        if (ligar)
        {
            // A minimized state is never remembered, so leaving full screen does not restore to
            // minimized.
            estadoAntes = WindowState == FormWindowState.Minimized ? FormWindowState.Maximized : WindowState;
            // The border is removed before maximizing so the maximized window covers the whole
            // screen.
            FormBorderStyle = FormBorderStyle.None;
            // Windows Forms às vezes ignora o Maximized quando já está maximizado; a troca por Normal é a alavanca real.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = estadoAntes;
            // This exits the page's DOM full screen too, so the page and the window agree.
            if (web.CoreWebView2 != null && web.CoreWebView2.ContainsFullScreenElement)
                web.CoreWebView2.ExecuteScriptAsync("document.exitFullscreen && document.exitFullscreen()");
        }
    }

    // Abre um link no navegador real do sistema. Só http/https: nunca executar
    // um "javascript:" ou um caminho vindo de fora.
    private static void AbrirFora(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? alvo)) return;
        // Only absolute http and https URLs reach the shell. Anything else is silently dropped.
        if (alvo.Scheme != Uri.UriSchemeHttps && alvo.Scheme != Uri.UriSchemeHttp) return;
        try { Process.Start(new ProcessStartInfo(alvo.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }
}
