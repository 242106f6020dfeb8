/*
 * Tests MainForm.Acquisisci end to end on real temporary folders, plus the form's button for
 * listing the download folder. Each acquisition test builds a download folder of zip, .p7m and XML
 * files with the Aiuto helpers, runs Acquisisci once, then checks three things: where the invoices
 * were written under the root, which source files were moved to the backup folder, and the summary
 * text. The last two tests drive a live MainForm through named controls and check how the listing
 * dialog and the error label behave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using TurboAruba;
using Xunit;

namespace Program.Tests
{
    public class TurboArubaTest
    {
        /// <summary>
        /// Three distinct party identifiers; Noi is the company whose invoices are acquired, Altri
        /// and Terzi are its counterparties.
        /// </summary>
        const string Noi = "01234567890", Altri = "09876543210", Terzi = "05555555555";

        /// <summary>Download con uno zip di due fatture, un .p7m e un XML che non e' una fattura.</summary>
        static string CartellaDownload(string lavoro)
        {
            string download = Path.Combine(lavoro, "download");
            Directory.CreateDirectory(download);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(download, "lotto.zip"), ZipArchiveMode.Create))
            {
                AggiungiVoce(zip, "IT" + Altri + "_00001.xml", Aiuto.Fattura(Altri, Noi, "1", "2026-11-03"));
                AggiungiVoce(zip, "IT" + Terzi + "_00002.xml", Aiuto.Fattura(Terzi, Noi, "2", "2026-10-20"));
            }
            // The signed invoice is written in the work folder, not in download, so only its .p7m
            // wrapper reaches the download folder.
            string firmata = Path.Combine(lavoro, "IT" + Altri + "_00003.xml");
            File.WriteAllText(firmata, Aiuto.Fattura(Altri, Noi, "3", "2026-12-01"));
            File.Move(Aiuto.Firma(firmata), Path.Combine(download, "IT" + Altri + "_00003.xml.p7m"));
            // A well-formed XML without invoice content, which should be counted as a non-invoice
            // and left in place.
            File.WriteAllText(Path.Combine(download, "metadati.xml"), "<?xml version=\"1.0\"?><FileMetadati><IdentificativoSdI>1</IdentificativoSdI></FileMetadati>");
            return download;
        }

        /// <summary>
        /// Writes a text entry into the zip; disposing the writer closes the entry stream before
        /// the archive itself is disposed.
        /// </summary>
        static void AggiungiVoce(ZipArchive zip, string nome, string testo)
        {
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(nome).Open())) w.Write(testo);
        }

        [Fact]
        public void AcquisizioneDiTutteLeAziendeArchiviaPerAziendaTipoAnnoMeseESpostaNelBackup()
        {
            string lavoro = Aiuto.Lavoro();
            string download = CartellaDownload(lavoro);
            string errore;
            string backup = Parametri.AssicuraCartellaBackup(download, out errore);
            List<string> log = new List<string>();
            string riepilogo;

            // With null as the company and both flags true, invoices of every company are
            // acquired; 1 is the period, wide enough for files just created.
            bool ok = MainForm.Acquisisci(true, true, null, download, backup, @"C:\Importami", 1, log.Add, out riepilogo);

            Assert.True(ok, riepilogo + "\n" + string.Join("\n", log));
            // Path.Combine returns its second argument unchanged when that argument is rooted, so
            // this is the absolute root passed above.
            string radice = Path.Combine(lavoro, @"C:\Importami");
            string[] scritte = Directory.GetFiles(radice, "*.xml", SearchOption.AllDirectories).Select(f => f.Substring(radice.Length + 1)).OrderBy(f => f).ToArray();
            // Invoices where Noi is the second party of Fattura land under
            // Noi/Ricevute/year/month, taken from each invoice date, e.g. 2026-10-20 goes to
            // 2026/10.
            Assert.Equal(new[]
            {
                Path.Combine(Noi, "Ricevute", "2026", "10", "IT" + Terzi + "_00002.xml"),
                Path.Combine(Noi, "Ricevute", "2026", "11", "IT" + Altri + "_00001.xml"),
                Path.Combine(Noi, "Ricevute", "2026", "12", "IT" + Altri + "_00003.xml"),
            }, scritte);
            // The .p7m is saved unwrapped, as plain XML with no attachments.
            string pulita = File.ReadAllText(Path.Combine(radice, Noi, "Ricevute", "2026", "12", "IT" + Altri + "_00003.xml"));
            Assert.StartsWith("<?xml", pulita);
            Assert.DoesNotContain("Allegati", pulita);
            // The zip and the .p7m both count as acquired sources and are moved out of download;
            // metadati.xml is not an invoice and stays.
            Assert.Equal(new[] { "IT" + Altri + "_00003.xml.p7m", "lotto.zip" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.Equal(new[] { "metadati.xml" }, Directory.GetFiles(download).Select(Path.GetFileName).ToArray());
            Assert.Contains("3 fatture acquisite, 1 non erano fatture; 2 file spostati nel backup e 1 lasciato in download.", riepilogo);
        }

        [Fact]
        public void AcquisizioneDellAziendaInUsoTieneSoloLeSueFattureInPiano()
        {
            string lavoro = Aiuto.Lavoro();
            string download = Path.Combine(lavoro, "download");
            Directory.CreateDirectory(download);
            // nostra.xml and dentro.xml involve Noi; altrui.xml has only Terzi and Altri as
            // parties.
            File.WriteAllText(Path.Combine(download, "nostra.xml"), Aiuto.Fattura(Noi, Altri, "7", "2026-12-01"));
            File.WriteAllText(Path.Combine(download, "altrui.xml"), Aiuto.Fattura(Terzi, Altri, "8", "2026-12-01"));
            // Uno zip salvato senza estensione conta lo stesso.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(download, "senzaestensione"), ZipArchiveMode.Create))
                AggiungiVoce(zip, "dentro.xml", Aiuto.Fattura(Noi, Terzi, "9", "2026-12-02"));
            string backup = Path.Combine(lavoro, "backup");
            Directory.CreateDirectory(backup);
            // A same-named file already sits in the backup, so the move has to cope with a name
            // clash.
            File.WriteAllText(Path.Combine(backup, "nostra.xml"), "gia' qui");
            string riepilogo;

            // With both flags false, files are written flat in the root, with no
            // company/type/year/month folders.
            bool ok = MainForm.Acquisisci(false, false, Noi, download, backup, "radice", 1, delegate { }, out riepilogo);

            Assert.True(ok, riepilogo);
            // Only the two invoices involving Noi are written; the invoice between other parties
            // is skipped.
            Assert.Equal(new[] { "dentro.xml", "nostra.xml" }, Directory.GetFiles(Path.Combine(lavoro, "radice")).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.Equal(new[] { "altrui.xml" }, Directory.GetFiles(download).Select(Path.GetFileName).ToArray());
            // Il file omonimo gia' nel backup non ferma lo spostamento.
            Assert.Equal(3, Directory.GetFiles(backup).Length);
            Assert.StartsWith("2 fatture acquisite, 1 di altri soggetti; 2 file spostati", riepilogo);
        }

        [Fact]
        public void AcquisizioneSenzaFileNelPeriodoNonScriveNulla()
        {
            string lavoro = Aiuto.Lavoro();
            string vecchio = Path.Combine(lavoro, "vecchia.xml");
            File.WriteAllText(vecchio, Aiuto.Fattura(Noi, Altri, "1", "2026-01-01"));
            // Both timestamps are set ten days back, so neither one falls inside a period of 3.
            File.SetCreationTime(vecchio, DateTime.Today.AddDays(-10));
            File.SetLastWriteTime(vecchio, DateTime.Today.AddDays(-10));
            File.WriteAllText(Path.Combine(lavoro, "note.txt"), "non e' una fattura");
            string riepilogo;

            // Finding nothing still counts as success; only the message tells the user that
            // nothing was done.
            Assert.True(MainForm.Acquisisci(false, false, Noi, lavoro, lavoro, "radice", 3, delegate { }, out riepilogo));
            Assert.Equal("Nessun file .zip, .xml o .p7m nel periodo indicato.", riepilogo);
            // No root folder is created when there is nothing to write.
            Assert.False(Directory.Exists(Path.Combine(lavoro, "radice")));
        }

        [Fact]
        public void VisualizzaElencaIFileDellaCartellaDalPiuRecente()
        {
            string lavoro = Aiuto.Lavoro();
            File.WriteAllText(Path.Combine(lavoro, "vecchio.xml"), "1234");
            File.SetLastWriteTime(Path.Combine(lavoro, "vecchio.xml"), DateTime.Now.AddDays(-2));
            File.WriteAllText(Path.Combine(lavoro, "nuovo.zip"), "12");
            using (MainForm form = new MainForm())
            {
                Aiuto.Campo<TextBox>(form, "txtCartellaDownload").Text = lavoro;
                string titolo = null;
                string[] righe = null;
                // The button opens a modal dialog; the guarda callback reads it while it is still
                // open and stores the title and the rows.
                Aiuto.ConDialogo(() => Aiuto.Clic(Aiuto.Campo<Button>(form, "btnVisualizzaDownload")), guarda: f =>
                {
                    titolo = f.Text;
                    ListView elenco = f.Controls.OfType<ListView>().Single();
                    // Only the first two columns, name and size, are compared, so any later column
                    // such as the date is ignored.
                    righe = elenco.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).Take(2))).ToArray();
                });
                Assert.Equal("Cartella di Download - " + lavoro, titolo);
                // Newest first: nuovo.zip was just written, vecchio.xml is two days old; sizes are
                // the byte counts of "12" and "1234".
                Assert.Equal(new[] { "nuovo.zip|2 byte", "vecchio.xml|4 byte" }, righe);
            }
        }

        [Fact]
        public void VisualizzaSuUnaCartellaCheNonEsisteLoDiceSottoSalva()
        {
            string mancante = Path.Combine(Aiuto.Lavoro(), "manca");
            using (MainForm form = new MainForm())
            {
                // The form must be shown and the parameters tab selected, otherwise Visible on the
                // label would report false.
                form.Show();
                Aiuto.Campo<TabControl>(form, "tabs").SelectedTab = Aiuto.Campo<TabPage>(form, "pagParametri");
                Aiuto.Campo<TextBox>(form, "txtCartellaDownload").Text = mancante;
                Aiuto.Clic(Aiuto.Campo<Button>(form, "btnVisualizzaDownload"));
                Label esito = Aiuto.Campo<Label>(form, "lblEsitoParam");
                Assert.Equal("La cartella " + mancante + " non esiste.", esito.Text);
                // The message appears in the main form's label rather than in a separate dialog.
                Assert.Same(form, esito.FindForm());
                Assert.True(esito.Visible);
            }
        }
    }
}
