/*
 * Builds a tabbed Windows Forms window that does three jobs: it gathers invoice files from a
 * download folder into an import folder, it downloads invoices from the Aruba HUB, and it keeps
 * the HUB credentials and local settings. The gestionale object is read once when the form is
 * created, and it decides which tabs appear and what several fields start with. Long operations
 * follow one pattern: the button handler reads every input on the UI thread, calls SetBusy(true),
 * and starts a background STA thread. That thread hands its summary back through BeginInvoke,
 * where SetBusy(false) re-enables the buttons. Every message passes through Log, which moves onto
 * the UI thread when needed and also appends to the log file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TurboProfessionisti;

namespace TurboAruba
{
    /// <summary>
    /// Main window. BuildUi builds all five tab pages whatever the mode, so every field the
    /// handlers touch exists even when its tab is hidden. The mode only decides which of the built
    /// pages are added to the TabControl, which is why VaiA checks membership before selecting one.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Indexes into cmbAmbito's items. They must follow the order in which its two entries are
        /// added in CostruisciAcquisizione, because both the gestionale preset and
        /// EseguiAcquisizione compare SelectedIndex against them.
        /// </summary>
        private const int AmbitoAziendaInLinea = 0;
        private const int AmbitoTutteLeAziende = 1;
        /// <summary>
        /// Indexes into cmbPeriodo's four items, in the order they are added. GiorniSelezionati
        /// maps the first three to 1, 2 and 3 days, and PeriodoNGiorni takes the count from
        /// numGiorni instead.
        /// </summary>
        private const int PeriodoOggi = 0;
        private const int Periodo2Giorni = 1;
        private const int Periodo3Giorni = 2;
        private const int PeriodoNGiorni = 3;
        /// <summary>
        /// Starting value of numGiorni, which accepts 1 to 999 and is enabled only for the "last N
        /// days" choice.
        /// </summary>
        private const int GiorniPredefiniti = 5;

        /// <summary>
        /// Indexes into cmbCriterio. Index 0 filters downloads on the invoice date and index 1 on
        /// the day the HUB received the invoice; ScaricaTutto uses the same choice to pick the
        /// destination month.
        /// </summary>
        private const int CriterioDataFattura = 0;
        private const int CriterioDataRicezione = 1;

        /// <summary>
        /// Footer heights in pixels with the log open and closed. The closed height is exactly 6 +
        /// 34 + 10: top padding, the button strip and bottom padding, so only the buttons stay
        /// visible.
        /// </summary>
        private const int FooterAperto = 240;
        private const int FooterChiuso = 50;

        /// <summary>
        /// Widening of the HUB query when searching by invoice date. ScaricaTutto starts the query
        /// GiorniPrima days before the first requested day and ends it just before GiorniDopo days
        /// after the last, then trims the result by invoice date on the client.
        /// </summary>
        private const int GiorniPrima = 5;
        private const int GiorniDopo = 120;

        /// <summary>
        /// One tooltip provider shared by every control on the form; VerificaCredenziali also
        /// rewrites the status dot's tip after each check.
        /// </summary>
        private readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// Built by a field initializer, so it is read before the constructor body runs and before
        /// any property below is used. Its Modalita, TipoFatture, ModalitaAziende, PartitaIva and
        /// credentials decide which tabs exist and what the fields start with.
        /// </summary>
        private readonly Credenziali.DaGestionale gestionale = Credenziali.LeggiDaFile();
        /// <summary>
        /// Modalita 1 shows only the acquisition and parameters tabs, 2 only the HUB tabs; any
        /// other value is neither mode, and all five tabs appear.
        /// </summary>
        private bool SoloAcquisizione { get { return gestionale.Modalita == 1; } }
        private bool SoloHub { get { return gestionale.Modalita == 2; } }

        /// <summary>
        /// Palette. The three dot colours mark success, failure and in-progress or warning states,
        /// and ColDotUnknown marks "not yet known". ColDotUnknown is also reused as the greyed-out
        /// colour of the "giorni" label.
        /// </summary>
        private static readonly Color ColAccent = Color.FromArgb(0, 90, 158);
        private static readonly Color ColRestore = Color.FromArgb(140, 90, 0);
        private static readonly Color ColBg = Color.FromArgb(245, 247, 250);
        private static readonly Color ColDotOn = Color.FromArgb(0, 150, 62);
        private static readonly Color ColDotOff = Color.FromArgb(200, 45, 45);
        private static readonly Color ColDotHalf = Color.FromArgb(224, 152, 0);
        private static readonly Color ColDotUnknown = Color.FromArgb(196, 200, 205);
        private static readonly Color ColTestoNota = Color.FromArgb(60, 60, 60);
        private static readonly Color ColTestoTenue = Color.FromArgb(110, 110, 110);

        /// <summary>
        /// Log text box. Only the UI thread writes to it; Log reposts calls that come from worker
        /// threads.
        /// </summary>
        private TextBox txtLog;
        private TabControl tabs;
        private TabPage pagAcquisizione;
        private TabPage pagDownload;
        private TabPage pagInvio;
        private TabPage pagCredenziali;
        private TabPage pagParametri;
        private Panel footerPanel;
        private Label lblLogTitle;
        private Button btnToggleLog;
        private Label lblBusy;
        /// <summary>
        /// Current state of the log toggle. SetLogVisible keeps it, the text box, the title and the
        /// footer height in step.
        /// </summary>
        private bool logVisibile;

        /// <summary>
        /// The order of steps matters here. Text is set first because BuildUi copies it into the
        /// header title. BuildUi must create txtLog before the first Log call. The loaders that
        /// follow write into fields that BuildUi creates.
        /// </summary>
        public MainForm()
        {
            Text = SoloAcquisizione ? "Acquisizione fatture" : "Fatture elettroniche - HUB Aruba";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 812);
            MinimumSize = new Size(1000, 660);
            BackColor = ColBg;
            Font = new Font("Segoe UI", 9.75f);
            // If the executable's icon cannot be extracted, the generic application icon is used
            // instead; any failure of that is ignored so the window still opens.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { try { Icon = SystemIcons.Application; } catch { } }

            BuildUi();

            // Written straight to the file, so this start marker appears only in the log file and
            // never in the on-screen log.
            Sys.AppendLogFile("=== Avvio gestione fatture elettroniche ===");
            Log("Fatture elettroniche tramite l'HUB di Aruba.");
            Log("Utente: " + Environment.UserDomainName + @"\" + Environment.UserName + "   Computer: " + Environment.MachineName);
            Log("Log su file: " + Sys.LogFile);
            Log("Prima di scaricare o trasmettere, inserire le credenziali nella scheda Credenziali.");
            Log(new string('-', 90));

            // Fills the Parameters fields, creating the backup folder, and then the Credentials
            // fields. Both steps rely only on controls already built, whether or not their tabs
            // are shown.
            CaricaParametri();
            CaricaCredenziali();

            // The radio and combo state read here was already preset from gestionale inside
            // CostruisciAcquisizione, so the message reports what is actually selected. A code
            // other than 1 or 2 leaves the defaults in place, and the message shows those
            // defaults.
            if (gestionale.TipoFatture != 0 || gestionale.ModalitaAziende != 0)
                Log("Acquisizione preimpostata dal gestionale: " +
                    (radAcqRicevute.Checked ? "fatture ricevute" : "fatture emesse") + ", " +
                    (cmbAmbito.SelectedIndex == AmbitoTutteLeAziende ? "tutte le aziende" : "solo azienda in linea") + ".");
        }

        /// <summary>
        /// Builds the header, the footer holding the log, and the tab control. Controls docked
        /// inside the same parent are laid out starting from the one added last. For that reason
        /// each container adds its Fill control first and the edge-docked controls after it.
        /// </summary>
        private void BuildUi()
        {
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 74;
            header.BackColor = ColAccent;

            Label lblTitle = new Label();
            // Copies the window title set in the constructor, which is why Text must be assigned
            // before BuildUi runs.
            lblTitle.Text = Text;
            lblTitle.ForeColor = Color.White;
            lblTitle.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(18, 12);

            Label lblSub = new Label();
            lblSub.Text = SoloAcquisizione
                ? "Importa le fatture scaricate nella cartella di acquisizione con un CLICK"
                : "Scarico delle fatture ricevute ed emesse e trasmissione allo SdI.";
            lblSub.ForeColor = Color.FromArgb(215, 232, 245);
            lblSub.AutoSize = true;
            lblSub.Location = new Point(21, 45);

            // Strip on the right of the header that holds the verify button, in the accent colour
            // so it blends into the header.
            Panel tools = new Panel();
            tools.Dock = DockStyle.Right;
            tools.Width = 200;
            tools.BackColor = ColAccent;

            btnVerificaHeader = new Button();
            btnVerificaHeader.Text = "V E R I F I C A";
            btnVerificaHeader.Location = new Point(16, 17);
            StileHeader(btnVerificaHeader);
            // Switches to the Credentials tab before verifying, so the status row that
            // VerificaCredenziali updates is on screen.
            btnVerificaHeader.Click += delegate { VaiA(pagCredenziali); VerificaCredenziali(); };
            // Hidden in acquisition-only mode, where the Credentials tab is never added to the tab
            // control.
            btnVerificaHeader.Visible = !SoloAcquisizione;
            tip.SetToolTip(btnVerificaHeader,
                "Prova le credenziali contro l'HUB di Aruba, senza scaricare ne' inviare nulla.\r\n" +
                "Pallino verde = credenziali accettate   rosso = rifiutate o HUB irraggiungibile");

            tools.Controls.Add(btnVerificaHeader);

            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);
            header.Controls.Add(tools);

            footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            // Starts open, and SetLogVisible(false) at the end of BuildUi collapses it to
            // FooterChiuso.
            footerPanel.Height = FooterAperto;
            footerPanel.Padding = new Padding(12, 6, 12, 10);
            footerPanel.BackColor = ColBg;

            lblLogTitle = new Label();
            lblLogTitle.Text = "Registro operazioni";
            lblLogTitle.Dock = DockStyle.Top;
            lblLogTitle.Height = 22;
            lblLogTitle.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);

            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Dock = DockStyle.Fill;
            txtLog.BackColor = Color.White;
            txtLog.Font = new Font("Consolas", 9f);
            txtLog.WordWrap = false;

            Panel logTools = new Panel();
            logTools.Dock = DockStyle.Bottom;
            logTools.Height = 34;

            // Busy message placed next to the log buttons. SetBusy fills it and clears it, and
            // AutoEllipsis cuts long text instead of wrapping it.
            lblBusy = new Label();
            lblBusy.Text = "";
            lblBusy.Dock = DockStyle.Fill;
            lblBusy.AutoEllipsis = true;
            lblBusy.TextAlign = ContentAlignment.MiddleLeft;
            lblBusy.ForeColor = Color.FromArgb(180, 95, 0);
            lblBusy.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);

            Button btnOpenFolder = new Button();
            btnOpenFolder.Text = "Apri cartella dati";
            btnOpenFolder.Width = 150;
            btnOpenFolder.Height = 28;
            btnOpenFolder.Dock = DockStyle.Right;
            btnOpenFolder.Click += delegate
            {
                // The folder path is wrapped in quotes so a path containing spaces reaches
                // explorer.exe as a single argument.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Sys.DataDir + "\""); }
                catch (Exception ex) { Log("Impossibile aprire la cartella: " + ex.Message); }
            };

            Button btnClear = new Button();
            btnClear.Text = "Pulisci registro";
            btnClear.Width = 140;
            btnClear.Height = 28;
            btnClear.Dock = DockStyle.Right;
            btnClear.Click += delegate { txtLog.Clear(); };

            btnToggleLog = new Button();
            btnToggleLog.Width = 150;
            btnToggleLog.Height = 28;
            btnToggleLog.Dock = DockStyle.Right;
            btnToggleLog.Click += delegate { SetLogVisible(!logVisibile); };
            tip.SetToolTip(btnToggleLog,
                "Mostra o nasconde il dettaglio delle operazioni.\r\n" +
                "Anche da nascosto il registro continua a essere scritto sul file di log.");

            // The Fill label goes in first. The three right-docked buttons then line up from the
            // right edge in reverse order of adding: btnClear outermost, then btnOpenFolder, then
            // btnToggleLog next to the label.
            logTools.Controls.Add(lblBusy);
            logTools.Controls.Add(btnToggleLog);
            logTools.Controls.Add(btnOpenFolder);
            logTools.Controls.Add(btnClear);

            // Same docking rule: txtLog, added first, fills whatever the bottom strip and the top
            // title leave free.
            footerPanel.Controls.Add(txtLog);
            footerPanel.Controls.Add(logTools);
            footerPanel.Controls.Add(lblLogTitle);

            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Padding = new Point(16, 5);
            pagAcquisizione = NuovaScheda("ACQUISIZIONE Fatture");
            pagAcquisizione.Controls.Add(CostruisciAcquisizione());
            pagDownload = NuovaScheda("DOWNLOAD Fatture");
            pagDownload.Controls.Add(CostruisciDownload());
            pagInvio = NuovaScheda("INVIO Fatture");
            pagInvio.Controls.Add(Segnaposto(
                "Trasmissione delle fatture",
                "Qui andranno la selezione del file XML da trasmettere, i controlli preliminari, " +
                "l'invio all'HUB e il monitoraggio delle notifiche dello SdI (consegna, mancata consegna, scarto, esito committente).\r\n\r\n" +
                "Scheda ancora da costruire: si parte dalle credenziali."));
            pagCredenziali = NuovaScheda("Credenziali");
            pagCredenziali.Controls.Add(CostruisciCredenziali());
            pagParametri = NuovaScheda("Parametri");
            pagParametri.Controls.Add(CostruisciParametri());

            // The mode decides which built pages are added. Modalita 1 adds Acquisizione and
            // Parametri, Modalita 2 adds Download, Invio and Credenziali, and any other value adds
            // all five in this order.
            if (!SoloHub) tabs.TabPages.Add(pagAcquisizione);
            if (!SoloAcquisizione)
            {
                tabs.TabPages.Add(pagDownload);
                tabs.TabPages.Add(pagInvio);
                tabs.TabPages.Add(pagCredenziali);
            }
            if (!SoloHub) tabs.TabPages.Add(pagParametri);

            // Opening tab. Acquisition-only mode always starts on Acquisizione. Otherwise, when
            // neither the external file nor saved credentials exist, the window opens on
            // Credentials. Failing both, it opens on Download in HUB-only mode and on Acquisizione
            // in full mode.
            bool credenzialiPresenti = Credenziali.EsisteFileEsterno() || Credenziali.Esistono();
            if (SoloAcquisizione) tabs.SelectedTab = pagAcquisizione;
            else if (!credenzialiPresenti) tabs.SelectedTab = pagCredenziali;
            else tabs.SelectedTab = SoloHub ? pagDownload : pagAcquisizione;

            // Fill control first and header last, so the header and footer claim their edges
            // before the tabs take the remaining space.
            Controls.Add(tabs);
            Controls.Add(footerPanel);
            Controls.Add(header);

            // The log starts hidden. Entries still reach both the text box and the file through
            // Log.
            SetLogVisible(false);
        }

        /// <summary>
        /// Selects a page only if it belongs to the tab control in the current mode. Callers can
        /// therefore name any page without checking the mode themselves; a page left out by the
        /// mode is simply not selected.
        /// </summary>
        private void VaiA(TabPage scheda)
        {
            if (scheda != null && tabs.TabPages.Contains(scheda)) tabs.SelectedTab = scheda;
        }

        /// <summary>
        /// Every tab page uses ColBg instead of the visual-style background, so pages match the
        /// panels placed on them.
        /// </summary>
        private static TabPage NuovaScheda(string titolo)
        {
            return new TabPage(titolo) { UseVisualStyleBackColor = false, BackColor = ColBg };
        }

        /// <summary>
        /// Builds a white card with a bold heading and a text body. The card panel is grey with
        /// 1-pixel padding, so the grey shows as a thin border around the white body that fills it.
        /// </summary>
        private static Panel Segnaposto(string titolo, string testo)
        {
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            Panel card = new Panel();
            card.Dock = DockStyle.Top;
            card.Height = 186;
            card.Padding = new Padding(1);
            card.BackColor = Color.FromArgb(214, 219, 225);

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Color.White;
            body.Padding = new Padding(16, 12, 16, 12);

            Label lblH = new Label();
            lblH.Text = titolo;
            lblH.Dock = DockStyle.Top;
            lblH.Height = 26;
            lblH.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            lblH.ForeColor = ColAccent;

            Label lblB = new Label();
            lblB.Text = testo;
            lblB.Dock = DockStyle.Fill;
            lblB.ForeColor = ColTestoNota;

            // The Fill body label is added before the Top heading, so the heading docks first and
            // the body fills what is left below it.
            body.Controls.Add(lblB);
            body.Controls.Add(lblH);
            card.Controls.Add(body);
            outer.Controls.Add(card);
            return outer;
        }

        // ===== Acquisizione documenti =====

        private RadioButton radAcqEmesse;
        /// <summary>
        /// Acquisition tab controls. EseguiAcquisizione reads them on the UI thread before it
        /// starts its worker, which never touches them.
        /// </summary>
        private RadioButton radAcqRicevute;
        private ComboBox cmbAmbito;
        private ComboBox cmbPeriodo;
        private NumericUpDown numGiorni;
        private Label lblGiorni;
        private Button btnAcquisisci;
        private Label lblEsitoAcq;
        private Label dotAcq;

        /// <summary>
        /// Lays out the acquisition tab as a three-column grid: 150-pixel labels, 430-pixel fields,
        /// and the rest for side controls. Rows are appended one after another, with r counting the
        /// current row. The gestionale presets are applied after the defaults, so they override
        /// them but stay editable.
        /// </summary>
        private Panel CostruisciAcquisizione()
        {
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true;
            grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.ColumnCount = 3;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            int r = 0;

            Label lblNote = new Label();
            lblNote.Text = "Acquisizione delle fatture. Scegliere il tipo di documenti e se lavorare sulla sola " +
                "azienda in linea o su tutte, poi premere ACQUISISCI.";
            lblNote.AutoSize = false;
            lblNote.Dock = DockStyle.Fill;
            lblNote.Height = 40;
            lblNote.Margin = new Padding(4, 0, 4, 10);
            lblNote.ForeColor = ColTestoNota;
            grid.Controls.Add(lblNote, 0, r);
            grid.SetColumnSpan(lblNote, 3);
            r = r + 1;

            grid.Controls.Add(EtichettaCampo("Tipo di fatture"), 0, r);
            Panel radios = new Panel();
            radios.Dock = DockStyle.Fill;
            radios.Height = 30;
            radios.Margin = new Padding(4, 4, 4, 4);
            radAcqEmesse = new RadioButton();
            radAcqEmesse.Text = "Fatture emesse";
            radAcqEmesse.AutoSize = true;
            radAcqEmesse.Location = new Point(0, 5);
            radios.Controls.Add(radAcqEmesse);
            radAcqRicevute = new RadioButton();
            radAcqRicevute.Text = "Fatture ricevute";
            radAcqRicevute.AutoSize = true;
            radAcqRicevute.Location = new Point(160, 5);
            // Received invoices are the default choice; a gestionale TipoFatture of 2 switches to
            // emitted ones below.
            radAcqRicevute.Checked = true;
            radios.Controls.Add(radAcqRicevute);
            grid.Controls.Add(radios, 1, r);
            r = r + 1;

            grid.Controls.Add(EtichettaCampo("Aziende"), 0, r);
            cmbAmbito = new ComboBox();
            cmbAmbito.Dock = DockStyle.Fill;
            cmbAmbito.Margin = new Padding(4, 4, 4, 4);
            cmbAmbito.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAmbito.BackColor = Color.White;
            cmbAmbito.Items.Add("SOLO azienda in linea");
            cmbAmbito.Items.Add("TUTTE le aziende");
            cmbAmbito.SelectedIndex = AmbitoAziendaInLinea;
            tip.SetToolTip(cmbAmbito,
                "SOLO azienda in linea: si lavora sulla partita IVA indicata nei Parametri.\r\n" +
                "TUTTE le aziende: si lavora su tutte quelle trovate.");
            grid.Controls.Add(cmbAmbito, 1, r);
            r = r + 1;

            grid.Controls.Add(EtichettaCampo("Downloads"), 0, r);
            cmbPeriodo = new ComboBox();
            cmbPeriodo.Dock = DockStyle.Fill;
            cmbPeriodo.Margin = new Padding(4, 4, 4, 4);
            cmbPeriodo.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPeriodo.BackColor = Color.White;
            cmbPeriodo.Items.Add("Di oggi");
            cmbPeriodo.Items.Add("Degli ultimi 2 giorni");
            cmbPeriodo.Items.Add("Degli ultimi 3 giorni");
            cmbPeriodo.Items.Add("Degli ultimi N giorni");
            cmbPeriodo.SelectedIndex = PeriodoOggi;
            // The handler is attached only after the initial index is set, so it cannot fire
            // before numGiorni exists. The explicit AggiornaPeriodo call at the end applies the
            // starting state.
            cmbPeriodo.SelectedIndexChanged += delegate { AggiornaPeriodo(); };
            tip.SetToolTip(cmbPeriodo,
                "Quali file considerare, in base a quando sono stati scaricati.\r\n" +
                "Con \"ultimi N giorni\" il numero si digita nella casella a fianco.");
            grid.Controls.Add(cmbPeriodo, 1, r);

            // The day counter sits in the third column beside the period combo; AggiornaPeriodo
            // enables it only for the "last N days" choice.
            Panel daysPanel = ContenitoreLaterale();
            numGiorni = new NumericUpDown();
            numGiorni.Minimum = 1;
            numGiorni.Maximum = 999;
            numGiorni.Value = GiorniPredefiniti;
            numGiorni.Width = 70;
            numGiorni.Height = 26;
            numGiorni.Location = new Point(0, 2);
            numGiorni.TextAlign = HorizontalAlignment.Right;
            numGiorni.Font = new Font("Segoe UI", 9.75f);
            daysPanel.Controls.Add(numGiorni);
            lblGiorni = new Label();
            lblGiorni.Text = "giorni";
            lblGiorni.AutoSize = false;
            lblGiorni.Width = 60;
            lblGiorni.Height = 26;
            lblGiorni.Location = new Point(78, 2);
            lblGiorni.TextAlign = ContentAlignment.MiddleLeft;
            lblGiorni.ForeColor = ColTestoTenue;
            daysPanel.Controls.Add(lblGiorni);
            grid.Controls.Add(daysPanel, 2, r);
            r = r + 1;

            Panel acqRow = new Panel();
            acqRow.Dock = DockStyle.Fill;
            acqRow.Height = 52;
            acqRow.Margin = new Padding(4, 12, 4, 6);
            btnAcquisisci = new Button();
            btnAcquisisci.Text = "A C Q U I S I S C I";
            btnAcquisisci.Width = 230;
            btnAcquisisci.Height = 40;
            btnAcquisisci.Location = new Point(0, 6);
            StilePulsante(btnAcquisisci, ColAccent);
            btnAcquisisci.Click += delegate { EseguiAcquisizione(); };
            acqRow.Controls.Add(btnAcquisisci);
            grid.Controls.Add(acqRow, 0, r);
            grid.SetColumnSpan(acqRow, 3);
            r = r + 1;

            Panel statusRow = new Panel();
            statusRow.Dock = DockStyle.Fill;
            statusRow.Height = 34;
            statusRow.Margin = new Padding(4, 6, 4, 0);
            dotAcq = new Label();
            dotAcq.Text = "●";
            dotAcq.AutoSize = false;
            dotAcq.Width = 26;
            dotAcq.Height = 30;
            dotAcq.Dock = DockStyle.Left;
            dotAcq.TextAlign = ContentAlignment.MiddleLeft;
            dotAcq.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            dotAcq.ForeColor = ColDotUnknown;
            lblEsitoAcq = new Label();
            lblEsitoAcq.AutoSize = false;
            lblEsitoAcq.Dock = DockStyle.Fill;
            lblEsitoAcq.TextAlign = ContentAlignment.MiddleLeft;
            lblEsitoAcq.ForeColor = ColTestoTenue;
            statusRow.Controls.Add(lblEsitoAcq);
            statusRow.Controls.Add(dotAcq);
            grid.Controls.Add(statusRow, 0, r);
            grid.SetColumnSpan(statusRow, 3);

            outer.Controls.Add(grid);

            // Da gestionale: valori iniziali, ancora modificabili prima di premere Acquisisci.
            if (gestionale.TipoFatture == 1) radAcqRicevute.Checked = true;
            else if (gestionale.TipoFatture == 2) radAcqEmesse.Checked = true;

            // ModalitaAziende 1 keeps the company in line and 2 selects all companies; any other
            // value leaves the default, the company in line.
            if (gestionale.ModalitaAziende == 1) cmbAmbito.SelectedIndex = AmbitoAziendaInLinea;
            else if (gestionale.ModalitaAziende == 2) cmbAmbito.SelectedIndex = AmbitoTutteLeAziende;

            // Applies the enabled state of the day counter for the initial period choice.
            AggiornaPeriodo();
            return outer;
        }

        /// <summary>
        /// Enables numGiorni and darkens its label only when the "last N days" choice is selected.
        /// The null check covers any call made while the tab is still being built.
        /// </summary>
        private void AggiornaPeriodo()
        {
            if (cmbPeriodo == null || numGiorni == null) return;
            bool libera = cmbPeriodo.SelectedIndex == PeriodoNGiorni;
            numGiorni.Enabled = libera;
            lblGiorni.ForeColor = libera ? ColTestoNota : ColDotUnknown;
            // Focus moves to the counter only when the control can take it, which is not yet the
            // case while the form is being built and not shown.
            if (libera && numGiorni.CanFocus) numGiorni.Focus();
        }

        /// <summary>
        /// Number of days back, today included, passed to Acquisisci. "Today" gives 1, the next two
        /// choices give 2 and 3, and any other index gives the counter value, for example 7.
        /// </summary>
        private int GiorniSelezionati()
        {
            switch (cmbPeriodo.SelectedIndex)
            {
                case PeriodoOggi: return 1;
                case Periodo2Giorni: return 2;
                case Periodo3Giorni: return 3;
                default: return (int)numGiorni.Value;
            }
        }

        /// <summary>
        /// Writes the acquisition result text and colours. The null checks allow calls before the
        /// tab has been built.
        /// </summary>
        private void SegnalaAcquisizione(string testo, Color colore, Color pallino)
        {
            if (lblEsitoAcq != null) { lblEsitoAcq.Text = testo; lblEsitoAcq.ForeColor = colore; }
            if (dotAcq != null) dotAcq.ForeColor = pallino;
        }

        /// <summary>
        /// Validates the inputs on the UI thread, then runs Acquisisci on a background thread. The
        /// checks stop at the first failure, and the first two also switch to the Parameters tab
        /// when it is shown.
        /// </summary>
        private void EseguiAcquisizione()
        {
            bool ricevute = radAcqRicevute.Checked;
            bool tutte = cmbAmbito.SelectedIndex == AmbitoTutteLeAziende;
            int giorni = GiorniSelezionati();
            // Read here because the worker thread must not touch controls; the result may be empty
            // when no partita IVA is known.
            string piva = PartitaIvaEffettiva();

            // The partita IVA is required only when working on the company in line; in
            // all-companies mode each document supplies its own code.
            if (!tutte && string.IsNullOrEmpty(piva))
            {
                SegnalaAcquisizione("Manca la partita IVA del contribuente: compilarla nella scheda Parametri.", ColRestore, ColDotHalf);
                VaiA(pagParametri);
                return;
            }

            string download = txtCartellaDownload.Text.Trim();
            if (download.Length == 0 || !Directory.Exists(download))
            {
                SegnalaAcquisizione("La cartella di download non esiste: controllare la scheda Parametri.", ColRestore, ColDotHalf);
                VaiA(pagParametri);
                return;
            }

            string errore;
            // Makes sure the backup folder under the download folder exists. Any error stops the
            // run before a single file has been copied or moved.
            string backup = Parametri.AssicuraCartellaBackup(download, out errore);
            if (errore != null)
            {
                SegnalaAcquisizione("Cartella di backup non disponibile: " + errore, Color.Firebrick, ColDotOff);
                return;
            }

            // Period text for the log: 1 day reads "di oggi", and 5 days reads "degli ultimi 5
            // giorni".
            string periodo = giorni == 1 ? "di oggi" : "degli ultimi " + giorni + " giorni";

            SetBusy(true, "acquisizione delle fatture");
            SegnalaAcquisizione("Acquisizione in corso...", ColDotHalf, ColDotHalf);
            Log("");
            Log("=== ACQUISIZIONE fatture " + (ricevute ? "RICEVUTE" : "EMESSE") + " ===");
            Log("  Aziende      : " + (tutte ? "TUTTE" : "solo " + piva));
            Log("  Download     : " + download + "   (file " + periodo + ")");
            Log("  Backup       : " + backup);
            Log(@"  Destinazione : C:\Importami" + (tutte ? @"\<partita IVA>\" + (ricevute ? "Ricevute" : "Emesse") + @"\<anno>\<mese>" : ""));

            // Worker thread. Log reposts itself to the UI thread. The status row is set inside
            // BeginInvoke, and SetBusy(false) there re-enables the buttons disabled above.
            Thread t = new Thread(delegate ()
            {
                string riepilogo;
                bool ok = Acquisisci(ricevute, tutte, piva, download, backup, @"C:\Importami", giorni, Log, out riepilogo);

                BeginInvoke(new Action(delegate
                {
                    SegnalaAcquisizione(riepilogo, ok ? ColDotOn : ColRestore, ok ? ColDotOn : ColDotHalf);
                    SetBusy(false, "");
                    Log("=== Acquisizione conclusa ===");
                }));
            });
            // A background thread, so it does not keep the process alive if the window is closed
            // mid-run. The apartment state is set before Start, as it must be.
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // Copia le fatture trovate nei download nella cartella di acquisizione e sposta nel backup i file elaborati.
        internal static bool Acquisisci(bool ricevute, bool tutte, string piva, string download, string backup,
                                        string radice, int giorni, Action<string> Log, out string riepilogo)
        {
            // Static and given a Log callback, so it works on paths and strings alone and needs no
            // control. riepilogo is assigned on every return path, as an out parameter requires.
            riepilogo = "";

            // Start of the window at midnight: giorni 1 gives today at 00:00, and giorni 3 gives
            // two days ago at 00:00.
            DateTime da = DateTime.Today.AddDays(-(giorni - 1));
            List<string> candidati = new List<string>();
            try
            {
                foreach (string f in Directory.GetFiles(download))
                {
                    // Only files accepted by EstensioneUtile or recognised by PareZip become
                    // candidates; everything else in the folder is ignored.
                    if (!Documenti.EstensioneUtile(f) && !Documenti.PareZip(f)) continue;
                    FileInfo fi = new FileInfo(f);
                    // A file is kept when either its creation time or its last write time falls
                    // inside the window. A file created today, for example by a copy, still counts
                    // even if its write time is old.
                    if (fi.CreationTime < da && fi.LastWriteTime < da) continue;
                    candidati.Add(f);
                }
            }
            catch (Exception e) { riepilogo = "Cartella di download non leggibile: " + e.Message; return false; }

            Log("  File nel periodo: " + candidati.Count);
            // An empty period is not a failure: the method returns true with an explanatory
            // summary and never creates the root folder.
            if (candidati.Count == 0)
            {
                riepilogo = "Nessun file .zip, .xml o .p7m nel periodo indicato.";
                return true;
            }

            // The root is created once here; subfolders are created later, only as documents need
            // them.
            try { if (!Directory.Exists(radice)) Directory.CreateDirectory(radice); }
            catch (Exception e) { riepilogo = "Cartella " + radice + " non creabile: " + e.Message; return false; }

            // Run totals. They are fed from the per-file counters below after each candidate file
            // has been processed.
            int copiate = 0, altrui = 0, nonFatture = 0, spostati = 0, lasciati = 0, nonLette = 0;
            foreach (string f in candidati)
            {
                string nome = Path.GetFileName(f);
                // Per-file counters. They decide whether the file moves to the backup and what the
                // backup log line reports.
                int acquisiteDalFile = 0, altruiNelFile = 0, nonFattureNelFile = 0, nonLetteNelFile = 0;
                // Each entry carries a Nome, its bytes in Dati and, when it could not be read, an
                // Errore. Entries with an error or no data are counted as unreadable and skipped.
                foreach (Documenti.Voce d in Documenti.Contenuto(f))
                {
                    if (d.Errore != null || d.Dati == null) { nonLetteNelFile++; Log("  " + nome + " > " + d.Nome + ": " + (d.Errore == null ? "contenuto vuoto" : d.Errore)); continue; }
                    try
                    {
                        bool firmato;
                        // EstraiXml returns the XML bytes and reports whether a signature was
                        // removed; firmato only tags the log line.
                        byte[] xml = Documenti.EstraiXml(d.Dati, out firmato);
                        Documenti.Intestazione h = Documenti.LeggiIntestazione(xml);
                        // A document with neither a cedente nor a cessionario VAT number is
                        // counted as not being an invoice and is left out.
                        if (h.CedenteIva.Length == 0 && h.CessionarioIva.Length == 0)
                        { nonFattureNelFile++; Log("  " + d.Nome + ": non e' una fattura elettronica (metadati o altro), ignorato"); continue; }

                        string cartella;
                        // All-companies mode files each document under its own company code,
                        // invoice type and date. Single-company mode keeps only documents of the
                        // given partita IVA and writes them straight into the root.
                        if (tutte)
                        {
                            // Codice picks the party whose code names the folder. The log text
                            // calls that party the cessionario for received invoices and the
                            // cedente for emitted ones.
                            string codice = h.Codice(ricevute);
                            if (codice.Length == 0)
                            { nonLetteNelFile++; Log("  " + d.Nome + ": manca la partita IVA del " + (ricevute ? "cessionario" : "cedente") + ", non archiviata"); continue; }
                            DateTime dt = h.Data;
                            // A missing invoice date is replaced by the file's last write time, so
                            // the document still gets a year and month folder.
                            if (dt == DateTime.MinValue)
                            {
                                dt = new FileInfo(f).LastWriteTime;
                                Log("  " + d.Nome + ": data della fattura assente, si usa quella del file (" + dt.ToString("dd/MM/yyyy") + ")");
                            }
                            cartella = Documenti.Cartella(radice, codice, ricevute, dt);
                        }
                        else
                        {
                            // For received invoices the given partita IVA must be the cessionario,
                            // for emitted ones the cedente. Any other document is counted as
                            // belonging to others and left in place.
                            bool nostra = ricevute ? h.Cessionario(piva) : h.Cedente(piva);
                            if (!nostra) { altruiNelFile++; Log("  " + d.Nome + ": non " + (ricevute ? "ricevuta da " : "emessa da ") + piva + ", lasciata"); continue; }
                            cartella = radice;
                        }

                        int allegati, firme;
                        // Ripulisci returns the XML with attachments removed and reports how many
                        // went, so the log line can mention them.
                        xml = Documenti.Ripulisci(xml, out allegati, out firme);
                        if (!Directory.Exists(cartella)) Directory.CreateDirectory(cartella);
                        // The output name comes from NomeXml applied to the document name.
                        // File.WriteAllBytes replaces any existing file with the same name.
                        string outFile = Path.Combine(cartella, Documenti.NomeXml(d.Nome));
                        File.WriteAllBytes(outFile, xml);
                        acquisiteDalFile++;
                        // In all-companies mode the log shows the destination relative to the
                        // root: it cuts the root prefix off the folder path and drops the leading
                        // backslash.
                        Log("  " + Documenti.NomeXml(d.Nome) + (tutte ? "   -> " + cartella.Substring(radice.Length).TrimStart('\\') : "")
                            + (firmato ? "   [firma rimossa]" : "")
                            + (allegati > 0 ? "   [" + allegati + " allegati rimossi]" : ""));
                    }
                    catch (Exception e)
                    {
                        // A failure on one document, from parsing through writing, counts it as
                        // not processable and moves on, so one bad entry does not stop the rest of
                        // the file.
                        nonLetteNelFile++;
                        Log("  " + d.Nome + ": non elaborabile (" + e.Message + ")");
                    }
                }
                copiate = copiate + acquisiteDalFile;
                altrui = altrui + altruiNelFile;
                nonFatture = nonFatture + nonFattureNelFile;
                nonLette = nonLette + nonLetteNelFile;

                // A file moves to the backup only if at least one of its documents was acquired.
                // If the move throws, the file stays in download and is counted as left.
                if (acquisiteDalFile > 0)
                {
                    try { Documenti.SpostaIn(f, backup); spostati++;
                          // Counts the other documents of a moved file, so the log notes that the
                          // moved file also held documents that were not taken.
                          int scartati = altruiNelFile + nonFattureNelFile + nonLetteNelFile;
                          if (scartati > 0) Log("  " + nome + ": spostato nel backup (conteneva anche " + scartati + (scartati == 1 ? " documento non acquisito" : " documenti non acquisiti") + ")"); }
                    catch (Exception e) { lasciati++; Log("  " + nome + ": copiato ma NON spostato nel backup (" + e.Message + ")"); }
                }
                else
                {
                    // Files with nothing acquired stay in download. Only archives get an extra
                    // line here, because single documents already logged their reason above.
                    lasciati++;
                    if (Documenti.PareZip(f)) Log("  " + nome + ": resta in download, nulla da acquisire");
                }
            }

            Log("  Fatture copiate in " + radice + ": " + copiate);
            Log("  File spostati nel backup: " + spostati + "   rimasti in download: " + lasciati);

            // Summary for the status row. For example, copiate 2, altrui 1, spostati 1 and
            // lasciati 1 give "2 fatture acquisite, 1 di altri soggetti; 1 file spostato nel
            // backup e 1 lasciato in download."
            riepilogo = copiate + (copiate == 1 ? " fattura acquisita" : " fatture acquisite")
                      + (altrui > 0 ? ", " + altrui + " di altri soggetti" : "")
                      + (nonFatture > 0 ? ", " + nonFatture + " non erano fatture" : "")
                      + (nonLette > 0 ? ", " + nonLette + " non elaborabili" : "")
                      + "; " + spostati + (spostati == 1 ? " file spostato" : " file spostati") + " nel backup"
                      + (lasciati > 0 ? " e " + lasciati + (lasciati == 1 ? " lasciato" : " lasciati") + " in download" : "") + ".";
            // True only when something was copied. The caller shows green in that case and orange
            // otherwise, even if no error occurred.
            return copiate > 0;
        }

        // ===== Download fatture =====

        private RadioButton radEmesse;
        /// <summary>
        /// Download tab controls. EseguiDownload reads them on the UI thread before starting its
        /// worker.
        /// </summary>
        private RadioButton radRicevute;
        private ComboBox cmbCriterio;
        private DateTimePicker dtpDa;
        private DateTimePicker dtpA;
        private Button btnDownload;
        private Button btnApriCartella;
        private Label lblCartella;
        private Label lblEsitoDown;
        private Label dotDown;

        /// <summary>
        /// Lays out the download tab in the same three-column grid as acquisition. The date pickers
        /// start at the first day of the current month and at today. Any change to the criterion,
        /// the dates, the type or the partita IVA refreshes the destination label.
        /// </summary>
        private Panel CostruisciDownload()
        {
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true;
            grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.ColumnCount = 3;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            int r = 0;

            Label lblNote = new Label();
            lblNote.Text = "Scarica le fatture dall'HUB e le deposita gia' pronte per la registrazione: " +
                "XML semplici, senza firma e senza allegati.";
            lblNote.AutoSize = false;
            lblNote.Dock = DockStyle.Fill;
            lblNote.Height = 40;
            lblNote.Margin = new Padding(4, 0, 4, 10);
            lblNote.ForeColor = ColTestoNota;
            grid.Controls.Add(lblNote, 0, r);
            grid.SetColumnSpan(lblNote, 3);
            r = r + 1;

            grid.Controls.Add(EtichettaCampo("Tipo di fatture"), 0, r);
            Panel radios = new Panel();
            radios.Dock = DockStyle.Fill;
            radios.Height = 30;
            radios.Margin = new Padding(4, 4, 4, 4);
            radEmesse = new RadioButton();
            radEmesse.Text = "Fatture emesse";
            radEmesse.AutoSize = true;
            radEmesse.Location = new Point(0, 5);
            radEmesse.CheckedChanged += delegate { AggiornaScelte(); };
            radios.Controls.Add(radEmesse);
            radRicevute = new RadioButton();
            radRicevute.Text = "Fatture ricevute";
            radRicevute.AutoSize = true;
            radRicevute.Location = new Point(160, 5);
            // Set before the handler is attached, so nothing runs while cmbCriterio does not exist
            // yet; the AggiornaScelte call at the end applies the initial state.
            radRicevute.Checked = true;
            radRicevute.CheckedChanged += delegate { AggiornaScelte(); };
            radios.Controls.Add(radRicevute);
            grid.Controls.Add(radios, 1, r);
            r = r + 1;

            grid.Controls.Add(EtichettaCampo("Criterio di ricerca"), 0, r);
            cmbCriterio = new ComboBox();
            cmbCriterio.Dock = DockStyle.Fill;
            cmbCriterio.Margin = new Padding(4, 4, 4, 4);
            cmbCriterio.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCriterio.BackColor = Color.White;
            cmbCriterio.Items.Add("Per data fattura");
            cmbCriterio.Items.Add("Per data ricezione");
            // Defaults to the reception date; AggiornaScelte overrides this whenever emitted
            // invoices are chosen.
            cmbCriterio.SelectedIndex = CriterioDataRicezione;
            cmbCriterio.SelectedIndexChanged += delegate { AggiornaCartella(); };
            tip.SetToolTip(cmbCriterio,
                "Per data fattura: conta la data del documento.\r\n" +
                "Per data ricezione: conta il giorno in cui l'HUB ha ricevuto la fattura.\r\n" +
                "Sulle fatture emesse vale sempre la data fattura.");
            grid.Controls.Add(cmbCriterio, 1, r);
            r = r + 1;

            grid.Controls.Add(EtichettaCampo("Data iniziale"), 0, r);
            dtpDa = CampoData();
            // First day of the current month, built from today's year and month.
            dtpDa.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtpDa.ValueChanged += delegate { AggiornaCartella(); };
            grid.Controls.Add(dtpDa, 1, r);
            r = r + 1;

            grid.Controls.Add(EtichettaCampo("Data finale"), 0, r);
            dtpA = CampoData();
            dtpA.Value = DateTime.Today;
            dtpA.ValueChanged += delegate { AggiornaCartella(); };
            grid.Controls.Add(dtpA, 1, r);
            r = r + 1;

            Panel btnRow = new Panel();
            btnRow.Dock = DockStyle.Fill;
            btnRow.Height = 52;
            btnRow.Margin = new Padding(4, 12, 4, 6);
            btnDownload = new Button();
            btnDownload.Text = "D O W N L O A D";
            btnDownload.Width = 230;
            btnDownload.Height = 40;
            btnDownload.Location = new Point(0, 6);
            StilePulsante(btnDownload, ColAccent);
            btnDownload.Click += delegate { EseguiDownload(); };
            tip.SetToolTip(btnDownload, "Scarica le fatture del periodo e le salva come XML nella cartella indicata qui sotto.");
            btnRow.Controls.Add(btnDownload);

            btnApriCartella = new Button();
            btnApriCartella.Text = "Apri cartella";
            btnApriCartella.Width = 170;
            btnApriCartella.Height = 40;
            btnApriCartella.Location = new Point(244, 6);
            StilePulsante(btnApriCartella, ColAccent);
            btnApriCartella.Click += delegate { ApriCartellaDestinazione(); };
            btnRow.Controls.Add(btnApriCartella);
            grid.Controls.Add(btnRow, 0, r);
            grid.SetColumnSpan(btnRow, 3);
            r = r + 1;

            Panel statusRow = new Panel();
            statusRow.Dock = DockStyle.Fill;
            statusRow.Height = 34;
            statusRow.Margin = new Padding(4, 6, 4, 0);
            dotDown = new Label();
            dotDown.Text = "●";
            dotDown.AutoSize = false;
            dotDown.Width = 26;
            dotDown.Height = 30;
            dotDown.Dock = DockStyle.Left;
            dotDown.TextAlign = ContentAlignment.MiddleLeft;
            dotDown.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            dotDown.ForeColor = ColDotUnknown;
            lblEsitoDown = new Label();
            lblEsitoDown.AutoSize = false;
            lblEsitoDown.Dock = DockStyle.Fill;
            lblEsitoDown.TextAlign = ContentAlignment.MiddleLeft;
            lblEsitoDown.ForeColor = ColTestoTenue;
            statusRow.Controls.Add(lblEsitoDown);
            statusRow.Controls.Add(dotDown);
            grid.Controls.Add(statusRow, 0, r);
            grid.SetColumnSpan(statusRow, 3);
            r = r + 1;

            lblCartella = new Label();
            lblCartella.AutoSize = false;
            lblCartella.Dock = DockStyle.Fill;
            lblCartella.Height = 40;
            lblCartella.Margin = new Padding(4, 4, 4, 0);
            lblCartella.ForeColor = ColTestoTenue;
            grid.Controls.Add(lblCartella, 0, r);
            grid.SetColumnSpan(lblCartella, 3);

            outer.Controls.Add(grid);
            // Applies the rule on the type of invoice and fills the destination label, now that
            // every control it reads exists.
            AggiornaScelte();
            return outer;
        }

        /// <summary>
        /// Shared date picker with a dd/MM/yyyy display, anchored left so it keeps its 160-pixel
        /// width inside the grid cell.
        /// </summary>
        private static DateTimePicker CampoData()
        {
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd/MM/yyyy",
                Width = 160,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(4, 4, 4, 4),
                Font = new Font("Segoe UI", 9.75f)
            };
        }

        /// <summary>
        /// Emitted invoices always filter by invoice date, so the criterion is forced to that
        /// choice and locked. Received invoices unlock it without changing the current choice. It
        /// runs twice on every switch, once for the radio losing the check and once for the one
        /// gaining it.
        /// </summary>
        private void AggiornaScelte()
        {
            bool ricevute = radRicevute.Checked;
            if (!ricevute)
            {
                cmbCriterio.SelectedIndex = CriterioDataFattura;
                cmbCriterio.Enabled = false;
            }
            else
            {
                cmbCriterio.Enabled = true;
            }
            AggiornaCartella();
        }

        // Mostra la cartella di destinazione del mese della data iniziale.
        private void AggiornaCartella()
        {
            // Guard for calls from TextChanged handlers that arrive before this tab has been
            // built.
            if (lblCartella == null) return;
            string piva = PartitaIvaEffettiva();
            bool nota = !string.IsNullOrEmpty(piva);
            // With a known partita IVA the real path comes from Documenti.Cartella. Without one, a
            // pattern path is shown from the start date, with a four-digit year and a two-digit
            // month, so month 3 appears as 03.
            string cartella = nota
                ? Documenti.Cartella(piva, radRicevute.Checked, dtpDa.Value)
                : @"C:\Importami\<partita IVA>\" + (radRicevute.Checked ? "Ricevute" : "Emesse") + @"\" + dtpDa.Value.ToString("yyyy") + @"\" + dtpDa.Value.ToString("MM");
            lblCartella.Text = "Cartella di destinazione: " + cartella
                + (nota ? "" : "   (impostare la partita IVA nella scheda Parametri, oppure si legge dall'HUB)")
                + "\r\nUna cartella per mese: i documenti di mesi diversi finiscono ciascuno nella propria.";
        }

        /// <summary>
        /// Opens Explorer on the destination folder for the start date, or on C:\Importami when no
        /// partita IVA is known.
        /// </summary>
        private void ApriCartellaDestinazione()
        {
            string piva = PartitaIvaEffettiva();
            string dir = string.IsNullOrEmpty(piva)
                ? @"C:\Importami"
                : Documenti.Cartella(piva, radRicevute.Checked, dtpDa.Value);
            try
            {
                // For a folder that does not exist yet, the search climbs one parent at a time
                // until a folder exists or only a three-character drive root such as C:\ is left.
                // If nothing was found it falls back to C:\Importami.
                if (!Directory.Exists(dir))
                {
                    // Apre la parte esistente piu' vicina, di modo che sia comunque chiaro dove andra'.
                    string d = dir;
                    while (d.Length > 3 && !Directory.Exists(d)) d = Path.GetDirectoryName(d);
                    dir = Directory.Exists(d) ? d : @"C:\Importami";
                }
                // If even C:\Importami is missing, nothing is opened and only the status row
                // explains it.
                if (!Directory.Exists(dir))
                {
                    SegnalaDownload(@"La cartella C:\Importami non esiste ancora: verra' creata al primo scarico.", ColTestoTenue, ColDotUnknown);
                    return;
                }
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception e) { Log("Impossibile aprire la cartella: " + e.Message); }
        }

        /// <summary>
        /// Writes the download result text and dot colour, with the same null checks as the other
        /// status writers.
        /// </summary>
        private void SegnalaDownload(string testo, Color colore, Color pallino)
        {
            if (lblEsitoDown != null) { lblEsitoDown.Text = testo; lblEsitoDown.ForeColor = colore; }
            if (dotDown != null) dotDown.ForeColor = pallino;
        }

        /// <summary>
        /// Checks the credentials and the date order on the UI thread, captures every input, then
        /// runs ScaricaTutto on a background thread and reports back through BeginInvoke.
        /// </summary>
        private void EseguiDownload()
        {
            // The user ID is trimmed but the password is taken exactly as typed, the same as in
            // SalvaCredenziali and VerificaCredenziali.
            string id = txtIdUtente.Text.Trim();
            string pwd = txtPassword.Text;
            if (id.Length == 0 || pwd.Length == 0)
            {
                SegnalaDownload("Mancano le credenziali: compilarle nella scheda Credenziali.", ColRestore, ColDotHalf);
                VaiA(pagCredenziali);
                return;
            }

            // The dates are compared without their time part, so equal dates are accepted as a
            // one-day range.
            DateTime da = dtpDa.Value.Date;
            DateTime a = dtpA.Value.Date;
            if (da > a)
            {
                SegnalaDownload("La data iniziale e' successiva alla data finale.", ColRestore, ColDotHalf);
                return;
            }

            bool ricevute = radRicevute.Checked;
            bool perDataFattura = cmbCriterio.SelectedIndex == CriterioDataFattura;
            // Captured now and possibly empty; in that case ScaricaTutto reads the partita IVA
            // from the HUB.
            string pivaImpostata = PartitaIvaEffettiva();

            SetBusy(true, "scarico delle fatture");
            SegnalaDownload("Scarico in corso...", ColDotHalf, ColDotHalf);
            Log("");
            Log("=== Scarico fatture " + (ricevute ? "RICEVUTE" : "EMESSE") + " ===");
            Log("  Periodo  : dal " + da.ToString("dd/MM/yyyy") + " al " + a.ToString("dd/MM/yyyy")
                + "   (" + (perDataFattura ? "per data fattura" : "per data ricezione") + ")");

            Thread t = new Thread(delegate ()
            {
                string riepilogo;
                bool ok;
                // Exceptions on the worker thread are turned into a failed download. Otherwise
                // SetBusy(false) would never run and the buttons would stay disabled.
                try { ok = ScaricaTutto(ricevute, perDataFattura, id, pwd, pivaImpostata, da, a, out riepilogo); }
                catch (Exception e)
                {
                    ok = false;
                    riepilogo = "Scarico non riuscito: " + e.Message;
                }

                BeginInvoke(new Action(delegate
                {
                    SegnalaDownload(riepilogo, ok ? ColDotOn : Color.Firebrick, ok ? ColDotOn : ColDotOff);
                    // The destination label is refreshed because the partita IVA known to Aruba
                    // may have been learnt during the run.
                    AggiornaCartella();
                    SetBusy(false, "");
                    Log(ok ? "=== Scarico completato ===" : "=== Scarico NON completato ===");
                }));
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // Interroga l'HUB sull'intero elenco del tipo richiesto, filtra per data sul lato client
        // e scarica ciascun file rimuovendo firma e allegati.
        private bool ScaricaTutto(bool ricevute, bool perDataFattura, string id, string pwd, string pivaImpostata,
                                  DateTime da, DateTime a, out string riepilogo)
        {
            // Runs on the worker thread, and every failing step sets riepilogo and returns false.
            // The steps are: authenticate unless a valid token exists, settle the partita IVA,
            // list the documents, filter them by date, then download, clean and save each one.
            riepilogo = "";

            // A token that is still valid for these same credentials skips authentication.
            if (!Aruba.TokenValido(id, pwd))
            {
                Log("  Autenticazione...");
                Aruba.Esito esito = Aruba.Autentica(id, pwd, Log);
                if (!esito.Ok) { riepilogo = esito.Messaggio; return false; }
            }

            string errore;
            string piva = pivaImpostata;
            // The partita IVA from Parameters takes priority. Only when it is empty is it read
            // from the HUB, and a null answer ends the run.
            if (string.IsNullOrEmpty(piva))
            {
                piva = Aruba.LeggiPartitaIva(Log, out errore);
                if (piva == null) { riepilogo = "Partita IVA non impostata nei Parametri e non leggibile dall'HUB: " + errore; return false; }
            }
            else
            {
                Log("  Partita IVA dai Parametri: " + piva);
            }

            // L'HUB filtra sulla data di acquisizione, che in genere precede quella della fattura;
            // per sicurezza si interroga una finestra piu' ampia e poi si taglia per data.
            DateTime richiestaDa = da, richiestaA = a.Date.AddDays(1).AddSeconds(-1);
            if (perDataFattura) { richiestaDa = da.AddDays(-GiorniPrima); richiestaA = a.Date.AddDays(GiorniDopo).AddSeconds(-1); }
            Log("  Interrogazione HUB dal " + richiestaDa.ToString("dd/MM/yyyy") + " al " + richiestaA.ToString("dd/MM/yyyy") + " (data di acquisizione).");

            // Elenco signals failure with null and puts its message in errore, which becomes the
            // summary as it stands.
            List<Aruba.Fattura> elenco = Aruba.Elenco(ricevute, id, richiestaDa, richiestaA, Log, out errore);
            if (elenco == null) { riepilogo = errore; return false; }

            List<Aruba.Fattura> daScaricare = new List<Aruba.Fattura>();
            foreach (Aruba.Fattura f in elenco)
            {
                // Client-side cut: the date picked by the criterion must fall between da and a,
                // both included, compared by day only.
                DateTime chiave = perDataFattura ? f.DataFattura : f.DataRicezione;
                if (chiave.Date >= da && chiave.Date <= a) daScaricare.Add(f);
            }
            Log("  Documenti nel periodo richiesto: " + daScaricare.Count + " su " + elenco.Count + " restituiti dall'HUB.");

            // Nothing in range counts as success, with an explanatory summary.
            if (daScaricare.Count == 0)
            {
                riepilogo = "Nessuna fattura da scaricare nel periodo indicato.";
                return true;
            }

            int salvati = 0, firmati = 0, ripuliti = 0, errori = 0;
            foreach (Aruba.Fattura f in daScaricare)
            {
                try
                {
                    // A null result means this download failed; it is counted and logged, and the
                    // loop carries on.
                    byte[] dati = Aruba.ScaricaFile(ricevute, id, f, null, out errore);
                    if (dati == null) { errori++; Log("  NON scaricata " + f.Filename + ": " + errore); continue; }

                    bool firmato;
                    byte[] xml = Documenti.EstraiXml(dati, out firmato);
                    if (firmato) firmati++;

                    int allegati, firme;
                    xml = Documenti.Ripulisci(xml, out allegati, out firme);
                    if (allegati > 0) ripuliti++;

                    DateTime data = perDataFattura ? f.DataFattura : f.DataRicezione;
                    // The folder follows the same date used for filtering, so a document lands in
                    // the month of its invoice date or of its reception date.
                    string cartella = Documenti.Cartella(piva, ricevute, data);
                    if (!Directory.Exists(cartella)) Directory.CreateDirectory(cartella);
                    string nome = Path.Combine(cartella, Documenti.NomeXml(f.Filename));
                    File.WriteAllBytes(nome, xml);
                    salvati++;
                    Log("  " + Documenti.NomeXml(f.Filename) + "   n. " + f.Numero + " del " + f.DataFattura.ToString("dd/MM/yyyy")
                        + (firmato ? "   [firma rimossa]" : "")
                        + (allegati > 0 ? "   [" + allegati + " allegat" + (allegati == 1 ? "o" : "i") + " rimoss" + (allegati == 1 ? "o" : "i") + "]" : ""));
                }
                catch (Exception e)
                {
                    // Any exception on one document, a write failure included, is counted and
                    // logged, and the remaining documents still proceed.
                    errori++;
                    Log("  NON salvata " + f.Filename + ": " + e.Message);
                }
            }
            Log("  Archiviate sotto " + Path.Combine(Path.Combine(@"C:\Importami", piva), ricevute ? "Ricevute" : "Emesse") + ", una cartella per anno e mese.");

            // For example, salvati 3, firmati 1 and errori 1 give "3 fatture salvate, 1 con firma
            // rimossa, 1 NON riuscite (vedi registro)."
            riepilogo = salvati + (salvati == 1 ? " fattura salvata" : " fatture salvate")
                      + (firmati > 0 ? ", " + firmati + " con firma rimossa" : "")
                      + (ripuliti > 0 ? ", " + ripuliti + " con allegati rimossi" : "")
                      + (errori > 0 ? ", " + errori + " NON riuscite (vedi registro)" : "") + ".";
            // Success only when no document failed; documents saved before a failure stay on disk.
            return errori == 0;
        }

        // ===== Credenziali =====

        private TextBox txtIdUtente;
        /// <summary>
        /// Credentials tab controls. Their current text is what Verifica, Salva and EseguiDownload
        /// all use.
        /// </summary>
        private TextBox txtPassword;
        private CheckBox chkMostra;
        private Button btnSalva;
        private Button btnVerifica;
        private Label lblEsitoCred;
        private Label dotCred;

        /// <summary>
        /// Builds the credentials tab: the ID and password fields, a show-password box, three
        /// buttons and the status row. Editing either field discards the HUB token, so the next
        /// operation authenticates again.
        /// </summary>
        private Panel CostruisciCredenziali()
        {
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true;
            grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.ColumnCount = 3;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));      // etichette
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430f));      // campi
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));       // note a destra

            int row = 0;

            Label lblNote = new Label();
            lblNote.Text = "Credenziali dell'HUB di Aruba, le stesse del pannello di Fatturazione Elettronica. " +
                "All'avvio vengono lette da TurboFatture.txt, il file che il programma di " +
                "contabilita' lascia nella cartella dell'applicazione; se non c'e', si usano quelle salvate qui. " +
                "Vengono conservate cifrate e legate a questo account Windows: un altro utente non puo' rileggerle. " +
                "La password non compare mai nel registro operazioni ne' nel file di log.";
            lblNote.AutoSize = false;
            lblNote.Dock = DockStyle.Fill;
            lblNote.Height = 76;
            lblNote.Margin = new Padding(4, 0, 4, 12);
            lblNote.ForeColor = ColTestoNota;
            grid.Controls.Add(lblNote, 0, row);
            grid.SetColumnSpan(lblNote, 3);
            row = row + 1;

            grid.Controls.Add(EtichettaCampo("ID Utente"), 0, row);
            txtIdUtente = CampoTesto();
            grid.Controls.Add(txtIdUtente, 1, row);
            row = row + 1;

            grid.Controls.Add(EtichettaCampo("Password"), 0, row);
            txtPassword = CampoTesto();
            // The password is masked by default; chkMostra switches the masking off and on.
            txtPassword.UseSystemPasswordChar = true;
            grid.Controls.Add(txtPassword, 1, row);
            row = row + 1;

            chkMostra = new CheckBox();
            chkMostra.Text = "Mostra la password";
            chkMostra.AutoSize = true;
            chkMostra.Margin = new Padding(4, 2, 4, 8);
            chkMostra.ForeColor = ColTestoTenue;
            chkMostra.CheckedChanged += delegate { txtPassword.UseSystemPasswordChar = !chkMostra.Checked; };
            grid.Controls.Add(chkMostra, 1, row);
            row = row + 1;

            Panel btnRow = new Panel();
            btnRow.Dock = DockStyle.Fill;
            btnRow.Height = 52;
            btnRow.Margin = new Padding(4, 10, 4, 6);
            btnVerifica = new Button();
            btnVerifica.Text = "Verifica credenziali";
            btnVerifica.Width = 230;
            btnVerifica.Height = 40;
            btnVerifica.Location = new Point(0, 6);
            StilePulsante(btnVerifica, ColAccent);
            // Same action as the header button, but without switching tab.
            btnVerifica.Click += delegate { VerificaCredenziali(); };
            tip.SetToolTip(btnVerifica,
                "Chiede un token all'HUB con l'ID utente e la password qui sopra.\r\n" +
                "Nessuna fattura viene scaricata o trasmessa.");
            btnRow.Controls.Add(btnVerifica);

            btnSalva = new Button();
            btnSalva.Text = "Salva";
            btnSalva.Width = 150;
            btnSalva.Height = 40;
            btnSalva.Location = new Point(244, 6);
            StilePulsante(btnSalva, ColAccent);
            // Called with avvisa true, so the result is reported in the status row and the log.
            btnSalva.Click += delegate { SalvaCredenziali(true); };
            tip.SetToolTip(btnSalva, "Conserva le credenziali cifrate in " + Credenziali.Percorso);
            btnRow.Controls.Add(btnSalva);

            Button btnElimina = new Button();
            btnElimina.Text = "Dimentica";
            btnElimina.Width = 150;
            btnElimina.Height = 40;
            btnElimina.Location = new Point(408, 6);
            StilePulsante(btnElimina, ColRestore);
            btnElimina.Click += delegate { DimenticaCredenziali(); };
            tip.SetToolTip(btnElimina, "Cancella dal server il file con le credenziali salvate.");
            btnRow.Controls.Add(btnElimina);
            grid.Controls.Add(btnRow, 0, row);
            grid.SetColumnSpan(btnRow, 3);
            row = row + 1;

            Panel statusRow = new Panel();
            statusRow.Dock = DockStyle.Fill;
            statusRow.Height = 34;
            statusRow.Margin = new Padding(4, 6, 4, 0);
            dotCred = new Label();
            dotCred.Text = "●";
            dotCred.AutoSize = false;
            dotCred.Width = 26;
            dotCred.Height = 30;
            dotCred.Dock = DockStyle.Left;
            dotCred.TextAlign = ContentAlignment.MiddleLeft;
            dotCred.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            dotCred.ForeColor = ColDotUnknown;
            tip.SetToolTip(dotCred, "Credenziali non ancora verificate.");
            lblEsitoCred = new Label();
            lblEsitoCred.AutoSize = false;
            lblEsitoCred.Dock = DockStyle.Fill;
            lblEsitoCred.TextAlign = ContentAlignment.MiddleLeft;
            lblEsitoCred.ForeColor = ColTestoTenue;
            statusRow.Controls.Add(lblEsitoCred);
            statusRow.Controls.Add(dotCred);
            grid.Controls.Add(statusRow, 0, row);
            grid.SetColumnSpan(statusRow, 3);

            // Modificando ID utente o password il token di prima non vale piu'.
            txtIdUtente.TextChanged += delegate { Aruba.ScordaToken(); };
            // This also fires when CaricaCredenziali fills the fields at startup, before any token
            // could exist.
            txtPassword.TextChanged += delegate { Aruba.ScordaToken(); };

            outer.Controls.Add(grid);
            return outer;
        }

        // ===== Parametri =====

        private TextBox txtPartitaIva;
        /// <summary>
        /// Parameters tab controls. txtCartellaBackup is read-only and always derived from the
        /// download folder by AggiornaCartellaBackup.
        /// </summary>
        private TextBox txtCartellaDownload;
        private TextBox txtCartellaBackup;
        private Button btnSalvaParametri;
        private Button btnSfoglia;
        private Button btnVisualizzaDownload;
        private Button btnVisualizzaBackup;
        private Label lblEsitoParam;
        private Label dotParam;

        /// <summary>
        /// Builds the parameters tab, with a wider 200-pixel label column for the longer captions.
        /// The two TextChanged handlers are attached only at the end, and they then react when
        /// CaricaParametri fills the fields.
        /// </summary>
        private Panel CostruisciParametri()
        {
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true;
            grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.ColumnCount = 3;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));      // etichette
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430f));      // campi
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));       // pulsanti

            int row = 0;

            Label lblNote = new Label();
            lblNote.Text = "Impostazioni dell'applicazione. Restano in chiaro in " + Parametri.Percorso +
                          " e si possono correggere anche con un editor di testo.";
            lblNote.AutoSize = false;
            lblNote.Dock = DockStyle.Fill;
            lblNote.Height = 44;
            lblNote.Margin = new Padding(4, 0, 4, 12);
            lblNote.ForeColor = ColTestoNota;
            grid.Controls.Add(lblNote, 0, row);
            grid.SetColumnSpan(lblNote, 3);
            row = row + 1;

            grid.Controls.Add(EtichettaCampo("Partita IVA del contribuente"), 0, row);
            txtPartitaIva = CampoTesto();
            tip.SetToolTip(txtPartitaIva,
                "E' il nome della cartella in cui vengono archiviate le fatture.\r\n" +
                "All'avvio viene letta dalla terza riga di TurboFatture.txt.");
            grid.Controls.Add(txtPartitaIva, 1, row);
            row = row + 1;

            grid.Controls.Add(EtichettaCampo("Cartella di Download"), 0, row);
            txtCartellaDownload = CampoTesto();
            tip.SetToolTip(txtCartellaDownload,
                "La cartella in cui il browser deposita i file scaricati.\r\n" +
                "Di serie e' la cartella Download di Windows.");
            grid.Controls.Add(txtCartellaDownload, 1, row);
            // The side buttons sit at x 0 and 116: each is 110 pixels wide, with a 6-pixel gap
            // between them.
            btnSfoglia = PulsantinoLaterale("Sfoglia...", 0);
            btnSfoglia.Click += delegate { ScegliCartellaDownload(); };
            btnVisualizzaDownload = PulsantinoLaterale("Visualizza", 116);
            btnVisualizzaDownload.Click += delegate { MostraContenuto("Cartella di Download", txtCartellaDownload.Text.Trim()); };
            Panel dlBrowse = ContenitoreLaterale();
            dlBrowse.Controls.Add(btnSfoglia);
            dlBrowse.Controls.Add(btnVisualizzaDownload);
            grid.Controls.Add(dlBrowse, 2, row);
            row = row + 1;

            grid.Controls.Add(EtichettaCampo("Cartella di Backup"), 0, row);
            txtCartellaBackup = CampoTesto();
            // Read-only and left out of the tab order, because its value is computed from the
            // download folder.
            txtCartellaBackup.ReadOnly = true;
            txtCartellaBackup.BackColor = Color.FromArgb(238, 240, 243);
            txtCartellaBackup.TabStop = false;
            tip.SetToolTip(txtCartellaBackup,
                "Sottocartella Rentator_FilesArchiviati della cartella di\r\n" +
                "download. Viene creata da sola se non c'e'.");
            grid.Controls.Add(txtCartellaBackup, 1, row);
            btnVisualizzaBackup = PulsantinoLaterale("Visualizza", 116);
            btnVisualizzaBackup.Click += delegate { MostraContenuto("Cartella di Backup", txtCartellaBackup.Text.Trim()); };
            Panel bkBrowse = ContenitoreLaterale();
            bkBrowse.Controls.Add(btnVisualizzaBackup);
            grid.Controls.Add(bkBrowse, 2, row);
            row = row + 1;

            Panel btnRow = new Panel();
            btnRow.Dock = DockStyle.Fill;
            btnRow.Height = 52;
            btnRow.Margin = new Padding(4, 12, 4, 6);
            btnSalvaParametri = new Button();
            btnSalvaParametri.Text = "Salva";
            btnSalvaParametri.Width = 170;
            btnSalvaParametri.Height = 40;
            btnSalvaParametri.Location = new Point(0, 6);
            StilePulsante(btnSalvaParametri, ColAccent);
            btnSalvaParametri.Click += delegate { SalvaParametri(); };
            btnRow.Controls.Add(btnSalvaParametri);

            Button btnDefault = new Button();
            btnDefault.Text = "Ripristina i valori predefiniti";
            btnDefault.Width = 260;
            btnDefault.Height = 40;
            btnDefault.Location = new Point(184, 6);
            StilePulsante(btnDefault, ColRestore);
            btnDefault.Click += delegate
            {
                // Only the download folder is reset; the partita IVA is left as it is, and nothing
                // is stored until Salva.
                txtCartellaDownload.Text = Parametri.CartellaDownloadPredefinita();
                SegnalaParametri("Valori predefiniti ripristinati: premere Salva per conservarli.", ColRestore, ColDotHalf);
            };
            btnRow.Controls.Add(btnDefault);
            grid.Controls.Add(btnRow, 0, row);
            grid.SetColumnSpan(btnRow, 3);
            row = row + 1;

            Panel statusRow = new Panel();
            statusRow.Dock = DockStyle.Fill;
            statusRow.Height = 34;
            statusRow.Margin = new Padding(4, 6, 4, 0);
            dotParam = new Label();
            dotParam.Text = "●";
            dotParam.AutoSize = false;
            dotParam.Width = 26;
            dotParam.Height = 30;
            dotParam.Dock = DockStyle.Left;
            dotParam.TextAlign = ContentAlignment.MiddleLeft;
            dotParam.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            dotParam.ForeColor = ColDotUnknown;
            lblEsitoParam = new Label();
            lblEsitoParam.AutoSize = false;
            lblEsitoParam.Dock = DockStyle.Fill;
            lblEsitoParam.TextAlign = ContentAlignment.MiddleLeft;
            lblEsitoParam.ForeColor = ColTestoTenue;
            statusRow.Controls.Add(lblEsitoParam);
            statusRow.Controls.Add(dotParam);
            grid.Controls.Add(statusRow, 0, row);
            grid.SetColumnSpan(statusRow, 3);

            outer.Controls.Add(grid);

            // Changing the partita IVA refreshes the download tab's destination label. Typing in
            // the download folder only recomputes the backup path, without creating it.
            txtPartitaIva.TextChanged += delegate { AggiornaCartella(); };
            txtCartellaDownload.TextChanged += delegate { AggiornaCartellaBackup(false); };
            return outer;
        }

        /// <summary>
        /// Small 110 by 26 button for the third grid column, placed at x within its container.
        /// </summary>
        private static Button PulsantinoLaterale(string testo, int x)
        {
            Button b = new Button();
            b.Text = testo;
            b.Width = 110;
            b.Height = 26;
            b.Location = new Point(x, 2);
            StilePulsante(b, ColAccent);
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            return b;
        }

        /// <summary>
        /// Container for the side controls that sit in the third grid column.
        /// </summary>
        private static Panel ContenitoreLaterale()
        {
            return new Panel { Dock = DockStyle.Fill, Height = 32, Margin = new Padding(6, 2, 4, 4) };
        }

        /// <summary>
        /// Checks that the folder is set and exists, reporting any problem in the Parameters status
        /// row. Otherwise it lists the folder's content in a modal FinestraElenco owned by this
        /// form, which the using block disposes after it closes.
        /// </summary>
        private void MostraContenuto(string titolo, string cartella)
        {
            if (cartella.Length == 0)
            {
                SegnalaParametri("Cartella non impostata.", ColRestore, ColDotHalf);
                return;
            }
            if (!Directory.Exists(cartella))
            {
                SegnalaParametri("La cartella " + cartella + " non esiste.", ColRestore, ColDotHalf);
                return;
            }
            using (FinestraElenco finestra = new FinestraElenco(titolo + " - " + cartella, cartella))
            {
                finestra.ShowDialog(this);
            }
        }

        // crea=true solo dopo un carico o un salvataggio; durante la battitura non si creano
        // cartelle per ogni lettera.
        private void AggiornaCartellaBackup(bool crea)
        {
            // Null guard for TextChanged calls that arrive while the tab is still being built.
            if (txtCartellaBackup == null || txtCartellaDownload == null) return;
            string download = txtCartellaDownload.Text.Trim();
            // While the user is typing, only the derived path is shown, so no folders are created
            // for half-typed names.
            if (!crea)
            {
                txtCartellaBackup.Text = Parametri.CartellaBackupDa(download);
                return;
            }
            string errore;
            // Otherwise the folder is created if missing. A null result leaves the box empty. An
            // error is logged only when both a backup path and a download folder were there to
            // report.
            string backup = Parametri.AssicuraCartellaBackup(download, out errore);
            txtCartellaBackup.Text = backup == null ? "" : backup;
            if (errore != null && backup != null && download.Length > 0)
                Log("Cartella di backup non creata (" + errore + "): " + backup);
        }

        private void SegnalaParametri(string testo, Color colore, Color pallino)
        {
            if (lblEsitoParam != null) { lblEsitoParam.Text = testo; lblEsitoParam.ForeColor = colore; }
            if (dotParam != null) dotParam.ForeColor = pallino;
        }

        /// <summary>
        /// Loads the saved parameters. The download folder falls back to the system default when
        /// the saved one is empty, and the backup folder is created at once. The partita IVA comes
        /// from gestionale when it has one; otherwise it comes from the saved parameters, and the
        /// status row says where they came from.
        /// </summary>
        private void CaricaParametri()
        {
            string pivaSalvata;
            string download;
            Parametri.Carica(out pivaSalvata, out download);
            txtCartellaDownload.Text = download.Length > 0 ? download : Parametri.CartellaDownloadPredefinita();
            AggiornaCartellaBackup(true);

            // La partita IVA la fornisce il programma di contabilita' (TurboFatture.txt): quella non
            // si edita, si adegua. Se il file non c'e', vale quella salvata o si chiede all'HUB.
            if (gestionale.PartitaIva.Length > 0)
            {
                // Setting the text fires AggiornaCartella through the TextChanged handler; the
                // explicit call below repeats it before the early return.
                txtPartitaIva.Text = gestionale.PartitaIva;
                SegnalaParametri("Partita IVA fornita dal gestionale (TurboFatture.txt).",
                                 ColTestoTenue, ColDotUnknown);
                Log("Partita IVA letta da " + Credenziali.PercorsoFileEsterno + ": " + gestionale.PartitaIva);
                AggiornaCartella();
                return;
            }

            txtPartitaIva.Text = pivaSalvata;
            // A null LettiDa means no parameters file was read. The old location is recognised by
            // a case-insensitive comparison of the paths.
            if (Parametri.LettiDa != null)
                SegnalaParametri("Parametri letti da " + Parametri.LettiDa +
                    (string.Equals(Parametri.LettiDa, Parametri.PercorsoVecchio, StringComparison.OrdinalIgnoreCase)
                        ? ": premere Salva per spostarli accanto all'eseguibile." : ""),
                    ColTestoTenue, ColDotUnknown);
            else
                SegnalaParametri("Partita IVA non impostata: verra' chiesta all'HUB alla prima connessione.",
                                 ColTestoTenue, ColDotUnknown);
            AggiornaCartella();
        }

        /// <summary>
        /// Saves first and checks afterwards. A partita IVA that PareUnaPartitaIva rejects, or a
        /// download folder that does not exist, only turns the status orange, and the values stay
        /// saved. An exception during saving turns the status red and logs the message.
        /// </summary>
        private void SalvaParametri()
        {
            string piva = txtPartitaIva.Text.Trim();
            string download = txtCartellaDownload.Text.Trim();
            try
            {
                Parametri.Salva(piva, download);
                // The backup folder is created after a successful save, so it matches the download
                // folder just stored.
                AggiornaCartellaBackup(true);
                Log("Parametri salvati in " + Parametri.Percorso);
                Log("  Partita IVA        = " + piva);
                Log("  Cartella Download  = " + download);
                Log("  Cartella Backup    = " + txtCartellaBackup.Text);

                string avviso = "";
                if (piva.Length > 0 && !Parametri.PareUnaPartitaIva(piva)) avviso += " La partita IVA non sembra fatta di 11 cifre.";
                if (download.Length > 0 && !Directory.Exists(download)) avviso += " La cartella indicata non esiste.";
                if (avviso.Length > 0)
                {
                    SegnalaParametri("Salvato, ma controllare:" + avviso, ColRestore, ColDotHalf);
                    Log("  ATTENZIONE:" + avviso);
                }
                else
                    SegnalaParametri("Parametri salvati in " + Parametri.Percorso, ColDotOn, ColDotOn);

                AggiornaCartella();
            }
            catch (Exception e)
            {
                SegnalaParametri("Salvataggio non riuscito: " + e.Message, Color.Firebrick, ColDotOff);
                Log("Salvataggio dei parametri NON riuscito: " + e.Message);
            }
        }

        /// <summary>
        /// Folder picker for the download folder, which opens on the current folder only if that
        /// folder exists. The choice fills the field and creates the backup folder, but it is
        /// stored only when Salva is pressed.
        /// </summary>
        private void ScegliCartellaDownload()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Scegliere la cartella di download.";
                dlg.ShowNewFolderButton = true;
                string iniziale = txtCartellaDownload.Text.Trim();
                if (iniziale.Length > 0 && Directory.Exists(iniziale)) dlg.SelectedPath = iniziale;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txtCartellaDownload.Text = dlg.SelectedPath;
                    AggiornaCartellaBackup(true);
                    SegnalaParametri("Cartella scelta: premere Salva per conservarla.", ColRestore, ColDotHalf);
                }
            }
        }

        // La partita IVA da mostrare e con cui interrogare l'HUB: quella dei Parametri, altrimenti
        // quella gia' nota all'HUB.
        private string PartitaIvaEffettiva()
        {
            // Returns the trimmed text of the Parameters field when it is not empty, and otherwise
            // Aruba.PartitaIvaNota; callers test the result with IsNullOrEmpty. The null check
            // covers calls before the field exists.
            if (txtPartitaIva != null)
            {
                string scritta = txtPartitaIva.Text.Trim();
                if (scritta.Length > 0) return scritta;
            }
            return Aruba.PartitaIvaNota;
        }

        /// <summary>
        /// Bold left-column caption used by every grid, vertically centred in a 30-pixel row.
        /// </summary>
        private static Label EtichettaCampo(string testo)
        {
            return new Label
            {
                Text = testo,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Height = 30,
                Margin = new Padding(4, 6, 4, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.75f, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Standard monospaced input box used in the field column of every grid.
        /// </summary>
        private static TextBox CampoTesto()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 4, 4, 4),
                BackColor = Color.White,
                Font = new Font("Consolas", 10f)
            };
        }

        // Pulsante della barra superiore, su sfondo blu: bianco con etichetta blu.
        private static void StileHeader(Button b)
        {
            // Fixed 168 by 40 size and a larger font than StilePulsante, for the header button
            // only.
            b.Width = 168;
            b.Height = 40;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.White;
            b.FlatAppearance.BorderSize = 1;
            b.BackColor = Color.White;
            b.ForeColor = ColAccent;
            b.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Flat white button whose border and text take the given colour; callers set the size
        /// themselves.
        /// </summary>
        private static void StilePulsante(Button b, Color colore)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = colore;
            b.FlatAppearance.BorderSize = 1;
            b.BackColor = Color.White;
            b.ForeColor = colore;
            b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
        }

        private void SegnalaCred(string testo, Color colore, Color pallino)
        {
            // Writes the credentials result text and dot colour, with null checks for calls made
            // before the tab exists.
            if (lblEsitoCred != null) { lblEsitoCred.Text = testo; lblEsitoCred.ForeColor = colore; }
            if (dotCred != null) dotCred.ForeColor = pallino;
        }

        private void CaricaCredenziali()
        {
            // Le credenziali fornite dal gestionale prevalgono su quelle salvate in locale.
            if (gestionale.Valido)
            {
                // Valid gestionale credentials take priority and skip the saved file entirely.
                txtIdUtente.Text = gestionale.IdUtente;
                txtPassword.Text = gestionale.Password;
                SegnalaCred("Credenziali fornite dal gestionale (TurboFatture.txt): premere Verifica per provarle.",
                            ColTestoTenue, ColDotUnknown);
                Log("Credenziali lette da " + Credenziali.PercorsoFileEsterno + " per l'utente " + gestionale.IdUtente + ".");
                return;
            }
            // An unusable gestionale file is logged even when saved credentials are found next.
            if (gestionale.Errore != null)
                Log("ATTENZIONE: TurboFatture.txt presente ma non utilizzabile (" + gestionale.Errore + ").");

            string id;
            string pwd;
            string problema;
            // Carica returns true with both values when the saved file can be read. When it
            // returns false, a non-null problema means a file exists but could not be used.
            if (Credenziali.Carica(out id, out pwd, out problema))
            {
                txtIdUtente.Text = id;
                txtPassword.Text = pwd;
                SegnalaCred("Credenziali lette da " + Credenziali.Percorso + ": premere Verifica per provarle.",
                            ColTestoTenue, ColDotUnknown);
                Log("Credenziali salvate trovate per l'utente " + id + ".");
            }
            else if (problema != null)
            {
                // The saved file exists but this Windows account cannot decrypt it, so the fields
                // stay empty and the dot turns red.
                SegnalaCred("Credenziali salvate non leggibili da questo account Windows (" + problema + "): reinserirle.",
                            Color.Firebrick, ColDotOff);
                Log("ATTENZIONE: il file delle credenziali non e' decifrabile da questo account.");
            }
            else if (gestionale.Errore != null)
            {
                SegnalaCred("TurboFatture.txt presente ma non utilizzabile (" + gestionale.Errore + "): inserire le credenziali a mano.",
                            ColRestore, ColDotHalf);
            }
            else
                SegnalaCred("Nessuna credenziale salvata: inserire ID utente e password.", ColTestoTenue, ColDotUnknown);
        }

        /// <summary>
        /// Saves the trimmed ID and the password as typed. With avvisa false the save is silent, as
        /// after a successful verification, but a failure is still reported. Returns whether the
        /// save succeeded.
        /// </summary>
        private bool SalvaCredenziali(bool avvisa)
        {
            string id = txtIdUtente.Text.Trim();
            string pwd = txtPassword.Text;
            if (id.Length == 0 || pwd.Length == 0)
            {
                SegnalaCred("Compilare sia l'ID utente sia la password.", ColDotHalf, ColDotHalf);
                return false;
            }
            try
            {
                Credenziali.Salva(id, pwd);
                if (avvisa)
                {
                    // Passing the dot's own current colour leaves the dot unchanged, so a green
                    // verification result stays green.
                    SegnalaCred("Credenziali salvate, cifrate, in " + Credenziali.Percorso, ColDotOn, dotCred.ForeColor);
                    Log("Credenziali salvate per l'utente " + id + " in " + Credenziali.Percorso);
                }
                return true;
            }
            catch (Exception e)
            {
                SegnalaCred("Salvataggio non riuscito: " + e.Message, Color.Firebrick, ColDotOff);
                Log("Salvataggio delle credenziali NON riuscito: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the saved file and forgets the token; the text boxes
        /// keep their values.
        /// </summary>
        private void DimenticaCredenziali()
        {
            if (!Ask("Cancellare le credenziali salvate su questo server?\r\n" +
                "I campi qui sopra restano compilati finche' non si chiude l'applicazione.", "Dimentica credenziali"))
                return;
            Credenziali.Elimina();
            Aruba.ScordaToken();
            SegnalaCred("Credenziali cancellate dal server.", ColTestoTenue, ColDotUnknown);
            Log("Credenziali cancellate: " + Credenziali.Percorso);
        }

        /// <summary>
        /// Checks the ID and password against the HUB on a background thread, unless a token for
        /// them is still valid. A successful check also saves them silently.
        /// </summary>
        private void VerificaCredenziali()
        {
            string id = txtIdUtente.Text.Trim();
            string pwd = txtPassword.Text;
            if (id.Length == 0 || pwd.Length == 0)
            {
                SegnalaCred("Compilare sia l'ID utente sia la password.", ColDotHalf, ColDotHalf);
                return;
            }

            // Se per queste credenziali c'e' gia' un token valido, niente richiesta all'HUB.
            if (Aruba.TokenValido(id, pwd))
            {
                // Durata turns the token's remaining seconds into readable text for the status
                // row.
                SegnalaCred("Credenziali gia' verificate: token valido ancora per " + Durata(Aruba.SecondiResidui) + ".",
                            ColDotOn, ColDotOn);
                Log("Token gia' presente in memoria: nessuna nuova richiesta all'HUB.");
                return;
            }

            SetBusy(true, "verifica delle credenziali");
            SegnalaCred("Verifica in corso...", ColDotHalf, ColDotHalf);
            Log("");
            Log("=== Verifica delle credenziali sull'HUB Aruba ===");

            Thread t = new Thread(delegate ()
            {
                Aruba.Esito esito;
                // An exception becomes a failed Esito, so the result handler still runs and
                // SetBusy(false) is reached.
                try { esito = Aruba.Autentica(id, pwd, Log); }
                catch (Exception e)
                {
                    esito = new Aruba.Esito();
                    esito.Ok = false;
                    esito.Messaggio = "Verifica non riuscita: " + e.Message;
                }

                BeginInvoke(new Action(delegate
                {
                    // Three outcomes. Accepted turns green and saves the credentials. Temporary
                    // turns orange and suggests retrying. Rejected turns red.
                    if (esito.Ok)
                    {
                        SegnalaCred(esito.Messaggio, ColDotOn, ColDotOn);
                        tip.SetToolTip(dotCred, "Credenziali accettate dall'HUB.");
                        SalvaCredenziali(false);
                        Log("=== Verifica completata: credenziali valide ===");
                    }
                    else if (esito.Temporaneo)
                    {
                        SegnalaCred(esito.Messaggio, ColRestore, ColDotHalf);
                        tip.SetToolTip(dotCred, "Verifica rimandata: riprovare tra poco.");
                        Log("=== Verifica rimandata: " + esito.Messaggio + " ===");
                    }
                    else
                    {
                        SegnalaCred(esito.Messaggio, Color.Firebrick, ColDotOff);
                        tip.SetToolTip(dotCred, "Credenziali rifiutate dall'HUB.");
                        Log("=== Verifica NON riuscita: " + esito.Messaggio + " ===");
                    }
                    SetBusy(false, "");
                }));
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // ===== Operazioni comuni =====

        private void Log(string text)
        {
            // Also called from worker threads. Off the UI thread it reposts itself with
            // BeginInvoke and returns, so both the text box line and the file line are written
            // once, on the UI thread, in posting order.
            if (txtLog.InvokeRequired) { txtLog.BeginInvoke(new Action<string>(Log), text); return; }
            txtLog.AppendText(text + Environment.NewLine);
            // Moves the caret to the end and scrolls there, so the newest line stays visible.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
            Sys.AppendLogFile(text);
        }

        /// <summary>
        /// Created in BuildUi; SetBusy enables and disables it together with the tab buttons.
        /// </summary>
        private Button btnVerificaHeader;

        /// <summary>
        /// Disables the buttons that start operations or saves while one runs, so a new one cannot
        /// be started from them before the first ends. It also shows what is running next to the
        /// log. The null checks cover buttons that have not been built yet.
        /// </summary>
        private void SetBusy(bool busy, string what)
        {
            if (btnVerifica != null) btnVerifica.Enabled = !busy;
            if (btnSalva != null) btnSalva.Enabled = !busy;
            if (btnVerificaHeader != null) btnVerificaHeader.Enabled = !busy;
            if (btnDownload != null) btnDownload.Enabled = !busy;
            if (btnAcquisisci != null) btnAcquisisci.Enabled = !busy;
            if (btnSalvaParametri != null) btnSalvaParametri.Enabled = !busy;
            lblBusy.Text = busy ? "Operazione in corso: " + what : "";
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        /// <summary>
        /// Opens the footer or collapses it down to its button strip. The text box keeps receiving
        /// lines while hidden.
        /// </summary>
        private void SetLogVisible(bool visible)
        {
            logVisibile = visible;
            txtLog.Visible = visible;
            lblLogTitle.Visible = visible;
            footerPanel.Height = visible ? FooterAperto : FooterChiuso;
            btnToggleLog.Text = visible ? "Nascondi registro" : "Mostra registro";
        }

        /// <summary>
        /// Readable duration. Under 90 seconds it stays in seconds (75 gives "75 secondi"). Under
        /// 90 minutes it is whole minutes (600 gives "10 minuti", 5399 gives "89 minuti"). From
        /// there on it is whole hours (5400 gives "1 ore").
        /// </summary>
        private static string Durata(int secondi)
        {
            if (secondi < 90) return secondi + " secondi";
            int m = secondi / 60;
            if (m < 90) return m + " minuti";
            return (m / 60) + " ore";
        }

        /// <summary>
        /// Yes/No question owned by this form; returns true only for Yes.
        /// </summary>
        private bool Ask(string text, string caption)
        {
            return MessageBox.Show(this, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
