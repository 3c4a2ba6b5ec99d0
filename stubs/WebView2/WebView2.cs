// Stand-in for the Edge WebView2 control and runtime, which don't exist on this machine: it keeps
// what the program sets, draws the address it was sent to, and plays the page's part through
// PagePostsMessage and PageOpensWindow. It renders no page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public Uri Source
        {
            get => source;
            set { source = value; Invalidate(); }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            await Task.Yield();
            CoreWebView2 = new CoreWebView2(environment);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (source != null) TextRenderer.DrawText(e.Graphics, source.AbsoluteUri, Font, new Point(20, 20), Color.White);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            await Task.Yield();
            string runtime = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(runtime) && !Directory.Exists(runtime))
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + runtime);
            // A null userDataFolder makes Directory.CreateDirectory throw here, while WebView2
            // picks a default folder. With no folder given, the stub always finds a runtime, while
            // WebView2 throws WebView2RuntimeNotFoundException if none is installed.
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        }

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    /// <summary>
    /// All three settings start false here; in WebView2 they start true.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public string PrinterName { get; set; }
    }

    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) { WebMessageAsJson = webMessageAsJson; }

        public string WebMessageAsJson { get; }

        public string TryGetWebMessageAsString()
        {
            if (new JavaScriptSerializer().DeserializeObject(WebMessageAsJson) is string texto) return texto;
            throw new ArgumentException("The web message is not a string.");
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        readonly List<string> scripts = new List<string>();

        internal CoreWebView2(CoreWebView2Environment environment) { Environment = environment; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public IReadOnlyList<string> DocumentCreatedScripts => scripts;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult("script" + scripts.Count);
        }

        /// <summary>The page's part: window.chrome.webview.postMessage with this JSON.</summary>
        public void PagePostsMessage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));

        /// <summary>The page's part: window.open or a link with target=_blank to this address.</summary>
        public void PageOpensWindow(string uri) =>
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));

        /// <summary>
        /// Prints nothing, unlike WebView2, which prints the page: after the printer check it only
        /// writes the printer name and page size to the console.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings settings)
        {
            string printer = string.IsNullOrEmpty(settings.PrinterName) ? new PrinterSettings().PrinterName : settings.PrinterName;
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printer))
                return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.00} x {2:0.00} in", printer, settings.PageWidth, settings.PageHeight));
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }
    }
}
