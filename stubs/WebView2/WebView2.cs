// Stand-in for the Microsoft Edge WebView2 control (package Microsoft.Web.WebView2), compiled only off
// Windows: the Edge WebView2 runtime is a renderer that exists only there. It has just the members
// Program.cs uses. Setting Source loads the page over HTTP, shows its text and takes DocumentTitle from
// its <title>. It runs no script, so it never raises WebMessageReceived, NewWindowRequested or
// DownloadStarting.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// In this stub the task is already complete and no Edge runtime is looked for; WebView2 fails
    /// here when no runtime is installed.
    /// </summary>
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Both settings start false here and change nothing, while in WebView2 they default to
        /// true.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2
    {
        readonly CoreWebView2Settings settings = new CoreWebView2Settings();
        string title = "";

        public CoreWebView2Settings Settings { get { return settings; } }
        public string DocumentTitle { get { return title; } }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67   // raised only by script, which the stand-in does not run
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67

        internal void Navigated(string newTitle)
        {
            if (newTitle != title)
            {
                title = newTitle;
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            }
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;

        public WebView2()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            ForeColor = Color.FromArgb(232, 236, 242);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Uri Source
        {
            get { return source; }
            set { source = value; Navigate(value); }
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        async void Navigate(Uri uri)
        {
            string html;
            try
            {
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                    html = await wc.DownloadStringTaskAsync(uri);
            }
            catch (Exception ex)
            {
                // A failed download shows the exception's message as the page and still completes
                // the navigation, because the stub's event args have no IsSuccess to report the
                // failure as WebView2's do.
                html = WebUtility.HtmlEncode(ex.Message);
            }
            Match m = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string body = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            body = Regex.Replace(body, @"<(br|/p|/div|/h\d|/li|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            body = WebUtility.HtmlDecode(Regex.Replace(body, @"<[^>]*>", ""));
            Text = Regex.Replace(body, @"[ \t]*\n\s*", "\n").Trim();
            Invalidate();
            CoreWebView2.Navigated(m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : uri.ToString());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -24, -24), ForeColor,
                                  TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
