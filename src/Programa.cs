/*
 * Hosts a web page in a maximized desktop window and lets that page print narrow receipts. Main
 * opens Ventana on a start address. Ventana creates the WebView2 control with a per-user data
 * folder, adds a marker script and message handlers, and then navigates. Page messages start
 * either a print sized from a height the page sends, or a dialog that saves a printer name to a
 * text file that Imprimir later reads back. Dato supplies build-time settings from assembly
 * metadata, with fallbacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace RallaLin
{
    internal static class Programa
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A first command-line argument overrides the start address; otherwise the address
            // comes from the "Inicio" metadata value.
            Application.Run(new Ventana(args.Length > 0 ? args[0] : Dato("Inicio", "https://inicio.example/")));
        }

        /// <summary>
        /// Returns the value of the assembly metadata attribute whose key equals clave; a missing
        /// key, an empty value or any reflection error all yield otro.
        /// </summary>
        public static string Dato(string clave, string otro)
        {
            try
            {
                var meta = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                    .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == clave);
                return string.IsNullOrEmpty(meta?.Value) ? otro : meta.Value;
            }
            catch { return otro; }
        }
        public static string Nombre => string.IsNullOrEmpty(Application.ProductName) ? "RallaLin" : Application.ProductName;
    }

    internal class Ventana : Form
    {
        readonly WebView2 web = new WebView2();
        readonly string url;
        /// <summary>
        /// Per-user local application data folder; it holds the browser profile under "datos" and
        /// the saved printer name.
        /// </summary>
        static readonly string Carpeta = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRANEMEX", Programa.Nombre);

        public Ventana(string url)
        {
            this.url = url;
            Text = Programa.Nombre;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new System.Drawing.Size(800, 560);
            BackColor = System.Drawing.ColorTranslator.FromHtml(Programa.Dato("Fondo", "#0B1F5C"));
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = System.Drawing.ColorTranslator.FromHtml(Programa.Dato("Fondo", "#0B1F5C"));
            Controls.Add(web);
            // Setup waits for Load so the window exists before the browser is created.
            Load += async (s, e) => await Iniciar();
        }

        async System.Threading.Tasks.Task Iniciar()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Carpeta);
                // A null browser folder uses the installed runtime, and the user data folder keeps
                // cookies and storage apart from other apps.
                var env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Carpeta, "datos"));
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show("A esta computadora le falta «Microsoft Edge WebView2». Se va a abrir la página para instalarlo; después abra " +
                    Programa.Nombre + " otra vez.", Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Information);
                try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { }
                Close();
                return;
            }
            // CoreWebView2 is only available after EnsureCoreWebView2Async completes, so all of
            // the setup below must stay after it.
            var w = web.CoreWebView2;
            w.Settings.IsStatusBarEnabled = false;
            w.Settings.AreDevToolsEnabled = false;
            w.Settings.IsZoomControlEnabled = true;

            // Runs before page scripts on every document, so the page can detect the desktop host
            // through window.dranemexCaja.
            await w.AddScriptToExecuteOnDocumentCreatedAsync("window.dranemexCaja = { version: '1' };");

            w.WebMessageReceived += async (s, e) =>
            {
                // Messages posted as plain strings are read directly; anything else, such as an
                // object, throws here and is read as its JSON text instead.
                string m; try { m = e.TryGetWebMessageAsString(); } catch { m = e.WebMessageAsJson; }
                if (m == null) return;
                // Routing is a substring test on the quoted word, so a message that contains both
                // "imprimir" and "impresora" is treated as a print.
                if (m.Contains("\"imprimir\"")) await Imprimir(m);
                else if (m.Contains("\"impresora\"")) EscogerImpresora();
            };
            w.NewWindowRequested += (s, e) =>
            {
                // Pop-ups never open inside the app; only absolute http or https targets are
                // passed to Process.Start, and other schemes are dropped.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var destino) &&
                    (destino.Scheme == Uri.UriSchemeHttp || destino.Scheme == Uri.UriSchemeHttps))
                {
                    try { Process.Start(destino.AbsoluteUri); } catch { }
                }
            };

            // Navigation comes last so the marker script and the handlers are in place for the
            // first document.
            web.Source = new Uri(url);
        }

        async System.Threading.Tasks.Task Imprimir(string mensaje)
        {
            var w = web.CoreWebView2;
            var s = w.Environment.CreatePrintSettings();
            s.ShouldPrintBackgrounds = true;
            s.ShouldPrintHeaderAndFooter = false;
            s.MarginTop = 0; s.MarginBottom = 0; s.MarginLeft = 0; s.MarginRight = 0;
            // Page sizes are in inches: 80 mm / 25.4 gives about 3.15 in.
            s.PageWidth = 80.0 / 25.4;
            var coincidencia = System.Text.RegularExpressions.Regex.Match(mensaje, "\"alto\"\\s*:\\s*(\\d+)");
            double alto = coincidencia.Success ? double.Parse(coincidencia.Groups[1].Value) : 0;
            // The page's "alto" is read as CSS pixels at 96 per inch, plus 0.6 in of slack, with a
            // 2.5 in floor: alto 480 gives 5.6 in, while a missing alto or one up to 182 gives 2.5
            // in.
            s.PageHeight = Math.Max(2.5, alto / 96.0 + 0.6);
            string impresora = Leer();
            // With no saved name, the print goes to the default printer.
            if (!string.IsNullOrEmpty(impresora)) s.PrinterName = impresora;

            CoreWebView2PrintStatus r;
            // An exception from printing is shown once and ends the call; non-success statuses get
            // their own messages below.
            try { r = await w.PrintAsync(s); }
            catch (Exception ex) { MessageBox.Show("No se pudo imprimir: " + ex.Message, Programa.Nombre); return; }
            if (r == CoreWebView2PrintStatus.PrinterUnavailable)
                MessageBox.Show("La impresora no responde. Revise que esté prendida y conectada, o escoja otra en el menú › «Impresora del ticket».",
                    Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (r != CoreWebView2PrintStatus.Succeeded)
                MessageBox.Show("No se pudo imprimir el ticket. Pruebe otra vez.", Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        static string ArchivoImpresora => System.IO.Path.Combine(Carpeta, "impresora.txt");
        /// <summary>
        /// Returns the trimmed saved name, or null when the file is missing or unreadable; an empty
        /// file yields an empty string.
        /// </summary>
        static string Leer() { try { return System.IO.File.Exists(ArchivoImpresora) ? System.IO.File.ReadAllText(ArchivoImpresora).Trim() : null; } catch { return null; } }

        void EscogerImpresora()
        {
            using (var f = new Form { Text = "Impresora del ticket", Width = 460, Height = 380, StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new System.Drawing.Font("Segoe UI", 11) })
            {
                var pregunta = new Label { Text = "Escoja la impresora térmica de 80 mm:", Dock = DockStyle.Top, Height = 36, Padding = new Padding(10, 10, 10, 0) };
                var lista = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                string principal = new System.Drawing.Printing.PrinterSettings().PrinterName;
                foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) lista.Items.Add(p);
                // Preselects the saved printer, or else the system default; a name that is no
                // longer installed leaves nothing selected.
                string guardada = Leer() ?? principal;
                if (guardada != null && lista.Items.Contains(guardada)) lista.SelectedItem = guardada;
                var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                var ok = new Button { Text = "Usar esta", AutoSize = true, DialogResult = DialogResult.OK };
                var cancelar = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
                botones.Controls.Add(ok); botones.Controls.Add(cancelar);
                // The Fill list is added before the Top and Bottom controls so it is docked last
                // and takes only the leftover space.
                f.Controls.Add(lista); f.Controls.Add(pregunta); f.Controls.Add(botones);
                f.AcceptButton = ok; f.CancelButton = cancelar;
                // Cancel, or OK with nothing selected, leaves the saved file untouched.
                if (f.ShowDialog(this) == DialogResult.OK && lista.SelectedItem != null)
                {
                    try { System.IO.Directory.CreateDirectory(Carpeta); System.IO.File.WriteAllText(ArchivoImpresora, lista.SelectedItem.ToString()); }
                    catch (Exception ex) { MessageBox.Show("No se pudo guardar: " + ex.Message, Programa.Nombre); return; }
                    MessageBox.Show("Listo. Los tickets salen en «" + lista.SelectedItem + "».", Programa.Nombre);
                }
            }
        }
    }
}
