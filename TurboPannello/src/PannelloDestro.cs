/*
 * Shows electronic invoices, plain XML or P7M envelopes, as HTML made by an XSL stylesheet in an
 * embedded WebBrowser, in a window placed on the right of the screen. Start-up reads the path
 * file: its first non-empty line names a file or folder, the second a recipient. Apri fills tutti
 * and elenco, and VaiA moves indice and calls Visualizza. For a folder, a background scan tagged
 * with generazione reads each header into indiceFatture, which feeds the filters, the sortable
 * grid and ApplicaFiltri. The stylesheet choice persists in a settings file, PDFs come from
 * headless Chrome on a worker thread, and boolean flags stop code-driven control changes from
 * re-entering their handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Security.Cryptography.Pkcs;

namespace TurboPannello
{
    // ============================================================
    //  Visualizza la fattura elettronica indicata dal gestionale,
    //  accanto al gestionale sullo schermo.
    //
    //  Il gestionale le dice di quale fattura si tratta scrivendone il
    //  percorso nel file PATHfattura.txt, accanto all'eseguibile.
    //
    //  Percorso:
    //  - un FILE XML si visualizza subito;
    //  - una CARTELLA apre i pulsanti PRECEDENTE e SUCCESSIVA, il
    //    conteggio "1 di N" e la scheda dei filtri;
    //  - una RIGA (dopo il percorso del file, a capo) e' il
    //    destinatario: al clic su EMAIL va nel messaggio.
    // ============================================================
    public class PannelloDestro : Form
    {
        // ----------------------------------------------------------
        //  Stessi colori del gestionale
        // ----------------------------------------------------------
        static readonly Color ColAccent = Color.FromArgb(0, 90, 158);   // 0x005A9E
        /// <summary>
        /// ColBg paints the form, the path strip and every page made by NuovaScheda. The error page
        /// built by Avviso repeats the same colour in its CSS, so changing one without the other
        /// makes the two backgrounds differ.
        /// </summary>
        static readonly Color ColBg     = Color.FromArgb(245, 247, 250);// 0xF5F7FA
        /// <summary>
        /// ColTenue is the muted grey for secondary text: the "1 di N" counter, the status labels
        /// of the filter, layout and logo tabs, and the "dal"/"al" labels while the date filter is
        /// active.
        /// </summary>
        static readonly Color ColTenue  = Color.FromArgb(110, 110, 110);
        /// <summary>
        /// ColGiallo marks the read-only path box, which shows the invoice or folder currently
        /// indicated, or the placeholder written by Vuoto.
        /// </summary>
        static readonly Color ColGiallo = Color.FromArgb(255, 255, 214);

        // ----------------------------------------------------------
        //  Collocazione sullo schermo
        //  ---------------------------
        //  La finestra nasce non massimizzata e viene posizionata da
        //  noi, sulla destra dello schermo.
        // ----------------------------------------------------------
        const int LarghezzaSchermo = 1920;   // schermo di riferimento
        /// <summary>
        /// LarghezzaSchermo and AltezzaSchermo only give the fallback rectangle in Collocazione. It
        /// is used when the primary screen's working area cannot be read or is no more than 200
        /// pixels on a side.
        /// </summary>
        const int AltezzaSchermo = 1080;
        /// <summary>
        /// The percentage applies to half the usable width, with integer arithmetic: a 1920-pixel
        /// working area gives 1920 / 2 * 72 / 100 = 691 pixels.
        /// </summary>
        const int PercentualeLarghezza = 72; // della meta' dello schermo
        const int LarghezzaPannello = 691;

        // Il percorso della fattura e il destinatario sono in un file
        // di testo scritto dal gestionale.
        public const string NomeFilePercorso = "PATHfattura.txt";
        /// <summary>
        /// NomeFoglioStile names the default stylesheet. TrovaFoglioStile looks for it in the
        /// application folder, Predefinito recognises it by file name, and FogliDisponibili puts it
        /// first in the list.
        /// </summary>
        public const string NomeFoglioStile = "FoglioStileBelroNia.xsl";
        // Dove si conserva il layout scelto.
        public const string NomeFileImpostazioni = "pannello.txt";
        /// <summary>
        /// CartellaLogo and NomeLogo together give the fixed path that InstallaLogo overwrites and
        /// StatoDelLogo reports on. InstallaLogo creates the folder if it is missing.
        /// </summary>
        public const string CartellaLogo = @"C:\Coge07";
        public const string NomeLogo = "logofatturax.png";
        /// <summary>
        /// EM_SETRECT is the edit-control message with which CentraTesto moves the formatting
        /// rectangle of the multiline path box, so the text can sit lower than the top edge.
        /// </summary>
        const int EM_SETRECT = 0x00B3;

        /// <summary>
        /// Sequential layout makes the four ints marshal in the left, top, right, bottom order of a
        /// Win32 RECT, which SendMessage passes by reference as the message's lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RIQUADRO
        {
            public int Sinistra, Sopra, Destra, Sotto;
        }

        /// <summary>
        /// This SendMessage overload serves only EM_SETRECT: the one call passes IntPtr.Zero as
        /// wParam and the rectangle travels by ref.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr finestra, int messaggio,
                                         IntPtr niente, ref RIQUADRO riquadro);

        TextBox txtPercorso;              // percorso indicato
        WebBrowser visualizzatore;        // la fattura, con layout SDI
        Panel testa;                      // intestazione + comandi
        Panel scorrimento;                // riga col pulsante SUCCESSIVA
        /// <summary>
        /// altezzaCampo is the single-line height of the path box plus 5 pixels. It is measured
        /// before Multiline is switched on, and AltezzaTesta uses it to size the whole testa panel.
        /// </summary>
        int altezzaCampo;                 // del campo percorso
        Button btnEstendi;
        Button btnStampa;
        Button btnPrecedente;
        Button btnSuccessiva;
        ComboBox cmbFatture;
        Label lblConteggio;
        Button btnEmail;
        Button btnPdf;
        Button btnLayout;
        Button btnSfoglia;
        Label lblSpiegazione;
        TabControl schede;
        TabPage pagFiltri;
        ComboBox cmbCedente;
        ComboBox cmbCessionario;
        Label lblCedente;
        Label lblCessionario;
        /// <summary>
        /// filtroInterno is raised while the cedente and cessionario combos are rebuilt from code.
        /// The TextChanged events this causes then return from FiltraCasella instead of rebuilding
        /// the items again.
        /// </summary>
        bool filtroInterno;
        CheckBox chkData;
        ComboBox cmbAnno;                 // periodo: anni e mesi
        ComboBox cmbMese;
        Label lblDal;
        Label lblAl;
        DateTimePicker dtpDa;
        DateTimePicker dtpA;
        /// <summary>
        /// periodoInterno is raised while code changes the year, period or date controls.
        /// PeriodoScelto and DateCambiate then return at once, so a change made in one direction
        /// does not echo back into the other.
        /// </summary>
        bool periodoInterno;
        TextBox txtTesto;
        Button btnApplica;
        Button btnAzzera;
        Label lblEsitoFiltri;
        ListView griglia;                 // l'elenco della cartella
        /// <summary>
        /// ordineDiscendente goes with colonnaOrdinata: OrdinaPer flips it on a second click of the
        /// same column and clears it when another column is chosen.
        /// </summary>
        bool ordineDiscendente;
        /// <summary>
        /// selezioneInterna is raised while the grid is refilled or its selection is set from code,
        /// so the SelectedIndexChanged events this produces do not reach VaiA through RigaScelta.
        /// </summary>
        bool selezioneInterna;
        Panel elencoLayout;               // i fogli XSL disponibili
        Label lblEsitoLayout;
        Label lblEsitoLogo;
        /// <summary>
        /// foglioScelto holds the full path of the stylesheet in use, or null. LeggiImpostazioni
        /// loads it, SalvaImpostazioni writes it, and FoglioDaUsare falls back to the default when
        /// the file is gone.
        /// </summary>
        string foglioScelto;              // quello da usare, se diverso
                                          // dal predefinito di qui sotto
        string foglioLibero;              // l'ultimo scelto a mano, se c'e'
        /// <summary>
        /// layoutInterno is raised while AggiornaLayout rebuilds the radio list. ScegliAltro and
        /// ScegliLayout return when they see it, so rebuilding neither saves the settings nor
        /// redraws the invoice.
        /// </summary>
        bool layoutInterno;
        /// <summary>
        /// AggiornaScorrimento also raises it while moving the combo's selection to indice, so the
        /// SelectedIndexChanged handler does not call VaiA a second time.
        /// </summary>
        bool aggiornamentoInterno;        // la casella delle fatture si sta riempiendo
        /// <summary>
        /// One ToolTip serves every control. AggiornaSuggerimentoLayout replaces the text on
        /// btnLayout each time the stylesheet changes.
        /// </summary>
        readonly ToolTip suggerimento = new ToolTip();

        // Una fattura con la propria intestazione gia' letta, quella che
        // alimenta i filtri e l'elenco.
        class Scheda
        {
            public string Percorso;
            /// <summary>
            /// Data stays DateTime.MinValue when the header has no date or the date does not parse.
            /// The grid cell is then left empty, RiempiAnni skips the invoice, and the date filter
            /// drops it because the pickers cannot go that low.
            /// </summary>
            public DateTime Data;
            public decimal Totale;
            /// <summary>
            /// TotaleNoto tells whether TotaleDelDocumento found any amount. When it is false the
            /// Importo cell is blank, but Totale is 0 and sorts together with the zero amounts.
            /// </summary>
            public bool TotaleNoto;
            public string Numero = "";
            /// <summary>
            /// Quante is the number of DatiGeneraliDocumento elements in the file; NumeroMostrato
            /// turns 3 into "e altre 2" after the first number.
            /// </summary>
            public int Quante = 1;        // il file ne contiene piu' d'una
            /// <summary>
            /// Each key is the upper-case VAT or tax code, or the upper-case name when no code
            /// exists, and drives exact matching in SoggettoAmmesso. Each label is what the grid
            /// and the combos show.
            /// </summary>
            public string CedenteChiave = "";
            public string CedenteEtichetta = "";
            public string CessionarioChiave = "";
            public string CessionarioEtichetta = "";
            /// <summary>
            /// Testo is the document root's InnerText in invariant lower case, so ApplicaFiltri can
            /// match a lowered search string with an ordinal IndexOf.
            /// </summary>
            public string Testo = "";     // i valori del documento, in minuscolo
        }

        // Cedente o cessionario: la chiave serve al filtro, l'etichetta
        // si vede nell'elenco.
        sealed class Soggetto
        {
            /// <summary>
            /// An empty Chiave marks the "(tutti)" entry from TuttiISoggetti, which lets every
            /// invoice through. RiempiSoggetti adds no subject with an empty key to the lists.
            /// </summary>
            public string Chiave;
            public string Etichetta;
            /// <summary>
            /// The combos display their items through ToString, so the label is both what appears
            /// and what GetItemText compares in FiltraCasella.
            /// </summary>
            public override string ToString() { return Etichetta; }
        }

        // Un foglio di stile disponibile, col nome da mostrare.
        sealed class Foglio
        {
            public string Nome;
            /// <summary>
            /// Nome is the display form from NomeLeggibile. Percorso is the full path, and the
            /// comparisons against foglioScelto on it ignore case.
            /// </summary>
            public string Percorso;

            public Foglio(string nome, string percorso)
            {
                Nome = nome;
                Percorso = percorso;
            }
        }

        // Una voce del periodo: l'anno intero, un trimestre o un mese.
        sealed class Periodo
        {
            public string Nome;
            /// <summary>
            /// Primo and Ultimo are inclusive month numbers. ImpostaPeriodo turns them into the
            /// first day of Primo and the last day of Ultimo, and DateCambiate matches dates back
            /// against them.
            /// </summary>
            public int Primo;
            public int Ultimo;

            public Periodo(string nome, int primo, int ultimo)
            {
                Nome = nome;
                Primo = primo;
                Ultimo = ultimo;
            }

            public override string ToString() { return Nome; }
        }

        // Data, numero e importo si confrontano per valore; le altre
        // colonne come testo.
        sealed class Ordinatore : IComparer
        {
            /// <summary>
            /// Column indexes follow TitoliColonne. Columns 0, 2 and 4 compare the Scheda's date,
            /// number and total by value. Every other column, or a row without a Scheda in its Tag,
            /// compares the cell text ignoring case.
            /// </summary>
            readonly int colonna;
            readonly bool discendente;

            public Ordinatore(int colonna, bool discendente)
            {
                this.colonna = colonna;
                this.discendente = discendente;
            }

            public int Compare(object x, object y)
            {
                ListViewItem a = x as ListViewItem;
                ListViewItem b = y as ListViewItem;
                if (a == null || b == null) return 0;

                Scheda sa = a.Tag as Scheda;
                Scheda sb = b.Tag as Scheda;
                int risultato;
                if (sa != null && sb != null && colonna == 0)
                    risultato = DateTime.Compare(sa.Data, sb.Data);
                else if (sa != null && sb != null && colonna == 2)
                    risultato = PerNumero(sa.Numero, sb.Numero);
                else if (sa != null && sb != null && colonna == 4)
                    risultato = decimal.Compare(sa.Totale, sb.Totale);
                else
                    risultato = String.Compare(Cella(a, colonna), Cella(b, colonna),
                                               StringComparison.CurrentCultureIgnoreCase);

                // Descending order just negates the result, so rows that compare equal stay equal
                // in both directions.
                return discendente ? -risultato : risultato;
            }

            static string Cella(ListViewItem v, int colonna)
            {
                // A missing sub-item reads as an empty string, which sorts before any text.
                return colonna < v.SubItems.Count ? v.SubItems[colonna].Text : "";
            }

            // I numeri della fattura non sono sempre puro alfabeto.
            static int PerNumero(string a, string b)
            {
                // Two numbers that both parse as Int64 compare numerically, so "9" comes before
                // "10". If either does not parse, as with "10/A" against "9", the culture text
                // compare puts "10/A" first.
                long na, nb;
                if (Int64.TryParse(a, out na) && Int64.TryParse(b, out nb))
                    return na.CompareTo(nb);
                return String.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        // L'elenco in corso, come lo vede la persona: quello della
        // cartella o la sua sottoscelta dai filtri. Avanti e Indietro
        // lo percorrono.
        readonly List<string> tutti = new List<string>();
        /// <summary>
        /// tutti holds every .xml file of the folder, or the single file indicated. elenco is the
        /// subset left by the filters, reordered to match the grid. indice points into elenco and
        /// is -1 when nothing is shown.
        /// </summary>
        readonly List<string> elenco = new List<string>();
        int indice = -1;

        /// <summary>
        /// LeggiNumeroEData refreshes these two on each Visualizza. OggettoDelMessaggio and
        /// NomeDelPdf build the email subject and the PDF name from them.
        /// </summary>
        string numeroCorrente = "";    // di quella fattura, per l'email
        string dataCorrente = "";
        /// <summary>
        /// destinatario comes from the second non-empty line of the path file and is reset to empty
        /// each time LeggiPercorso runs.
        /// </summary>
        string destinatario = "";      // dal file dei percorsi, se c'e'
        /// <summary>
        /// These lists hold the distinct subjects found by the last completed scan, sorted by
        /// label. FiltraCasella narrows the combos from them as the user types.
        /// </summary>
        readonly List<Soggetto> cedentiTrovati = new List<Soggetto>();
        readonly List<Soggetto> cessionariTrovati = new List<Soggetto>();
        /// <summary>
        /// indiceFatture holds the Scheda of every readable file from the last completed scan, in
        /// the order of tutti. AvviaScansione clears it at the start of each new scan.
        /// </summary>
        readonly List<Scheda> indiceFatture = new List<Scheda>();
        /// <summary>
        /// A value of -1 means no column has been clicked yet, so the grid has no sorter and keeps
        /// the order in which rows are added.
        /// </summary>
        int colonnaOrdinata = -1;
        /// <summary>
        /// avvisoLayout is appended to the layout status text when a saved stylesheet has
        /// disappeared. Any new choice sets it back to empty.
        /// </summary>
        string avvisoLayout = "";

        /// <summary>
        /// grassetto is a single bold font shared by every amount cell of the grid.
        /// </summary>
        readonly Font grassetto = new Font("Segoe UI", 9.75f, FontStyle.Bold);

        public PannelloDestro()
        {
            Text = "Fattura elettronica";
            BackColor = ColBg;
            Font = new Font("Segoe UI", 9.75f);
            // If the executable's icon cannot be read, the error is ignored and the form keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            // A manual start position makes the form keep the rectangle set by SetBounds instead
            // of letting Windows place it.
            StartPosition = FormStartPosition.Manual;

            Rectangle dove = Collocazione();
            SetBounds(dove.Left, dove.Top, dove.Width, dove.Height);

            // The settings are read before the interface is built and before Avvia. That way
            // foglioScelto is known when the radio list is drawn and when the first invoice is
            // transformed.
            LeggiImpostazioni();
            CostruisciInterfaccia();

            // Reading Handle forces the window handle to exist now. Riporta posts background
            // results only when IsHandleCreated is true, so a folder scan started by Avvia can
            // report back even before the form is shown.
            IntPtr prova = Handle;
            // Avvia runs after CostruisciInterfaccia because it writes to the path box, the footer
            // and the viewer.
            Avvia();
            // AggiornaLayout comes last so the radio list reflects foglioScelto as loaded from the
            // settings file, and can replace a vanished stylesheet with the default.
            AggiornaLayout();
        }

        // ----------------------------------------------------------
        //  Lo schermo: sulla destra del suo spazio utile, alto quanto
        //  lui, largo il 72% della meta'.
        // ----------------------------------------------------------
        static Rectangle Collocazione()
        {
            Rectangle schermo = new Rectangle(0, 0, LarghezzaSchermo, AltezzaSchermo);
            try
            {
                // WorkingArea excludes the taskbar, so the window fills the usable height.
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                if (area.Width > 200 && area.Height > 200)
                    schermo = area;
            }
            catch { }

            // Example: a working area 1920 wide starting at 0 gives larghezza 691 and a left edge
            // at 1920 - 691 = 1229. The division by 2 comes first, so an odd width loses a pixel.
            int larghezza = schermo.Width / 2 * PercentualeLarghezza / 100;
            return new Rectangle(schermo.Right - larghezza, schermo.Top,
                                 larghezza, schermo.Height);
        }

        // ----------------------------------------------------------
        //  La cornice: intestazione blu, schede e piede con i comandi.
        // ----------------------------------------------------------
        void CostruisciInterfaccia()
        {
            visualizzatore = new WebBrowser();
            // The viewer fills the FATTURA page. Drag-and-drop is off so a file dropped on it
            // cannot replace the invoice, while the context menu and the shortcuts stay available.
            visualizzatore.Dock = DockStyle.Fill;
            visualizzatore.AllowWebBrowserDrop = false;
            visualizzatore.IsWebBrowserContextMenuEnabled = true;
            // Script errors raised by the transformed page are suppressed instead of opening
            // dialogs over the invoice.
            visualizzatore.ScriptErrorsSuppressed = true;
            visualizzatore.WebBrowserShortcutsEnabled = true;

            // ---- Il percorso e il conteggio -------
            testa = new Panel();
            testa.Dock = DockStyle.Top;
            // This height is provisional. AltezzaTesta recomputes it once altezzaCampo is known,
            // and AggiornaComandi recomputes it again whenever a file or folder is opened.
            testa.Height = 98;
            testa.Padding = new Padding(10, 8, 10, 8);
            testa.BackColor = ColBg;

            Label intestazione = new Label();
            intestazione.Text = "Fattura visualizzata";
            intestazione.Dock = DockStyle.Top;
            intestazione.Height = 20;
            intestazione.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            intestazione.ForeColor = ColAccent;

            Panel riga = new Panel();
            riga.Dock = DockStyle.Fill;

            txtPercorso = new TextBox();
            txtPercorso.Dock = DockStyle.Fill;
            txtPercorso.ReadOnly = true;
            txtPercorso.BackColor = ColGiallo;
            txtPercorso.Font = new Font("Consolas", 9f);
            // L'altezza di una riga, presa prima di passare a Multiline.
            altezzaCampo = txtPercorso.PreferredHeight + 5;
            // Multiline is needed for EM_SETRECT to move the text; turning WordWrap off keeps a
            // long path on one line.
            txtPercorso.Multiline = true;
            txtPercorso.WordWrap = false;
            // Il testo sta al centro in verticale: va ricentrato a ogni
            // cambio di finestra, misura o contenuto.
            txtPercorso.HandleCreated += (mittente, e) => CentraTesto((TextBox)mittente);
            txtPercorso.Resize += (mittente, e) => CentraTesto((TextBox)mittente);
            txtPercorso.TextChanged += (mittente, e) => CentraTesto((TextBox)mittente);

            // The strip is first sized with the scrolling row included; AggiornaComandi shrinks it
            // when only one file is open.
            testa.Height = AltezzaTesta(true);

            btnSfoglia = new Button();
            btnSfoglia.Text = "...";
            btnSfoglia.Dock = DockStyle.Right;
            btnSfoglia.Width = 34;
            StileComando(btnSfoglia);
            btnSfoglia.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnSfoglia.Margin = new Padding(0);
            // The "..." button opens a small menu rather than a dialog, so the user can choose
            // between a single invoice and a folder.
            btnSfoglia.Click += (mittente, e) => Scegli();
            suggerimento.SetToolTip(btnSfoglia, "Scegli una fattura o una cartella da mostrare");

            riga.Controls.Add(txtPercorso);
            riga.Controls.Add(btnSfoglia);

            // La riga dei pulsanti di scorrimento, visibile solo con una
            // cartella aperta.
            scorrimento = new Panel();
            scorrimento.Dock = DockStyle.Bottom;
            scorrimento.Height = 36;
            scorrimento.Padding = new Padding(0, 6, 0, 0);
            cmbFatture = new ComboBox();
            cmbFatture.Dock = DockStyle.Fill;
            cmbFatture.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFatture.BackColor = Color.White;
            cmbFatture.SelectedIndexChanged += (mittente, e) =>
            {
                // AggiornaCasella and AggiornaScorrimento change the items and the selection from
                // code. Without this guard, each such change would call VaiA again and redisplay
                // the invoice.
                if (aggiornamentoInterno) return;
                if (cmbFatture.SelectedIndex >= 0) VaiA(cmbFatture.SelectedIndex);
            };

            lblConteggio = new Label();
            lblConteggio.Dock = DockStyle.Right;
            lblConteggio.Width = 150;
            lblConteggio.TextAlign = ContentAlignment.MiddleRight;
            lblConteggio.ForeColor = ColTenue;

            btnSuccessiva = new Button();
            btnSuccessiva.Text = "SUCCESSIVA >";
            btnSuccessiva.Dock = DockStyle.Left;
            btnSuccessiva.Width = 130;
            StileComando(btnSuccessiva);
            // VaiA clamps out-of-range positions, so indice + 1 past the last entry only
            // redisplays the last invoice. AggiornaScorrimento also disables the button there.
            btnSuccessiva.Click += (mittente, e) => VaiA(indice + 1);

            btnPrecedente = new Button();
            btnPrecedente.Text = "< PRECEDENTE";
            btnPrecedente.Dock = DockStyle.Left;
            btnPrecedente.Width = 130;
            StileComando(btnPrecedente);
            // In the same way, indice - 1 below zero is clamped to the first invoice.
            btnPrecedente.Click += (mittente, e) => VaiA(indice - 1);

            scorrimento.Controls.Add(cmbFatture);
            scorrimento.Controls.Add(lblConteggio);
            scorrimento.Controls.Add(btnSuccessiva);
            scorrimento.Controls.Add(btnPrecedente);

            testa.Controls.Add(riga);
            testa.Controls.Add(scorrimento);
            testa.Controls.Add(intestazione);

            // ---- Intestazione blu, come quella del gestionale ----
            Panel intestazioneBlu = new Panel();
            intestazioneBlu.Dock = DockStyle.Top;
            intestazioneBlu.Height = 74;
            intestazioneBlu.BackColor = ColAccent;

            Label titolo = new Label();
            // The title repeats the form's Text, so Text must be set before CostruisciInterfaccia
            // runs.
            titolo.Text = Text;
            titolo.ForeColor = Color.White;
            titolo.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            titolo.AutoSize = true;
            titolo.Location = new Point(18, 12);

            Label spiegazione = new Label();
            spiegazione.Text = "Anteprima del documento indicato dal gestionale.";
            spiegazione.ForeColor = Color.FromArgb(215, 232, 245);
            spiegazione.AutoSize = true;
            spiegazione.Location = new Point(21, 45);

            Panel comandi = new Panel();
            comandi.Dock = DockStyle.Right;
            comandi.Width = 300;
            comandi.BackColor = ColAccent;

            btnEstendi = new Button();
            btnEstendi.Text = "E S T E N D I";
            btnEstendi.Location = new Point(8, 17);
            StileIntestazione(btnEstendi);
            // EstendiORiduci toggles between normal and maximised, and OnResize keeps the button
            // label in step.
            btnEstendi.Click += (mittente, e) => EstendiORiduci();
            comandi.Controls.Add(btnEstendi);

            btnStampa = new Button();
            btnStampa.Text = "S T A M P A";
            btnStampa.Location = new Point(154, 17);
            StileIntestazione(btnStampa);
            // With more than one invoice in elenco, Stampa first shows a menu to choose between
            // the current invoice and all of them.
            btnStampa.Click += (mittente, e) => Stampa();
            comandi.Controls.Add(btnStampa);

            intestazioneBlu.Controls.Add(titolo);
            intestazioneBlu.Controls.Add(spiegazione);
            intestazioneBlu.Controls.Add(comandi);

            Panel piede = new Panel();
            piede.Dock = DockStyle.Bottom;
            piede.Height = 74;
            piede.BackColor = ColAccent;

            lblSpiegazione = new Label();
            lblSpiegazione.Dock = DockStyle.Fill;
            lblSpiegazione.AutoSize = false;
            lblSpiegazione.Padding = new Padding(18, 14, 8, 8);
            lblSpiegazione.ForeColor = Color.FromArgb(215, 232, 245);
            // At this point LeggiPercorso has not run yet, so destinatario is empty. Avvia sets
            // the footer again once the path file has been read.
            lblSpiegazione.Text = TestoPiede();

            Panel pulsanti = new Panel();
            pulsanti.Dock = DockStyle.Right;
            pulsanti.Width = 300;
            pulsanti.BackColor = ColAccent;

            btnLayout = new Button();
            btnLayout.Text = "LAYOUT";
            btnLayout.Location = new Point(8, 17);
            StileIntestazione(btnLayout);
            btnLayout.Width = 92;
            // ProssimoLayout moves to the next stylesheet and saves the choice at once, without
            // opening the LAYOUT tab.
            btnLayout.Click += (mittente, e) => ProssimoLayout();
            pulsanti.Controls.Add(btnLayout);

            btnPdf = new Button();
            btnPdf.Text = "P D F";
            btnPdf.Location = new Point(106, 17);
            StileIntestazione(btnPdf);
            btnPdf.Width = 92;
            // SalvaPdf keeps the PDF in the Downloads folder and opens it; PreparaEmail produces a
            // temporary one instead.
            btnPdf.Click += (mittente, e) => SalvaPdf();
            suggerimento.SetToolTip(btnPdf,
                "Salva una copia della fattura in PDF nella cartella Download\r\n" +
                "e la apre. La compone Chrome, con il layout che si vede qui.");
            pulsanti.Controls.Add(btnPdf);

            btnEmail = new Button();
            btnEmail.Text = "E M A I L";
            btnEmail.Location = new Point(204, 17);
            StileIntestazione(btnEmail);
            btnEmail.Width = 92;
            btnEmail.Click += (mittente, e) => PreparaEmail();
            suggerimento.SetToolTip(btnEmail,
                "Apre un messaggio nuovo in Gmail con il PDF della fattura\r\n" +
                "negli appunti: si allega con Ctrl+V.");
            pulsanti.Controls.Add(btnEmail);

            piede.Controls.Add(lblSpiegazione);
            piede.Controls.Add(pulsanti);

            // ---- Il contenuto a schede ---
            TabPage paginaFattura = NuovaScheda("FATTURA");
            paginaFattura.Controls.Add(visualizzatore);
            paginaFattura.Controls.Add(testa);

            // pagFiltri is kept in a field because AggiornaComandi removes the page when only one
            // file is open and reinserts it at index 1 for a folder.
            pagFiltri = NuovaScheda("FILTRI");
            pagFiltri.Controls.Add(CostruisciFiltri());

            TabPage paginaLayout = NuovaScheda("LAYOUT");
            paginaLayout.Controls.Add(CostruisciLayout());

            TabPage paginaLogo = NuovaScheda("LOGO");
            paginaLogo.Controls.Add(CostruisciLogo());

            schede = new TabControl();
            schede.Dock = DockStyle.Fill;
            schede.Padding = new Point(16, 5);
            schede.TabPages.Add(paginaFattura);
            schede.TabPages.Add(pagFiltri);
            schede.TabPages.Add(paginaLayout);
            schede.TabPages.Add(paginaLogo);
            schede.SelectedIndex = 0;

            // I filtri si fanno a pieno formato: la griglia delle fatture
            // ha bisogno dello spazio.
            schede.SelectedIndexChanged += (mittente, e) =>
            {
                // Selecting the FILTRI tab maximises the window, and the OnResize override then
                // relabels the ESTENDI button.
                if (schede.SelectedTab == pagFiltri
                    && WindowState != FormWindowState.Maximized)
                    WindowState = FormWindowState.Maximized;
            };

            Controls.Add(schede);
            Controls.Add(piede);
            Controls.Add(intestazioneBlu);
        }

        // Testo al centro del riquadro, in verticale.
        void CentraTesto(TextBox casella)
        {
            // This runs from the text box's HandleCreated, Resize and TextChanged events and from
            // the form's OnResize and OnShown. Before the handle exists, EM_SETRECT has nowhere to
            // go, so the method returns.
            if (casella == null || !casella.IsHandleCreated) return;

            // "Ag" has both a tall capital and a descender, so it gives the full height of one
            // line in the box's font.
            Size testo = TextRenderer.MeasureText("Ag", casella.Font);
            int altezza = testo.Height;
            // Se il riquadro e' piu' basso del testo, parte dal margine.
            int margine = (casella.ClientSize.Height - altezza) / 2;
            // Example: a client area 30 pixels high with text 17 pixels high gives a top margin of
            // (30 - 17) / 2 = 6. A box 12 pixels high gives -2, which is clamped to 0.
            if (margine < 0) margine = 0;

            RIQUADRO riquadro = new RIQUADRO();
            // Two pixels are left free on each side. The rectangle reaches the bottom of the
            // client area, so only its top edge centres the text.
            riquadro.Sinistra = 2;
            riquadro.Sopra = margine;
            riquadro.Destra = casella.ClientSize.Width - 2;
            riquadro.Sotto = casella.ClientSize.Height;
            SendMessage(casella.Handle, EM_SETRECT, IntPtr.Zero, ref riquadro);
            // Invalidate makes the box repaint with the new rectangle.
            casella.Invalidate();
        }

        static TabPage NuovaScheda(string titolo)
        {
            // UseVisualStyleBackColor is turned off so the page takes ColBg instead of the theme's
            // colour.
            return new TabPage(titolo)
            {
                UseVisualStyleBackColor = false,
                BackColor = ColBg
            };
        }

        // ----------------------------------------------------------
        //  I filtri
        //  --------
        //  Una dimensione per volta: cedente, cessionario, data, testo.
        //  Senza nessuno di questi appare l'intera cartella; aggiungendoli
        //  l'elenco si stringe con "1 di N" sul numero di quelle che restano.
        // ----------------------------------------------------------
        Panel CostruisciFiltri()
        {
            // The filter page is a two-column table on top, with labels 150 pixels wide and fields
            // taking the rest, and the grid filling the space below it.
            Panel foglio = new Panel();
            foglio.Dock = DockStyle.Fill;
            foglio.Padding = new Padding(16, 12, 16, 8);
            foglio.BackColor = ColBg;

            TableLayoutPanel campi = new TableLayoutPanel();
            campi.Dock = DockStyle.Top;
            campi.AutoSize = true;
            campi.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            campi.ColumnCount = 2;
            campi.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            campi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // riga is the next free table row. Each block below adds its controls at riga and then
            // moves it on.
            int riga = 0;

            Label nota = new Label();
            nota.Text = "I filtri si applicano alle fatture della cartella aperta. Contano solo " +
                "quelli impostati; gli altri lasciano passare tutto. Nell'elenco in fondo, " +
                "doppio clic su una riga per vedere la fattura.";
            nota.AutoSize = false;
            nota.Dock = DockStyle.Fill;
            nota.Height = 56;
            nota.Margin = new Padding(4, 0, 4, 10);
            nota.ForeColor = Color.FromArgb(60, 60, 60);
            campi.Controls.Add(nota, 0, riga);
            campi.SetColumnSpan(nota, 2);
            riga++;

            lblCedente = Etichetta("Cedente");
            campi.Controls.Add(lblCedente, 0, riga);
            cmbCedente = CampoScelta();
            // TextChanged fires both for typing and for choosing an item. FiltraCasella uses it to
            // narrow the list to the subjects that contain the text.
            cmbCedente.TextChanged += (mittente, e) =>
                FiltraCasella(cmbCedente, cedentiTrovati);
            suggerimento.SetToolTip(cmbCedente,
                "Si puo' scegliere dall'elenco oppure digitare una parte del nome\r\n" +
                "o della partita IVA: l'elenco si stringe mentre si scrive.");
            campi.Controls.Add(cmbCedente, 1, riga);
            riga++;

            lblCessionario = Etichetta("Cessionario");
            campi.Controls.Add(lblCessionario, 0, riga);
            cmbCessionario = CampoScelta();
            cmbCessionario.TextChanged += (mittente, e) =>
                FiltraCasella(cmbCessionario, cessionariTrovati);
            // The cessionario combo reuses the cedente tooltip text, since both combos search the
            // same way.
            suggerimento.SetToolTip(cmbCessionario, suggerimento.GetToolTip(cmbCedente));
            campi.Controls.Add(cmbCessionario, 1, riga);
            riga++;

            campi.Controls.Add(Etichetta("Data fattura"), 0, riga);
            Panel intervallo = new Panel();
            intervallo.Dock = DockStyle.Fill;
            intervallo.Height = 30;
            intervallo.Margin = new Padding(4, 4, 4, 4);

            // The check box with no text turns the date filter on and off. AggiornaPeriodo greys
            // the period controls, and ApplicaFiltri reads Checked to decide whether the dates
            // count.
            chkData = new CheckBox();
            chkData.Text = "";
            chkData.AutoSize = true;
            chkData.Location = new Point(0, 7);
            chkData.CheckedChanged += (mittente, e) =>
                AggiornaPeriodo();

            dtpDa = CampoData();
            dtpDa.Location = new Point(286, 3);
            // Editing a date by hand goes through DateCambiate, which selects the year and period
            // that match the new range, or clears both combos.
            dtpDa.ValueChanged += (mittente, e) => DateCambiate();

            dtpA = CampoData();
            dtpA.Location = new Point(480, 3);
            dtpA.ValueChanged += (mittente, e) => DateCambiate();

            cmbAnno = new ComboBox();
            cmbAnno.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAnno.Location = new Point(22, 3);
            cmbAnno.Width = 90;
            cmbAnno.BackColor = Color.White;
            // Choosing a year or a period rewrites both dates through PeriodoScelto and
            // ImpostaPeriodo.
            cmbAnno.SelectedIndexChanged += (mittente, e) => PeriodoScelto();
            suggerimento.SetToolTip(cmbAnno,
                "Scegliendo un anno, le due date si portano ai suoi estremi.\r\n" +
                "Restano modificabili a mano.");

            cmbMese = new ComboBox();
            cmbMese.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMese.Location = new Point(118, 3);
            cmbMese.Width = 130;
            cmbMese.BackColor = Color.White;
            foreach (Periodo p in PeriodiDellAnno())
                cmbMese.Items.Add(p);
            // The periods are loaded and index 0 ("TUTTI i mesi") is selected before the handler
            // is attached, so this first selection does not touch the dates.
            cmbMese.SelectedIndex = 0;
            cmbMese.SelectedIndexChanged += (mittente, e) => PeriodoScelto();
            suggerimento.SetToolTip(cmbMese,
                "Tutto l'anno, un trimestre o un mese solo: le due date\r\n" +
                "si portano sul periodo scelto dell'anno a fianco.");

            lblDal = new Label();
            lblDal.Text = "dal";
            lblDal.AutoSize = true;
            lblDal.Location = new Point(258, 7);
            lblDal.ForeColor = ColTenue;

            lblAl = new Label();
            lblAl.Text = "al";
            lblAl.AutoSize = true;
            lblAl.Location = new Point(456, 7);
            lblAl.ForeColor = ColTenue;

            intervallo.Controls.Add(chkData);
            intervallo.Controls.Add(cmbAnno);
            intervallo.Controls.Add(cmbMese);
            intervallo.Controls.Add(lblDal);
            intervallo.Controls.Add(dtpDa);
            intervallo.Controls.Add(lblAl);
            intervallo.Controls.Add(dtpA);
            // RiempiAnni finds no previous year here, so after filling the combo it also calls
            // ImpostaPeriodo, which sets the dates to the whole current year.
            RiempiAnni();
            campi.Controls.Add(intervallo, 1, riga);
            riga++;

            campi.Controls.Add(Etichetta("Testo contenuto"), 0, riga);
            txtTesto = new TextBox();
            txtTesto.Dock = DockStyle.Fill;
            txtTesto.Margin = new Padding(4, 4, 4, 4);
            txtTesto.BackColor = Color.White;
            suggerimento.SetToolTip(txtTesto,
                "Cerca fra i valori del documento: denominazioni, descrizioni,\r\n" +
                "causali. Non distingue maiuscole e minuscole.");
            campi.Controls.Add(txtTesto, 1, riga);
            riga++;

            Panel pulsanti = new Panel();
            pulsanti.Dock = DockStyle.Fill;
            pulsanti.Height = 52;
            pulsanti.Margin = new Padding(4, 12, 4, 6);

            btnApplica = new Button();
            btnApplica.Text = "A P P L I C A";
            btnApplica.Width = 170;
            btnApplica.Height = 40;
            btnApplica.Location = new Point(0, 6);
            StileComando(btnApplica);
            btnApplica.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            // ApplicaFiltri runs only on this click, not while the fields change.
            btnApplica.Click += (mittente, e) => ApplicaFiltri();
            pulsanti.Controls.Add(btnApplica);

            btnAzzera = new Button();
            btnAzzera.Text = "A Z Z E R A";
            btnAzzera.Width = 170;
            btnAzzera.Height = 40;
            btnAzzera.Location = new Point(184, 6);
            StileComando(btnAzzera);
            btnAzzera.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnAzzera.Click += (mittente, e) => AzzeraFiltri();
            pulsanti.Controls.Add(btnAzzera);

            // The buttons, like the status label below, span both columns.
            campi.Controls.Add(pulsanti, 0, riga);
            campi.SetColumnSpan(pulsanti, 2);
            riga++;

            lblEsitoFiltri = new Label();
            lblEsitoFiltri.AutoSize = false;
            lblEsitoFiltri.Dock = DockStyle.Fill;
            lblEsitoFiltri.Height = 26;
            lblEsitoFiltri.Margin = new Padding(4, 4, 4, 0);
            lblEsitoFiltri.ForeColor = ColTenue;
            campi.Controls.Add(lblEsitoFiltri, 0, riga);
            campi.SetColumnSpan(lblEsitoFiltri, 2);

            // The grid fills the page below the table; the rows come later from RiempiGriglia.
            griglia = CostruisciGriglia();
            foglio.Controls.Add(griglia);
            foglio.Controls.Add(campi);
            // AggiornaPeriodo starts the date controls greyed, matching the unchecked box.
            AggiornaPeriodo();

            return foglio;
        }

        // ----------------------------------------------------------
        //  L'elenco delle fatture, come tabella
        //  ------------------------------------
        //  Data, Cedente, Numero, Cessionario, Importo, File. Clic su
        //  un'intestazione per ordinare, doppio clic per aprire quella
        //  scelta.
        // ----------------------------------------------------------
        static readonly string[] TitoliColonne = { "Data", "Cedente", "Numero documento",
                                                   "Cessionario", "Importo", "File" };

        /// <summary>
        /// Columns are added in the order of TitoliColonne. The same order gives the sub-items in
        /// RiempiGriglia and the index that Ordinatore and SegnalaOrdine rely on.
        /// </summary>
        ListView CostruisciGriglia()
        {
            ListView tabella = new ListView();
            tabella.Dock = DockStyle.Fill;
            tabella.Margin = new Padding(4, 10, 4, 4);
            tabella.View = View.Details;
            tabella.FullRowSelect = true;
            tabella.MultiSelect = false;
            tabella.HideSelection = false;
            tabella.ShowItemToolTips = true;
            tabella.BackColor = Color.White;

            tabella.Columns.Add(TitoliColonne[0], 90, HorizontalAlignment.Left);
            tabella.Columns.Add(TitoliColonne[1], 250, HorizontalAlignment.Left);
            tabella.Columns.Add(TitoliColonne[2], 140, HorizontalAlignment.Left);
            tabella.Columns.Add(TitoliColonne[3], 250, HorizontalAlignment.Left);
            // Only the amount column is right-aligned, so the N2 figures line up.
            tabella.Columns.Add(TitoliColonne[4], 110, HorizontalAlignment.Right);
            tabella.Columns.Add(TitoliColonne[5], 220, HorizontalAlignment.Left);

            // ColumnClick passes the column index to OrdinaPer, which toggles the direction on a
            // repeated click.
            tabella.ColumnClick += (mittente, e) => OrdinaPer(e.Column);
            // A plain selection change opens the invoice in the viewer without leaving the FILTRI
            // tab.
            tabella.SelectedIndexChanged += (mittente, e) => RigaScelta(false);
            // Il doppio clic apre la fattura e passa alla scheda FATTURA:
            // la griglia occupa lo spazio dei filtri a pieno formato e,
            // senza questo, sarebbe tutto cio' che si vede.
            tabella.DoubleClick += (mittente, e) => RigaScelta(true);
            // Pressing Enter does the same as a double click.
            tabella.KeyDown += (mittente, e) => { if (e.KeyCode == Keys.Return) RigaScelta(true); };
            return tabella;
        }

        void RiempiGriglia(List<Scheda> quali)
        {
            // RiempiGriglia runs when a scan ends, after ApplicaFiltri and AzzeraFiltri, and with
            // null at the start of a scan to empty the grid.
            if (griglia == null) return;

            // The sorter chosen with OrdinaPer is detached while rows are added and restored in
            // finally. The chosen order therefore survives a refill and is applied by one Sort
            // afterwards.
            IComparer conOrdine = this.griglia.ListViewItemSorter;
            this.griglia.ListViewItemSorter = null;
            // Clearing and adding rows changes the selection; selezioneInterna keeps those events
            // from reaching VaiA.
            selezioneInterna = true;
            this.griglia.BeginUpdate();
            try
            {
                griglia.Items.Clear();
                if (quali != null)
                {
                    foreach (Scheda s in quali)
                    {
                        ListViewItem riga = new ListViewItem(
                            s.Data == DateTime.MinValue ? "" : s.Data.ToString("dd/MM/yyyy"));
                        riga.SubItems.Add(s.CedenteEtichetta);
                        riga.SubItems.Add(NumeroMostrato(s));
                        riga.SubItems.Add(s.CessionarioEtichetta);
                        // Item style must be off for the sub-items, or the bold font given to the
                        // amount cell would be ignored.
                        riga.UseItemStyleForSubItems = false;
                        ListViewItem.ListViewSubItem importo = riga.SubItems.Add(
                            s.TotaleNoto ? s.Totale.ToString("N2") : "");
                        importo.Font = grassetto;
                        riga.SubItems.Add(Path.GetFileName(s.Percorso));
                        // The Scheda in Tag is what Ordinatore, RigaScelta, SelezionaNellaGriglia
                        // and RiordinaElencoDallaGriglia read back. The tooltip shows the full
                        // path.
                        riga.Tag = s;
                        riga.ToolTipText = s.Percorso;
                        griglia.Items.Add(riga);
                    }
                }
            }
            finally
            {
                griglia.EndUpdate();
                selezioneInterna = false;
                this.griglia.ListViewItemSorter = conOrdine;
            }

            // Sort runs only when a sorter has already been chosen and rows are present; otherwise
            // the order of the list passed in is kept.
            if (conOrdine != null && griglia.Items.Count > 0)
                griglia.Sort(); // ordina seguendo la colonna gia' impostata

            // elenco follows the new grid order, so PRECEDENTE and SUCCESSIVA walk the rows as
            // they are displayed.
            RiordinaElencoDallaGriglia();

            // La fattura che si stava vedendo resta selezionata.
            if (indice >= 0 && indice < elenco.Count)
                SelezionaNellaGriglia(elenco[indice]);
        }

        /// <summary>
        /// Example: Numero "12" with Quante 3 shows "n. 12 e altre 2"; an empty number shows
        /// "(senza numero)".
        /// </summary>
        static string NumeroMostrato(Scheda s)
        {
            string testo = s.Numero.Length > 0 ? "n. " + s.Numero : "(senza numero)";
            if (s.Quante > 1)
                testo += " e altre " + (s.Quante - 1);
            return testo;
        }

        List<Scheda> SchedeDi(List<string> percorsi)
        {
            // Paths are indexed ignoring case, and only the first Scheda is kept for a duplicate
            // path.
            Dictionary<string, Scheda> indice = new Dictionary<string, Scheda>(
                StringComparer.OrdinalIgnoreCase);
            foreach (Scheda s in indiceFatture)
                if (!indice.ContainsKey(s.Percorso)) indice.Add(s.Percorso, s);

            List<Scheda> risultato = new List<Scheda>();
            // The result follows the order of percorsi and drops paths that have no Scheda, such
            // as files the scan could not read. In that case the grid has fewer rows than elenco.
            foreach (string percorso in percorsi)
            {
                Scheda s;
                if (indice.TryGetValue(percorso, out s)) risultato.Add(s);
            }
            return risultato;
        }

        void RigaScelta(bool vaiAVederla)
        {
            // Events raised while code fills or selects rows are ignored, and so is a click that
            // leaves nothing selected.
            if (selezioneInterna || griglia == null) return;
            if (griglia.SelectedItems.Count == 0) return;
            Scheda s = griglia.SelectedItems[0].Tag as Scheda;
            if (s == null) return;

            // The Scheda's path is looked up in elenco, and VaiA runs only when it differs from
            // the invoice already shown.
            int posizione = elenco.IndexOf(s.Percorso);
            if (posizione >= 0 && posizione != indice) VaiA(posizione);

            // A double click or Enter also switches to the FATTURA tab, which is index 0.
            if (vaiAVederla) schede.SelectedIndex = 0;
        }

        // La selezione segue la fattura aperta, a qualunque altezza
        // stia nell'elenco.
        void SelezionaNellaGriglia(string percorso)
        {
            if (griglia == null) return;
            selezioneInterna = true;
            try
            {
                // Every row is visited: the matching one is selected and scrolled into view, and
                // the others are deselected.
                foreach (ListViewItem riga in griglia.Items)
                {
                    Scheda s = riga.Tag as Scheda;
                    bool scelta = s != null && String.Equals(s.Percorso, percorso,
                                                             StringComparison.OrdinalIgnoreCase);
                    // Selected is written only when it changes, to avoid extra selection events.
                    if (riga.Selected != scelta) riga.Selected = scelta;
                    if (scelta) riga.EnsureVisible();
                }
            }
            finally { selezioneInterna = false; }
        }

        void OrdinaPer(int colonna)
        {
            if (griglia == null) return;

            // Example: clicking Importo sorts ascending, clicking it again sorts descending, then
            // clicking Data sorts ascending by date.
            if (colonna == colonnaOrdinata) ordineDiscendente = !ordineDiscendente;
            else { colonnaOrdinata = colonna; ordineDiscendente = false; }

            // A new Ordinatore carries the column and the direction, and Sort applies it at once.
            griglia.ListViewItemSorter = new Ordinatore(colonnaOrdinata, ordineDiscendente);
            griglia.Sort();
            SegnalaOrdine();
            // The internal list and the combo are then rebuilt in the grid's order, with the same
            // invoice kept current.
            RiordinaElencoDallaGriglia();
        }

        // Il segno dell'ordinamento accanto al titolo della colonna.
        void SegnalaOrdine()
        {
            // Every title is rewritten, so the column sorted before loses its mark. Ascending
            // order adds "  ^" and descending order adds "  v".
            for (int i = 0; i < griglia.Columns.Count && i < TitoliColonne.Length; i++)
                griglia.Columns[i].Text = TitoliColonne[i]
                    + (i == colonnaOrdinata ? (ordineDiscendente ? "  v" : "  ^") : "");
        }

        // L'ordinamento vale anche per Avanti e Indietro: l'elenco interno
        // segue la griglia, e la fattura aperta non cambia.
        void RiordinaElencoDallaGriglia()
        {
            // elenco is reordered only when the grid shows exactly as many rows as elenco has
            // paths. While a scan runs, or when some files could not be read, the counts differ
            // and elenco keeps its own order.
            if (griglia == null || griglia.Items.Count != elenco.Count) return;

            // The invoice on display is remembered by path, so indice can point to it again after
            // the reorder.
            string corrente = indice >= 0 && indice < elenco.Count ? elenco[indice] : null;
            List<string> percorsi = new List<string>();
            foreach (ListViewItem riga in griglia.Items)
            {
                Scheda s = riga.Tag as Scheda;
                if (s != null) percorsi.Add(s.Percorso);
            }
            // Rows without a Scheda would leave fewer paths than entries, and in that case nothing
            // changes.
            if (percorsi.Count != elenco.Count) return;

            elenco.Clear();
            elenco.AddRange(percorsi);
            // The file combo is refilled in the new order before indice moves, so
            // AggiornaScorrimento can select the matching entry.
            AggiornaCasella();
            if (corrente == null) return;
            int posizione = elenco.IndexOf(corrente);
            if (posizione < 0) return;
            // Only indice moves; the viewer is not touched, so the open invoice stays on screen.
            indice = posizione;
            AggiornaScorrimento();
        }

        static Label Etichetta(string testo)
        {
            return new Label(){ Text = testo, AutoSize = false, Dock = DockStyle.Fill,
                Height = 30, Margin = new Padding(4, 6, 4, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.75f, FontStyle.Bold) };
        }

        static ComboBox CampoScelta()
        {
            // DropDown style lets the user type freely, which FiltraCasella and SoggettoAmmesso
            // use for partial searches.
            return new ComboBox(){ Dock = DockStyle.Fill, Margin = new Padding(4, 4, 4, 4),
                DropDownStyle = ComboBoxStyle.DropDown, BackColor = Color.White };
        }

        // Scegliendo dall'elenco il testo cambia e si rientra qui: la voce appena scelta
        // non ha nulla da filtrare e l'elenco resta com'e'.
        void FiltraCasella(ComboBox casella, List<Soggetto> disponibili)
        {
            if (casella.SelectedIndex > 0 && casella.GetItemText(casella.SelectedItem) == casella.Text) return;
            // Rebuilding the items and writing Text below raise TextChanged again, and this flag
            // ends that recursion.
            if (filtroInterno) return;
            filtroInterno = true;
            try
            {
                string testo = casella.Text;
                // "(tutti)" searches for nothing, as in SoggettoAmmesso.
                string cerca = testo.Trim() == "(tutti)" ? "" : testo;
                // The caret position is saved because clearing the items and resetting Text move
                // it.
                int cursore = casella.SelectionStart;

                casella.BeginUpdate();
                casella.Items.Clear();
                // "(tutti)" is always the first item, so SelectedIndex 0 means no subject filter.
                casella.Items.Add(TuttiISoggetti());
                foreach (Soggetto s in disponibili)
                    if (Contiene(s.Etichetta, cerca) || Contiene(s.Chiave, cerca))
                        casella.Items.Add(s);
                casella.EndUpdate();

                casella.Text = testo;
                casella.SelectionStart = cursore;
                casella.SelectionLength = 0;
                // The list opens only for a focused combo, when something has been typed and at
                // least one subject besides "(tutti)" matches. Otherwise it closes.
                bool aperta = cerca.Trim().Length > 0 && casella.Items.Count > 1;
                if (casella.Focused && casella.DroppedDown != aperta)
                {
                    casella.DroppedDown = aperta;
                    Cursor.Current = Cursors.Default;
                }
            }
            finally { filtroInterno = false; }
        }

        static bool Contiene(string dove, string cosa)
        {
            // A null or blank search matches everything, while an empty target matches nothing
            // else. Example: " srl " is trimmed to "srl" and then found in any label containing
            // it, ignoring case.
            if (cosa == null) return true;
            cosa = cosa.Trim();
            if (cosa.Length == 0) return true;
            if (String.IsNullOrEmpty(dove)) return false;
            return dove.IndexOf(cosa, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        static DateTimePicker CampoData()
        {
            // Dates show as dd/MM/yyyy, the same form the grid uses.
            return new DateTimePicker(){ Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd/MM/yyyy", Width = 160 };
        }

        void AggiornaPeriodo()
        {
            if (chkData == null) return;

            // Only the appearance changes here; ApplicaFiltri reads chkData.Checked itself.
            bool attivo = chkData.Checked;
            // Con la spunta spenta il periodo non conta e i campi restano grigi.
            cmbAnno.Enabled = attivo;
            cmbMese.Enabled = attivo;
            dtpDa.Enabled = attivo;
            dtpA.Enabled = attivo;
            lblDal.ForeColor = attivo ? ColTenue : SystemColors.GrayText;
            lblAl.ForeColor = lblDal.ForeColor;
        }

        // Gli anni sono il corrente e quelli delle fatture gia' esaminate,
        // dal piu' recente al meno recente.
        void RiempiAnni()
        {
            if (cmbAnno == null) return;

            // The year shown before the refill is kept when it is still in the list. A value of -1
            // means the combo was empty, as on the first call.
            int precedente = AnnoScelto(-1);
            List<int> anni = new List<int>();
            // The current year is always offered, even before any invoice has been scanned.
            anni.Add(DateTime.Today.Year);
            foreach (Scheda s in indiceFatture)
                if (s.Data != DateTime.MinValue && !anni.Contains(s.Data.Year))
                    anni.Add(s.Data.Year);
            // Sort followed by Reverse puts the newest year first; the Contains check keeps each
            // year only once.
            anni.Sort();
            anni.Reverse();

            periodoInterno = true;
            try
            {
                cmbAnno.Items.Clear();
                foreach (int a in anni) cmbAnno.Items.Add(a);
                // If the previous year is gone, the selection falls back to the current year, then
                // to the first entry.
                int posto = anni.IndexOf(precedente > 0 ? precedente : DateTime.Today.Year);
                if (posto < 0) posto = anni.IndexOf(DateTime.Today.Year);
                if (posto < 0) posto = 0;
                cmbAnno.SelectedIndex = posto;
            }
            finally { periodoInterno = false; }

            // Only the first fill moves the dates. Later fills after a scan leave alone any dates
            // the user may have set.
            if (precedente <= 0) ImpostaPeriodo();
        }

        static List<Periodo> PeriodiDellAnno()
        {
            // There are seventeen entries in a fixed order: the whole year at index 0, the four
            // quarters at 1 to 4, then the twelve months. DateCambiate takes the first match, so
            // January to March selects the quarter, and a single month selects only that month.
            List<Periodo> periodi = new List<Periodo>();
            periodi.Add(new Periodo("TUTTI i mesi", 1, 12));
            periodi.Add(new Periodo("I trimestre", 1, 3));
            periodi.Add(new Periodo("II trimestre", 4, 6));
            periodi.Add(new Periodo("III trimestre", 7, 9));
            periodi.Add(new Periodo("IV trimestre", 10, 12));
            string[] nomi = { "gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno",
                              "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre" };
            for (int i = 0; i < nomi.Length; i++)
                periodi.Add(new Periodo(nomi[i], i + 1, i + 1));
            return periodi;
        }

        int AnnoScelto(int seNessuno)
        {
            if (cmbAnno == null || cmbAnno.SelectedItem == null) return seNessuno;
            int anno;
            // The items are boxed ints, so their text parses back. When nothing is selected, or
            // the text does not parse, the method returns seNessuno.
            return Int32.TryParse(cmbAnno.SelectedItem.ToString(), out anno) ? anno : seNessuno;
        }

        // Quando a cambiare e' anno o mese, entrano nelle due date.
        // Quando cambiano le date, DateCambiate trova il periodo
        // corrispondente; periodoInterno tiene a bada i rientri.
        void PeriodoScelto()
        {
            if (periodoInterno) return;
            ImpostaPeriodo();
        }

        void ImpostaPeriodo()
        {
            int anno = AnnoScelto(-1);
            Periodo periodo = cmbMese == null ? null : cmbMese.SelectedItem as Periodo;
            // No dates are written when the year or the period is missing, as happens after
            // DateCambiate has cleared them.
            if (anno <= 0 || periodo == null || dtpDa == null) return;

            periodoInterno = true;
            try
            {
                // Example: a year with "II trimestre" gives 1 April to 30 June. Through
                // DaysInMonth, February in a leap year ends on the 29th.
                dtpDa.Value = new DateTime(anno, periodo.Primo, 1);
                dtpA.Value = new DateTime(anno, periodo.Ultimo,
                                          DateTime.DaysInMonth(anno, periodo.Ultimo));
            }
            finally { periodoInterno = false; }
        }

        void DateCambiate()
        {
            if (periodoInterno || cmbAnno == null || cmbMese == null) return;

            DateTime da = dtpDa.Value.Date, a = dtpA.Value.Date;
            int mese = -1, anno = -1;
            // A range maps back to a period only if it starts on the 1st and ends on the last day
            // of a month within the same year. Example: 1 July to 30 September selects "III
            // trimestre", 1 to 31 July selects "luglio", and 15 July onwards matches nothing.
            if (da.Year == a.Year && da.Day == 1 && da.Month <= a.Month
                && a.Day == DateTime.DaysInMonth(a.Year, a.Month))
            {
                for (int i = 0; i < cmbMese.Items.Count; i++)
                {
                    Periodo p = cmbMese.Items[i] as Periodo;
                    if (p != null && p.Primo == da.Month && p.Ultimo == a.Month)
                    { mese = i; break; }
                }
                // IndexOf works on the boxed year values; a year that is not in the combo gives
                // -1.
                anno = cmbAnno.Items.IndexOf(da.Year);
            }
            // Without a year the period is cleared too, so a period is never selected without its
            // year.
            if (anno < 0) mese = -1;

            // Nothing changes when the combos already show the result.
            if (cmbAnno.SelectedIndex == anno && cmbMese.SelectedIndex == mese) return;
            periodoInterno = true;
            // Setting -1 clears a combo, and periodoInterno stops the resulting
            // SelectedIndexChanged from writing the dates back.
            try { cmbAnno.SelectedIndex = anno; cmbMese.SelectedIndex = mese; }
            finally { periodoInterno = false; }
        }

        // Stili dei comandi.
        static void StileIntestazione(Button b)
        {
            // StileComando sets a 9-point font, so the 10-point header font has to be assigned
            // after it. Callers that want another width, such as the footer buttons, set it after
            // this call.
            b.Width = 140;
            b.Height = 40;
            StileComando(b);
            b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        }

        static void StileComando(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = ColAccent;
            b.BackColor = Color.White;
            b.ForeColor = ColAccent;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            b.Margin = new Padding(0, 0, 6, 0);
        }

        // ----------------------------------------------------------
        //  La scheda dei layout
        //  --------------------
        //  Ogni file .xsl nella cartella dell'applicazione e' un foglio
        //  di stile; quello scelto si usa per visualizzare e stampare.
        //  FoglioStileBelroNia.xsl resta quello di serie.
        // ----------------------------------------------------------
        Panel CostruisciLayout()
        {
            Panel foglio = new Panel();
            foglio.Dock = DockStyle.Fill;
            foglio.Padding = new Padding(16, 12, 16, 8);
            foglio.BackColor = ColBg;

            Label spiegazione = new Label();
            spiegazione.Text = "Con quale foglio di stile impaginare le fatture. " +
                "La scelta vale subito, anche per la stampa; per vederne l'effetto " +
                "si torna alla scheda FATTURA. L'ultima scelta viene conservata e si " +
                "ritrova alla riapertura. L'ultima voce apre una finestra per scegliere " +
                "un foglio .xsl qualunque.";
            spiegazione.Dock = DockStyle.Top;
            spiegazione.AutoSize = false;
            spiegazione.Height = 72;
            spiegazione.ForeColor = Color.FromArgb(60, 60, 60);

            lblEsitoLayout = new Label();
            lblEsitoLayout.Dock = DockStyle.Bottom;
            lblEsitoLayout.AutoSize = false;
            lblEsitoLayout.Height = 26;
            lblEsitoLayout.ForeColor = ColTenue;

            elencoLayout = new Panel();
            elencoLayout.Dock = DockStyle.Fill;
            elencoLayout.AutoScroll = true;
            elencoLayout.BackColor = Color.White;

            Panel comandi = new Panel();
            comandi.Dock = DockStyle.Bottom;
            comandi.Height = 54;

            Button btnCopia = new Button();
            btnCopia.Text = "S C A R I C A   U N A   C O P I A";
            btnCopia.Width = 280;
            btnCopia.Height = 40;
            btnCopia.Location = new Point(0, 10);
            StileComando(btnCopia);
            btnCopia.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            // ScaricaFoglio copies the stylesheet currently chosen, whichever it is.
            btnCopia.Click += (mittente, e) => ScaricaFoglio();
            suggerimento.SetToolTip(btnCopia,
                "Salva una copia del foglio scelto, da modificare a piacere.\r\n" +
                "Lasciandola accanto all'applicazione, comparira' fra i layout.");
            comandi.Controls.Add(btnCopia);

            foglio.Controls.Add(elencoLayout);
            foglio.Controls.Add(comandi);
            foglio.Controls.Add(lblEsitoLayout);
            foglio.Controls.Add(spiegazione);
            return foglio;
        }

        // I fogli .xsl presenti adesso: ogni "AggiornaLayout" li rilegge,
        // cosicche' quelli depositati a mano compaiono senza riavviare.
        void AggiornaLayout()
        {
            if (elencoLayout == null) return;

            // The folder is read again on every call, so stylesheets copied in by hand appear
            // without restarting.
            List<Foglio> disponibili = FogliDisponibili();

            // Il layout conservato che non c'e' piu' si intende azzerato e
            // si va sul predefinito.
            bool trovato = false;
            foreach (Foglio f in disponibili)
                if (String.Equals(f.Percorso, foglioScelto, StringComparison.OrdinalIgnoreCase))
                    trovato = true;

            if (!trovato && Esiste(foglioScelto))
            {
                // Sta in un'altra cartella: va nella voce degli scelti a mano.
                foglioLibero = foglioScelto;
            }
            else if (!trovato)
            {
                // The warning is kept in avvisoLayout so it stays appended to later status texts
                // until a new choice clears it.
                if (!String.IsNullOrEmpty(foglioScelto))
                    avvisoLayout = " Il foglio conservato non c'e' piu': si riparte dal predefinito.";
                // The default is disponibili[0], because FogliDisponibili always sorts
                // FoglioStileBelroNia.xsl first. If that file is missing, the first in
                // alphabetical order is used.
                foglioScelto = disponibili.Count > 0 ? disponibili[0].Percorso : null;
            }

            // Checking the new radio buttons would otherwise raise CheckedChanged and save the
            // choice again.
            layoutInterno = true;
            try
            {
                elencoLayout.Controls.Clear();
                // Entries are placed 30 pixels apart, starting 10 pixels from the top, one per
                // stylesheet.
                int y = 10;
                foreach (Foglio f in disponibili)
                {
                    AggiungiScelta(f.Nome, f, y,
                        String.Equals(f.Percorso, foglioScelto, StringComparison.OrdinalIgnoreCase),
                        f.Percorso);
                    y += 30;
                }

                // L'ultimo scelto a mano resta acceso, sia che venga dallo sfoglia
                // sia che sia quello conservato al giro prima.
                bool tenuto = foglioLibero != null
                    && String.Equals(foglioLibero, foglioScelto, StringComparison.OrdinalIgnoreCase);
                // The extra entry has no Foglio in its Tag, so AggiungiScelta wires its Click to
                // ScegliAltro. Its tooltip shows the hand-picked path, or an invitation to choose
                // one.
                AggiungiScelta(
                    foglioLibero == null ? "Altro foglio di stile..." :
                        "Altro: " + NomeLeggibile(Path.GetFileName(foglioLibero)),
                    null, y, tenuto,
                    foglioLibero == null ? "Scegliere un file .xsl in una cartella qualunque"
                                         : foglioLibero);

                // The status counts only the stylesheets in the application folder and mentions
                // the hand-picked one separately.
                if (disponibili.Count == 0)
                    lblEsitoLayout.Text =
                        "Nessun foglio di stile nella cartella dell'applicazione: " +
                        "se ne puo' scegliere uno a mano." + avvisoLayout;
                else
                    lblEsitoLayout.Text = disponibili.Count + " fogli di stile disponibili" +
                        (foglioLibero == null ? "" : ", piu' quello scelto a mano") + "." + avvisoLayout;
            }
            finally { layoutInterno = false; }

            // The btnLayout tooltip names the stylesheet now in use.
            AggiornaSuggerimentoLayout();
        }

        void AggiungiScelta(string testo, Foglio foglio, int y, bool scelto, string suggerito)
        {
            RadioButton voce = new RadioButton();
            voce.Text = testo;
            voce.Tag = foglio;
            voce.AutoSize = false;
            voce.Location = new Point(12, y);
            voce.Size = new Size(420, 26);
            voce.Font = new Font("Segoe UI", 10f);
            // Checked is set before the handler is attached, so creating an entry that is already
            // checked does not call ScegliLayout.
            voce.Checked = scelto;
            suggerimento.SetToolTip(voce, suggerito);

            if (foglio != null)
            {
                // Radio buttons in one panel uncheck each other, and this handler reacts only to
                // the one becoming checked.
                voce.CheckedChanged += (mittente, e) =>
                {
                    RadioButton r = mittente as RadioButton;
                    if (r != null && r.Checked) ScegliLayout(r.Tag as Foglio);
                };
            }
            else
            {
                // This uses Click, not CheckedChanged, so choosing the entry again opens the file
                // dialog even when it is already checked.
                voce.Click += (mittente, e) => ScegliAltro();
            }

            elencoLayout.Controls.Add(voce);
        }

        void ScegliLayout(Foglio scelto)
        {
            if (layoutInterno || scelto == null) return;
            // The new path is stored, the old warning is cleared, and Conservato saves the choice;
            // its sentence ends the status text.
            foglioScelto = scelto.Percorso;
            avvisoLayout = "";
            lblEsitoLayout.Text = "Layout " + scelto.Nome +
                ": vale anche per la stampa. Si vede nella scheda FATTURA." + Conservato();
            AggiornaSuggerimentoLayout();
            // The current invoice, if there is one, is transformed again with the new stylesheet.
            if (indice >= 0 && indice < elenco.Count) Visualizza(elenco[indice]);
        }

        // ----------------------------------------------------------
        //  Il LAYOUT nel piede
        //  -------------------
        //  Un clic passa al layout successivo, fra quelli disponibili,
        //  e si ricomincia dal primo dopo l'ultimo.
        // ----------------------------------------------------------
        void ProssimoLayout()
        {
            List<Foglio> disponibili = FogliDisponibili();
            // A hand-picked stylesheet joins the cycle while its file exists and it is not already
            // one of the folder's stylesheets.
            if (foglioLibero != null && Esiste(foglioLibero)
                && !FraQuesti(disponibili, foglioLibero))
                disponibili.Add(new Foglio(NomeLeggibile(Path.GetFileName(foglioLibero)), foglioLibero));

            if (disponibili.Count == 0)
            {
                MessageBox.Show(this, "Non c'e' nessun foglio di stile nella cartella " +
                    "dell'applicazione.", "Layout", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // attuale stays -1 when foglioScelto is not in the list, and (-1 + 1) % n then picks
            // the first, which is the default. Example: with 3 stylesheets and the third current,
            // (2 + 1) % 3 = 0 wraps back to the first.
            int attuale = -1;
            for (int i = 0; i < disponibili.Count; i++)
                if (String.Equals(disponibili[i].Percorso, foglioScelto,
                                  StringComparison.OrdinalIgnoreCase)) { attuale = i; break; }

            Foglio prossimo = disponibili[(attuale + 1) % disponibili.Count];
            foglioScelto = prossimo.Percorso;
            avvisoLayout = "";
            // The choice is saved without a status message, and AggiornaLayout then redraws the
            // radios with the new one checked.
            SalvaImpostazioni();
            AggiornaLayout(); // aggiorna anche le caselle della scheda
            if (indice >= 0 && indice < elenco.Count) Visualizza(elenco[indice]);
        }

        static bool FraQuesti(List<Foglio> dove, string percorso)
        {
            foreach (Foglio f in dove)
                if (String.Equals(f.Percorso, percorso, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        void AggiornaSuggerimentoLayout()
        {
            if (btnLayout == null) return;
            // The tooltip shows the readable name of the stylesheet, or "(nessuno)" when none is
            // set.
            string nome = String.IsNullOrEmpty(foglioScelto)
                ? "(nessuno)" : NomeLeggibile(Path.GetFileName(foglioScelto));
            suggerimento.SetToolTip(btnLayout, "Attuale: " + nome +
                "\r\nClic per passare al layout successivo.");
        }

        void ScegliAltro()
        {
            if (layoutInterno) return;
            // Clicking the radio has already checked it. If the dialog is cancelled, foglioScelto
            // is put back and AggiornaLayout redraws the list, so the previous stylesheet is
            // checked again.
            string prima = foglioScelto;
            using (OpenFileDialog finestra = new OpenFileDialog())
            {
                finestra.Title = "Scegliere il foglio di stile";
                finestra.Filter = "Fogli di stile (*.xsl;*.xslt)|*.xsl;*.xslt|Tutti i file (*.*)|*.*";
                try
                {
                    // The dialog opens in the folder of the last hand-picked stylesheet, or else
                    // in that of the current one; a malformed path is ignored.
                    if (foglioLibero != null && File.Exists(foglioLibero))
                        finestra.InitialDirectory = Path.GetDirectoryName(foglioLibero);
                    else if (Esiste(foglioScelto))
                        finestra.InitialDirectory = Path.GetDirectoryName(foglioScelto);
                }
                catch { }

                if (finestra.ShowDialog(this) != DialogResult.OK)
                {
                    foglioScelto = prima;
                    AggiornaLayout();
                    return;
                }

                // The chosen file becomes both the hand-picked entry and the stylesheet in use,
                // wherever it is.
                foglioLibero = finestra.FileName;
                foglioScelto = finestra.FileName;
                avvisoLayout = "";
            }

            // AggiornaLayout rebuilds the list with the new entry checked. Its status text is then
            // replaced by one naming the file and the result of the save.
            AggiornaLayout();
            lblEsitoLayout.Text = "Layout " + Path.GetFileName(foglioScelto) +
                ": vale anche per la stampa." + Conservato();
            if (indice >= 0 && indice < elenco.Count) Visualizza(elenco[indice]);
        }

        // Una copia da modificare, lasciandola nella cartella dell'applicazione:
        // al giro successivo compare fra i layout.
        void ScaricaFoglio()
        {
            // There must be an existing file behind foglioScelto to copy.
            if (!Esiste(foglioScelto))
            {
                lblEsitoLayout.Text = "Non c'e' nessun foglio di stile da scaricare.";
                return;
            }

            string destinazione;
            using (SaveFileDialog finestra = new SaveFileDialog())
            {
                finestra.Title = "Salvare una copia del foglio di stile";
                finestra.Filter = "Fogli di stile (*.xsl)|*.xsl|Tutti i file (*.*)|*.*";
                finestra.FileName = NomeDellaCopia(foglioScelto);
                // The dialog starts in the application folder, where a saved copy becomes a new
                // entry in the list.
                finestra.InitialDirectory = Application.StartupPath;
                finestra.OverwritePrompt = true;
                if (finestra.ShowDialog(this) != DialogResult.OK) return;
                destinazione = finestra.FileName;
            }

            // Saving over the source is refused, because the source and the destination would be
            // the same file.
            if (String.Equals(destinazione, foglioScelto, StringComparison.OrdinalIgnoreCase))
            {
                lblEsitoLayout.Text = "Quello e' il file di partenza: serve un altro nome.";
                return;
            }

            // Overwriting is allowed here because the dialog has already asked about an existing
            // file.
            try { File.Copy(foglioScelto, destinazione, true); }
            catch (Exception ex)
            {
                lblEsitoLayout.Text = "Non e' stato possibile salvare la copia: " + ex.Message;
                return;
            }

            // The list is read again so a copy saved in the application folder appears; the
            // stylesheet in use stays the same.
            AggiornaLayout();
            lblEsitoLayout.Text = "Copia salvata in " + destinazione +
                ". Modificandola resta un layout a se': l'originale non si tocca.";
        }

        static string NomeDellaCopia(string percorso)
        {
            string tolto = Path.GetFileNameWithoutExtension(percorso);
            string estensione = Path.GetExtension(percorso);
            if (String.IsNullOrEmpty(estensione)) estensione = ".xsl";
            // Example: "FoglioStileBelroNia.xsl" suggests "FoglioStileBelroNiaMio.xsl". A name
            // without an extension gets ".xsl".
            return tolto + "Mio" + estensione;
        }

        static bool Esiste(string percorso)
        {
            // An empty path, or any error while checking, counts as a missing file.
            if (String.IsNullOrEmpty(percorso)) return false;
            try { return File.Exists(percorso); }
            catch { return false; }
        }

        // Conservare la scelta e' accessorio: se non riesce si continua.
        string Conservato()
        {
            // SalvaImpostazioni returns null on success or the error text, which becomes the end
            // of the status sentence.
            string problema = SalvaImpostazioni();
            return problema == null
                ? " La scelta si ritrova alla riapertura."
                : " Non e' stato possibile conservarla: " + problema;
        }

        // Una riga sola: il layout scelto.
        string SalvaImpostazioni()
        {
            try
            {
                // The file sits in the application folder and is overwritten each time with the
                // single line FoglioStile=<path>. A null choice writes an empty value, which
                // LeggiImpostazioni ignores.
                string percorso = Path.Combine(Application.StartupPath, NomeFileImpostazioni);
                File.WriteAllText(percorso, "FoglioStile=" + (foglioScelto == null ? "" : foglioScelto) + "\r\n",
                                  new UTF8Encoding(false));
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        void LeggiImpostazioni()
        {
            try
            {
                string percorso = Path.Combine(Application.StartupPath, NomeFileImpostazioni);
                // Without a settings file foglioScelto stays null, so AggiornaLayout picks the
                // default.
                if (!File.Exists(percorso)) return;
                foreach (string riga in File.ReadAllLines(percorso))
                {
                    string v = riga.Trim();
                    int uguale = v.IndexOf('=');
                    // Lines with no "=", or starting with it, are skipped. The key ignores case
                    // and surrounding quotes are stripped from the value. If the key appears more
                    // than once, the last non-empty value wins.
                    if (uguale <= 0) continue;
                    string chiave = v.Substring(0, uguale).Trim();
                    string valore = v.Substring(uguale + 1).Trim().Trim('"');
                    if (String.Equals(chiave, "FoglioStile", StringComparison.OrdinalIgnoreCase)
                        && valore.Length > 0) foglioScelto = valore;
                }
            }
            catch { }
        }

        // Il predefinito sempre per primo; poi gli altri in ordine alfabetico,
        // senza la parola FoglioStile davanti.
        List<Foglio> FogliDisponibili()
        {
            List<Foglio> fogli = new List<Foglio>();
            string[] percorsi;
            // Only the application folder is searched; if it cannot be listed, the result is
            // empty.
            try { percorsi = Directory.GetFiles(Application.StartupPath, "*.xsl"); }
            catch { return fogli; }

            Array.Sort(percorsi, StringComparer.OrdinalIgnoreCase);
            foreach (string p in percorsi)
                fogli.Add(new Foglio(NomeLeggibile(Path.GetFileName(p)), p));

            // The default stylesheet sorts before all the others, and the rest sort by display
            // name, ignoring case.
            fogli.Sort(delegate(Foglio a, Foglio b)
            {
                bool aPredefinito = Predefinito(a.Percorso);
                if (aPredefinito != Predefinito(b.Percorso)) return aPredefinito ? -1 : 1;
                return String.Compare(a.Nome, b.Nome, StringComparison.CurrentCultureIgnoreCase);
            });
            return fogli;
        }

        static bool Predefinito(string percorso)
        {
            return String.Equals(Path.GetFileName(percorso), NomeFoglioStile,
                                 StringComparison.OrdinalIgnoreCase);
        }

        static string NomeLeggibile(string nomeFile)
        {
            string tolto = Path.GetFileNameWithoutExtension(nomeFile);
            // The prefix is removed only if something remains after it. Example:
            // "FoglioStileBelroNia.xsl" shows as "BelroNia", while "FoglioStile.xsl" keeps its
            // full name.
            if (tolto.StartsWith("FoglioStile", StringComparison.OrdinalIgnoreCase)
                && tolto.Length > "FoglioStile".Length)
                tolto = tolto.Substring("FoglioStile".Length);
            return tolto;
        }

        // Quello scelto nella scheda; senza scelta, o se quel file non c'e'
        // piu', il FoglioStileBelroNia.xsl di sempre.
        string FoglioDaUsare()
        {
            // The chosen file is used while it exists; otherwise TrovaFoglioStile returns the
            // default from the application folder, or null. With null, Visualizza shows the raw
            // XML, ProduciPdf reports the missing stylesheet, and TutteInUnaPagina skips every
            // invoice.
            if (!String.IsNullOrEmpty(foglioScelto))
            {
                try { if (File.Exists(foglioScelto)) return foglioScelto; }
                catch { }
            }
            return TrovaFoglioStile();
        }

        // ----------------------------------------------------------
        //  La scheda LOGO
        //  --------------
        //  Il foglio di stile di serie stampa C:\Coge07\logofatturax.png:
        //  qui il logo scelto si copia al suo posto.
        // ----------------------------------------------------------
        Panel CostruisciLogo()
        {
            // The logo page holds a selection button, a box with the size advice, and a status
            // label that describes the logo currently in place.
            Panel scheda = new Panel();
            scheda.Dock = DockStyle.Fill;
            scheda.Padding = new Padding(16, 12, 16, 8);
            scheda.BackColor = ColBg;

            Panel comandi = new Panel();
            comandi.Dock = DockStyle.Top;
            comandi.Height = 56;

            Button pulsante = new Button();
            pulsante.Text = "Seleziona il tuo logo";
            pulsante.Width = 260;
            pulsante.Height = 40;
            pulsante.Location = new Point(0, 6);
            StileComando(pulsante);
            pulsante.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            pulsante.Click += (mittente, e) => SelezionaLogo();
            // The tooltip shows the destination path that InstallaLogo writes to.
            suggerimento.SetToolTip(pulsante, "Copia il file scelto in " + CartellaLogo + @"\" + NomeLogo);
            comandi.Controls.Add(pulsante);

            Panel avvertenza = new Panel();
            avvertenza.Dock = DockStyle.Top;
            avvertenza.Height = 84;
            avvertenza.BackColor = Color.White;
            avvertenza.BorderStyle = BorderStyle.FixedSingle;
            avvertenza.Padding = new Padding(12, 8, 12, 8);

            Label spiegazione = new Label();
            spiegazione.Dock = DockStyle.Fill;
            spiegazione.Text = "Seleziona il tuo logo, in formato PNG. Dimensioni " +
                "consigliate 700 X 160 px, o inferiore, purché di proporzioni analoghe " +
                "(rapporto larghezza/altezza, circa 4:1). Peso < 200 KB.";
            spiegazione.ForeColor = Color.FromArgb(60, 60, 60);
            avvertenza.Controls.Add(spiegazione);

            lblEsitoLogo = new Label();
            lblEsitoLogo.Dock = DockStyle.Top;
            lblEsitoLogo.AutoSize = false;
            lblEsitoLogo.Height = 40;
            lblEsitoLogo.Padding = new Padding(0, 10, 0, 0);
            lblEsitoLogo.ForeColor = ColTenue;
            // The status is computed once here and refreshed by InstallaLogo after each attempt.
            lblEsitoLogo.Text = StatoDelLogo();

            scheda.Controls.Add(lblEsitoLogo);
            scheda.Controls.Add(avvertenza);
            scheda.Controls.Add(comandi);
            return scheda;
        }

        static string StatoDelLogo()
        {
            string percorso = Path.Combine(CartellaLogo, NomeLogo);
            // Without a file at the fixed path, the page says no logo has been chosen; otherwise
            // it shows the path and the result of Misure.
            if (!Esiste(percorso))
                return "Nessun logo ancora scelto.";
            return "Logo attuale: " + percorso + "   -   " + Misure(percorso);
        }

        void SelezionaLogo()
        {
            using (OpenFileDialog finestra = new OpenFileDialog())
            {
                finestra.Title = "Scegliere il logo in formato PNG";
                finestra.Filter = "Immagini PNG (*.png)|*.png|Tutti i file (*.*)|*.*";
                if (finestra.ShowDialog(this) != DialogResult.OK) return;
                InstallaLogo(finestra.FileName);
            }
        }

        // Chiede prima di sostituire: il logo di prima non si intende perso.
        void InstallaLogo(string scelto)
        {
            string destinazione = Path.Combine(CartellaLogo, NomeLogo);

            if (String.Equals(scelto, destinazione, StringComparison.OrdinalIgnoreCase))
            {
                lblEsitoLogo.Text = "E' gia' quello: " + destinazione;
                return;
            }

            // An existing logo is replaced only after a Yes. Any other answer keeps it and repeats
            // its details.
            if (Esiste(destinazione))
            {
                DialogResult risposta = MessageBox.Show(this,
                    "In " + CartellaLogo + " c'e' gia' un logo:" + Environment.NewLine +
                    NomeLogo + Environment.NewLine + Environment.NewLine +
                    "Sostituirlo con quello scelto?",
                    "Logo", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (risposta != DialogResult.Yes)
                {
                    lblEsitoLogo.Text = "Lasciato il logo di prima.   " + StatoDelLogo();
                    return;
                }
            }

            try
            {
                // The folder is created when it is missing. Any failure in creating it or copying
                // the file is shown in the status label.
                if (!Directory.Exists(CartellaLogo)) Directory.CreateDirectory(CartellaLogo);
                File.Copy(scelto, destinazione, true);
            }
            catch (Exception ex)
            {
                lblEsitoLogo.Text = "Non e' stato possibile copiare il logo: " + ex.Message;
                return;
            }

            lblEsitoLogo.Text = "Logo copiato in " + destinazione + "   -   " + Misure(destinazione);
        }

        // Larghezza, altezza e peso del file.
        static string Misure(string percorso)
        {
            // Any failure while reading, for instance a file that is not an image, returns a fixed
            // message instead of throwing.
            try
            {
                long peso = new FileInfo(percorso).Length;
                int larghezza, altezza;
                using (FileStream flusso = File.OpenRead(percorso))
                using (Image immagine = Image.FromStream(flusso, false, false))
                {
                    larghezza = immagine.Width;
                    altezza = immagine.Height;
                }
                // KB uses integer division. Example: 204800 bytes reads as 200 KB with no warning,
                // because the warning needs more than 200 * 1024 bytes.
                string testo = larghezza + " x " + altezza + " px, " + (peso / 1024) + " KB";
                if (peso > 200L * 1024) testo += "   (oltre i 200 KB consigliati)";
                if (altezza > 0)
                {
                    double rapporto = (double)larghezza / altezza;
                    // Ratios below 3.0 or above 5.0 are flagged: 700 x 160 gives 4.375 and passes,
                    // and 1000 x 200 gives exactly 5.0, which also passes. A zero height skips the
                    // check.
                    if (rapporto < 3.0 || rapporto > 5.0)
                        testo += "   (proporzioni lontane dal 4:1 consigliato)";
                }
                return testo;
            }
            catch { return "(non e' stato possibile leggerne le misure)"; }
        }

        // ----------------------------------------------------------
        //  Finestra normale e finestra intera
        // ----------------------------------------------------------
        void EstendiORiduci()
        {
            // The window toggles between maximised and normal, and the button text follows through
            // OnResize.
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal
                : FormWindowState.Maximized;
        }

        void AggiornaEstendi()
        {
            if (btnEstendi == null) return;
            // The label names the action the next click will perform.
            btnEstendi.Text = WindowState == FormWindowState.Maximized
                ? "R I D U C I"
                : "E S T E N D I";
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Any change of size or state, including the maximise triggered by the FILTRI tab,
            // relabels the button and re-centres the path text.
            AggiornaEstendi();
            CentraTesto(txtPercorso);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // OnShown runs once the form is visible, when the box has its final size.
            CentraTesto(txtPercorso);
        }

        // ----------------------------------------------------------
        //  Stampa
        // ----------------------------------------------------------
        ContextMenuStrip menuAperto;

        void Stampa()
        {
            // With a single invoice there is nothing to choose, so the print dialog opens
            // directly.
            if (elenco.Count > 1)
            {
                // The menu shown before is closed by now: it is disposed, not left to pile up.
                if (menuAperto != null) menuAperto.Dispose();
                // menuAperto is shared with Scegli: whichever menu was created last is disposed at
                // the next request.
                ContextMenuStrip menu = menuAperto = new ContextMenuStrip();

                ToolStripMenuItem visibile = new ToolStripMenuItem("STAMPA LA FATTURA VISUALIZZATA");
                visibile.Click += (mittente, e) => StampaCorrente();
                menu.Items.Add(visibile);

                ToolStripMenuItem tutte = new ToolStripMenuItem(
                    "STAMPA TUTTE LE FATTURE (" + elenco.Count + ")");
                tutte.Click += (mittente, e) => StampaTutte();
                menu.Items.Add(tutte);

                // The menu opens just below the STAMPA button.
                menu.Show(btnStampa, new Point(0, btnStampa.Height));
                return;
            }
            StampaCorrente();
        }

        void StampaCorrente()
        {
            // This prints whatever the viewer is showing, through the browser's own print dialog.
            // Failures appear in a message box.
            try { visualizzatore.ShowPrintDialog(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Non e' stato possibile stampare: " + ex.Message,
                    "Stampa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ----------------------------------------------------------
        //  Stampa di tutto l'elenco
        //  ------------------------
        //  Le fatture escono di seguito in una sola pagina, con un salto
        //  pagina fra l'una e l'altra, e una sola finestra di stampa.
        // ----------------------------------------------------------
        bool stampaInCorso;

        void StampaTutte()
        {
            // A second request is ignored while the combined page is still waiting to print, and
            // so is an empty list.
            if (stampaInCorso || elenco.Count == 0) return;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                int riuscite;
                // riuscite counts the invoices that could be read and transformed; zero means
                // there is nothing to print.
                string pagina = TutteInUnaPagina(out riuscite);
                if (riuscite == 0)
                {
                    MessageBox.Show(this, "Nessuna delle fatture in elenco e' risultata " +
                        "leggibile.", "Stampa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The combined page goes to a fixed file in the temp folder, which is overwritten
                // on each print-all.
                string paginaTutte = Path.Combine(Path.GetTempPath(), "anteprima_fatture_tutte.html");
                File.WriteAllText(paginaTutte, pagina, new UTF8Encoding(false));

                // The flag and the DocumentCompleted handler are set before navigating, so the
                // print dialog opens once the page has loaded.
                stampaInCorso = true;
                visualizzatore.DocumentCompleted += QuandoProntoPerStampare;
                visualizzatore.Navigate(paginaTutte);
            }
            catch (Exception ex)
            {
                // If anything fails before printing, the flag is cleared so the next request is
                // accepted.
                stampaInCorso = false;
                MessageBox.Show(this, "Non e' stato possibile preparare la stampa: " + ex.Message,
                    "Stampa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        void QuandoProntoPerStampare(object mittente, WebBrowserDocumentCompletedEventArgs e)
        {
            // The handler detaches itself first, so later navigations, including the one back to
            // the current invoice, do not open the dialog again.
            visualizzatore.DocumentCompleted -= QuandoProntoPerStampare;
            try
            {
                visualizzatore.ShowPrintDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Non e' stato possibile stampare: " + ex.Message,
                    "Stampa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                stampaInCorso = false;
                // Visualizza then puts the current invoice back in place of the combined page.
                if (indice >= 0 && indice < elenco.Count) Visualizza(elenco[indice]);
            }
        }

        // Intestazione (con gli stili) di quella che esce per prima e
        // corpo di ciascuna, separati da un salto pagina.
        string TutteInUnaPagina(out int riuscite)
        {
            riuscite = 0;
            string testa = null;
            StringBuilder corpo = new StringBuilder();

            // Each invoice in elenco is transformed with the current stylesheet, in its present
            // filtered and sorted order. The head of the first one that succeeds, with its styles,
            // opens the page.
            foreach (string percorso in elenco)
            {
                string html;
                try
                {
                    byte[] dati = LeggiFattura(percorso);
                    string foglio = FoglioDaUsare();
                    // Without a stylesheet every invoice is skipped, so riuscite stays 0.
                    if (foglio == null) continue;
                    html = Trasforma(dati, foglio);
                }
                catch { continue; } // una fattura che non si legge non blocca le altre

                if (testa == null) testa = Fino(html, "</head>");
                // A page-break div goes before every body except the first. Example: three
                // readable invoices give body, break, body, break, body, with riuscite at 3.
                if (riuscite > 0)
                    corpo.Append("<div style=\"page-break-after:always\"></div>");
                // Only the content between the body tags is kept, so the bodies of several
                // documents end up inside a single body.
                corpo.Append(Dentro(html, "<body", "</body>"));
                riuscite++;
            }

            if (riuscite == 0) return "";
            return (testa == null ? "<html><head>" : testa)
                 + "<body>" + corpo + "</body></html>";
        }

        static string Fino(string testo, string segnale)
        {
            int dove = testo.IndexOf(segnale, StringComparison.OrdinalIgnoreCase);
            // Example: with "<html><head><style/></head><body>" and "</head>", everything up to
            // and including "</head>" is returned. Without the marker, a bare "<html><head>" is
            // returned.
            return dove < 0 ? "<html><head>" : testo.Substring(0, dove + segnale.Length);
        }

        static string Dentro(string testo, string apertura, string chiusura)
        {
            // Example: "<body class="x">ABC</body>" gives "ABC". When the opening tag, its ">" or
            // the closing tag is missing, or they come in the wrong order, the whole text comes
            // back unchanged.
            int da = testo.IndexOf(apertura, StringComparison.OrdinalIgnoreCase);
            if (da < 0) return testo;
            int fineTag = testo.IndexOf('>', da);
            int a = testo.IndexOf(chiusura, StringComparison.OrdinalIgnoreCase);
            return fineTag < 0 || a < 0 || a <= fineTag ? testo : testo.Substring(fineTag + 1, a - fineTag - 1);
        }

        // ----------------------------------------------------------
        //  Sfoglia
        // ----------------------------------------------------------
        void Scegli()
        {
            // Any earlier menu, whether from STAMPA or from here, is disposed before a new one is
            // made.
            if (menuAperto != null) menuAperto.Dispose();
            ContextMenuStrip menu = menuAperto = new ContextMenuStrip();

            ToolStripMenuItem file = new ToolStripMenuItem("Scegli una fattura...");
            file.Click += (mittente, e) => ScegliFattura();
            menu.Items.Add(file);

            ToolStripMenuItem cartella = new ToolStripMenuItem("Scegli una cartella...");
            cartella.Click += (mittente, e) => ScegliCartella();
            menu.Items.Add(cartella);

            menu.Show(btnSfoglia, new Point(0, btnSfoglia.Height));
        }

        void ScegliFattura()
        {
            using (OpenFileDialog finestra = new OpenFileDialog())
            {
                finestra.Title = "Scegliere la fattura da visualizzare";
                // A single file may be .xml or .p7m, since LeggiFattura opens both; a folder, by
                // contrast, lists only .xml files.
                finestra.Filter = "Fatture elettroniche (*.xml;*.p7m)|*.xml;*.p7m|Tutti i file (*.*)|*.*";
                // The dialog starts in the folder of the invoice on screen. With no invoice,
                // CartellaCorrente returns null and the dialog uses its default folder.
                finestra.InitialDirectory = CartellaCorrente();
                if (finestra.ShowDialog(this) == DialogResult.OK) Apri(finestra.FileName);
            }
        }

        void ScegliCartella()
        {
            using (FolderBrowserDialog finestra = new FolderBrowserDialog())
            {
                finestra.Description = "Scegliere la cartella con le fatture da visualizzare.";
                finestra.ShowNewFolderButton = false;
                string da = CartellaCorrente();
                // The folder dialog starts at the current invoice's folder when that folder
                // exists.
                if (da != null && Directory.Exists(da)) finestra.SelectedPath = da;
                if (finestra.ShowDialog(this) == DialogResult.OK) Apri(finestra.SelectedPath);
            }
        }

        string CartellaCorrente()
        {
            // Returns null when no invoice is shown or when the path cannot be split.
            try { return indice >= 0 && indice < elenco.Count ? Path.GetDirectoryName(elenco[indice]) : null; }
            catch { return null; }
        }

        // La spiegazione del piede, col destinatario letto da
        // PATHfattura.txt, se c'e'.
        string TestoPiede()
        {
            string prima = "Il messaggio si apre in Chrome con il PDF della fattura gia' negli" +
                "\r\nappunti: basta premere Ctrl+V nel corpo del messaggio per allegarlo.";
            // The second line names the recipient read from the path file, or says the recipient
            // must be typed.
            string dopo = destinatario.Length > 0
                ? "Destinatario: " + destinatario
                : "Destinatario da scrivere a mano.";
            return prima + "\r\n" + dopo;
        }

        // ----------------------------------------------------------
        //  E-mail con il PDF gia' negli appunti
        //  ------------------------------------
        //  Si apre la finestra di composizione di Gmail in Chrome e,
        //  composto un attimo prima, il PDF della fattura e' negli
        //  appunti: basta premere Ctrl+V nel corpo del messaggio.
        // ----------------------------------------------------------
        void PreparaEmail()
        {
            // Nothing happens when no invoice is shown.
            if (indice < 0 || indice >= elenco.Count) return;
            // The path and the subject are captured now: the PDF is made on another thread, and
            // the user may move to another invoice before it finishes.
            string sorgente = elenco[indice];
            string oggetto = OggettoDelMessaggio();
            // ProduciPdf writes to the temp folder. Its callback runs on the UI thread, or
            // straight away when it fails before starting Chrome. Without a PDF, the invoice file
            // itself goes on the clipboard together with the error text.
            ProduciPdf(false, (file, errore) =>
            {
                lblSpiegazione.Text = TestoPiede();
                ApriMessaggio(file == null ? sorgente : file, oggetto,
                              file == null ? errore : null);
            });
        }

        string OggettoDelMessaggio()
        {
            string testo = "Fattura";
            // Example: the number "12" plus a date give "Fattura n. 12 del dd/MM/yyyy"; with
            // neither, the subject is just "Fattura".
            if (numeroCorrente.Length > 0) testo += " n. " + numeroCorrente;
            if (dataCorrente.Length > 0) testo += " del " + dataCorrente;
            return testo;
        }

        void ApriMessaggio(string allegato, string oggetto, string senzaPdf)
        {
            bool negliAppunti = true;
            try
            {
                // The attachment goes on the clipboard as a one-file drop list, the form that the
                // messages below ask the user to paste with Ctrl+V.
                Clipboard.SetFileDropList(new StringCollection { allegato });
            }
            catch (Exception ex)
            {
                // Il messaggio si apre lo stesso: l'allegato va scelto a mano.
                negliAppunti = false;
                MessageBox.Show(this, "Non e' stato possibile copiare la fattura negli appunti: " +
                    ex.Message + "\r\n\r\nIl messaggio si apre lo stesso: l'allegato va " +
                    "scelto a mano.", "Appunti", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // The compose address carries the subject and the body escaped with
            // Uri.EscapeDataString. The recipient is added only when the path file gave one.
            string indirizzo = "https://mail.google.com/mail/u/0/?view=cm&fs=1&tf=1" +
                "&su=" + Uri.EscapeDataString(oggetto) +
                "&body=" + Uri.EscapeDataString("Buongiorno,\r\nin allegato la fattura elettronica." +
                "\r\n\r\nCordiali saluti");
            if (destinatario.Length > 0)
                indirizzo += "&to=" + Uri.EscapeDataString(destinatario);

            // The explanation states whether the clipboard holds the PDF or the XML. A clipboard
            // failure replaces both with a note that the attachment must be picked by hand.
            string spiegazione = senzaPdf == null
                ? "Il PDF della fattura e' negli appunti."
                : "Non e' stato possibile comporre il PDF (" + senzaPdf + "):" +
                  "\r\nnegli appunti c'e' il file XML della fattura.";
            if (!negliAppunti)
                spiegazione = "L'allegato va scelto a mano: gli appunti non hanno funzionato.";

            // The instructions appear as a modal message before the browser opens, so the user
            // reads them first.
            MessageBox.Show(this, spiegazione + "\r\n\r\nNel messaggio che sta per aprirsi, " +
                "fare clic nel corpo del testo e premere Ctrl+V per allegarlo." +
                (destinatario.Length > 0 ? "\r\n\r\nDestinatario: " + destinatario : ""),
                "Allegare la fattura",
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            ApriInChrome(indirizzo);
        }

        void ApriInChrome(string indirizzo)
        {
            // When Chrome is found, its path runs with the quoted address as one argument.
            // Otherwise the address is handed to the shell, which opens the default browser.
            string chrome = PercorsoChrome();
            try
            {
                if (chrome != null)
                    Process.Start(chrome, "\"" + indirizzo + "\"");
                else
                    Process.Start(indirizzo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Non e' stato possibile aprire il browser: " +
                    ex.Message, "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ----------------------------------------------------------
        //  PDF: Chrome in stampa invisibile
        //  --------------------------------
        //  Il PDF lo produce Chrome con --print-to-pdf, da una pagina
        //  temporanea; il pulsante P D F lo salva, EMAIL lo usa.
        // ----------------------------------------------------------
        void SalvaPdf()
        {
            // daTenere is true, so the file lands in the Downloads folder under a name that does
            // not clash with an existing one.
            ProduciPdf(true, (file, errore) =>
            {
                if (file == null)
                {
                    // On failure the footer returns to its usual text, and the message suggests
                    // printing to a PDF printer instead.
                    lblSpiegazione.Text = TestoPiede();
                    MessageBox.Show(this, "Non e' stato possibile comporre il PDF: " +
                        errore + "\r\n\r\nIn alternativa si puo' usare il pulsante STAMPA " +
                        "e scegliere una stampante che produce PDF.", "Copia in PDF",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                lblSpiegazione.Text = "PDF salvato in " + file;
                ApriDocumento(file);
            });
        }

        /// <summary>
        /// pdfInCorso is true from the start of a Chrome run until its result arrives on the UI
        /// thread. AggiornaScorrimento reads it, so moving between invoices does not re-enable PDF
        /// and EMAIL.
        /// </summary>
        bool pdfInCorso;

        // Alla fine chiama quandoFinito con il percorso del file oppure
        // con l'errore. daTenere: va nei Download, con il numero della
        // fattura; altrimenti nella cartella temporanea.
        void ProduciPdf(bool daTenere, Action<string, string> quandoFinito)
        {
            // Without a current invoice, the method returns without calling quandoFinito.
            if (indice < 0 || indice >= elenco.Count) return;
            string chrome = PercorsoChrome();
            // A missing Chrome or a missing stylesheet is reported through quandoFinito at once,
            // on the calling thread.
            if (chrome == null)
            {
                quandoFinito(null, "Google Chrome non risulta installato");
                return;
            }
            string foglio = FoglioDaUsare();
            if (foglio == null)
            {
                quandoFinito(null, "non c'e' un foglio di stile con cui comporlo");
                return;
            }

            // The transformed page goes to a fixed temp file, which is overwritten on each run.
            string pagina = Path.Combine(Path.GetTempPath(), "fattura_da_stampare.html");
            string destinazione;
            try
            {
                byte[] xml = LeggiFattura(elenco[indice]);
                // ConFormatoA4 adds the A4 page rule only to this copy; the on-screen page keeps
                // the browser's own settings.
                string html = ConFormatoA4(Trasforma(xml, foglio));
                File.WriteAllText(pagina, html, new UTF8Encoding(false));
                // A PDF to keep goes to the Downloads folder under a free name from NomeLibero.
                // Otherwise it goes to the temp folder under the plain name, replacing any earlier
                // file.
                destinazione = daTenere
                    ? NomeLibero(Path.Combine(CartellaDownload(), NomeDelPdf()))
                    : Path.Combine(Path.GetTempPath(), NomeDelPdf());
                // Any old file is deleted before Chrome runs. If that file is open elsewhere, the
                // deletion throws and the error goes to quandoFinito before any thread starts.
                if (File.Exists(destinazione)) File.Delete(destinazione);
            }
            catch (Exception ex) { quandoFinito(null, ex.Message); return; }

            // PDF and EMAIL stay disabled while Chrome runs, even when another invoice is shown,
            // so a second request cannot overwrite the same temporary page.
            pdfInCorso = true;
            btnPdf.Enabled = false;
            btnEmail.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            lblSpiegazione.Text = "Composizione del PDF in corso...";

            // The worker runs ChromeInPdf, which can wait up to a minute for each of its two
            // attempts. Riporta then hands the result to the UI thread, where the cursor, the flag
            // and the buttons are restored before the callback runs.
            Thread giro = new Thread(() =>
            {
                string errore = ChromeInPdf(chrome, pagina, destinazione);
                Riporta(() =>
                {
                    this.Cursor = Cursors.Default;
                    pdfInCorso = false;
                    btnPdf.Enabled = true;
                    btnEmail.Enabled = true;
                    quandoFinito(errore == null ? destinazione : null, errore);
                });
            });
            // Being a background thread, it does not keep the process alive if the form is closed
            // during a run.
            giro.IsBackground = true;
            giro.SetApartmentState(ApartmentState.STA);
            giro.Start();
        }

        // Senza un'applicazione associata ai PDF, si apre con Chrome.
        void ApriDocumento(string percorso)
        {
            // The shell first tries to open the PDF with its associated application. If that
            // fails, Chrome opens it as a file URI, and as a last resort a message gives the saved
            // path.
            try { Process.Start(percorso); return; }
            catch { }
            try
            {
                string chrome = PercorsoChrome();
                if (chrome != null)
                {
                    Process.Start(chrome, "\"" + new Uri(percorso).AbsoluteUri + "\"");
                    return;
                }
            }
            catch { }
            MessageBox.Show(this, "Il PDF e' stato salvato, ma non e' stato " +
                "possibile aprirlo:" + Environment.NewLine + percorso, "Copia in PDF",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Solo per il PDF: pagina A4 con margini di 10 mm. Per la finestra
        // di stampa non si tocca: li' vale la scelta del browser.
        static string ConFormatoA4(string html)
        {
            // Example: "<html><head><title/></head>" gains the style just before "</head>".
            // Without a head, the style is put in front of the whole text.
            int fine = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            return fine >= 0
                ? html.Insert(fine, "<style>@page { size: A4; margin: 10mm; }</style>")
                : "<style>@page { size: A4; margin: 10mm; }</style>" + html;
        }

        static string ChromeInPdf(string chrome, string pagina, string destinazione)
        {
            string problema = null;
            // "--headless=new" is tried first, then "--headless"; the first attempt that yields a
            // PDF ends the loop with null.
            foreach (string modo in new string[] { "--headless=new", "--headless" })
            {
                problema = UnGiroDiChrome(chrome, modo, pagina, destinazione);
                if (problema == null) return null;
            }
            return problema; // l'ultimo, con --headless vecchio
        }

        static string UnGiroDiChrome(string chrome, string modo, string pagina, string destinazione)
        {
            try
            {
                // Un profilo proprio: se il Chrome della persona e' gia' aperto,
                // si appoggia a quello e il file non esce mai.
                string profilo = Path.Combine(Path.GetTempPath(), "pannello_chrome");
                // The flags turn off the GPU, the first-run and default-browser prompts, and the
                // header and footer; they also set the private profile and the quoted output file.
                // The page is passed as a file URI.
                string argomenti = modo + " --disable-gpu --no-first-run --no-default-browser-check"
                    + " --user-data-dir=\"" + profilo + "\""
                    + " --no-pdf-header-footer"
                    + " --print-to-pdf=\"" + destinazione + "\""
                    + " \"" + new Uri(pagina).AbsoluteUri + "\"";

                // With no shell and no window, Chrome runs hidden and only its exit is awaited.
                using (Process processo = Process.Start(new ProcessStartInfo(chrome, argomenti)
                                         { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (processo == null) return "Chrome non e' partito.";
                    // 60000 ms is one minute. On timeout the process is killed, any error from the
                    // kill is ignored, and the message says Chrome did not answer.
                    if (!processo.WaitForExit(60000))
                    {
                        try { processo.Kill(); } catch { }
                        return "Chrome non ha risposto entro un minuto.";
                    }
                }

                FileInfo pdf = new FileInfo(destinazione);
                // Success means a non-empty file exists at the destination. This is why ProduciPdf
                // deletes any old file at that path beforehand.
                return pdf.Exists && pdf.Length > 0 ? null : "Chrome non ha prodotto il file.";
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Numero e data della fattura, come li mostra il gestionale.
        string NomeDelPdf()
        {
            // The name is built the same way as the email subject; with neither a number nor a
            // date, the invoice's own file name is used. Callers check indice before reaching
            // here.
            string nome = "Fattura";
            if (numeroCorrente.Length > 0) nome += " n. " + numeroCorrente;
            if (dataCorrente.Length > 0) nome += " del " + dataCorrente;
            if (numeroCorrente.Length == 0 && dataCorrente.Length == 0)
                nome = Path.GetFileNameWithoutExtension(elenco[indice]);
            // Characters not allowed in file names become "-", so a date like dd/MM/yyyy ends up
            // as dd-MM-yyyy.
            foreach (char vietato in Path.GetInvalidFileNameChars()) nome = nome.Replace(vietato, '-');
            return nome.Trim() + ".pdf";
        }

        static string NomeLibero(string percorso)
        {
            // Example: if "Fattura n. 12.pdf" exists, the next names tried are "Fattura n. 12
            // (2).pdf", then "(3)", and so on up to 999. If all are taken, the first name is
            // returned and ProduciPdf deletes the old file.
            if (!File.Exists(percorso)) return percorso;
            string cartella = Path.GetDirectoryName(percorso);
            string tolto = Path.GetFileNameWithoutExtension(percorso);
            string estensione = Path.GetExtension(percorso);
            for (int copia = 2; copia < 1000; copia++)
            {
                string prova = Path.Combine(cartella, tolto + " (" + copia + ")" + estensione);
                if (!File.Exists(prova)) return prova;
            }
            return percorso;
        }

        // La cartella Download da Windows, non quella scritta nel profilo.
        static string CartellaDownload()
        {
            IntPtr percorso = IntPtr.Zero;
            try
            {
                // Zero means success for SHGetKnownFolderPath. The folder is used only if the
                // string is non-empty and the directory exists.
                if (SHGetKnownFolderPath(GuidDownload, 0, IntPtr.Zero, out percorso) == 0)
                {
                    // The string is allocated by the shell and freed with FreeCoTaskMem in
                    // finally, whether or not it was usable.
                    string trovato = Marshal.PtrToStringUni(percorso);
                    if (!String.IsNullOrEmpty(trovato) && Directory.Exists(trovato)) return trovato;
                }
            }
            catch { }
            finally { if (percorso != IntPtr.Zero) Marshal.FreeCoTaskMem(percorso); }
            // The fallback is the Downloads folder under the user's profile.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                "Downloads");
        }

        /// <summary>
        /// GuidDownload is the known-folder identifier that CartellaDownload passes to
        /// SHGetKnownFolderPath.
        /// </summary>
        static readonly Guid GuidDownload = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// LPStruct marshals the Guid by reference, the form the known-folder call takes; the
        /// returned path is a Unicode string.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid cartella,
                                               uint opzioni, IntPtr utente, out IntPtr percorso);

        // Chrome dalle chiavi App Paths, prima quelle normali e poi
        // quelle a 32 bit di una macchina a 64 bit.
        static string PercorsoChrome()
        {
            // Both keys are tried, each first under the current user and then under the local
            // machine: four places in all, in that order.
            foreach (string chiave in new string[] {
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe",
                "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe" })
            {
                foreach (Microsoft.Win32.RegistryKey radice in new Microsoft.Win32.RegistryKey[] {
                    Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
                {
                    try
                    {
                        using (Microsoft.Win32.RegistryKey chiaveAperta = radice.OpenSubKey(chiave))
                        {
                            if (chiaveAperta == null) continue;
                            // The key's default value holds the executable path, which is returned
                            // only if that file exists. Registry errors are skipped.
                            object valore = chiaveAperta.GetValue("");
                            string percorso = valore as string;
                            if (!String.IsNullOrEmpty(percorso) && File.Exists(percorso))
                                return percorso;
                        }
                    }
                    catch { }
                }
            }
            return null;
        }

        // ----------------------------------------------------------
        //  Avvio: si legge il file PATHfattura.txt
        // ----------------------------------------------------------
        void Avvia()
        {
            string percorso;
            string errore;
            // A missing, empty or unreadable path file shows its error page through Vuoto, and
            // start-up goes no further.
            if (!LeggiPercorso(out percorso, out errore))
            {
                Vuoto("Non c'e' niente da mostrare", errore);
                return;
            }
            // The footer is rebuilt now that destinatario may be known.
            lblSpiegazione.Text = TestoPiede();
            Apri(percorso);
        }

        void Apri(string indicato)
        {
            string cartella;
            string daMostrare = null;
            // A folder is listed whole and an existing file opens alone. A path that is neither is
            // shown in the box along with an error page.
            if (Directory.Exists(indicato))
            {
                cartella = indicato;
            }
            else if (File.Exists(indicato))
            {
                // Percorso di un file singolo: cartella e' la sua, e
                // l'elenco contiene questo solo file.
                cartella = Path.GetDirectoryName(indicato);
                daMostrare = indicato;
            }
            else
            {
                txtPercorso.Text = indicato;
                // Testo escapes the path before it goes into the HTML error page.
                Vuoto("Percorso non trovato", "Quello indicato in " + NomeFilePercorso +
                      " non e' ne' un file ne' una cartella:<br>" + Testo(indicato));
                return;
            }

            // For a single file, tutti and elenco hold just that path, and AggiornaComandi then
            // hides the scrolling row and the FILTRI tab.
            if (daMostrare != null)
            {
                tutti.Clear();
                tutti.Add(daMostrare);
                elenco.Clear();
                elenco.AddRange(tutti);
                AggiornaCasella();
            }
            else
            {
                // Una cartella va riletta a ogni scelta: un file messo dentro
                // nel frattempo deve poter comparire.
                RiempiElenco(cartella);
            }

            // The commands are updated before anything is shown, so an empty folder also switches
            // the scrolling row and the filter tab off.
            AggiornaComandi();

            // A folder with no .xml files leaves the folder path in the box and an explanation in
            // the viewer.
            if (elenco.Count == 0)
            {
                txtPercorso.Text = cartella;
                Vuoto("Nessuna fattura", "Nella cartella " + Testo(cartella) +
                      " non ci sono file .xml.");
                return;
            }

            // A folder starts at its first file by name. A single file is looked up by path,
            // ignoring case; as the only entry, it stays at 0.
            int primo = 0;
            if (daMostrare != null)
            {
                int posto = elenco.FindIndex(p => String.Equals(p, daMostrare,
                                               StringComparison.OrdinalIgnoreCase));
                if (posto >= 0) primo = posto;
            }

            VaiA(primo);
            // The scan starts after the first invoice is on screen, and it also runs for a single
            // file. Starting it makes the results of any scan still running be discarded.
            AvviaScansione();
        }

        // ----------------------------------------------------------
        //  L'elenco della cartella
        //  -----------------------
        //  Le intestazioni di ogni fattura si leggono in background; nel
        //  frattempo i filtri non si applicano.
        // ----------------------------------------------------------
        void RiempiElenco(string cartella)
        {
            tutti.Clear();
            try
            {
                // Only files directly in the folder whose extension is .xml, in any case, are
                // listed. Subfolders are not searched, and a listing error leaves the list empty.
                foreach (string percorso in Directory.GetFiles(cartella))
                    if (String.Equals(Path.GetExtension(percorso), ".xml",
                                      StringComparison.OrdinalIgnoreCase))
                        tutti.Add(percorso);
            }
            catch { }

            // Files sort by name, ignoring case, which is the order shown before any column is
            // clicked.
            tutti.Sort(delegate(string a, string b)
            {
                return String.Compare(Path.GetFileName(a), Path.GetFileName(b),
                                      StringComparison.OrdinalIgnoreCase);
            });

            // elenco is reset to the whole folder, dropping any earlier filter.
            elenco.Clear();
            elenco.AddRange(tutti);
            AggiornaCasella();
        }

        // Intestazione, percorso e, solo con la cartella caricata,
        // scorrimento, piu' l'aria attorno.
        int AltezzaTesta(bool conScorrimento)
        {
            // Example: with padding of 8 and 8, a 20-pixel title and a 25-pixel field, the strip
            // is 97 pixels high with the scrolling row and 61 without it.
            return testa.Padding.Top + 20 + altezzaCampo
                 + (conScorrimento ? 36 : 0) + testa.Padding.Bottom;
        }

        void AggiornaComandi()
        {
            // Lo scorrimento visibile solo con la cartella aperta.
            bool cartella = tutti.Count > 1;
            scorrimento.Visible = cartella;
            testa.Height = AltezzaTesta(cartella);

            // La scheda dei filtri appare e scompare con la cartella aperta.
            if (cartella && !schede.TabPages.Contains(pagFiltri))
                schede.TabPages.Insert(1, pagFiltri);
            else if (!cartella && schede.TabPages.Contains(pagFiltri))
            {
                // If the tab being removed is the one open, the FATTURA tab is selected first.
                if (schede.SelectedTab == pagFiltri) schede.SelectedIndex = 0;
                schede.TabPages.Remove(pagFiltri);
            }
        }

        void AggiornaCasella()
        {
            // The combo holds file names only, one per entry of elenco at the same index. The
            // selection is set afterwards by AggiornaScorrimento.
            aggiornamentoInterno = true;
            cmbFatture.Items.Clear();
            foreach (string percorso in elenco)
                cmbFatture.Items.Add(Path.GetFileName(percorso));
            aggiornamentoInterno = false;
        }

        // Un giro in background per cartella, e quello vale se e' ancora
        // attuale quando finisce: scegliendone un'altra prima, i risultati
        // dell'altra non arrivano a sostituire la lista buona.
        int generazione;
        /// <summary>
        /// scansioneInCorso stops ApplicaFiltri while the headers are still being read.
        /// </summary>
        bool scansioneInCorso;

        void AvviaScansione()
        {
            // Each scan takes a new generation number and captures it as mia. Every later check
            // compares mia with generazione to tell whether this scan is still the current one.
            generazione++;
            int mia = generazione;
            // The old results, filter choices and grid rows are cleared at once, before the new
            // scan starts.
            indiceFatture.Clear();
            SvuotaSoggetti();
            RiempiGriglia(null);

            if (tutti.Count == 0) { scansioneInCorso = false; Esito("Nessuna fattura da esaminare."); return; }

            scansioneInCorso = true;
            Esito("Scansione in corso...");

            // The worker reads a copy of tutti, so later changes made on the UI thread do not
            // affect the list being scanned.
            List<string> daLeggere = new List<string>(tutti);
            Thread giro = new Thread(() =>
            {
                List<Scheda> trovate = new List<Scheda>();
                int fatte = 0;
                foreach (string percorso in daLeggere)
                {
                    // A scan for an older folder stops as soon as a new one is started. The same
                    // generation check on the UI side (Avanzamento, ScansioneFinita) throws away
                    // anything it had already queued.
                    if (mia != generazione) return;
                    // LeggiScheda returns null for a file it cannot read, and that file is simply
                    // left out.
                    Scheda s = LeggiScheda(percorso);
                    if (s != null) trovate.Add(s);
                    // Progress is sent once every 25 files so the UI thread is not flooded with
                    // BeginInvoke calls. The copy into finora keeps each lambda's count fixed.
                    // Example: 60 files give reports at 25 and 50, then the final ScansioneFinita.
                    if (++fatte % 25 == 0) { int finora = fatte; Riporta(() => Avanzamento(mia, finora, daLeggere.Count)); }
                }
                // At the end, the whole result is handed to ScansioneFinita on the UI thread.
                Riporta(() => ScansioneFinita(mia, trovate));
            });
            // As a background thread, the scan does not keep the process alive when the window
            // closes.
            giro.IsBackground = true;
            giro.SetApartmentState(ApartmentState.STA);
            giro.Start();
        }

        void Riporta(Action azione)
        {
            // BeginInvoke queues the action on the UI thread without waiting. Without a handle,
            // after disposal, or if posting fails, the action is dropped.
            try { if (this.IsHandleCreated && !this.IsDisposed) this.BeginInvoke(azione); }
            catch { }
        }

        void Avanzamento(int mia, int fatte, int totali)
        {
            // Reports from a superseded scan are ignored.
            if (mia != generazione) return;
            lblSpiegazione.Text = "Scansione della cartella: " + fatte + " di " + totali + " fatture...";
            Esito("Scansione in corso: " + fatte + " di " + totali + ".");
        }

        void ScansioneFinita(int mia, List<Scheda> risultato)
        {
            if (mia != generazione) return;   // arrivata dopo una nuova scelta
            // The results replace indiceFatture, then feed, in order, the subject combos, the year
            // list and the grid, which gets the Scheda for each path in elenco.
            indiceFatture.Clear();
            indiceFatture.AddRange(risultato);
            scansioneInCorso = false;

            RiempiSoggetti();
            RiempiAnni();
            RiempiGriglia(SchedeDi(elenco));
            lblSpiegazione.Text = TestoPiede();
            Esito(indiceFatture.Count + " fatture esaminate: i filtri sono pronti.");
        }

        // ----------------------------------------------------------
        //  La lettura delle intestazioni
        //  -----------------------------
        //  Solo quello che serve ai filtri: chi emette la fattura e chi
        //  la riceve, la data, il numero, l'importo. Il resto si vede
        //  nell'anteprima.
        // ----------------------------------------------------------
        static Scheda LeggiScheda(string percorso)
        {
            try
            {
                XmlDocument fattura = new XmlDocument();
                // With no resolver, DTDs and external entities are not fetched while the document
                // loads.
                fattura.XmlResolver = null;
                // LeggiFattura opens both plain XML and P7M envelopes; any error makes this method
                // return null.
                using (MemoryStream dati = new MemoryStream(LeggiFattura(percorso)))
                    fattura.Load(dati);

                Scheda s = new Scheda();
                s.Percorso = percorso;

                // Primo searches depth-first, so in a file with several bodies the date and the
                // number come from the first one.
                XmlNode generali = Primo(fattura.DocumentElement, "DatiGeneraliDocumento");
                if (generali != null)
                {
                    XmlNode dataNodo = Primo(generali, "Data");
                    DateTime data;
                    // The date is parsed with the invariant culture, independent of the machine's
                    // regional settings.
                    if (dataNodo != null && DateTime.TryParse(dataNodo.InnerText,
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
                        s.Data = data;

                    XmlNode numero = Primo(generali, "Numero");
                    if (numero != null) s.Numero = numero.InnerText.Trim();
                }
                // Quante counts every DatiGeneraliDocumento in the file.
                s.Quante = Quanti(fattura.DocumentElement, "DatiGeneraliDocumento");

                decimal totale;
                s.TotaleNoto = TotaleDelDocumento(fattura.DocumentElement, out totale);
                s.Totale = totale;

                Soggetto cedente = LeggiSoggetto(Primo(fattura.DocumentElement, "CedentePrestatore"));
                s.CedenteChiave = cedente.Chiave;
                s.CedenteEtichetta = cedente.Etichetta;
                Soggetto cessionario = LeggiSoggetto(Primo(fattura.DocumentElement, "CessionarioCommittente"));
                s.CessionarioChiave = cessionario.Chiave;
                s.CessionarioEtichetta = cessionario.Etichetta;

                // InnerText joins every text value of the document, such as names, descriptions,
                // causali and amounts.
                s.Testo = fattura.DocumentElement.InnerText.ToLowerInvariant();
                return s;
            }
            catch { return null; }
        }

        // Partita IVA o codice fiscale e denominazione: entrambi servono
        // al filtro, e l'etichetta mostra il nome prima del codice.
        static Soggetto LeggiSoggetto(XmlNode parte)
        {
            Soggetto s = new Soggetto();
            s.Chiave = "";
            s.Etichetta = "";
            if (parte == null) return s;

            XmlNode dati = Primo(parte, "DatiAnagrafici");
            // Without DatiAnagrafici, the codes and names are searched for directly under the
            // part.
            if (dati == null) dati = parte;

            string codice = "";
            // The VAT IdCodice wins; the tax code is used only when no VAT code is found.
            XmlNode partita = Primo(dati, "IdFiscaleIVA");
            if (partita != null)
            {
                XmlNode valore = Primo(partita, "IdCodice");
                if (valore != null) codice = valore.InnerText.Trim();
            }
            if (codice.Length == 0)
            {
                XmlNode fiscale = Primo(dati, "CodiceFiscale");
                if (fiscale != null) codice = fiscale.InnerText.Trim();
            }

            string nome = "";
            // Denominazione is used when present. Otherwise Nome and Cognome are joined with a
            // space, and a missing one leaves no extra space.
            XmlNode denominazione = Primo(dati, "Denominazione");
            if (denominazione != null)
            {
                nome = denominazione.InnerText.Trim();
            }
            else
            {
                XmlNode cognome = Primo(dati, "Cognome");
                XmlNode nomeProprio = Primo(dati, "Nome");
                if (cognome != null || nomeProprio != null)
                    nome = ((nomeProprio == null ? "" : nomeProprio.InnerText.Trim()) + " "
                          + (cognome == null ? "" : cognome.InnerText.Trim())).Trim();
            }

            // Example: name "N" with code "c1" gives key "C1" and label "N   [c1]". A name alone
            // gives its upper-case form as the key and the name as the label. Neither gives an
            // empty key and "(senza intestazione)".
            s.Chiave = codice.Length > 0 ? codice.ToUpperInvariant() : nome.ToUpperInvariant();
            s.Etichetta = nome.Length > 0
                ? (codice.Length > 0 ? nome + "   [" + codice + "]" : nome)
                : (codice.Length > 0 ? codice : "(senza intestazione)");
            return s;
        }

        // La voce in testa e' il "(tutti)", che lascia passare ogni chiave.
        void SvuotaSoggetti()
        {
            // Before the filter page exists, there is nothing to clear.
            if (cmbCedente == null) return;
            cedentiTrovati.Clear();
            cessionariTrovati.Clear();

            // filtroInterno keeps the item and selection changes from running FiltraCasella.
            filtroInterno = true;
            try
            {
                cmbCedente.Items.Clear();
                cmbCessionario.Items.Clear();
                cmbCedente.Items.Add(TuttiISoggetti());
                cmbCessionario.Items.Add(TuttiISoggetti());
                cmbCedente.SelectedIndex = 0;
                cmbCessionario.SelectedIndex = 0;
            }
            finally { filtroInterno = false; }

            AggiornaEtichetteSoggetti();
        }

        void AggiornaEtichetteSoggetti()
        {
            if (lblCedente == null) return;
            // The labels show the number of subjects found, for example "Cedente (12)", or just
            // the word before a scan has found any.
            lblCedente.Text = "Cedente" + (cedentiTrovati.Count > 0
                ? " (" + cedentiTrovati.Count + ")" : "");
            lblCessionario.Text = "Cessionario" + (cessionariTrovati.Count > 0
                ? " (" + cessionariTrovati.Count + ")" : "");
        }

        static Soggetto TuttiISoggetti()
        {
            // A new instance is made each time, with an empty key so that SoggettoAmmesso falls
            // through to the typed text.
            return new Soggetto { Chiave = "", Etichetta = "(tutti)" };
        }

        void RiempiSoggetti()
        {
            SvuotaSoggetti();

            // The dictionaries keep the first label seen for each key and skip invoices with an
            // empty key.
            Dictionary<string, string> cedenti = new Dictionary<string, string>();
            Dictionary<string, string> cessionari = new Dictionary<string, string>();
            foreach (Scheda s in indiceFatture)
            {
                if (s.CedenteChiave.Length > 0 && !cedenti.ContainsKey(s.CedenteChiave))
                    cedenti.Add(s.CedenteChiave, s.CedenteEtichetta);
                if (s.CessionarioChiave.Length > 0 && !cessionari.ContainsKey(s.CessionarioChiave))
                    cessionari.Add(s.CessionarioChiave, s.CessionarioEtichetta);
            }

            // Ordina turns each dictionary into a list sorted by label, ignoring case.
            Ordina(cedenti, cedentiTrovati);
            Ordina(cessionari, cessionariTrovati);

            filtroInterno = true;
            try
            {
                // "(tutti)" stays at index 0 and is selected again, so a finished scan starts with
                // no subject filter.
                foreach (Soggetto s in cedentiTrovati) cmbCedente.Items.Add(s);
                foreach (Soggetto s in cessionariTrovati) cmbCessionario.Items.Add(s);
                cmbCedente.SelectedIndex = 0;
                cmbCessionario.SelectedIndex = 0;
            }
            finally { filtroInterno = false; }

            AggiornaEtichetteSoggetti();
        }

        static void Ordina(Dictionary<string, string> trovati, List<Soggetto> dentro)
        {
            dentro.Clear();
            foreach (KeyValuePair<string, string> coppia in trovati)
            {
                Soggetto s = new Soggetto();
                s.Chiave = coppia.Key;
                s.Etichetta = coppia.Value;
                dentro.Add(s);
            }
            dentro.Sort(delegate(Soggetto a, Soggetto b)
            {
                return String.Compare(a.Etichetta, b.Etichetta, StringComparison.CurrentCultureIgnoreCase);
            });
        }

        // ----------------------------------------------------------
        //  Filtrare
        //  --------
        //  Ogni filtro vale solo se impostato: senza nessuno si torna
        //  all'intero elenco. Il testo si cerca fra tutti i valori
        //  del documento, cosicche' per la causale basta scriverne un pezzo.
        // ----------------------------------------------------------
        void ApplicaFiltri()
        {
            // Filters work only on a completed scan. While one runs, or when none has produced
            // results, a message explains why nothing happens.
            if (scansioneInCorso) { Esito("Scansione ancora in corso: attendere la fine."); return; }
            if (indiceFatture.Count == 0)
            {
                Esito("Non c'e' nessuna cartella da filtrare.");
                return;
            }

            Soggetto cedente = cmbCedente.SelectedItem as Soggetto;
            Soggetto cessionario = cmbCessionario.SelectedItem as Soggetto;
            // The search text is lowered the same way as Scheda.Testo, so an ordinal IndexOf finds
            // it regardless of case.
            string testo = txtTesto.Text.Trim().ToLowerInvariant();
            bool contaData = chkData.Checked;
            // Dates are compared by day and both ends are included: 1 April to 30 June keeps an
            // invoice dated 30 June.
            DateTime da = dtpDa.Value.Date, a = dtpA.Value.Date;
            // The typed text is read as well, since a partial name may be typed without choosing
            // an item.
            string cedenteScritto = cmbCedente.Text, cessionarioScritto = cmbCessionario.Text;

            List<string> scelte = new List<string>();
            List<Scheda> quali = new List<Scheda>();
            foreach (Scheda s in indiceFatture)
            {
                if (!SoggettoAmmesso(s.CedenteChiave, s.CedenteEtichetta, cedente, cedenteScritto)) continue;
                if (!SoggettoAmmesso(s.CessionarioChiave, s.CessionarioEtichetta, cessionario, cessionarioScritto)) continue;
                // An invoice without a date (MinValue) lies below any date the pickers can hold,
                // so it is dropped whenever the date filter is on.
                if (contaData && (s.Data.Date < da || s.Data.Date > a)) continue;
                if (testo.Length > 0 && s.Testo.IndexOf(testo, StringComparison.Ordinal) < 0) continue;

                scelte.Add(s.Percorso);
                quali.Add(s);
            }

            elenco.Clear();
            elenco.AddRange(scelte);
            // indice is set to -1 before RiempiGriglia so that it does not reselect the invoice
            // from the previous list.
            indice = -1;
            AggiornaCasella();
            // RiempiGriglia also reorders elenco by the active column, so VaiA(0) below opens the
            // first row shown.
            RiempiGriglia(quali);

            // No matches leaves elenco empty and shows an explanation page in the viewer.
            if (elenco.Count == 0)
            {
                indice = -1;
                Esito("Nessuna fattura corrisponde ai filtri: " + indiceFatture.Count + " esaminate.");
                Vuoto("Nessuna corrispondenza", "Nessuna delle " + indiceFatture.Count +
                      " fatture della cartella corrisponde ai filtri impostati.");
                return;
            }
            Esito(elenco.Count + " fatture su " + indiceFatture.Count + " corrispondono ai filtri.");
            VaiA(0);
        }

        static bool SoggettoAmmesso(string chiave, string etichetta, Soggetto scelto, string digitato)
        {
            // Scegliendo dall'elenco, la chiave esatta si usa.
            if (scelto != null && scelto.Chiave.Length > 0)
                return chiave == scelto.Chiave;

            // Scrivendo a mano, si cerca per denominazione o codice.
            if (digitato == null) return true;
            // Example: typing part of a VAT number matches every subject whose key contains it,
            // ignoring case. Blank text or "(tutti)" lets every subject through.
            digitato = digitato.Trim();
            if (digitato.Length == 0) return true;
            if (digitato == "(tutti)") return true;

            return Contiene(etichetta, digitato) || Contiene(chiave, digitato);
        }

        void AzzeraFiltri()
        {
            // Each combo goes back to "(tutti)", the date box is unchecked and the text is
            // cleared; the date values themselves are kept.
            if (cmbCedente.Items.Count > 0) cmbCedente.SelectedIndex = 0;
            if (cmbCessionario.Items.Count > 0) cmbCessionario.SelectedIndex = 0;
            chkData.Checked = false;
            txtTesto.Text = "";

            // elenco returns to the whole folder and the grid to every scanned invoice, in the
            // active sort order.
            elenco.Clear();
            elenco.AddRange(tutti);
            AggiornaCasella();
            RiempiGriglia(SchedeDi(elenco));

            if (elenco.Count > 0)
            {
                Esito("Filtri azzerati: " + elenco.Count + " fatture.");
                VaiA(0);
            }
            else
            {
                Esito("Filtri azzerati.");
            }
        }

        void Esito(string testo)
        {
            // The status goes to the filter page label, once that label exists.
            if (lblEsitoFiltri != null) lblEsitoFiltri.Text = testo;
        }

        void VaiA(int posizione)
        {
            // Example: with 5 invoices, VaiA(7) shows the fifth and VaiA(-1) the first. An empty
            // list does nothing.
            if (elenco.Count == 0) return;
            if (posizione < 0) posizione = 0;
            if (posizione > elenco.Count - 1) posizione = elenco.Count - 1;
            indice = posizione;

            string percorso = elenco[indice];
            txtPercorso.Text = percorso;
            // The counter and buttons are updated and the grid row is selected before the invoice
            // is loaded.
            AggiornaScorrimento();
            SelezionaNellaGriglia(percorso);
            Visualizza(percorso);
        }

        void AggiornaScorrimento()
        {
            if (indice < 0 || indice >= elenco.Count) return;

            // Example: indice 2 in a list of 8 filtered from 20 shows "3 di 8  (da 20)". The part
            // in brackets appears only when the filters have shrunk the list.
            lblConteggio.Text = (indice + 1) + " di " + elenco.Count
                + (elenco.Count < tutti.Count ? "  (da " + tutti.Count + ")" : "");
            btnPrecedente.Enabled = (indice > 0);
            btnSuccessiva.Enabled = (indice < elenco.Count - 1);
            // While Chrome is composing a PDF, PDF and EMAIL stay disabled.
            btnEmail.Enabled = !pdfInCorso;
            btnPdf.Enabled = !pdfInCorso;

            // The combo is enabled again after Vuoto, and its selection is moved under
            // aggiornamentoInterno so VaiA is not re-entered.
            cmbFatture.Enabled = true;
            aggiornamentoInterno = true;
            cmbFatture.SelectedIndex = indice;
            aggiornamentoInterno = false;
        }

        // La fattura trasformata col foglio di stile; se non si legge,
        // al suo posto compare il messaggio d'errore.
        void Visualizza(string percorso)
        {
            try
            {
                byte[] xml = LeggiFattura(percorso);
                // The number and date are read first, so the email subject and the PDF name follow
                // this invoice even if the transform fails.
                LeggiNumeroEData(xml);

                string foglio = FoglioDaUsare();
                if (foglio == null)
                {
                    // Without any stylesheet, the browser is pointed at the file itself.
                    visualizzatore.Navigate(percorso); // XML grezzo del browser
                    return;
                }

                string html = Trasforma(xml, foglio);
                // Sempre lo stesso file temporaneo.
                string file = Path.Combine(Path.GetTempPath(), "anteprima_fattura.html");
                File.WriteAllText(file, html, new UTF8Encoding(false));

                // Se il browser mostra gia' quel file, basta ricaricarlo.
                if (visualizzatore.Url != null
                    && String.Equals(visualizzatore.Url.LocalPath, file,
                                     StringComparison.OrdinalIgnoreCase))
                    visualizzatore.Refresh(WebBrowserRefreshOption.Completely);
                else
                    visualizzatore.Navigate(file);
            }
            catch (Exception errore)
            {
                // Read or transform errors replace the viewer content with an error page, with the
                // message escaped by Testo.
                Avviso("Impossibile visualizzare questa fattura",
                       Testo(errore.Message));
            }
        }

        // Il numero e la data del documento, per l'oggetto e il PDF.
        void LeggiNumeroEData(byte[] xml)
        {
            // Both values are cleared first, so a file whose header cannot be read leaves them
            // empty.
            numeroCorrente = "";
            dataCorrente = "";
            try
            {
                XmlDocument fattura = new XmlDocument();
                fattura.XmlResolver = null;
                using (MemoryStream dati = new MemoryStream(xml)) fattura.Load(dati);

                XmlNode generali = Primo(fattura.DocumentElement, "DatiGeneraliDocumento");
                if (generali == null) return;

                XmlNode numero = Primo(generali, "Numero");
                if (numero != null) numeroCorrente = numero.InnerText.Trim();

                XmlNode data = Primo(generali, "Data");
                if (data != null)
                {
                    DateTime dataLetta;
                    // A date that parses is shown as dd/MM/yyyy; otherwise the raw text is kept.
                    dataCorrente = DateTime.TryParse(data.InnerText, CultureInfo.InvariantCulture,
                                                     DateTimeStyles.None, out dataLetta)
                        ? dataLetta.ToString("dd/MM/yyyy") : data.InnerText.Trim();
                }
            }
            catch { }
        }

        static XmlNode Primo(XmlNode nodo, string nomeLocale)
        {
            // This is a depth-first search of element children only. It compares local names, so
            // namespace prefixes do not matter, and the starting node itself is not checked.
            if (nodo == null) return null;
            foreach (XmlNode figlio in nodo.ChildNodes)
            {
                if (figlio.NodeType != XmlNodeType.Element) continue;
                if (figlio.LocalName == nomeLocale) return figlio;
                XmlNode trovato = Primo(figlio, nomeLocale);
                if (trovato != null) return trovato;
            }
            return null;
        }

        // Il totale che si vede in chiaro in fondo alla fattura.
        static bool TotaleDelDocumento(XmlNode radice, out decimal totale)
        {
            totale = 0;
            bool trovato = false;

            // Every ImportoTotaleDocumento in the file is added, so a file with several bodies
            // gives their sum.
            foreach (XmlNode nodo in Tutti(radice, "ImportoTotaleDocumento"))
            {
                decimal valore;
                if (Numero(nodo.InnerText, out valore)) { totale += valore; trovato = true; }
            }
            if (trovato) return true;

            // The fallback adds the taxable amount and the tax of every DatiRiepilogo. Example:
            // 100.00 + 22.00 and 50.00 + 0 give 172.00. The result counts as found only if some
            // taxable amount parsed.
            foreach (XmlNode riepilogo in Tutti(radice, "DatiRiepilogo"))
            {
                decimal valore;
                XmlNode imponibile = Primo(riepilogo, "ImponibileImporto");
                if (imponibile != null && Numero(imponibile.InnerText, out valore))
                { totale += valore; trovato = true; }

                XmlNode imposta = Primo(riepilogo, "Imposta");
                if (imposta != null && Numero(imposta.InnerText, out valore)) totale += valore;
            }
            return trovato;
        }

        static bool Numero(string testo, out decimal valore)
        {
            // With the invariant culture the dot is the decimal separator. Null or unparsable text
            // returns false.
            return Decimal.TryParse(testo == null ? "" : testo.Trim(),
                NumberStyles.Number, CultureInfo.InvariantCulture, out valore);
        }

        static List<XmlNode> Tutti(XmlNode nodo, string nomeLocale)
        {
            List<XmlNode> trovati = new List<XmlNode>();
            Raccogli(nodo, nomeLocale, trovati);
            return trovati;
        }

        static void Raccogli(XmlNode nodo, string nomeLocale, List<XmlNode> dentro)
        {
            if (nodo == null) return;
            foreach (XmlNode figlio in nodo.ChildNodes)
            {
                if (figlio.NodeType != XmlNodeType.Element) continue;
                // A matching element is collected without searching inside it, so a nested element
                // with the same name is not found twice.
                if (figlio.LocalName == nomeLocale) dentro.Add(figlio);
                else Raccogli(figlio, nomeLocale, dentro);
            }
        }

        // Quanti elementi con quel nome ci sono sotto il nodo.
        static int Quanti(XmlNode nodo, string nomeLocale)
        {
            if (nodo == null) return 0;
            int conta = 0;
            foreach (XmlNode figlio in nodo.ChildNodes)
            {
                if (figlio.NodeType != XmlNodeType.Element) continue;
                // Counting follows the same rule: the search does not descend into a matching
                // element.
                if (figlio.LocalName == nomeLocale) conta++;
                else conta += Quanti(figlio, nomeLocale);
            }
            return conta;
        }

        // ----------------------------------------------------------
        //  Il foglio di stile e la trasformazione
        // ----------------------------------------------------------
        static string TrovaFoglioStile()
        {
            try
            {
                // The default stylesheet is looked for only in the application folder.
                string percorso = Path.Combine(Application.StartupPath, NomeFoglioStile);
                if (File.Exists(percorso)) return percorso;
            }
            catch { }
            return null;
        }

        static string Trasforma(byte[] xml, string foglioStile)
        {
            // Il foglio di stile puo' usare document(), ma non script.
            XslCompiledTransform trasformazione = new XslCompiledTransform();
            XsltSettings impostazioni = new XsltSettings(true, false);
            // XmlUrlResolver lets the stylesheet load the files it references, such as includes
            // and the documents read with document().
            trasformazione.Load(foglioStile, impostazioni, new XmlUrlResolver());

            XmlReaderSettings lettura = new XmlReaderSettings();
            lettura.XmlResolver = null;           // nessuna chiamata di ritorno / entita'
            // The DTD is ignored rather than refused, so invoices that declare one still load.
            lettura.DtdProcessing = DtdProcessing.Ignore;

            StringBuilder risultato = new StringBuilder();
            using (MemoryStream memoria = new MemoryStream(xml))
            using (XmlReader lettore = XmlReader.Create(memoria, lettura))
            using (StringWriter uscita = new StringWriter(risultato))
                trasformazione.Transform(lettore, null, uscita);

            // The compatibility tag is added so the embedded engine uses its newest mode.
            return ConIeRecente(risultato.ToString());
        }

        // Il motore di Internet Explorer che gira dentro l'applicazione
        // usa cosi' la sua versione piu' recente.
        static string ConIeRecente(string html)
        {
            // Example: "<head lang="it">" gains the meta tag right after its ">". Without any
            // head, the tag goes in front of the whole page.
            int testa = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (testa >= 0)
            {
                int fine = html.IndexOf('>', testa);
                if (fine > 0) return html.Insert(fine + 1,
                    "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
            }
            return "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">" + html;
        }

        void Vuoto(string titolo, string testo)
        {
            // Vuoto disables everything that needs a current invoice before showing the page. The
            // placeholder is written only when the box is empty.
            lblConteggio.Text = "";
            btnPrecedente.Enabled = false;
            btnSuccessiva.Enabled = false;
            btnEmail.Enabled = false;
            btnPdf.Enabled = false;
            cmbFatture.Enabled = false;
            if (txtPercorso.Text.Length == 0) txtPercorso.Text = "(nessuna fattura indicata)";
            Avviso(titolo, testo);
        }

        bool LeggiPercorso(out string percorso, out string errore)
        {
            percorso = "";
            errore = null;
            // The recipient from an earlier reading is cleared before the file is read.
            destinatario = "";
            string file = Path.Combine(Application.StartupPath, NomeFilePercorso);
            if (!File.Exists(file))
            {
                errore = "Il file " + Testo(file) + " non esiste." +
                         "<br><br>Deve contenere il percorso completo di una fattura, " +
                         "oppure quello di una cartella che ne contiene.";
                return false;
            }

            // Le righe vuote sono ignorate e le virgolette attorno al
            // percorso tolte; a capo il destinatario, se indicato.
            try
            {
                string[] righe;
                // The file is read in the system's default encoding with byte-order-mark
                // detection, so a file that starts with a BOM is decoded according to it.
                using (StreamReader lettore = new StreamReader(file,
                       Encoding.Default, true)) righe = lettore.ReadToEnd().Split('\n');

                foreach (string riga in righe)
                {
                    // Trim also removes the "\r" left over from splitting on "\n", and then the
                    // surrounding quotes go.
                    string v = riga.Trim().Trim('"');
                    if (v.Length == 0) continue;
                    // The first non-empty line is the path and the second is the recipient; the
                    // rest is ignored.
                    if (percorso.Length == 0) percorso = v;
                    else { destinatario = v; break; }
                }
                if (percorso.Length == 0)
                {
                    errore = "Il file " + Testo(file) + " e' vuoto.";
                    return false;
                }
                return true;
            }
            catch (Exception problema)
            {
                errore = "Il file " + Testo(file) + " non e' leggibile: " + Testo(problema.Message);
                return false;
            }
        }

        // ----------------------------------------------------------
        //  La fattura cosi' com'e'
        //  -----------------------
        //  XML in chiaro, oppure firmata (P7M): dalla busta si estrae
        //  il contenuto, senza verificare la firma.
        // ----------------------------------------------------------
        static byte[] LeggiFattura(string percorso)
        {
            byte[] grezzo = File.ReadAllBytes(percorso);
            // Plain XML is returned exactly as read.
            if (PareXml(grezzo)) return grezzo;

            // P7M: PKCS#7 in forma binaria, oppure in Base64 con o senza
            // cornice PEM - SignedCms non accetta la forma testuale.
            byte[] busta = grezzo;
            // Any first byte other than the character "0" is treated as text: frame lines are
            // removed and the rest is Base64-decoded. If that fails, the raw bytes go to SignedCms
            // unchanged.
            if (grezzo.Length > 0 && grezzo[0] != (byte)'0')
            {
                try
                {
                    busta = Convert.FromBase64String(SenzaCornice(Encoding.ASCII.GetString(grezzo)));
                }
                catch { busta = grezzo; }
            }

            SignedCms firma = new SignedCms();
            // Decode throws when the bytes are not a CMS envelope. Each caller catches the error
            // and either shows it or skips the file.
            firma.Decode(busta);
            // The embedded content is returned without any signature check.
            return firma.ContentInfo.Content;
        }

        void Avviso(string titolo, string testo)
        {
            // The page styles match the window. Callers pass testo already escaped by Testo
            // wherever it carries file or error text.
            string pagina = "<html><head>"
                + "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">"
                + "<meta charset=\"utf-8\">"
                + "<style>"
                + "body{font-family:Segoe UI,sans-serif;background:#f5f7fa;color:#3c3c3c;margin:24px;}"
                + " h1{font-size:15px;color:#005a9e;} p{font-size:13px;line-height:1.5;}"
                + "</style></head><body><h1>" + titolo + "</h1><p>" + testo + "</p></body></html>";
            // After DocumentText is set, the viewer no longer shows the temp file, so the next
            // Visualizza navigates to it instead of refreshing.
            visualizzatore.DocumentText = pagina;
        }

        // Primo byte sostanziale: "<" se la fattura e' XML.
        static bool PareXml(byte[] dati)
        {
            int dove = 0;
            // A UTF-8 byte order mark is skipped, then spaces, tabs, CR and LF, and "<" must be
            // the next byte. Example: a BOM, CR, LF and then "<?xml" counts as XML.
            if (dati.Length >= 3 && dati[0] == 0xEF && dati[1] == 0xBB && dati[2] == 0xBF) dove = 3;
            while (dove < dati.Length && (dati[dove] == 32 || dati[dove] == 9 || dati[dove] == 13 || dati[dove] == 10))
                dove++;
            return dove < dati.Length && dati[dove] == (byte)'<';
        }

        static string SenzaCornice(string testo)
        {
            StringBuilder dritto = new StringBuilder(testo.Length);
            foreach (string riga in testo.Split('\n'))
            {
                string v = riga.Trim();
                if (v.Length == 0) continue;
                // Lines starting with five dashes are PEM frame lines and are dropped; the
                // remaining lines are joined without separators.
                if (v.StartsWith("-----")) continue;
                dritto.Append(v);
            }
            return dritto.ToString();
        }

        // Per il testo nelle pagine d'errore.
        static string Testo(string s)
        {
            if (String.IsNullOrEmpty(s)) return "";
            // "&" is replaced first, so the entities produced by the later replacements are not
            // escaped again. Example: "a<b & c" becomes "a&lt;b &amp; c".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
