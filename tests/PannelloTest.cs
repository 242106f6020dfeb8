/*
 * End-to-end tests of PannelloDestro. xUnit builds a new instance for each test, so the
 * constructor and Dispose run around every Fact. The constructor creates a working folder with
 * three invoices and copies the stylesheet and an empty settings file beside the executable. It
 * also points the current user's App Paths entry for chrome.exe at a script that starts chromium.
 * Dispose removes the copied files, kills that chromium and restores the registry value. Apri
 * writes the path file, shows the panel and waits for its scan to end. Tests then work the form
 * through private fields and read back the HTML preview in the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using TurboPannello;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// TurboPannello legge PATHfattura.txt e i fogli di stile accanto all'eseguibile, cioe' in
    /// Application.StartupPath: i test ve li depositano e li tolgono alla fine.
    /// </summary>
    public class PannelloTest : IDisposable
    {
        static readonly string Programma = Application.StartupPath;
        static readonly string Anteprima = Path.Combine(Path.GetTempPath(), "anteprima_fattura.html");
        readonly List<string> messi = new List<string>();
        const string ChiaveChrome = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
        readonly string lavoro, fatture, profiloChrome;
        readonly object chromeDiPrima;

        public PannelloTest()
        {
            lavoro = Aiuto.Lavoro();
            // The stylesheet is copied from the test output folder to Application.StartupPath,
            // where the panel looks for it.
            Metti(PannelloDestro.NomeFoglioStile, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PannelloDestro.NomeFoglioStile)));
            // An empty settings file makes every test start from the default stylesheet, whatever
            // an earlier test chose.
            Metti(PannelloDestro.NomeFileImpostazioni, "");
            // Removing the preview means a later read can only see a page written during this
            // test.
            File.Delete(Anteprima);
            fatture = Path.Combine(lavoro, "fatture");
            Directory.CreateDirectory(fatture);
            // Three invoices are set up so the filters have known answers. Cedenti: 01111111111 on
            // A1 and C3, 03333333333 on B2. Cessionari: 02222222222 on A1 and B2, 04444444444 on
            // C3. Dates: February, May and November 2024.
            File.WriteAllText(Path.Combine(fatture, "A1.xml"), Aiuto.Fattura("01111111111", "02222222222", "A1", "2024-02-10", "Riparazione caldaia"));
            File.WriteAllText(Path.Combine(fatture, "B2.xml"), Aiuto.Fattura("03333333333", "02222222222", "B2", "2024-05-03", "Cancelleria varia"));
            File.WriteAllText(Path.Combine(fatture, "C3.xml"), Aiuto.Fattura("01111111111", "04444444444", "C3", "2024-11-20", "Manutenzione annuale"));
            // Chrome e' il chromium di Debian, registrato dove il programma lo cerca, dietro uno
            // script che aggiunge --no-sandbox (da root serve) e un profilo proprio, con cui a fine
            // prova si chiudono i chromium aperti dal programma; il --user-data-dir del programma,
            // che viene dopo, vale sul nostro.
            profiloChrome = Path.Combine(lavoro, "chrome");
            string chrome = Path.Combine(lavoro, "chromium");
            File.WriteAllText(chrome, "#!/bin/sh\nexec /usr/bin/chromium --no-sandbox --disable-background-networking --disable-component-update --disable-sync"
                + " --user-data-dir=" + profiloChrome + " \"$@\"\n");
            // Without the execute bit the registered script could not be started.
            Aiuto.Esegui("chmod", "+x " + chrome);
            using (RegistryKey chiave = Registry.CurrentUser.CreateSubKey(ChiaveChrome))
            {
                // The previous default value, null when there was none, is kept so Dispose can put
                // it back.
                chromeDiPrima = chiave.GetValue("");
                chiave.SetValue("", chrome);
            }
        }

        void Metti(string nome, string testo)
        {
            string percorso = Path.Combine(Programma, nome);
            File.WriteAllText(percorso, testo);
            messi.Add(percorso);
        }

        public void Dispose()
        {
            foreach (string percorso in messi) File.Delete(percorso);
            // pkill -f matches whole command lines containing this test's own profile folder, so
            // only chromium started through this test's script is killed. When nothing matches,
            // pkill exits with 1, Esegui fails its assertion, and the catch ignores it.
            try { Aiuto.Esegui("pkill", "-f -- \"" + profiloChrome + "\""); } catch { }
            using (RegistryKey chiave = Registry.CurrentUser.CreateSubKey(ChiaveChrome))
                if (chromeDiPrima == null) chiave.DeleteValue("", false); else chiave.SetValue("", chromeDiPrima);
        }

        PannelloDestro Apri(string indicato, string destinatario = "")
        {
            // The path file holds the invoice or folder on its first line and the e-mail recipient
            // on its second, each ending in CRLF. Going through Metti, it is deleted in Dispose.
            Metti(PannelloDestro.NomeFilePercorso, indicato + "\r\n" + destinatario + "\r\n");
            PannelloDestro pannello = new PannelloDestro();
            pannello.Show();
            // The scan runs in the background, so the form is only ready once its private
            // scansioneInCorso flag goes false.
            Aiuto.Aspetta(() => !Aiuto.Campo<bool>(pannello, "scansioneInCorso"));
            return pannello;
        }

        static string Testo(Control pannello, string campo)
        {
            return Aiuto.Campo<Control>(pannello, campo).Text;
        }

        [Fact]
        public void UnaFatturaSiVedeColFoglioDiStile()
        {
            using (Apri(Path.Combine(fatture, "A1.xml")))
            {
                string pagina = File.ReadAllText(Anteprima);
                Assert.Contains("n. A1", pagina);
                Assert.Contains("<td>Riparazione caldaia</td>", pagina);
                // Besides the invoice data, the page must point the logo at its fixed C:/Coge07
                // file URL and carry the X-UA-Compatible meta.
                Assert.Contains("<img src=\"file:///C:/Coge07/logofatturax.png\"", pagina);
                Assert.Contains("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">", pagina);
            }
        }

        [Fact]
        public void UnaFatturaFirmataSiVedeComeLaSuaXml()
        {
            // The signed copy is tried first as binary DER, then as PEM text. The preview is
            // deleted each round so the second check cannot pass on the first round's page.
            foreach (bool testo in new[] { false, true })
            {
                File.Delete(Anteprima);
                using (Apri(Aiuto.Firma(Path.Combine(fatture, "B2.xml"), testo)))
                    Assert.Contains("<td>Cancelleria varia</td>", File.ReadAllText(Anteprima));
            }
        }

        [Fact]
        public void UnaCartellaSiScorreAvantiEIndietro()
        {
            using (PannelloDestro pannello = Apri(fatture))
            {
                // A folder opens on its first invoice, out of the three.
                Assert.StartsWith("1 di 3", Testo(pannello, "lblConteggio"));
                Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnSuccessiva"));
                Assert.StartsWith("2 di 3", Testo(pannello, "lblConteggio"));
                Assert.Contains("n. B2", File.ReadAllText(Anteprima));
                Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnPrecedente"));
                Assert.StartsWith("1 di 3", Testo(pannello, "lblConteggio"));
                Assert.Contains("n. A1", File.ReadAllText(Anteprima));
            }
        }

        [Fact]
        public void FiltriPerCedenteEPerTestoPoiAzzera()
        {
            using (PannelloDestro pannello = Apri(fatture))
            {
                Aiuto.Campo<TabControl>(pannello, "schede").SelectedTab = Aiuto.Campo<TabPage>(pannello, "pagFiltri");
                ComboBox cedente = Aiuto.Campo<ComboBox>(pannello, "cmbCedente");
                // "(tutti)" plus the two distinct cedenti gives 3 entries.
                Assert.Equal(3, cedente.Items.Count);
                cedente.Text = "01111111111";
                Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnApplica"));
                // Cedente 01111111111 keeps A1 and C3: 2 of 3.
                Assert.Equal("2 fatture su 3 corrispondono ai filtri.", Testo(pannello, "lblEsitoFiltri"));

                Aiuto.Campo<TextBox>(pannello, "txtTesto").Text = "manutenzione";
                Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnApplica"));
                // Lowercase "manutenzione" still matches C3's "Manutenzione annuale", and it
                // combines with the cedente filter still set, leaving 1.
                Assert.Equal("1 fatture su 3 corrispondono ai filtri.", Testo(pannello, "lblEsitoFiltri"));
                Assert.Contains("n. C3", File.ReadAllText(Anteprima));

                Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnAzzera"));
                Assert.Equal("Filtri azzerati: 3 fatture.", Testo(pannello, "lblEsitoFiltri"));
                // Where AZZERA puts "(tutti)" in the box, Windows raises TextChanged and Mono does
                // not: the test raises it, as Windows would.
                Assert.Equal("(tutti)", cedente.Text);
                // OnTextChanged is protected and so reached by reflection. Afterwards the list
                // must hold "(tutti)" and both cedenti again.
                typeof(Control).GetMethod("OnTextChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(cedente, new object[] { EventArgs.Empty });
                Assert.Equal(3, cedente.Items.Count);
            }
        }

        [Fact]
        public void UnCessionarioSceltoDallElencoFiltraSenzaFermareIlProgramma()
        {
            using (PannelloDestro pannello = Apri(fatture))
            {
                Aiuto.Campo<TabControl>(pannello, "schede").SelectedTab = Aiuto.Campo<TabPage>(pannello, "pagFiltri");
                ComboBox cessionario = Aiuto.Campo<ComboBox>(pannello, "cmbCessionario");
                // "(tutti)" plus cessionari 02222222222 and 04444444444 gives 3 entries.
                Assert.Equal(3, cessionario.Items.Count);
                // As a pick does: the refilled list would keep only "(tutti)" and the entry.
                cessionario.DroppedDown = true;
                // A result of 1 of 3 means index 2 is 04444444444, the cessionario with only C3;
                // 02222222222 would give 2.
                cessionario.SelectedIndex = 2;
                cessionario.DroppedDown = false;
                Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnApplica"));
                Assert.Equal("1 fatture su 3 corrispondono ai filtri.", Testo(pannello, "lblEsitoFiltri"));
            }
        }

        [Fact]
        public void IlPeriodoSceltoDiventaLeDueDateELeDateRitrovanoIlPeriodo()
        {
            using (PannelloDestro pannello = Apri(fatture))
            {
                ComboBox anno = Aiuto.Campo<ComboBox>(pannello, "cmbAnno"), mese = Aiuto.Campo<ComboBox>(pannello, "cmbMese");
                DateTimePicker da = Aiuto.Campo<DateTimePicker>(pannello, "dtpDa"), a = Aiuto.Campo<DateTimePicker>(pannello, "dtpA");
                anno.SelectedItem = 2024;
                // Entry 2 of the period list is the second quarter, so 2024 gives 1 April to 30
                // June.
                mese.SelectedIndex = 2;
                Assert.Equal("II trimestre", mese.Text);
                Assert.Equal(new DateTime(2024, 4, 1), da.Value.Date);
                Assert.Equal(new DateTime(2024, 6, 30), a.Value.Date);

                da.Value = new DateTime(2024, 2, 1);
                // 2024 is a leap year, so 1 to 29 February is exactly a month and the list shows
                // febbraio.
                a.Value = new DateTime(2024, 2, 29);
                Assert.Equal("febbraio", mese.Text);
                a.Value = new DateTime(2024, 2, 20);
                // 1 to 20 February matches no period, so the list ends up with no selection.
                Assert.Equal(-1, mese.SelectedIndex);
            }
        }

        [Fact]
        public void StampaDiTutteMetteOgniFatturaInUnaPagina()
        {
            using (PannelloDestro pannello = Apri(fatture))
            {
                Aiuto.Chiama(pannello, "StampaTutte");
                string pagina = File.ReadAllText(Path.Combine(Path.GetTempPath(), "anteprima_fatture_tutte.html"));
                Assert.Contains("n. A1", pagina);
                Assert.Contains("n. B2", pagina);
                Assert.Contains("n. C3", pagina);
                // Three pages need two breaks, one between each pair. A single <head> shows all
                // invoices go into one HTML document.
                Assert.Equal(2, pagina.Split(new[] { "page-break-after:always" }, StringSplitOptions.None).Length - 1);
                Assert.Equal(1, pagina.Split(new[] { "<head>" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void PdfScriveLaFatturaNeiDownload()
        {
            string scaricati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(scaricati);
            // The name is built from number A1 and the invoice date 2024-02-10 written as
            // day-month-year.
            string pdf = Path.Combine(scaricati, "Fattura n. A1 del 10-02-2024.pdf");
            File.Delete(pdf);
            using (PannelloDestro pannello = Apri(fatture))
            {
                Button bottone = Aiuto.Campo<Button>(pannello, "btnPdf");
                // Assert.Empty means no message box may appear. The wait ends once lblSpiegazione
                // no longer says the PDF is being composed.
                Assert.Empty(Aiuto.ConDialogo(() =>
                {
                    Aiuto.Clic(bottone);
                    // Passando a un'altra fattura mentre Chrome lavora, PDF ed EMAIL restano spenti.
                    Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnSuccessiva"));
                    Assert.False(bottone.Enabled || Aiuto.Campo<Button>(pannello, "btnEmail").Enabled);
                }, DialogResult.OK, m => Testo(pannello, "lblSpiegazione") != "Composizione del PDF in corso..."));
                Assert.Equal("PDF salvato in " + pdf, Testo(pannello, "lblSpiegazione"));
                Assert.True(bottone.Enabled);
                // A PDF file starts with the %PDF marker.
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));
                File.Delete(pdf);
            }
        }

        [Fact]
        public void EmailMetteIlPdfNegliAppuntiEDiceIlDestinatario()
        {
            using (PannelloDestro pannello = Apri(Path.Combine(fatture, "C3.xml"), "cliente@example.it"))
            {
                // Exactly one message box is expected. Its text names the recipient taken from the
                // second line of the path file.
                string avviso = Assert.Single(Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnEmail")), DialogResult.OK, m => m.Count > 0));
                Assert.Contains("Il PDF della fattura e' negli appunti.", avviso);
                Assert.Contains("Destinatario: cliente@example.it", avviso);
                // The clipboard must hold a single file, the PDF in the temporary folder, named
                // from C3 and 20-11-2024.
                string allegato = Clipboard.GetFileDropList().Cast<string>().Single();
                Assert.Equal(Path.Combine(Path.GetTempPath(), "Fattura n. C3 del 20-11-2024.pdf"), allegato);
                Assert.True(new FileInfo(allegato).Length > 0);
            }
        }

        [Fact]
        public void LayoutPassaAllAltroFoglioELoConserva()
        {
            // A second stylesheet beside the executable gives the layout button another sheet to
            // switch to. It only prints "Semplice" and the invoice number.
            Metti("FoglioStileSemplice.xsl", "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\"/>"
                + "<xsl:template match=\"/\"><html><head></head><body>Semplice <xsl:value-of select=\"//*[local-name()='Numero']\"/></body></html></xsl:template></xsl:stylesheet>");
            using (PannelloDestro pannello = Apri(Path.Combine(fatture, "A1.xml")))
            {
                Aiuto.Clic(Aiuto.Campo<Button>(pannello, "btnLayout"));
                // The choice is written to the settings file as FoglioStile= followed by the full
                // path.
                Assert.Equal("FoglioStile=" + Path.Combine(Programma, "FoglioStileSemplice.xsl"), File.ReadAllText(Path.Combine(Programma, PannelloDestro.NomeFileImpostazioni)).Trim());
                Assert.Contains("Semplice A1", File.ReadAllText(Anteprima));
            }
            File.Delete(Anteprima);
            // A new panel reads the same settings file, since it is only reset in the constructor,
            // so it must render with the sheet chosen before.
            using (Apri(Path.Combine(fatture, "A1.xml")))
                Assert.Contains("Semplice A1", File.ReadAllText(Anteprima));
        }

        [Fact]
        public void LogoCopiaIlPngAlSuoPosto()
        {
            string png = Path.Combine(lavoro, "logo.png");
            // A 40 by 10 PNG made on the spot serves as the logo.
            using (System.Drawing.Bitmap immagine = new System.Drawing.Bitmap(40, 10)) immagine.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            using (PannelloDestro pannello = Apri(Path.Combine(fatture, "A1.xml")))
            {
                Aiuto.Chiama(pannello, "InstallaLogo", png);
                string installato = Path.Combine(PannelloDestro.CartellaLogo, PannelloDestro.NomeLogo);
                // The installed copy is read under lavoro, the current directory set by
                // Aiuto.Lavoro, where per its summary C:\ paths land. The bytes must equal the
                // source file's.
                Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Path.Combine(lavoro, installato)));
                Assert.StartsWith("Logo copiato in " + installato, Testo(pannello, "lblEsitoLogo"));
            }
        }

        [Fact]
        public void SenzaUnaFatturaIndicataNonSiVedeNulla()
        {
            // Three cases: no path file at all, a file of blank lines only, and a path to a file
            // that does not exist.
            foreach (string contenuto in new[] { null, "\r\n  \r\n", Path.Combine(lavoro, "manca.xml") })
            {
                if (contenuto == null) File.Delete(Path.Combine(Programma, PannelloDestro.NomeFilePercorso));
                else Metti(PannelloDestro.NomeFilePercorso, contenuto);
                // The panel is built but never shown. Only its state right after construction is
                // checked.
                using (PannelloDestro pannello = new PannelloDestro())
                {
                    Assert.False(Aiuto.Campo<Button>(pannello, "btnPdf").Enabled);
                    // A missing or blank path file shows the placeholder; a missing invoice shows
                    // its path as written.
                    Assert.Equal(contenuto == null || contenuto.Trim().Length == 0 ? "(nessuna fattura indicata)" : contenuto, Testo(pannello, "txtPercorso"));
                }
            }
            // No preview may have been written in any of the three cases.
            Assert.False(File.Exists(Anteprima));
        }
    }
}
