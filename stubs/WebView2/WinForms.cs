// Plain stand-in for Microsoft Edge WebView2 (WinForms control), whose runtime is Windows-only: see README.md.
// It shows the text of the page it holds, tags stripped, so a screenshot tells which page is up.
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            ForeColor = Color.Gainsboro;
            Font = new Font(FontFamily.GenericSansSerif, 14f);
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(html =>
            {
                string text = Regex.Replace(html, @"<(head|style|script)\b.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "\n")), @"\s*\n\s*", "\n").Trim();
                Invalidate();
            });
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
