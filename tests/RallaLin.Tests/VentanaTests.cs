/*
 * Drives the real program end to end against the WebView2 stub. Each test hands Correr a list of
 * steps, and the steps run on one shared STA thread where the program's Main and its message loop
 * also run. Steps look through the open forms, play the page through the stub's PagePostsMessage
 * and PageOpensWindow, and answer message boxes through Responder. What the stub's PrintAsync
 * writes to the console comes back as the printed tickets. The saved printer in impresora.txt is
 * read and written directly, and every test starts with the data folder deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace RallaLin.Tests
{
    public class VentanaTests
    {
        /// <summary>
        /// Root for everything the program writes during the tests; XDG_DATA_HOME points here, so
        /// it takes the place of LocalApplicationData and Carpeta lands under it.
        /// </summary>
        static readonly string Datos = Path.Combine(Path.GetTempPath(), "RallaLin.Tests");
        // Mono's WindowsFormsSynchronizationContext posts to the first thread that ran a message
        // loop, so every run of the program goes on one thread.
        static readonly BlockingCollection<Action> Cola = new BlockingCollection<Action>();

        static VentanaTests()
        {
            // Mono takes LocalApplicationData from XDG_DATA_HOME; it is set before Ventana reads it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Datos);
            // The thread lives for the whole test process and runs queued runs one at a time;
            // IsBackground lets the process exit while the thread waits on the empty queue.
            var hilo = new Thread(() => { foreach (var correr in Cola.GetConsumingEnumerable()) correr(); }) { IsBackground = true };
            // WinForms expects its UI thread to be a single-threaded apartment.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with no data folder, no
        /// saved printer and no sin-runtime folder.
        /// </summary>
        public VentanaTests() { if (Directory.Exists(Datos)) Directory.Delete(Datos, true); }

        static string Carpeta => Path.Combine(Datos, "DRANEMEX", Programa.Nombre);
        static string Archivo => Path.Combine(Carpeta, "impresora.txt");
        static string Principal => new PrinterSettings().PrinterName;
        /// <summary>
        /// Needs a second installed printer; with only the default one, First throws, and the step
        /// that asks for it fails.
        /// </summary>
        static string Otra => PrinterSettings.InstalledPrinters.Cast<string>().First(p => p != Principal);
        /// <summary>
        /// Null once the program's window has closed, which Sin_runtime_avisa_y_cierra waits for.
        /// </summary>
        static Ventana Ventana => Application.OpenForms.OfType<Ventana>().FirstOrDefault();
        static WebView2 Web => Ventana?.Controls.OfType<WebView2>().First();
        static Form Dialogo => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Impresora del ticket");
        static ListBox Lista => Dialogo.Controls.OfType<ListBox>().Single();
        /// <summary>
        /// False until the window exists and the program has set Source, so most tests wait on it
        /// before posting messages.
        /// </summary>
        static bool Cargada() => Web?.Source != null;

        // Posted, not called, so that a modal window the message opens does not hold up the steps.
        static Func<bool> Pagina(string json) => () => { Ventana.BeginInvoke(new Action(() => Web.CoreWebView2.PagePostsMessage(json))); return true; };

        /// <summary>
        /// Texts of the message boxes that Responder closed, in order; each test instance has its
        /// own list.
        /// </summary>
        readonly List<string> avisos = new List<string>();

        // Mono's MessageBox is a Form that keeps its text in msgbox_text; closing it answers it.
        bool Responder()
        {
            // Returns false while no message box is open, so as a step it waits until one appears.
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
            if (f == null) return false;
            avisos.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
            f.Close();
            return true;
        }

        // Runs the program's Main with https://caja.example/ and plays the steps one timer tick at
        // a time, each until it returns true, then closes the window; returns what was printed.
        static string[] Correr(params Func<bool>[] pasos)
        {
            Exception error = null;
            var fin = new ManualResetEventSlim();
            var salida = new StringWriter();
            var antes = Console.Out;
            // Redirected before the run is queued so that every line the stub's PrintAsync writes
            // lands in salida; the finally puts the old writer back even when the wait times out.
            Console.SetOut(salida);
            Cola.Add(() =>
            {
                int i = 0;
                // One deadline for the whole run, not one per step: 20 s after the start,
                // whichever step is still false fails with its index.
                var hasta = DateTime.Now.AddSeconds(20);
                var reloj = new System.Windows.Forms.Timer { Interval = 50 };
                reloj.Tick += (s, e) =>
                {
                    try
                    {
                        // The error == null checks stop the steps once something has failed, so
                        // later ticks only close windows.
                        if (error == null && DateTime.Now > hasta) throw new TimeoutException("step " + i + " never came true");
                        if (error == null && i < pasos.Length) { if (pasos[i]()) i++; return; }
                    }
                    catch (Exception ex) { error = ex; }
                    // After the last step or a failure the top window is closed on each tick, until the program ends.
                    Application.OpenForms.Cast<Form>().LastOrDefault()?.Close();
                };
                reloj.Start();
                // Blocks until Main returns, which happens once its window is closed, either by
                // the program itself or by the closing ticks; only then is fin set.
                typeof(Programa).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "https://caja.example/" } });
                reloj.Dispose();
                fin.Set();
            });
            // Waits up to 40 s, twice the step deadline, which leaves time for the closing ticks
            // after a timeout.
            try { Assert.True(fin.Wait(TimeSpan.FromSeconds(40)), "the program did not end"); }
            finally { Console.SetOut(antes); }
            if (error != null) throw new Exception("a step failed", error);
            // Splitting on both CR and LF and dropping empties gives one entry per written line,
            // whatever the line ending.
            return salida.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// 80 mm is 3.15 in (80 / 25.4 ≈ 3.1496), so every ticket is 3.15 in wide; alto is the page
        /// height as the stub prints it, with two decimals.
        /// </summary>
        static string Ticket(string alto) => Principal + ": 3.15 x " + alto + " in";

        [Fact]
        public void Inicio_navega_al_argumento_y_avisa_a_la_pagina()
        {
            WebView2 web = null;
            // The second step copies the control out while the window is still open, because Web
            // is null once the run has closed it.
            Correr(Cargada, () => { web = Web; return true; });

            Assert.Equal("https://caja.example/", web.Source.AbsoluteUri);
            Assert.True(Directory.Exists(Path.Combine(Carpeta, "datos")));
            Assert.Contains("window.dranemexCaja = { version: '1' };", web.CoreWebView2.DocumentCreatedScripts);
        }

        [Fact]
        public void Dato_vacio_o_ausente_da_el_respaldo()
        {
            // Both calls expect exactly the fallback they pass in.
            Assert.Equal("https://inicio.example/", Programa.Dato("Inicio", "https://inicio.example/"));
            Assert.Equal("otro", Programa.Dato("NoExiste", "otro"));
        }

        [Fact]
        public void Sin_runtime_avisa_y_cierra()
        {
            // The constructor deleted Datos, so this folder does not exist, and the stub's
            // CreateAsync throws WebView2RuntimeNotFoundException.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Datos, "sin-runtime"));
            // The window must close itself: the harness closes it only after the last step.
            try { Correr(Responder, () => Ventana == null); }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }

            Assert.Contains("«Microsoft Edge WebView2»", Assert.Single(avisos));
        }

        [Fact]
        public void Imprime_el_ticket_de_80_mm_en_la_impresora_principal()
        {
            Assert.Equal(new[] { Ticket("5.60") }, Correr(Cargada, Pagina("{\"accion\":\"imprimir\",\"alto\":480}")));
        }

        [Fact]
        public void Reglas_de_impresion()
        {
            int ventanas = 0;
            // Four print-related messages must yield three tickets, all on the default printer:
            // one without alto, one sent as a JSON string that holds the JSON, and one 5.60 ticket
            // from the cobrar and printer-x messages together. None of them may open a window,
            // which ventanas checks.
            var impreso = Correr(Cargada,
                Pagina("{\"accion\":\"imprimir\"}"),
                Pagina("\"{\\\"accion\\\":\\\"imprimir\\\",\\\"alto\\\":240}\""),
                Pagina("{\"accion\":\"cobrar\",\"alto\":480}"),
                Pagina("{\"accion\":\"imprimir\",\"impresora\":\"x\",\"alto\":480}"),
                () => { ventanas = Application.OpenForms.Count; File.WriteAllText(Archivo, "Retirada"); return true; },
                Pagina("{\"accion\":\"imprimir\"}"),
                Responder);

            // Once impresora.txt names a printer that is not installed, the last print gives no
            // ticket, because the stub reports PrinterUnavailable; a message box appears instead,
            // and Responder records its text.
            Assert.Equal(new[] { Ticket("2.50"), Ticket("3.10"), Ticket("5.60") }, impreso);
            Assert.Equal(1, ventanas);
            Assert.StartsWith("La impresora no responde.", Assert.Single(avisos));
        }

        [Fact]
        public void Escoger_impresora_guarda_la_elegida()
        {
            object[] nombres = null;
            Correr(Cargada, Pagina("{\"accion\":\"impresora\"}"),
                () => Dialogo != null,
                () => { nombres = Lista.Items.Cast<object>().ToArray(); Lista.SelectedItem = Otra; Dialogo.AcceptButton.PerformClick(); return true; },
                Responder);

            // The dialog lists the installed printers in the order
            // PrinterSettings.InstalledPrinters gives them.
            Assert.Equal(PrinterSettings.InstalledPrinters.Cast<object>(), nombres);
            // The choice is saved as the bare printer name, and the confirmation names it between
            // «».
            Assert.Equal(Otra, File.ReadAllText(Archivo));
            Assert.Contains("«" + Otra + "»", Assert.Single(avisos));
        }

        [Fact]
        public void Cancelar_no_guarda_y_la_guardada_sale_escogida()
        {
            var escogidas = new List<object>();
            bool guardado = true;
            // Returns false until the dialog is open; it then records the preselected printer,
            // switches the selection to Otra and cancels, so a change that was wrongly kept would
            // show in guardado or in the second dialog.
            Func<bool> cancelar = () =>
            {
                if (Dialogo == null) return false;
                escogidas.Add(Lista.SelectedItem);
                Lista.SelectedItem = Otra;
                Dialogo.CancelButton.PerformClick();
                return true;
            };
            Correr(Cargada, Pagina("{\"accion\":\"impresora\"}"), cancelar,
                () => { guardado = File.Exists(Archivo); File.WriteAllText(Archivo, Otra); return true; },
                Pagina("{\"accion\":\"impresora\"}"), cancelar);

            // With no saved file the dialog preselects the default printer; after Otra is written
            // to impresora.txt, the next dialog preselects Otra, and the first cancel left no file
            // behind.
            Assert.False(guardado);
            Assert.Equal(new object[] { Principal, Otra }, escogidas);
        }

        [Fact]
        public void Ventana_nueva_no_se_abre_dentro()
        {
            bool atendida = false;
            int ventanas = 0;
            Uri source = null;
            Correr(Cargada, () =>
            {
                // This handler is added after the program's own, so it sees Handled as already set
                // by the program's handler, which runs first.
                Web.CoreWebView2.NewWindowRequested += (s, e) => atendida = e.Handled;
                Web.CoreWebView2.PageOpensWindow("https://otra.example/");
                ventanas = Application.OpenForms.Count;
                source = Web.Source;
                return true;
            });

            Assert.True(atendida);
            Assert.Equal(1, ventanas);
            Assert.Equal("https://caja.example/", source.AbsoluteUri);
        }
    }
}
