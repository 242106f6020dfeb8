/*
 * Exercises the Rentator user panel and the CynoFen central window through their real forms,
 * pressing buttons, filling text fields and collecting message box texts through the Aiuto
 * helpers. The constructor gets a work folder from Aiuto.Lavoro and copies the stub build of
 * Rentator next to the test binaries as Rentator.exe. Each launch the panel makes is then checked
 * through the lines of Rentator.log, which Avvii waits for. Dispose deletes the copied exe, its
 * log, the panel's ini file and every RentatorCLI*.accdr, so no test sees another's files. The
 * update test also runs a local HttpListener that serves the stub as the download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Il pannello utenti avvia Rentator.exe dalla propria cartella, che nei test e' quella del
    /// dominio dei test: vi si mettono la controfigura di stubs/Rentator e i database, tolti alla fine.
    /// </summary>
    public class RentatorTest : IDisposable
    {
        /// <summary>
        /// The test binaries' folder, which is also where the panel looks for Rentator.exe, the
        /// user databases and the log.
        /// </summary>
        static readonly string Cartella = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the output folder reach the repository root, where the stub
        /// project's Debug net48 build lives; GetFullPath resolves the "..".
        /// </summary>
        static readonly string Controfigura = Path.GetFullPath(Path.Combine(Cartella, "../../../../stubs/Rentator/bin/Debug/net48/Rentator.exe"));
        static readonly string Registro = Path.Combine(Cartella, "Rentator.log");
        /// <summary>
        /// Work folder for the current test; paths like C:\Coge07\... are combined onto it in the
        /// tests below.
        /// </summary>
        readonly string lavoro;

        public RentatorTest()
        {
            lavoro = Aiuto.Lavoro();
            // Overwrite is true because an earlier test's copy may still be there if its Dispose
            // did not run.
            File.Copy(Controfigura, Path.Combine(Cartella, "Rentator.exe"), true);
        }

        public void Dispose()
        {
            foreach (string nome in new[] { "Rentator.exe", "Rentator.log", "PannelloUtenti.ini" })
                File.Delete(Path.Combine(Cartella, nome));
            // Catches every user database a test created, whatever its number.
            foreach (string db in Directory.GetFiles(Cartella, "RentatorCLI*.accdr")) File.Delete(db);
        }

        static Rentator.PannelloUtenti Pannello()
        {
            Rentator.PannelloUtenti pannello = new Rentator.PannelloUtenti();
            // The form must be shown before its buttons are clicked.
            pannello.Show();
            return pannello;
        }

        /// <summary>Le righe del registro della controfigura, appena ce n'e' almeno una.</summary>
        static string[] Avvii(string registro)
        {
            // Waiting for a trailing newline keeps a half-written line from being read; the wait
            // ends as soon as at least one full line exists.
            Aiuto.Aspetta(() => File.Exists(registro) && File.ReadAllText(registro).EndsWith(Environment.NewLine));
            return File.ReadAllLines(registro);
        }

        [Fact]
        public void UtenteAvviaRentatorColSuoDatabase()
        {
            string db = Path.Combine(Cartella, "RentatorCLI3.accdr");
            // An empty file is enough: only the database's presence matters for the launch.
            File.WriteAllText(db, "");
            using (Rentator.PannelloUtenti pannello = Pannello())
            {
                Aiuto.Clic(Aiuto.Pulsante(pannello, "Utente 3"));
                // The logged line is the database path, a tab, then the folder without a trailing
                // slash.
                Assert.Equal(db + "\t" + Cartella.TrimEnd('/'), Assert.Single(Avvii(Registro)));

                // Utente 4 has no database, so the click yields exactly one error message instead
                // of a launch.
                string messaggio = Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Pulsante(pannello, "Utente 4"))));
                Assert.Contains("Database dell'Utente 4 non trovato:\n\n" + Path.Combine(Cartella, "RentatorCLI4.accdr"), messaggio);
                // Still one line: the failed attempt for Utente 4 launched nothing.
                Assert.Single(File.ReadAllLines(Registro));
            }
        }

        [Fact]
        public void AmministratoreAvviaRentator()
        {
            using (Rentator.PannelloUtenti pannello = Pannello())
            {
                Assert.Empty(Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Pulsante(pannello, "Esegui Rentator come AMMINISTRATORE"))));
                // The administrator launch passes no database, so the line starts directly with
                // the tab.
                Assert.Equal("\t" + Cartella.TrimEnd('/'), Assert.Single(Avvii(Registro)));
            }
        }

        /// <summary>Un piccolo server che serve la controfigura come aggiornamento, e 404 per il resto.</summary>
        static HttpListener Server(out string indirizzo)
        {
            // A free port avoids clashes with other listeners on the machine.
            indirizzo = "http://127.0.0.1:" + Aiuto.PortaLibera() + "/";
            HttpListener server = new HttpListener();
            server.Prefixes.Add(indirizzo);
            server.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = server.GetContext();
                        // Only the path /RentatorPRO.exe returns the stub's bytes; any other path
                        // gets a null body and so a 404.
                        byte[] corpo = c.Request.Url.AbsolutePath == "/RentatorPRO.exe" ? File.ReadAllBytes(Controfigura) : null;
                        c.Response.StatusCode = corpo == null ? 404 : 200;
                        if (corpo != null) c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return server;
        }

        [Fact]
        public void AggiornamentoRapidoScaricaEAvviaSoloUnAggiornamentoFirmato()
        {
            string indirizzo;
            string scaricato = Path.Combine(Path.GetTempPath(), "RentatorPRO.exe"), registro = Path.Combine(Path.GetTempPath(), "Rentator.log");
            // Old copies in the temp folder would make the download and launch assertions
            // meaningless.
            File.Delete(scaricato);
            File.Delete(registro);
            using (HttpListener server = Server(out indirizzo))
            using (Rentator.PannelloUtenti pannello = Pannello())
            {
                TextBox rapido = Aiuto.Campo<TextBox>(pannello, "campoRapido");
                Button aggiorna = Aiuto.Pulsante(pannello, "Aggiornamento rapido");
                rapido.Text = indirizzo + "RentatorPRO.exe";
                // Yes answers the warning dialog; messaggi[0] is that warning and messaggi[1] the
                // outcome.
                List<string> messaggi = Aiuto.ConDialogo(() => Aiuto.Clic(aggiorna), DialogResult.Yes);
                Assert.Contains("il software Rentator NON deve essere in esecuzione", messaggi[0]);
                // The downloaded file must be byte-for-byte the stub the server sent.
                Assert.Equal(File.ReadAllBytes(Controfigura), File.ReadAllBytes(scaricato));
                // La controfigura non e' firmata (e qui Windows non verifica firme): non parte.
                Assert.Equal("L'aggiornamento scaricato non ha una firma digitale valida e non viene avviato:\n\n" + scaricato, messaggi[1]);
                // No log in the temp folder proves the unsigned download was never started.
                Assert.False(File.Exists(registro));

                rapido.Text = indirizzo + "manca.exe";
                messaggi = Aiuto.ConDialogo(() => Aiuto.Clic(aggiorna), DialogResult.Yes);
                // Two messages: the confirmation, then the download error carrying the 404 status.
                Assert.Equal(2, messaggi.Count);
                Assert.Contains("Impossibile scaricare l'aggiornamento da:\n\n" + rapido.Text, messaggi[1]);
                Assert.Contains("404", messaggi[1]);

                rapido.Text = "ftp://127.0.0.1/RentatorPRO.exe";
                // A non-http scheme is refused before the confirmation, so only one message
                // appears.
                Assert.Contains("L'indirizzo dell'aggiornamento rapido non e' valido", Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(aggiorna))));
            }
            File.Delete(scaricato);
            File.Delete(registro);
        }

        [Fact]
        public void CreazioneUtentiCopiaIlDatabaseDiOrigineSuiDieciUtenti()
        {
            // Sotto Mono C:\Coge07\Rentator.accdr e' il nome di un file nella cartella corrente.
            File.WriteAllText(Path.Combine(lavoro, @"C:\Coge07\Rentator.accdr"), "origine");
            using (Rentator.PannelloUtenti pannello = Pannello())
            {
                Button crea = Aiuto.Pulsante(pannello, "Creazione UTENTI");
                // One click copies the source file into RentatorCLI1 to RentatorCLI10 and reports
                // it with a single message.
                Assert.StartsWith("Creati i database dei 10 utenti", Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(crea))));
                for (int utente = 1; utente <= 10; utente++)
                    Assert.Equal("origine", File.ReadAllText(Path.Combine(lavoro, "RentatorCLI" + utente + ".accdr")));

                // Database utente gia' presenti: senza un si' restano come sono.
                File.WriteAllText(Path.Combine(lavoro, "RentatorCLI2.accdr"), "dati dell'utente 2");
                // Answering No to the overwrite question leaves user 2's changed data in place.
                Assert.StartsWith("I database degli utenti esistono gia' in:", Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(crea), DialogResult.No)));
                Assert.Equal("dati dell'utente 2", File.ReadAllText(Path.Combine(lavoro, "RentatorCLI2.accdr")));
                // Yes gives two messages, the question and the completion notice, and user 2's
                // file is copied over again.
                Assert.Equal(2, Aiuto.ConDialogo(() => Aiuto.Clic(crea), DialogResult.Yes).Count);
                Assert.Equal("origine", File.ReadAllText(Path.Combine(lavoro, "RentatorCLI2.accdr")));
            }
        }

        [Fact]
        public void BackupArchiviZippaLaCartellaNeiDownloadEChiedePrimaDiSostituire()
        {
            // As for the source database, this path is rooted on Windows and a file name inside
            // the work folder under Mono.
            string archivi = Path.Combine(lavoro, @"C:\Coge07\Basedati");
            Directory.CreateDirectory(Path.Combine(archivi, "ditta1"));
            string scaricati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(scaricati);
            // The archive name carries today's date as yyyyMMdd, so a second backup on the same
            // day hits the same file.
            string zip = Path.Combine(scaricati, "Archivi_Rentator_" + DateTime.Now.ToString("yyyyMMdd") + ".zip");
            File.Delete(zip);
            using (Rentator.PannelloUtenti pannello = Pannello())
            {
                Button backup = Aiuto.Pulsante(pannello, "Backup archivi");
                // The folder exists but holds no files yet, so no archive is written.
                Assert.StartsWith("Nessun file da salvare in:", Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(backup))));

                File.WriteAllText(Path.Combine(archivi, "contabile.dat"), "1");
                File.WriteAllText(Path.Combine(archivi, "ditta1", "movimenti.dat"), "22");
                Assert.StartsWith("Backup di 2 file completato in:\n\n" + zip, Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(backup))));
                using (ZipArchive letto = ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { "contabile.dat", "ditta1/movimenti.dat" }, letto.Entries.Select(v => v.FullName).OrderBy(n => n).ToArray());

                File.WriteAllText(Path.Combine(archivi, "terzo.dat"), "333");
                List<string> messaggi = Aiuto.ConDialogo(() => Aiuto.Clic(backup), DialogResult.No);
                // The same-day archive already exists, and answering No keeps it.
                Assert.StartsWith("Esiste gia' un backup di oggi:", Assert.Single(messaggi));
                // Still two entries: terzo.dat was not added because the old archive was not
                // replaced.
                using (ZipArchive letto = ZipFile.OpenRead(zip)) Assert.Equal(2, letto.Entries.Count);
            }
            File.Delete(zip);
        }

        [Fact]
        public void ImpostazioniSalvateSiRileggonoEIPredefinitiTornano()
        {
            using (Rentator.PannelloUtenti pannello = Pannello())
            {
                // The surrounding spaces are trimmed on save, as the reopened panel shows at 197.
                Aiuto.Campo<TextBox>(pannello, "campoRapido").Text = " http://127.0.0.1:8080/Nuovo.exe ";
                Aiuto.Campo<TextBox>(pannello, "campoTradizionale").Text = "https://esempio.example/pagina.html";
                Assert.StartsWith("Impostazioni salvate in:", Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Pulsante(pannello, "Salva impostazioni")))));
            }
            // A second panel reads the settings back from what the first one saved.
            using (Rentator.PannelloUtenti pannello = Pannello())
            {
                TextBox rapido = Aiuto.Campo<TextBox>(pannello, "campoRapido");
                Assert.Equal("http://127.0.0.1:8080/Nuovo.exe", rapido.Text);
                Assert.Equal("https://esempio.example/pagina.html", Aiuto.Campo<TextBox>(pannello, "campoTradizionale").Text);
                Aiuto.Clic(Aiuto.Pulsante(pannello, "Ripristina predefiniti"));
                // Restoring defaults puts the built-in update address back into the quick field.
                Assert.Equal("https://download.example/RentatorPRO.exe", rapido.Text);
            }
        }

        [Fact]
        public void CartellaMancanteNonSiApre()
        {
            using (Rentator.PannelloUtenti pannello = Pannello())
                Assert.Equal("Cartella NON presente", Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Pulsante(pannello, "Fatture da registrare")))));
        }

        [Fact]
        public void CynoFenDiceSeIlLauncherCeESenzaNonSiChiude()
        {
            using (CynoFen.PannelloCentrale finestra = new CynoFen.PannelloCentrale())
            {
                finestra.Show();
                // Already in the constructor the footer reports that the launcher file is missing.
                Assert.Equal(@"Il Launcher non risulta installato in C:\Coge07\Rentator10.exe.", Aiuto.Campo<Label>(finestra, "lblPiede").Text);
                Assert.StartsWith("Il Rentator Launcher non si trova.", Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Campo<Button>(finestra, "btnEsegui")))));
                Assert.Equal(@"Non trovato: C:\Coge07\Rentator10.exe", Aiuto.Campo<Label>(finestra, "lblPiede").Text);
                // Failing to find the launcher must not close the window.
                Assert.True(finestra.Visible);
            }
            // Sotto Mono il launcher e' un file di nome C:\Coge07\Rentator10.exe nella cartella corrente.
            File.Copy(Controfigura, Path.Combine(lavoro, @"C:\Coge07\Rentator10.exe"));
            using (CynoFen.PannelloCentrale finestra = new CynoFen.PannelloCentrale())
                Assert.StartsWith("Il Launcher e' ancora installato", Aiuto.Campo<Label>(finestra, "lblPiede").Text);
        }

        [Fact]
        public void CynoFenDiceNelPiedeSeLaPaginaSiEAperta()
        {
            using (CynoFen.PannelloCentrale finestra = new CynoFen.PannelloCentrale())
            {
                finestra.Show();
                List<string> messaggi = Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Campo<Button>(finestra, "btnInfo")));
                string piede = Aiuto.Campo<Label>(finestra, "lblPiede").Text;
                // Whether a browser can open the page depends on the machine: no dialog means
                // success and the footer names the page, otherwise the footer reports the failure.
                if (messaggi.Count == 0) Assert.Equal("Pagina aperta nel browser: " + CynoFen.PannelloCentrale.PaginaInformazioni, piede);
                else Assert.StartsWith("Non si e' potuta aprire la pagina: ", piede);
            }
        }
    }
}
