/*
 * Helpers shared by the test classes. Each test gets a fresh temporary folder as the process's
 * current directory, e-invoice XML built as text, and optionally an openssl-signed .p7m of it.
 * Forms are driven through their private fields and methods by reflection. ConDialogo and Aspetta
 * keep the WinForms message loop turning while a timer answers the dialogs the code under test
 * opens. Servizio runs the HubFatture stub under mono on a free local port. The current directory
 * and Application.OpenForms are per process, which is why the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>Cartelle di lavoro, fatture di prova e accesso ai controlli dei programmi.</summary>
    internal static class Aiuto
    {
        /// <summary>Una cartella nuova, che diventa la cartella corrente: i percorsi C:\ vi finiscono dentro.</summary>
        public static string Lavoro()
        {
            // The Guid makes each folder unique. Nothing here deletes the folder afterwards.
            string d = Path.Combine(Path.GetTempPath(), "prove-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            Environment.CurrentDirectory = d;
            return d;
        }

        /// <summary>
        /// Arguments are pasted into the markup as they are, so they must be plain text without
        /// &lt;, &gt; or &amp;. The amounts are fixed (100 plus 22 VAT, 122 in total) whatever the
        /// arguments. Each party's Denominazione becomes "Ditta " followed by its VAT number.
        /// </summary>
        public static string Fattura(string cedente, string cessionario, string numero, string data, string descrizione = "Consulenza")
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                + "<p:FatturaElettronica versione=\"FPR12\" xmlns:p=\"http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2\">"
                + "<FatturaElettronicaHeader>" + Soggetto("CedentePrestatore", cedente) + Soggetto("CessionarioCommittente", cessionario) + "</FatturaElettronicaHeader>"
                + "<FatturaElettronicaBody><DatiGenerali><DatiGeneraliDocumento><TipoDocumento>TD01</TipoDocumento><Divisa>EUR</Divisa>"
                + "<Data>" + data + "</Data><Numero>" + numero + "</Numero><ImportoTotaleDocumento>122.00</ImportoTotaleDocumento></DatiGeneraliDocumento></DatiGenerali>"
                + "<DatiBeniServizi><DettaglioLinee><NumeroLinea>1</NumeroLinea><Descrizione>" + descrizione + "</Descrizione>"
                + "<Quantita>1.00</Quantita><PrezzoUnitario>100.00</PrezzoUnitario><PrezzoTotale>100.00</PrezzoTotale><AliquotaIVA>22.00</AliquotaIVA></DettaglioLinee>"
                + "<DatiRiepilogo><AliquotaIVA>22.00</AliquotaIVA><ImponibileImporto>100.00</ImponibileImporto><Imposta>22.00</Imposta></DatiRiepilogo></DatiBeniServizi>"
                + "<Allegati><NomeAttachment>copia.pdf</NomeAttachment><Attachment>QUJD</Attachment></Allegati>"
                + "</FatturaElettronicaBody></p:FatturaElettronica>";
        }

        static string Soggetto(string ruolo, string piva)
        {
            return "<" + ruolo + "><DatiAnagrafici><IdFiscaleIVA><IdPaese>IT</IdPaese><IdCodice>" + piva + "</IdCodice></IdFiscaleIVA>"
                + "<Anagrafica><Denominazione>Ditta " + piva + "</Denominazione></Anagrafica></DatiAnagrafici></" + ruolo + ">";
        }

        /// <summary>Firma il file con openssl (DER, oppure PEM se testo) e restituisce il .p7m.</summary>
        public static string Firma(string xml, bool testo = false)
        {
            // The key and certificate are made once in a shared temporary folder and reused by
            // every later call, including later runs. Only the presence of c.pem is checked.
            string chiavi = Path.Combine(Path.GetTempPath(), "prove-firma");
            string cert = Path.Combine(chiavi, "c.pem"), chiave = Path.Combine(chiavi, "k.pem");
            if (!File.Exists(cert))
            {
                Directory.CreateDirectory(chiavi);
                Esegui("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout \"" + chiave + "\" -out \"" + cert + "\" -subj /CN=Prova -days 30");
            }
            // The signed file sits beside the source with the extension appended, so B2.xml gives
            // B2.xml.p7m. -nodetach embeds the XML in it, and PEM output is base64 text between
            // lines starting with five dashes.
            string p7m = xml + ".p7m";
            Esegui("openssl", "cms -sign -binary -nodetach -in \"" + xml + "\" -signer \"" + cert + "\" -inkey \"" + chiave
                + "\" -outform " + (testo ? "PEM" : "DER") + " -out \"" + p7m + "\"");
            return p7m;
        }

        public static string Esegui(string programma, string argomenti)
        {
            ProcessStartInfo psi = new ProcessStartInfo(programma, argomenti) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to its end before standard error. The two are joined
                // only to explain a failure.
                string uscita = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit code fails the current test, with the command line and its
                // output as the message.
                Assert.True(p.ExitCode == 0, programma + " " + argomenti + ": " + uscita);
                return uscita;
            }
        }

        public static T Campo<T>(object oggetto, string nome)
        {
            // GetField finds only fields declared on the object's own runtime type, not private
            // ones of a base class. An unknown name gives null and so a NullReferenceException
            // here; a wrong T throws InvalidCastException.
            return (T)oggetto.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(oggetto);
        }

        public static object Chiama(object oggetto, string metodo, params object[] argomenti)
        {
            // GetMethod returns null for an unknown name and throws AmbiguousMatchException when
            // the name is overloaded. Exceptions from the called method arrive wrapped in
            // TargetInvocationException.
            return oggetto.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(oggetto, argomenti);
        }

        /// <summary>Il clic dell'utente sul pulsante, visibile o no.</summary>
        public static void Clic(Control pulsante)
        {
            // Calls the protected OnClick directly, so Click handlers run whether or not the
            // button is visible or enabled.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pulsante, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Esegue l'azione (e aspetta <paramref name="finoA"/>) mentre un timer risponde a ogni
        /// MessageBox che si apre, e ne restituisce i testi. Un'altra finestra che si apre sopra
        /// passa a <paramref name="guarda"/> e si chiude; senza guarda resta aperta (si chiude da se').
        /// </summary>
        public static List<string> ConDialogo(Action azione, DialogResult risposta = DialogResult.OK,
            Func<List<string>, bool> finoA = null, Action<Form> guarda = null)
        {
            List<string> messaggi = new List<string>();
            HashSet<Form> chiuse = new HashSet<Form>();
            // Forms already open before the action, such as the panel under test, are counted here
            // so the timer never touches them.
            int aperte = Application.OpenForms.Count;
            // This is the WinForms timer: its Tick runs on the UI thread only while messages are
            // pumped, either by a dialog's own modal loop or by Aspetta's DoEvents.
            Timer t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                if (Application.OpenForms.Count <= aperte) return;
                // The last form in OpenForms is taken to be the one just opened on top.
                Form f = Application.OpenForms[Application.OpenForms.Count - 1];
                // Il MessageBox di Mono e' una Form che tiene il messaggio in msgbox_text.
                FieldInfo messaggio = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                // A form being closed can still be listed on the next tick; chiuse keeps it from
                // being counted twice. Without guarda, a window that is not a message box is left
                // alone.
                if (chiuse.Contains(f) || (messaggio == null && guarda == null)) return;
                chiuse.Add(f);
                if (messaggio != null) messaggi.Add((string)messaggio.GetValue(f)); else guarda(f);
                // ShowDialog returns this value, so passing DialogResult.No answers a yes/no
                // question with No.
                f.DialogResult = risposta;
                f.Close();
            };
            t.Start();
            try { azione(); if (finoA != null) Aspetta(() => finoA(messaggi)); }
            finally { t.Stop(); t.Dispose(); }
            return messaggi;
        }

        /// <summary>Fa girare i messaggi della finestra finche' il lavoro in background non e' finito.</summary>
        public static void Aspetta(Func<bool> fatto)
        {
            // After 60 seconds without the condition becoming true, the test fails with "tempo
            // scaduto".
            DateTime limite = DateTime.Now.AddSeconds(60);
            while (!fatto())
            {
                Assert.True(DateTime.Now < limite, "tempo scaduto");
                // DoEvents runs pending messages on this thread, including callbacks that
                // background work posts back to the form and the ticks of ConDialogo's timer.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>Una porta di 127.0.0.1 che nessuno sta usando.</summary>
        public static int PortaLibera()
        {
            // Port 0 lets the system pick a free port. It is read back and released at once for
            // the caller to bind.
            System.Net.Sockets.TcpListener libera = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            libera.Start();
            int porta = ((System.Net.IPEndPoint)libera.LocalEndpoint).Port;
            libera.Stop();
            return porta;
        }

        /// <summary>Il servizio di prova di stubs/HubFatture, avviato su una porta libera per la cartella data.</summary>
        public sealed class Servizio : IDisposable
        {
            /// <summary>
            /// These values go on the stub's command line, and tests must send the same ones to log
            /// in.
            /// </summary>
            public const string Utente = "mario@example.it", Password = "segreta", Database = "studio", PartitaIva = "01234567890";
            readonly Process processo;
            public readonly string Indirizzo;

            public Servizio(string cartella)
            {
                int porta = PortaLibera();
                // From the test output folder, four levels up is the repository root. The stub
                // must already be built in its Debug/net48 output.
                string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/HubFatture/bin/Debug/net48/HubFatture.exe"));
                // Arguments follow the stub's order: port, folder, user, password, database, VAT
                // number. Only the two paths are quoted.
                processo = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + porta + " \"" + cartella + "\" " + Utente + " " + Password + " " + Database + " " + PartitaIva)
                { UseShellExecute = false, RedirectStandardOutput = true });
                // The stub prints its first line only after HttpListener.Start, so reading it
                // means Indirizzo already accepts requests when the constructor returns.
                processo.StandardOutput.ReadLine();
                Indirizzo = "http://127.0.0.1:" + porta + "/";
            }

            public void Dispose()
            {
                // Kill throws if the process has already exited; that case is ignored.
                try { processo.Kill(); } catch { }
                processo.Dispose();
            }
        }

        /// <summary>Il pulsante con quel testo, ovunque nella finestra.</summary>
        public static Button Pulsante(Control dentro, string testo)
        {
            foreach (Control c in dentro.Controls)
            {
                // Depth-first, in Controls order: a button whose text matches exactly is returned,
                // and any other control, buttons included, is searched inside. The first match
                // wins, and null means none anywhere.
                Button trovato = c as Button != null && c.Text == testo ? (Button)c : Pulsante(c, testo);
                if (trovato != null) return trovato;
            }
            return null;
        }
    }
}
