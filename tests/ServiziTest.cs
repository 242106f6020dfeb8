/*
 * Runs the TurboAruba and TurboProfessionisti clients against a local test service,
 * Aiuto.Servizio, that works from a folder of invoice XML files. CartellaServizio fills that
 * folder with two received invoices, one of them signed, and one issued invoice. The tests point
 * the client's static hub address at the service, then either drive the forms or call the static
 * API directly. Results arrive asynchronously, so the tests wait on status labels or private
 * in-progress flags. Both clients keep their token and last-attempt time in static fields, so
 * NuovoAccessoAruba and Professionisti clear that state first. Reflection sets private fields
 * where a scenario needs a lifted rate limit or a bad token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Servizio = Program.Tests.Aiuto.Servizio;

namespace Program.Tests
{
    /// <summary>I lavori che passano dai due servizi, contro il servizio di prova di stubs/.</summary>
    public class ServiziTest
    {
        /// <summary>
        /// The other party's VAT number in every invoice built here; the service's own is
        /// Servizio.PartitaIva.
        /// </summary>
        const string Altri = "09876543210";
        /// <summary>
        /// Every invoice is dated today so it falls inside the periods the tests query.
        /// </summary>
        static readonly string Oggi = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>La cartella del servizio: due fatture ricevute (una firmata) e una emessa.</summary>
        static string CartellaServizio(string lavoro)
        {
            string cartella = Path.Combine(lavoro, "servizio");
            Directory.CreateDirectory(cartella);
            // File names follow IT + sender VAT + _ + number, which the download tests compare
            // against.
            File.WriteAllText(Path.Combine(cartella, "IT" + Altri + "_R1.xml"), Aiuto.Fattura(Altri, Servizio.PartitaIva, "R1", Oggi));
            string firmata = Path.Combine(cartella, "IT" + Altri + "_R2.xml");
            File.WriteAllText(firmata, Aiuto.Fattura(Altri, Servizio.PartitaIva, "R2", Oggi));
            Aiuto.Firma(firmata);
            // The plain XML is deleted, so R2 stays in the folder only as the output of
            // Aiuto.Firma; the download later counts it as the one invoice with a signature
            // removed.
            File.Delete(firmata);
            File.WriteAllText(Path.Combine(cartella, "IT" + Servizio.PartitaIva + "_E1.xml"), Aiuto.Fattura(Servizio.PartitaIva, Altri, "E1", Oggi));
            return cartella;
        }

        /// <summary>Nessun token in memoria e nessun tentativo recente: il prossimo accesso va all'HUB.</summary>
        static void NuovoAccessoAruba(Servizio hub)
        {
            // TurboAruba reads its hub address from this environment variable.
            Environment.SetEnvironmentVariable("TURBOFATTURE_HUB", hub.Indirizzo);
            TurboAruba.Aruba.ScordaToken();
            // Setting the private last-attempt time to MinValue lifts the too-close-attempts
            // check, which test 351 shows rejecting a second login made right away.
            typeof(TurboAruba.Aruba).GetField("ultimoTentativo", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, DateTime.MinValue);
        }

        [Fact]
        public void ArubaVerificaAccettaLaPasswordGiustaERifiutaQuellaSbagliata()
        {
            using (Servizio hub = new Servizio(CartellaServizio(Aiuto.Lavoro())))
            using (TurboAruba.MainForm form = new TurboAruba.MainForm())
            {
                form.Show();
                Label esito = Aiuto.Campo<Label>(form, "lblEsitoCred");
                Aiuto.Campo<TextBox>(form, "txtIdUtente").Text = Servizio.Utente;
                // The wrong password comes first, so the correct one must still succeed after a
                // rejection.
                foreach (string password in new[] { "sbagliata", Servizio.Password })
                {
                    NuovoAccessoAruba(hub);
                    Aiuto.Campo<TextBox>(form, "txtPassword").Text = password;
                    Aiuto.Clic(Aiuto.Campo<Button>(form, "btnVerifica"));
                    // The check runs in the background; the label leaving its in-progress text
                    // marks the end.
                    Aiuto.Aspetta(() => esito.Text != "Verifica in corso...");
                    Assert.Equal(password == Servizio.Password
                        ? "Credenziali valide: l'HUB ha rilasciato un token di accesso."
                        : "ID utente o password non riconosciuti dall'HUB (HTTP 401). Credenziali non valide", esito.Text);
                }
            }
        }

        [Fact]
        public void ArubaSalvaConservaLeCredenzialiEDimenticaLeCancella()
        {
            Aiuto.Lavoro();
            using (TurboAruba.MainForm form = new TurboAruba.MainForm())
            {
                Aiuto.Campo<TextBox>(form, "txtIdUtente").Text = " utente ";
                Aiuto.Campo<TextBox>(form, "txtPassword").Text = " con spazi ";
                Aiuto.Clic(Aiuto.Campo<Button>(form, "btnSalva"));
                string id, password, errore;
                // The id comes back trimmed while the password keeps its spaces exactly.
                Assert.True(TurboAruba.Credenziali.Carica(out id, out password, out errore), errore);
                Assert.Equal("utente", id);
                Assert.Equal(" con spazi ", password);
                // The saved file does not contain the password as plain text.
                Assert.DoesNotContain("spazi", File.ReadAllText(TurboAruba.Credenziali.Percorso));

                // Yes confirms the question that Dimentica asks before deleting.
                Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Pulsante(form, "Dimentica")), DialogResult.Yes);
                Assert.False(TurboAruba.Credenziali.Esistono());
            }
        }

        [Fact]
        public void ArubaDownloadScriveLeRicevuteDelPeriodoComeXmlPuliti()
        {
            string lavoro = Aiuto.Lavoro();
            using (Servizio hub = new Servizio(CartellaServizio(lavoro)))
            using (TurboAruba.MainForm form = new TurboAruba.MainForm())
            {
                form.Show();
                NuovoAccessoAruba(hub);
                // The VAT field is left empty, yet the files at 342 land under
                // Servizio.PartitaIva, so the download finds the number without it.
                Aiuto.Campo<TextBox>(form, "txtPartitaIva").Text = "";
                Aiuto.Campo<TextBox>(form, "txtIdUtente").Text = Servizio.Utente;
                Aiuto.Campo<TextBox>(form, "txtPassword").Text = Servizio.Password;
                Aiuto.Campo<RadioButton>(form, "radRicevute").Checked = true;
                Label esito = Aiuto.Campo<Label>(form, "lblEsitoDown");
                Aiuto.Clic(Aiuto.Campo<Button>(form, "btnDownload"));
                Aiuto.Aspetta(() => esito.Text != "Scarico in corso...");

                // Two received invoices saved; only R2 was signed, and both had attachments
                // removed.
                Assert.Equal("2 fatture salvate, 1 con firma rimossa, 2 con allegati rimossi.", esito.Text);
                // Output goes to Importami / VAT / Ricevute / year / month; as in the other tests,
                // the C:\ path is rooted on Windows and a plain name under Mono.
                string mese = Path.Combine(lavoro, @"C:\Importami", Servizio.PartitaIva, "Ricevute", DateTime.Today.ToString("yyyy"), DateTime.Today.ToString("MM"));
                // The issued invoice E1 is not among them because only received invoices were
                // requested.
                Assert.Equal(new[] { "IT" + Altri + "_R1.xml", "IT" + Altri + "_R2.xml" }, Directory.GetFiles(mese).Select(Path.GetFileName).OrderBy(f => f).ToArray());
                string pulita = File.ReadAllText(Path.Combine(mese, "IT" + Altri + "_R2.xml"));
                // After the signature is removed, R2 is plain XML starting with its declaration.
                Assert.StartsWith("<?xml", pulita);
                Assert.Contains("<Numero>R2</Numero>", pulita);
                Assert.DoesNotContain("Allegati", pulita);
            }
        }

        [Fact]
        public void ArubaAccessiRavvicinatiETokenNonValidoSonoRifiutati()
        {
            using (Servizio hub = new Servizio(CartellaServizio(Aiuto.Lavoro())))
            {
                NuovoAccessoAruba(hub);
                // The first login succeeds and records the attempt time.
                Assert.True(TurboAruba.Aruba.Autentica(Servizio.Utente, Servizio.Password, null).Ok);
                TurboAruba.Aruba.Esito subito = TurboAruba.Aruba.Autentica(Servizio.Utente, Servizio.Password, null);
                // The second login comes too soon and is refused as a temporary failure.
                Assert.False(subito.Ok);
                Assert.True(subito.Temporaneo);
                Assert.StartsWith("Tentativo troppo ravvicinato: attendere ", subito.Messaggio);

                // A token the hub does not know stands in place of the real one, so the next
                // request gets a 401.
                typeof(TurboAruba.Aruba).GetField("tokenAttivo", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "scaduto");
                string errore;
                // The listing fails and returns null, with the hub's message in errore.
                Assert.Null(TurboAruba.Aruba.Elenco(true, Servizio.Utente, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), null, out errore));
                Assert.Equal("HTTP 401 - Token mancante o non valido (token scaduto o non abilitato: rifare la verifica delle credenziali)", errore);

                TurboAruba.Aruba.ScordaToken();
                // With no token at all, the request is refused before anything is sent.
                Assert.Null(TurboAruba.Aruba.LeggiPartitaIva(null, out errore));
                Assert.Equal("Nessun token: verificare prima le credenziali.", errore);
            }
        }

        [Fact]
        public void ArubaElencoRaccoglieTutteLePagine()
        {
            string cartella = Path.Combine(Aiuto.Lavoro(), "servizio");
            Directory.CreateDirectory(cartella);
            // 130 invoices addressed to the service, so the list cannot come back in one small
            // page.
            for (int i = 1; i <= 130; i++)
                File.WriteAllText(Path.Combine(cartella, "IT" + Altri + "_" + i + ".xml"), Aiuto.Fattura(Altri, Servizio.PartitaIva, i.ToString(), Oggi));
            // Addressed to another VAT number, so it must not appear: the count stays 130, not
            // 131.
            File.WriteAllText(Path.Combine(cartella, "altro.xml"), Aiuto.Fattura(Altri, "05555555555", "X", Oggi));
            using (Servizio hub = new Servizio(cartella))
            {
                NuovoAccessoAruba(hub);
                Assert.True(TurboAruba.Aruba.Autentica(Servizio.Utente, Servizio.Password, null).Ok);
                List<string> log = new List<string>();
                string errore;
                List<TurboAruba.Aruba.Fattura> elenco = TurboAruba.Aruba.Elenco(true, Servizio.Utente, DateTime.Today, DateTime.Today.AddDays(1), log.Add, out errore);
                Assert.NotNull(elenco);
                // Distinct numbers guard against a page being read twice, which the element count
                // alone would hide.
                Assert.Equal(130, elenco.Select(f => f.Numero).Distinct().Count());
                Assert.Equal("Ditta " + Altri, elenco[0].Controparte);
                // The log callback receives the hub's total for the period.
                Assert.Contains("  L'HUB riporta 130 documenti nel periodo interrogato.", log);
            }
        }

        /// <summary>Una finestra di TurboProfessionisti con le credenziali del servizio di prova.</summary>
        static TurboProfessionisti.MainForm Professionisti(Servizio hub)
        {
            // Base and the token are static, so each form starts from this service with no
            // leftover token.
            TurboProfessionisti.Hub.Base = hub.Indirizzo;
            TurboProfessionisti.Hub.ScordaToken();
            TurboProfessionisti.MainForm form = new TurboProfessionisti.MainForm();
            form.Show();
            Aiuto.Campo<TextBox>(form, "txtDatabase").Text = Servizio.Database;
            Aiuto.Campo<TextBox>(form, "txtIdUtente").Text = Servizio.Utente;
            Aiuto.Campo<TextBox>(form, "txtPassword").Text = Servizio.Password;
            return form;
        }

        [Fact]
        public void ProfessionistiVerificaOttieneIlTokenEPoiLoFaConfermare()
        {
            using (Servizio hub = new Servizio(CartellaServizio(Aiuto.Lavoro())))
            using (TurboProfessionisti.MainForm form = Professionisti(hub))
            {
                Label esito = Aiuto.Campo<Label>(form, "lblEsitoParam");
                // The first pass gets a new token; the second finds it still valid and has the hub
                // confirm it, as the log checked at 422 shows.
                for (int volta = 0; volta < 2; volta++)
                {
                    Aiuto.Clic(Aiuto.Campo<Button>(form, "btnVerificaHeader"));
                    // verificaInCorso is a private flag of the form, cleared when the background
                    // check ends.
                    Aiuto.Aspetta(() => !Aiuto.Campo<bool>(form, "verificaInCorso"));
                    Assert.StartsWith("Credenziali accettate dall'HUB.   Token valido ancora per ", esito.Text);
                }
                Assert.Contains("=== Verifica riuscita: token gia' in corso di validita', confermato dall'HUB. ===", Aiuto.Campo<TextBox>(form, "txtLog").Text);

                Aiuto.Campo<TextBox>(form, "txtPassword").Text = "sbagliata";
                Aiuto.Clic(Aiuto.Campo<Button>(form, "btnVerificaHeader"));
                Aiuto.Aspetta(() => !Aiuto.Campo<bool>(form, "verificaInCorso"));
                // After the previous successes the wrong password is still checked and rejected.
                Assert.Equal("L'HUB ha rifiutato le credenziali: Utente, password o database non riconosciuti", esito.Text);
            }
        }

        [Fact]
        public void ProfessionistiDownloadScriveLeFattureDelPeriodo()
        {
            string lavoro = Aiuto.Lavoro();
            using (Servizio hub = new Servizio(CartellaServizio(lavoro)))
            using (TurboProfessionisti.MainForm form = Professionisti(hub))
            {
                // Redirects where downloads are written; the finally resets it because the field
                // is static and other tests share it.
                TurboProfessionisti.Documenti.CartellaRadice = Path.Combine(lavoro, "scarico");
                try
                {
                    Aiuto.Campo<RadioButton>(form, "radRicevute").Checked = true;
                    Aiuto.Clic(Aiuto.Campo<Button>(form, "btnDownload"));
                    Aiuto.Aspetta(() => !Aiuto.Campo<bool>(form, "scaricoInCorso"));
                    Assert.Equal("2 fatture scritte", Aiuto.Campo<Label>(form, "lblEsitoDown").Text);
                    string[] scritte = Directory.GetFiles(Path.Combine(lavoro, "scarico")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                    Assert.Equal(new[] { "IT" + Altri + "_R1.xml", "IT" + Altri + "_R2.xml" }, scritte);
                    // scritte[1] is R2, the signed invoice, whose clean copy has no attachments.
                    Assert.DoesNotContain("Allegati", File.ReadAllText(Path.Combine(lavoro, "scarico", scritte[1])));
                }
                finally { TurboProfessionisti.Documenti.CartellaRadice = null; }
            }
        }

        [Fact]
        public void ProfessionistiTrasmettiCaricaLeFattureELeArchiviaPoiSvuota()
        {
            string lavoro = Aiuto.Lavoro();
            string servizio = CartellaServizio(lavoro);
            string emesse = Path.Combine(lavoro, @"C:\Rentator\FattureEmesse");
            Directory.CreateDirectory(emesse);
            File.WriteAllText(Path.Combine(emesse, "nuova1.xml"), Aiuto.Fattura(Servizio.PartitaIva, Altri, "N1", Oggi));
            File.WriteAllText(Path.Combine(emesse, "nuova2.xml"), Aiuto.Fattura(Servizio.PartitaIva, Altri, "N2", Oggi));
            using (Servizio hub = new Servizio(servizio))
            using (TurboProfessionisti.MainForm form = Professionisti(hub))
            {
                RadioButton perCliente = Aiuto.Campo<RadioButton>(form, "radVistaCliente");
                // The third argument is checked with the messages gathered so far; it returns true
                // once a message has appeared and the send is over.
                List<string> domande = Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Campo<Button>(form, "btnTrasmetti")), DialogResult.Yes, m =>
                {
                    // Durante l'invio l'utente prova a passare alla vista per cliente.
                    if (Aiuto.Campo<bool>(form, "invioInCorso") && perCliente.Enabled) perCliente.Checked = true;
                    return m.Count > 0 && !Aiuto.Campo<bool>(form, "invioInCorso");
                });

                // The single question counts the two XML files waiting in FattureEmesse.
                Assert.Contains("Trasmettere allo SdI 2 fatture", Assert.Single(domande));
                foreach (ListViewItem riga in Aiuto.Campo<ListView>(form, "lstFatture").Items)
                    Assert.StartsWith("Fattura ricevuta come ", riga.SubItems[riga.SubItems.Count - 1].Text);
                // Sent files are moved out of FattureEmesse, into Trasmesse under the service's
                // VAT number.
                Assert.Empty(Directory.GetFiles(emesse));
                string trasmesse = Path.Combine(lavoro, @"C:\Rentator\FattureAttive", Servizio.PartitaIva, "Trasmesse");
                Assert.Equal(new[] { "nuova1.xml", "nuova2.xml" }, Directory.GetFiles(trasmesse).Select(Path.GetFileName).OrderBy(f => f).ToArray());
                // The service folder already held E1 from CartellaServizio; three matching files
                // minus that one leaves the two uploads.
                Assert.Equal(2, Directory.GetFiles(servizio, "IT" + Servizio.PartitaIva + "_*.xml").Length - 1);

                // A non-XML file checks that emptying removes every file, not only invoices.
                File.WriteAllText(Path.Combine(emesse, "scarto.txt"), "x");
                Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Campo<Button>(form, "btnSvuota")), DialogResult.Yes);
                Assert.Empty(Directory.GetFiles(emesse));
            }
        }

        [Fact]
        public void ProfessionistiUnCaricoNonValidoOSenzaTokenERifiutato()
        {
            using (Servizio hub = new Servizio(CartellaServizio(Aiuto.Lavoro())))
            {
                TurboProfessionisti.Hub.Base = hub.Indirizzo;
                TurboProfessionisti.Hub.Esito accesso = TurboProfessionisti.Hub.Autentica(Servizio.Database, Servizio.Utente, Servizio.Password, null);
                // The hub's message is passed to Assert.True so a failed login shows why.
                Assert.True(accesso.Ok, accesso.Messaggio);
                // The upload is rejected because its content is not an electronic invoice, even
                // with a valid token.
                TurboProfessionisti.Hub.Esito rifiuto = TurboProfessionisti.Hub.Upload(accesso.Token, System.Text.Encoding.UTF8.GetBytes("<nota>non una fattura</nota>"), null);
                Assert.False(rifiuto.Ok);
                Assert.Equal("Il documento non e' una fattura elettronica", rifiuto.Messaggio);
                // A token the hub never issued is refused for a download too.
                Assert.Equal("Token non valido o scaduto", TurboProfessionisti.Hub.Download("falso", DateTime.Today, DateTime.Today, false, null).Messaggio);
            }
        }
    }
}
