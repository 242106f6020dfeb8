/*
 * Builds and drives the main window of a Windows Forms client with three jobs: downloading invoice
 * XML from the HUB into a local folder, sending the .xml files found in CartellaFattureEmesse to
 * the SdI one at a time, and holding the HUB credentials. The constructor builds three tabs and a
 * collapsible log footer, then loads credentials and download presets from
 * fatturazioneprofessionisti.txt through Credenziali. Network work runs on background threads.
 * Each thread works on copies of field values taken on the UI thread, and reports back only
 * through Chiama and Log, which both hand their work to the UI thread. The flags invioInCorso,
 * scaricoInCorso and verificaInCorso, with SetBusy disabling the action buttons, keep a second
 * operation from starting while one is running. Each tab reports its state through a status label
 * and a coloured dot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TurboProfessionisti
{
    public class MainForm : Form
    {
        /// <summary>
        /// Footer heights in pixels. FooterAperto shows the log text box. FooterChiuso leaves room
        /// only for the 34-pixel button bar plus padding. SetLogVisible switches between the two,
        /// and CostruisciInvio also uses FooterAperto as the height of the INVIO tab's upper panel.
        /// </summary>
        private const int FooterAperto = 240;
        private const int FooterChiuso = 50;

        /// <summary>
        /// Indexes into the items of cmbCriterio, in the order CostruisciDownload adds them: 0 is
        /// "Per data fattura" and 1 is "Per data ricezione". Reordering those items means changing
        /// these values too.
        /// </summary>
        private const int CriterioDataFattura = 0;
        private const int CriterioDataRicezione = 1;

        private TabControl tabs;
        private TabPage pagDownload, pagInvio, pagParametri;

        private Button btnVerificaHeader;

        private RadioButton radEmesse, radRicevute;
        private ComboBox cmbCriterio;
        private DateTimePicker dtpDa, dtpA;
        private Button btnDownload, btnApriDestinazione;
        private Label dotDown, lblEsitoDown, lblDestinazione;

        private ListView lstFatture;
        private RadioButton radVistaFile, radVistaCliente;
        private Button btnTrasmetti, btnAggiorna, btnSvuota, btnTrasmesse;
        private Label dotInvio, lblEsitoInvio, lblCartella;

        /// <summary>
        /// Folder whose .xml files the INVIO tab lists and transmits, and root of the archive for
        /// accepted invoices. These are public static, so most code reads them at the moment of
        /// use. The intro and tooltip texts built in CostruisciInvio, however, keep the values
        /// present at construction.
        /// </summary>
        public static string CartellaFattureEmesse = @"C:\Rentator\FattureEmesse";
        public static string CartellaFattureAttive = @"C:\Rentator\FattureAttive";
        /// <summary>
        /// Guards for the three background operations. Each flag is set on the UI thread before its
        /// worker starts, and cleared inside the Chiama callback that ends the worker. UI handlers
        /// read them only on the UI thread, so they need no locking.
        /// </summary>
        private bool invioInCorso;
        private bool scaricoInCorso;
        private bool verificaInCorso;

        private TextBox txtDatabase, txtIdUtente, txtPassword;
        private CheckBox chkMostra;
        private Button btnRileggi;
        private Label dotParam, lblEsitoParam;

        private Panel footerPanel;
        private Label lblLogTitle;
        private TextBox txtLog;
        private Button btnToggleLog;
        private Label lblBusy;
        private bool logVisibile;

        // Colori
        private static readonly Color ColAccent = Color.FromArgb(0, 90, 158);
        private static readonly Color ColRestore = Color.FromArgb(140, 90, 0);
        private static readonly Color ColBg = Color.FromArgb(245, 247, 250);

        /// <summary>
        /// Status dot colours shared by the three tabs: green for success, red for a rejection or
        /// failure, amber for work in progress or something needing attention, grey when nothing
        /// has been decided yet.
        /// </summary>
        private static readonly Color ColDotOn = Color.FromArgb(0, 150, 62);
        private static readonly Color ColDotOff = Color.FromArgb(200, 45, 45);
        private static readonly Color ColDotHalf = Color.FromArgb(224, 152, 0);
        private static readonly Color ColDotUnknown = Color.FromArgb(196, 200, 205);

        private static readonly Color ColTestoNota = Color.FromArgb(60, 60, 60);
        private static readonly Color ColTestoTenue = Color.FromArgb(110, 110, 110);

        /// <summary>
        /// A single ToolTip serves every control. MostraEsitoVerifica rewrites the tooltip on
        /// dotParam after each verification so it matches the dot colour.
        /// </summary>
        private readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// The order here matters. BuildUi must run before any Log call, because Log writes into
        /// txtLog. It must also run before CaricaCredenziali, which fills the text boxes and may
        /// change the radio buttons, the criterion and the dates. The first line is written with
        /// Sys.AppendLogFile directly, so it reaches the file but not the on-screen log.
        /// </summary>
        public MainForm()
        {
            this.Text = "Fatture elettroniche - HUB Fatturazione Professionisti";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(1120, 812);
            this.MinimumSize = new Size(1000, 660);
            this.BackColor = ColBg;
            this.Font = new Font("Segoe UI", 9.75f);
            // ExtractAssociatedIcon throws for a path it cannot use. The fallback is the stock
            // application icon, and a failure there is ignored too, so the window still opens.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { try { this.Icon = SystemIcons.Application; } catch { } }
            BuildUi();

            Sys.AppendLogFile("=== Avvio Fatturazione Professionisti ===");
            Log("Fatture elettroniche tramite l'HUB Fatturazione Professionisti.");
            Log("Utente: " + Environment.UserDomainName + "\\" + Environment.UserName + "   Computer: " + Environment.MachineName);
            Log("Log su file: " + Sys.LogFile);
            Log("Cartella delle fatture da trasmettere: " + CartellaFattureEmesse);
            // false marks the startup load. Presets may switch the selected tab, and a missing
            // file is logged with the shorter startup message.
            CaricaCredenziali(false);
            Log(new string('-', 90));
        }

        // ============================================================
        // COSTRUZIONE INTERFACCIA
        // ============================================================

        private void BuildUi()
        {
            // Blue header strip holding the window title, a subtitle and, docked to the right, a
            // panel with the VERIFICA button.
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 74;
            header.BackColor = ColAccent;

            Label lblTitle = new Label();
            // Copies this.Text, so the window title must already be set when BuildUi runs, as the
            // constructor does.
            lblTitle.Text = this.Text;
            lblTitle.ForeColor = Color.White;
            lblTitle.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(18, 12);
            Label lblSub = new Label();
            lblSub.Text = "Scarico delle fatture ricevute ed emesse e trasmissione allo SdI.";
            lblSub.ForeColor = Color.FromArgb(215, 232, 245);
            lblSub.AutoSize = true;
            lblSub.Location = new Point(21, 45);

            Panel boxStrumenti = new Panel();
            boxStrumenti.Dock = DockStyle.Right;
            boxStrumenti.Width = 200;
            boxStrumenti.BackColor = ColAccent;

            this.btnVerificaHeader = new Button();
            this.btnVerificaHeader.Text = "V E R I F I C A";
            this.btnVerificaHeader.Location = new Point(16, 17);
            StileHeader(this.btnVerificaHeader);
            // VerificaCredenziali moves to the Parametri tab before doing anything else, because
            // its result is shown there.
            this.btnVerificaHeader.Click += delegate { VerificaCredenziali(); };
            this.tip.SetToolTip(this.btnVerificaHeader,
                "Prova le credenziali contro l'HUB, senza scaricare ne' inviare nulla.\r\nPallino verde = credenziali accettate   rosso = rifiutate\r\nambra = campi incompleti, oppure HUB irraggiungibile");

            boxStrumenti.Controls.Add(this.btnVerificaHeader);
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);
            header.Controls.Add(boxStrumenti);

            // Created at full height. SetLogVisible(false) at the end of BuildUi collapses it, so
            // the log starts hidden while Log keeps writing every line to the file.
            footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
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

            Panel footBar = new Panel();
            footBar.Dock = DockStyle.Bottom;
            footBar.Height = 34;

            // SetBusy writes the running operation's name here and clears it at the end.
            // AutoEllipsis trims the text when the bar is narrow.
            lblBusy = new Label();
            lblBusy.Text = "";
            lblBusy.Dock = DockStyle.Fill;
            lblBusy.AutoEllipsis = true;
            lblBusy.TextAlign = ContentAlignment.MiddleLeft;
            lblBusy.ForeColor = Color.FromArgb(180, 95, 0);
            lblBusy.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);

            Button btnCartella = new Button();
            btnCartella.Text = "Apri cartella dati";
            btnCartella.Width = 150;
            btnCartella.Height = 28;
            btnCartella.Dock = DockStyle.Right;
            btnCartella.Click += delegate
            {
                // The path is quoted so that a folder name with spaces reaches explorer.exe as one
                // argument.
                try { Process.Start("explorer.exe", "\"" + Sys.DataDir + "\""); }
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
            this.tip.SetToolTip(btnToggleLog,
                "Mostra o nasconde il dettaglio delle operazioni.\r\nAnche da nascosto il registro continua a essere scritto sul file di log.");

            // Right-docked controls are placed starting from the last one added. Reading from the
            // right edge, the order is Pulisci registro, Apri cartella dati, then the toggle
            // button; lblBusy fills the remaining width.
            footBar.Controls.Add(lblBusy);
            footBar.Controls.Add(btnToggleLog);
            footBar.Controls.Add(btnCartella);
            footBar.Controls.Add(btnClear);

            footerPanel.Controls.Add(txtLog);
            footerPanel.Controls.Add(footBar);
            footerPanel.Controls.Add(lblLogTitle);

            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Padding = new Point(16, 5);

            pagDownload = NuovaScheda("DOWNLOAD Fatture");
            pagDownload.Controls.Add(CostruisciDownload());

            pagInvio = NuovaScheda("INVIO Fatture");
            pagInvio.Controls.Add(CostruisciInvio());

            pagParametri = NuovaScheda("Parametri");
            pagParametri.Controls.Add(CostruisciParametri());

            tabs.TabPages.Add(pagDownload);
            tabs.TabPages.Add(pagInvio);
            tabs.TabPages.Add(pagParametri);
            // Entering the INVIO tab rescans the folder without logging, so the list shows files
            // added or removed while another tab was open. AggiornaElencoInvio ignores the call
            // while a transmission is running.
            tabs.SelectedIndexChanged += delegate
            {
                if (tabs.SelectedTab == pagInvio) AggiornaElencoInvio(false);
            };
            // Parametri is the starting tab. A preset read by CaricaCredenziali at startup may
            // then move to DOWNLOAD or INVIO through VaiA.
            tabs.SelectedTab = pagParametri;

            // Docked controls are laid out starting from the last one added. Adding tabs, then
            // footerPanel, then header gives the header the top strip, the footer the bottom
            // strip, and the tab control the space between them. The same rule orders the footer's
            // title, bar and log box.
            this.Controls.Add(tabs);
            this.Controls.Add(footerPanel);
            this.Controls.Add(header);
            SetLogVisible(false);
        }

        /// <summary>
        /// Fills the list when the window appears on the INVIO tab with no rows yet, for example
        /// because a startup preset chose that tab while the form was still being built. The null
        /// checks cover a form shown before the tabs exist.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (tabs != null && tabs.SelectedTab == pagInvio && lstFatture != null && lstFatture.Items.Count == 0)
                AggiornaElencoInvio(false);
        }

        /// <summary>
        /// Ignores a null page or one the tab control does not contain, so callers can pass any of
        /// the page fields without checking first.
        /// </summary>
        private void VaiA(TabPage scheda)
        {
            if (scheda != null && tabs.TabPages.Contains(scheda)) tabs.SelectedTab = scheda;
        }

        /// <summary>
        /// UseVisualStyleBackColor is turned off so that the page actually shows ColBg as its
        /// background.
        /// </summary>
        private static TabPage NuovaScheda(string titolo)
        {
            return new TabPage(titolo) { UseVisualStyleBackColor = false, BackColor = ColBg };
        }

        /// <summary>
        /// Builds a framed card with a title and a text. The border panel has a grey back colour
        /// and a 1-pixel padding, so the grey shows only as a thin frame around the white inner
        /// panel. The text label is added before the title because the title, added last, takes the
        /// top strip first and the text fills what remains.
        /// </summary>
        private static Panel Segnaposto(string titolo, string testo)
        {
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            Panel border = new Panel();
            border.Dock = DockStyle.Top;
            border.Height = 250;
            border.Padding = new Padding(1);
            border.BackColor = Color.FromArgb(214, 219, 225);

            Panel inner = new Panel();
            inner.Dock = DockStyle.Fill;
            inner.Padding = new Padding(18, 14, 18, 14);
            inner.BackColor = Color.White;

            Label lblTitolo = new Label();
            lblTitolo.Text = titolo;
            lblTitolo.Dock = DockStyle.Top;
            lblTitolo.Height = 32;
            lblTitolo.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblTitolo.ForeColor = ColAccent;

            Label lblTesto = new Label();
            lblTesto.Text = testo;
            lblTesto.Dock = DockStyle.Fill;
            lblTesto.ForeColor = ColTestoNota;

            inner.Controls.Add(lblTesto);
            inner.Controls.Add(lblTitolo);
            border.Controls.Add(inner);
            outer.Controls.Add(border);
            return outer;
        }

        // ============================================================
        // SCHEDA DOWNLOAD: scarico delle fatture in XML
        // ============================================================

        private Panel CostruisciDownload()
        {
            // Three-column grid: labels 150 pixels wide, inputs 430 pixels, and a last column
            // taking the rest. Full-width rows span all three columns. r is the next free row and
            // advances after each row is added.
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            TableLayoutPanel t = new TableLayoutPanel();
            t.Dock = DockStyle.Top;
            t.AutoSize = true;
            t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.ColumnCount = 3;
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int r = 0;

            Label intro = new Label();
            intro.Text = "Scarica le fatture dall'HUB e le deposita gia' pronte per la registrazione: XML semplici, senza firma e senza allegati.";
            intro.AutoSize = false;
            intro.Dock = DockStyle.Fill;
            intro.Height = 40;
            intro.Margin = new Padding(4, 0, 4, 10);
            intro.ForeColor = ColTestoNota;
            t.Controls.Add(intro, 0, r);
            t.SetColumnSpan(intro, 3);
            r++;

            t.Controls.Add(EtichettaCampo("Tipo di fatture"), 0, r);
            Panel boxTipo = new Panel();
            boxTipo.Dock = DockStyle.Fill;
            boxTipo.Height = 30;
            boxTipo.Margin = new Padding(4, 4, 4, 4);
            // Both radio buttons call AggiornaScelte when they change. Checking radRicevute below,
            // while radEmesse is still unchecked and before radRicevute's own handler exists,
            // raises no call. The AggiornaScelte at the end of this method sets the initial state.
            radEmesse = new RadioButton();
            radEmesse.Text = "Fatture emesse";
            radEmesse.AutoSize = true;
            radEmesse.Location = new Point(0, 5);
            radEmesse.CheckedChanged += delegate { AggiornaScelte(); };
            boxTipo.Controls.Add(radEmesse);
            radRicevute = new RadioButton();
            radRicevute.Text = "Fatture ricevute";
            radRicevute.AutoSize = true;
            radRicevute.Location = new Point(160, 5);
            radRicevute.Checked = true;
            radRicevute.CheckedChanged += delegate { AggiornaScelte(); };
            boxTipo.Controls.Add(radRicevute);
            t.Controls.Add(boxTipo, 1, r);
            r++;

            t.Controls.Add(EtichettaCampo("Criterio di ricerca"), 0, r);
            cmbCriterio = new ComboBox();
            cmbCriterio.Dock = DockStyle.Fill;
            cmbCriterio.Margin = new Padding(4, 4, 4, 4);
            cmbCriterio.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCriterio.BackColor = Color.White;
            cmbCriterio.Items.Add("Per data fattura");
            cmbCriterio.Items.Add("Per data ricezione");
            // Set before the SelectedIndexChanged handler is attached, so no destination refresh
            // runs while lblDestinazione does not exist yet.
            cmbCriterio.SelectedIndex = CriterioDataRicezione;   // il default del portale
            cmbCriterio.SelectedIndexChanged += delegate { AggiornaDestinazione(); };
            this.tip.SetToolTip(cmbCriterio,
                "Per data fattura: conta la data del documento.\r\n" +
                "Per data ricezione: conta il giorno in cui lo SdI ha consegnato la fattura.\r\n" +
                "Sulle fatture emesse vale sempre la data fattura.");
            t.Controls.Add(cmbCriterio, 1, r);
            r++;

            t.Controls.Add(EtichettaCampo("Data iniziale"), 0, r);
            dtpDa = CampoData();
            // The default period runs from the first day of the current month through today. On
            // the 17th of a month, for instance, the range is the 1st to the 17th. The handlers
            // are attached after the values are set, so these defaults trigger no refresh.
            dtpDa.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtpDa.ValueChanged += delegate { AggiornaDestinazione(); };
            t.Controls.Add(dtpDa, 1, r);
            r++;

            t.Controls.Add(EtichettaCampo("Data finale"), 0, r);
            dtpA = CampoData();
            dtpA.Value = DateTime.Today;
            dtpA.ValueChanged += delegate { AggiornaDestinazione(); };
            t.Controls.Add(dtpA, 1, r);
            r++;

            // Pulsanti di trasferimento
            Panel trasf = new Panel();
            trasf.Dock = DockStyle.Fill;
            trasf.Height = 52;
            trasf.Margin = new Padding(4, 12, 4, 6);
            // Clicking starts EseguiDownload. SetBusy disables this button for the whole download,
            // and during any other running operation.
            btnDownload = new Button();
            btnDownload.Text = "D O W N L O A D";
            btnDownload.Width = 230;
            btnDownload.Height = 40;
            btnDownload.Location = new Point(0, 6);
            StilePulsante(btnDownload, ColAccent);
            btnDownload.Click += delegate { EseguiDownload(); };
            this.tip.SetToolTip(btnDownload, "Scarica le fatture del periodo e le salva come XML nella cartella indicata qui sotto.");
            trasf.Controls.Add(btnDownload);
            btnApriDestinazione = new Button();
            btnApriDestinazione.Text = "Apri cartella";
            btnApriDestinazione.Width = 170;
            btnApriDestinazione.Height = 40;
            btnApriDestinazione.Location = new Point(244, 6);
            StilePulsante(btnApriDestinazione, ColAccent);
            btnApriDestinazione.Click += delegate { ApriCartellaDestinazione(); };
            trasf.Controls.Add(btnApriDestinazione);
            t.Controls.Add(trasf, 0, r);
            t.SetColumnSpan(trasf, 3);
            r++;

            Panel boxEsito = new Panel();
            boxEsito.Dock = DockStyle.Fill;
            boxEsito.Height = 34;
            boxEsito.Margin = new Padding(4, 6, 4, 0);
            // The dot is one character whose ForeColor carries the state. SegnalaDownload
            // recolours it together with the text next to it.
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
            boxEsito.Controls.Add(lblEsitoDown);
            boxEsito.Controls.Add(dotDown);
            t.Controls.Add(boxEsito, 0, r);
            t.SetColumnSpan(boxEsito, 3);
            r++;

            // Two-line label whose text comes from AggiornaDestinazione: the folder on the first
            // line and where it comes from on the second.
            lblDestinazione = new Label();
            lblDestinazione.AutoSize = false;
            lblDestinazione.Dock = DockStyle.Fill;
            lblDestinazione.Height = 40;
            lblDestinazione.Margin = new Padding(4, 4, 4, 0);
            lblDestinazione.ForeColor = ColTestoTenue;
            t.Controls.Add(lblDestinazione, 0, r);
            t.SetColumnSpan(lblDestinazione, 3);

            outer.Controls.Add(t);
            // Applies the starting radio state. With ricevute checked the criterion stays enabled,
            // and the destination label gets its first text.
            AggiornaScelte();
            return outer;
        }

        /// <summary>
        /// Stores the download folder given by the file in Documenti.CartellaConfigurata, whatever
        /// value the file supplied, then refreshes the destination label. The label's wording
        /// depends on Documenti.DestinazioneDaFile. A null argument leaves everything unchanged.
        /// </summary>
        private void ApplicaCartellaScarico(Credenziali.DaFile d)
        {
            if (d == null) return;
            if (d.CartellaNonCapita != null)
                Log("La riga 9 di fatturazioneprofessionisti.txt non indica una cartella (" + d.CartellaNonCapita +
                    "): le fatture restano nei Download.");
            Documenti.CartellaConfigurata = d.CartellaDownload;
            AggiornaDestinazione();
        }

        /// Il file puo' portare anche la scheda, il tipo, l'anno, il mese e il criterio da impostare.
        /// La scheda viene scelta solo all'avvio, non quando il file viene riletto.
        private void ApplicaPreimpostazioni(Credenziali.DaFile d, bool avvio)
        {
            // Only the values the file actually sets take effect. Tab, Download and Criterio are
            // compared with 1 or 2, and any other number leaves the control as it is. fatte
            // collects a short Italian description of each applied choice, so the log gets one
            // summary line.
            if (d == null || !d.HaPreimpostazioni) return;
            List<string> fatte = new List<string>();

            if (avvio)
            {
                // Tab 1 opens DOWNLOAD and 2 opens INVIO. This happens only at startup, so a
                // reread of the file never moves the user away from the current tab.
                if (d.Tab == 1) { VaiA(pagDownload); fatte.Add("si apre sul DOWNLOAD"); }
                else if (d.Tab == 2) { VaiA(pagInvio); fatte.Add("si apre sull'INVIO"); }
            }

            // Checking radEmesse fires AggiornaScelte straight away, which forces data fattura and
            // disables the criterion combo.
            if (d.Download == 1) { radEmesse.Checked = true; fatte.Add("fatture emesse"); }
            else if (d.Download == 2) { radRicevute.Checked = true; fatte.Add("fatture ricevute"); }

            if (d.Criterio == 1) { cmbCriterio.SelectedIndex = CriterioDataFattura; fatte.Add("per data fattura"); }
            else if (d.Criterio == 2) { cmbCriterio.SelectedIndex = CriterioDataRicezione; fatte.Add("per data ricezione"); }

            // ApplicaPeriodo returns null when neither the year nor the month is usable. In that
            // case the pickers keep their current dates and nothing is added to the summary.
            string intervallo = ApplicaPeriodo(d.Anno, d.Mese);
            if (intervallo != null) fatte.Add(intervallo);
            // Mentioned only in the summary. The folder itself was already applied by
            // ApplicaCartellaScarico before this method runs.
            if (d.CartellaDownload.Length > 0) fatte.Add("scarico in " + d.CartellaDownload);

            // Reapplies the emesse rule after the criterion may have been set above. Download 1
            // together with Criterio 2 therefore ends with the combo back on data fattura and
            // disabled.
            AggiornaScelte();
            if (fatte.Count > 0)
                Log("Download preimpostato dal gestionale: " + string.Join(", ", fatte.ToArray()) + ".");
        }

        /// <summary>
        /// Turns a year and a month from the file into a whole-period range on the two pickers.
        /// Year 2024 with month 2 gives 01/02/2024 to 29/02/2024, through DaysInMonth. Year 2023
        /// with month 0 gives the whole year, 01/01/2023 to 31/12/2023. Year 0 with month 3 gives
        /// March of the current year. When both are out of range the method returns null and
        /// changes nothing.
        /// </summary>
        private string ApplicaPeriodo(int anno, int mese)
        {
            bool annoOk = anno >= 1900 && anno <= 2999;
            bool meseOk = mese >= 1 && mese <= 12;
            if (!annoOk && !meseOk) return null;

            if (!annoOk) anno = DateTime.Today.Year;
            DateTime da, a;
            if (meseOk) { da = new DateTime(anno, mese, 1); a = new DateTime(anno, mese, DateTime.DaysInMonth(anno, mese)); }
            else { da = new DateTime(anno, 1, 1); a = new DateTime(anno, 12, 31); }

            // Each assignment fires ValueChanged, which refreshes the destination label. The two
            // dates can be out of order for a moment between the assignments. The range is checked
            // only when a download starts, so this has no effect.
            dtpDa.Value = da;
            dtpA.Value = a;
            return "dal " + da.ToString("dd/MM/yyyy") + " al " + a.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Only fatture ricevute can be searched by data ricezione. Choosing emesse forces index
        /// CriterioDataFattura and disables the combo. Going back to ricevute re-enables it but
        /// keeps data fattura until the user changes it. The null check covers calls raised while
        /// CostruisciDownload is still creating controls.
        /// </summary>
        private void AggiornaScelte()
        {
            if (cmbCriterio == null) return;
            if (radRicevute.Checked)
            {
                cmbCriterio.Enabled = true;
            }
            else
            {
                cmbCriterio.SelectedIndex = CriterioDataFattura;
                cmbCriterio.Enabled = false;
            }
            AggiornaDestinazione();
        }

        private void AggiornaDestinazione()
        {
            if (lblDestinazione == null) return;
            lblDestinazione.Text =
                "Cartella di destinazione: " + Documenti.Cartella() + "\r\n" +
                (Documenti.DestinazioneDaFile
                    ? "Indicata dalla riga 9 di fatturazioneprofessionisti.txt: i file ci finiscono"
                    : "E' la cartella Download di Windows: i file ci finiscono") +
                " tutti insieme, senza sottocartelle.";
        }

        /// <summary>
        /// Opens the destination folder in Explorer. A missing folder is not created here; it is
        /// only reported with a grey dot, because EseguiDownload creates it when it first writes
        /// there.
        /// </summary>
        private void ApriCartellaDestinazione()
        {
            string cartella = Documenti.Cartella();
            try
            {
                if (!Directory.Exists(cartella))
                {
                    SegnalaDownload("La cartella " + cartella + " non esiste ancora: verra' creata al primo scarico.",
                        ColTestoTenue, ColDotUnknown);
                    return;
                }
                Process.Start("explorer.exe", "\"" + cartella + "\"");
            }
            catch (Exception ex) { Log("Impossibile aprire la cartella: " + ex.Message); }
        }

        /// <summary>
        /// Sets the DOWNLOAD status text, its colour and the dot colour together. The null checks
        /// allow calls before the tab is built.
        /// </summary>
        private void SegnalaDownload(string testo, Color colore, Color pallino)
        {
            if (lblEsitoDown != null) { lblEsitoDown.Text = testo; lblEsitoDown.ForeColor = colore; }
            if (dotDown != null) dotDown.ForeColor = pallino;
        }

        /// <summary>
        /// Validates on the UI thread, then runs the HUB calls and file writes on a background
        /// thread. Checks run in this order: a download already running, missing credentials (which
        /// moves to Parametri), a reversed date range, and a destination folder that cannot be
        /// created. Each failure returns before any network call.
        /// </summary>
        private void EseguiDownload()
        {
            if (scaricoInCorso) return;
            string mancanti = CampiMancanti();
            if (mancanti.Length > 0)
            {
                VaiA(pagParametri);
                SegnalaParam("Credenziali incomplete: " + mancanti + ". L'HUB non risponderebbe.", ColRestore, ColDotHalf);
                Log("Scarico non avviato: " + mancanti + ".");
                return;
            }

            // .Date drops the time part, so a single-day range, with both dates equal, is
            // accepted.
            DateTime da = dtpDa.Value.Date;
            DateTime a = dtpA.Value.Date;
            if (da > a) { SegnalaDownload("La data iniziale viene dopo quella finale.", ColRestore, ColDotHalf); return; }

            string cartella = Documenti.Cartella();
            try
            {
                // Creating the folder here reports a path or permission problem once, before
                // anything is downloaded, instead of once per invoice inside Deposita.
                if (!Directory.Exists(cartella)) Directory.CreateDirectory(cartella);
            }
            catch (Exception ex)
            {
                SegnalaDownload("Non si riesce a usare " + cartella + ": " + ex.Message, ColRestore, ColDotHalf);
                Log("Scarico non avviato: cartella " + cartella + " non utilizzabile (" + ex.Message + ").");
                return;
            }

            // Values are copied from the controls now, because the worker thread must not read
            // WinForms controls. perRicezione can be true only for ricevute, matching the rule
            // that AggiornaScelte applies to the combo.
            bool ricevute = radRicevute.Checked;
            bool perRicezione = ricevute && cmbCriterio.SelectedIndex == CriterioDataRicezione;
            string db = txtDatabase.Text.Trim();
            string utente = txtIdUtente.Text.Trim();
            string password = txtPassword.Text;

            // From here on the flag and SetBusy keep the action buttons disabled until the Chiama
            // callback at the end of the worker clears them.
            scaricoInCorso = true;
            SetBusy(true, "scarico delle fatture");
            SegnalaDownload("Scarico in corso...", ColRestore, ColDotHalf);
            Log(new string('-', 90));
            Log("=== Scarico delle fatture " + (ricevute ? "ricevute" : "emesse") +
                " dal " + da.ToString("dd/MM/yyyy") + " al " + a.ToString("dd/MM/yyyy") +
                (perRicezione ? ", per data di ricezione ===" : ", per data fattura ==="));

            Thread t = new Thread(delegate()
            {
                string riepilogo;
                bool ok = false;
                int quante = 0, perse = 0;

                // Log is passed as the progress callback. Log can be called from this thread
                // because it hands itself over to the UI thread.
                Hub.Esito tok = Hub.AssicuraToken(db, utente, password, Log);
                if (!tok.Ok) riepilogo = tok.Messaggio;
                else
                {
                    Hub.Scarico scarico = Hub.Download(tok.Token, da, a, perRicezione, Log);
                    if (!scarico.Ok) riepilogo = scarico.Messaggio;
                    else
                    {
                        // The HUB answer carries both lists; only the one matching the chosen type
                        // is written to disk.
                        List<string> elenco = ricevute ? scarico.Ricevute : scarico.Inviate;
                        Log("  L'HUB ha risposto: " + scarico.Messaggio);
                        quante = Deposita(elenco, ricevute, out perse);
                        ok = true;
                        // Summary example: 5 written and 1 unreadable gives "5 fatture scritte, 1
                        // non leggibile". An empty list replaces the summary with the "Nessuna
                        // fattura" message but still counts as success, so the dot turns green.
                        riepilogo = quante + (quante == 1 ? " fattura scritta" : " fatture scritte");
                        if (perse > 0) riepilogo += ", " + perse + (perse == 1 ? " non leggibile" : " non leggibili");
                        if (elenco.Count == 0)
                            riepilogo = "Nessuna fattura " + (ricevute ? "ricevuta" : "emessa") + " nel periodo.";
                    }
                }

                // Every UI update goes through Chiama, which drops it if the window was closed
                // while the download was running.
                Chiama(delegate
                {
                    scaricoInCorso = false;
                    SetBusy(false, "");
                    if (ok)
                    {
                        // A success that left some documents unreadable shows amber text and an
                        // amber dot instead of green.
                        SegnalaDownload(riepilogo, perse > 0 ? ColRestore : ColTestoNota, perse > 0 ? ColDotHalf : ColDotOn);
                        Log("=== Scarico concluso: " + riepilogo + " ===");
                        if (quante > 0) Log("I file sono in " + Documenti.CartellaRadice + "\\<partita IVA>\\...");
                    }
                    else
                    {
                        SegnalaDownload(riepilogo, Color.Firebrick, ColDotOff);
                        Log("=== Scarico non riuscito: " + riepilogo + " ===");
                    }
                    Log(new string('-', 90));
                });
            });
            // A background thread does not keep the process alive after the window closes. The
            // same setup is used for the transmission and verification workers.
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// Scrive ogni fattura dell'elenco nella cartella di destinazione.
        private int Deposita(List<string> elenco, bool ricevute, out int saltate)
        {
            // Runs on the download worker and touches no controls, only Log. numero is the 1-based
            // position in the HUB list and also counts unreadable documents; it is passed to
            // Documenti.NomeFile. An exception on one document is logged and counted in saltate,
            // and the loop continues, so one bad XML does not stop the rest.
            saltate = 0;
            int fatte = 0, numero = 0;
            foreach (string xml in elenco)
            {
                numero++;
                try
                {
                    Documenti.Intestazione intestazione = Documenti.LeggiIntestazione(xml);
                    int allegati, firme;
                    byte[] bytes = Documenti.Ripulisci(xml, out allegati, out firme);
                    string cartella = Documenti.Cartella();
                    // Checked for every document, so a folder removed during the run is created
                    // again before the next write.
                    if (!Directory.Exists(cartella)) Directory.CreateDirectory(cartella);
                    string nome = Documenti.NomeFile(intestazione, ricevute, numero);
                    string percorso = Path.Combine(cartella, nome);
                    // File.WriteAllBytes replaces an existing file with the same name, so
                    // downloading the same period twice overwrites rather than duplicates when
                    // NomeFile gives the same name.
                    File.WriteAllBytes(percorso, bytes);
                    fatte++;
                    // The count of removed attachments and signatures is appended only when at
                    // least one of them was removed.
                    Log("  " + nome + (allegati > 0 || firme > 0
                        ? "   (tolti " + allegati + " allegati, " + firme + " firme)" : ""));
                }
                catch (Exception ex)
                {
                    Log("  Documento " + numero + ": non leggibile (" + ex.Message + ")");
                    saltate++;
                }
            }
            return fatte;
        }

        // ============================================================
        // SCHEDA INVIO FATTURE
        // ============================================================

        private Panel CostruisciInvio()
        {
            // Builds the INVIO tab. A fixed-height upper panel holds the intro, folder label,
            // button bar, view selector and status row; below it the ListView fills the rest. The
            // upper panel's children are added from the status row up to the intro, because the
            // last top-docked control added takes the highest position.
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.Padding = new Padding(16, 12, 16, 12);
            outer.BackColor = ColBg;

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = FooterAperto;
            top.BackColor = ColBg;

            Label intro = new Label();
            // Built once, so it shows the folder paths as they were when the tab was created.
            intro.Text = "Trasmette allo SdI le fatture trovate nella cartella qui sotto, una alla volta, " +
                "perche' l'HUB esegue su ciascuna i propri controlli prima di inoltrarla. Le credenziali " +
                "sono quelle della scheda Parametri.\r\nLe fatture accettate vengono spostate in " + CartellaFattureAttive +
                "\\<partita IVA>\\Trasmesse; quelle rifiutate restano qui, per essere corrette e ritentate.";
            intro.Dock = DockStyle.Top;
            intro.Height = 62;
            intro.ForeColor = ColTestoNota;

            lblCartella = new Label();
            lblCartella.Text = "Cartella: " + CartellaFattureEmesse;
            lblCartella.Dock = DockStyle.Top;
            lblCartella.Height = 26;
            lblCartella.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);

            // Riga pulsanti: trasmetti, aggiorna, apri cartella, svuota, fatture trasmesse
            Panel barra = new Panel();
            barra.Dock = DockStyle.Top;
            barra.Height = 56;
            // px is the running left edge. Each button starts after the previous one's width plus
            // a 10-pixel gap, which gives left edges of 0, 220, 375, 515 and 670.
            int px = 0;
            btnTrasmetti = new Button();
            btnTrasmetti.Text = "TRASMETTI ALLO SdI";
            btnTrasmetti.Width = 210;
            btnTrasmetti.Height = 40;
            btnTrasmetti.Location = new Point(px, 8);
            StileRiga(btnTrasmetti, ColAccent);
            btnTrasmetti.Click += delegate { EseguiTrasmissione(); };
            this.tip.SetToolTip(btnTrasmetti,
                "Invia all'HUB, una alla volta, tutte le fatture .xml della cartella.\r\n" +
                "Prima di partire vengono provate le credenziali e chiesta conferma:\r\n" +
                "l'invio allo SdI non si annulla.");
            barra.Controls.Add(btnTrasmetti);
            px += btnTrasmetti.Width + 10;

            btnAggiorna = new Button();
            btnAggiorna.Text = "Aggiorna elenco";
            btnAggiorna.Width = 145;
            btnAggiorna.Height = 40;
            btnAggiorna.Location = new Point(px, 8);
            StileRiga(btnAggiorna, ColAccent);
            btnAggiorna.Click += delegate { AggiornaElencoInvio(true); };
            barra.Controls.Add(btnAggiorna);
            px += btnAggiorna.Width + 10;

            Button btnApri = new Button();
            btnApri.Text = "Apri cartella";
            btnApri.Width = 130;
            btnApri.Height = 40;
            btnApri.Location = new Point(px, 8);
            StileRiga(btnApri, ColAccent);
            btnApri.Click += delegate { ApriCartella(CartellaFattureEmesse); };
            barra.Controls.Add(btnApri);
            px += btnApri.Width + 10;

            btnSvuota = new Button();
            btnSvuota.Text = "Svuota cartella";
            btnSvuota.Width = 145;
            btnSvuota.Height = 40;
            btnSvuota.Location = new Point(px, 8);
            // Uses the warning colour because it moves every file out of the folder, rejected
            // invoices included.
            StileRiga(btnSvuota, ColRestore);
            btnSvuota.Click += delegate { SvuotaCartella(); };
            this.tip.SetToolTip(btnSvuota,
                "Toglie tutti i file da " + CartellaFattureEmesse + ".\r\nVengono spostati nel cestino, non cancellati per sempre.");
            barra.Controls.Add(btnSvuota);
            px += btnSvuota.Width + 10;

            btnTrasmesse = new Button();
            btnTrasmesse.Text = "FATTURE TRASMESSE";
            btnTrasmesse.Width = 185;
            btnTrasmesse.Height = 40;
            btnTrasmesse.Location = new Point(px, 8);
            StileRiga(btnTrasmesse, ColAccent);
            btnTrasmesse.Click += delegate { ApriFattureTrasmesse(); };
            // Hub.MesiIndietro is read here only for the tooltip text. ApriFattureTrasmesse uses
            // the same value for the start of the range it opens.
            this.tip.SetToolTip(btnTrasmesse,
                "Apre nel browser l'elenco delle fatture emesse sul portale,\r\nnegli ultimi " +
                Hub.MesiIndietro + " mesi. Le credenziali dei Parametri\r\nviaggiano nell'indirizzo: non c'e' nessun accesso da fare.");
            barra.Controls.Add(btnTrasmesse);

            // Modo di visualizzazione dell'elenco
            Panel vista = new Panel();
            vista.Dock = DockStyle.Top;
            vista.Height = 30;
            Label lblVista = new Label();
            lblVista.Text = "Mostra:";
            lblVista.AutoSize = true;
            lblVista.Location = new Point(0, 6);
            lblVista.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            vista.Controls.Add(lblVista);
            radVistaFile = new RadioButton();
            radVistaFile.Text = "Nome del file";
            radVistaFile.AutoSize = true;
            radVistaFile.Location = new Point(62, 4);
            radVistaFile.Checked = true;
            // Each handler acts only for the button becoming checked. A view switch therefore
            // rebuilds the list once, not once for each of the two CheckedChanged events.
            radVistaFile.CheckedChanged += delegate { if (radVistaFile.Checked) CambiaVista(); };
            this.tip.SetToolTip(radVistaFile, "Elenca le fatture per nome del file.");
            vista.Controls.Add(radVistaFile);
            radVistaCliente = new RadioButton();
            radVistaCliente.Text = "Cliente e totale";
            radVistaCliente.AutoSize = true;
            radVistaCliente.Location = new Point(196, 4);
            radVistaCliente.CheckedChanged += delegate { if (radVistaCliente.Checked) CambiaVista(); };
            this.tip.SetToolTip(radVistaCliente,
                "Elenca le fatture per cliente, con il totale del documento.\r\n" +
                "Il totale resta vuoto quando la fattura non lo dichiara.");
            vista.Controls.Add(radVistaCliente);

            // Riga di stato dell'invio
            Panel boxEsito = new Panel();
            boxEsito.Dock = DockStyle.Top;
            boxEsito.Height = 34;
            dotInvio = new Label();
            dotInvio.Text = "●";
            dotInvio.AutoSize = false;
            dotInvio.Width = 26;
            dotInvio.Height = 30;
            dotInvio.Dock = DockStyle.Left;
            dotInvio.TextAlign = ContentAlignment.MiddleLeft;
            dotInvio.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            dotInvio.ForeColor = ColDotUnknown;
            lblEsitoInvio = new Label();
            lblEsitoInvio.AutoSize = false;
            lblEsitoInvio.Dock = DockStyle.Fill;
            lblEsitoInvio.TextAlign = ContentAlignment.MiddleLeft;
            lblEsitoInvio.ForeColor = ColTestoTenue;
            boxEsito.Controls.Add(lblEsitoInvio);
            boxEsito.Controls.Add(dotInvio);

            top.Controls.Add(boxEsito);
            top.Controls.Add(vista);
            top.Controls.Add(barra);
            top.Controls.Add(lblCartella);
            top.Controls.Add(intro);

            // Single-row selection. Each item's Tag holds its Fattura, which CambiaVista and the
            // transmission worker read back.
            lstFatture = new ListView();
            lstFatture.Dock = DockStyle.Fill;
            lstFatture.View = View.Details;
            lstFatture.FullRowSelect = true;
            lstFatture.GridLines = false;
            lstFatture.HideSelection = false;
            lstFatture.MultiSelect = false;
            lstFatture.BackColor = Color.White;
            // Columns must exist before rows are added. VistaCliente is false at this point
            // because radVistaFile starts checked, so the file-view columns are created.
            ImpostaColonne();

            outer.Controls.Add(lstFatture);
            outer.Controls.Add(top);
            return outer;
        }

        /// <summary>
        /// False until the INVIO controls exist, so the file view is the default.
        /// </summary>
        private bool VistaCliente
        {
            get { return radVistaCliente != null && radVistaCliente.Checked; }
        }

        /// Le colonne dipendono dalla vista: per cliente ci sta anche il totale
        /// e la colonna dell'esito e' piu' stretta.
        private void ImpostaColonne()
        {
            // Columns are cleared and added again, so every call must be followed by rebuilding
            // the rows with the matching number of cells, as CambiaVista does. In both views the
            // widths add up to 1000 pixels: 300+140+95+100+365 and 330+150+100+420.
            lstFatture.Columns.Clear();
            if (VistaCliente)
            {
                lstFatture.Columns.Add("Cliente", 300);
                lstFatture.Columns.Add("Numero", 140);
                lstFatture.Columns.Add("Data", 95);
                ColumnHeader h = lstFatture.Columns.Add("Totale", 100);
                h.TextAlign = HorizontalAlignment.Right;
                lstFatture.Columns.Add("Esito", 365);
            }
            else
            {
                lstFatture.Columns.Add("File", 330);
                lstFatture.Columns.Add("Numero", 150);
                lstFatture.Columns.Add("Data", 100);
                lstFatture.Columns.Add("Esito", 420);
            }
        }

        /// Aggiunge una fattura all'elenco, nella vista in corso.
        /// La colonna Esito resta per ultima.
        private void AggiungiRiga(Fattura f, string esito, Color colore)
        {
            // The first cell is the customer in the cliente view and the file name otherwise. An
            // empty customer or number shows a placeholder in brackets. Totale is added only in
            // the cliente view, so rows have four cells in the file view and five in the cliente
            // view.
            ListViewItem riga = new ListViewItem(VistaCliente
                ? (f.Cliente.Length > 0 ? f.Cliente : "(cliente non indicato)")
                : f.Nome);
            riga.SubItems.Add(f.Numero.Length > 0 ? f.Numero : "(senza numero)");
            riga.SubItems.Add(f.DataItaliana);
            if (VistaCliente) riga.SubItems.Add(f.TotaleItaliano);
            riga.SubItems.Add(esito);
            riga.ForeColor = colore;
            riga.ToolTipText = f.Percorso;
            // The Tag carries the Fattura, so the row can be rebuilt or transmitted without
            // reading the XML again.
            riga.Tag = f;
            lstFatture.Items.Add(riga);
        }

        /// Ridisegna l'elenco con la vista scelta, senza rileggere i file XML.
        /// Ogni riga tiene il colore e l'esito che aveva.
        private void CambiaVista()
        {
            // Copies each row's Fattura, last cell and colour before clearing, because the new
            // column layout needs rows with a different cell count. The last cell is read as index
            // Count - 1, which is Esito in either view. BeginUpdate and EndUpdate stop repainting
            // while the list is rebuilt.
            if (lstFatture == null) return;

            List<Fattura> fatture = new List<Fattura>();
            List<string> esiti = new List<string>();
            List<Color> colori = new List<Color>();
            foreach (ListViewItem riga in lstFatture.Items)
            {
                fatture.Add((Fattura)riga.Tag);
                esiti.Add(riga.SubItems[riga.SubItems.Count - 1].Text);
                colori.Add(riga.ForeColor);
            }

            lstFatture.BeginUpdate();
            ImpostaColonne();
            lstFatture.Items.Clear();
            for (int i = 0; i < fatture.Count; i++)
                AggiungiRiga(fatture[i], esiti[i], colori[i]);
            lstFatture.EndUpdate();
        }

        /// <summary>
        /// Sets the INVIO status text, its colour and the dot colour together; the null checks
        /// allow calls before the tab exists.
        /// </summary>
        private void SegnalaInvio(string testo, Color colore, Color pallino)
        {
            if (lblEsitoInvio != null) { lblEsitoInvio.Text = testo; lblEsitoInvio.ForeColor = colore; }
            if (dotInvio != null) dotInvio.ForeColor = pallino;
        }

        /// Riempie l'elenco leggendo intestazione e totale di ciascun XML, senza rete.
        private void AggiornaElencoInvio(bool richiesta)
        {
            // Refused while a transmission is running, because the worker is still updating the
            // existing rows. richiesta is true only from the Aggiorna button. Only then are
            // details logged and Log passed to Cartella.Elenco; automatic refreshes pass null and
            // stay quiet.
            if (invioInCorso) return;
            // The list is cleared before the folder check, so a missing folder leaves it empty
            // rather than showing stale rows.
            lstFatture.Items.Clear();

            if (!Directory.Exists(CartellaFattureEmesse))
            {
                SegnalaInvio("La cartella " + CartellaFattureEmesse + " non esiste.", ColRestore, ColDotHalf);
                if (richiesta) Log("Invio: la cartella " + CartellaFattureEmesse + " non esiste.");
                return;
            }

            List<Fattura> trovate = Cartella.Elenco(CartellaFattureEmesse, richiesta ? new Action<string>(Log) : null);
            // New rows start with an empty Esito cell and the list's default text colour, which
            // CambiaVista later keeps as it is.
            foreach (Fattura f in trovate) AggiungiRiga(f, "", lstFatture.ForeColor);

            if (trovate.Count == 0)
                SegnalaInvio("Nessun file .xml nella cartella: non c'e' nulla da trasmettere.", ColTestoTenue, ColDotUnknown);
            else
                SegnalaInvio(trovate.Count == 1 ? "1 fattura pronta da trasmettere." : trovate.Count + " fatture pronte da trasmettere.",
                    ColTestoNota, ColDotUnknown);
            if (richiesta) Log("Invio: trovate " + trovate.Count + " fatture in " + CartellaFattureEmesse + ".");
        }

        /// Trasmette le fatture una alla volta. Prima verifica le credenziali e chiede conferma,
        /// perche' quello che parte verso lo SdI non si riesce a fermare una volta inviato.
        private void EseguiTrasmissione()
        {
            // Refused while a transmission or a verification is running. Missing fields and
            // credentials rejected by the HUB both lead to AvvisaAccountMancante; only a temporary
            // HUB problem gets its own INVIO status. The callback runs on the UI thread after
            // verificaInCorso and the busy state are cleared, so TrasmettiDavvero can show its
            // dialog and start its own worker.
            if (invioInCorso || verificaInCorso) return;
            if (CampiMancanti().Length > 0) { AvvisaAccountMancante(); return; }

            ProvaCredenziali(delegate(Hub.Esito e)
            {
                MostraEsitoVerifica(e);
                if (e.Ok) TrasmettiDavvero();
                else if (e.Temporaneo)
                {
                    SegnalaInvio("Trasmissione non avviata: " + e.Messaggio + " Le credenziali non c'entrano: riprovare tra poco.",
                        ColRestore, ColDotHalf);
                    Log("Invio non avviato: HUB non raggiungibile.");
                }
                else AvvisaAccountMancante();
            });
        }

        /// L'invio vero e proprio, dopo che le credenziali sono state provate e l'utente ha detto si'.
        private void TrasmettiDavvero()
        {
            // Rescans the folder just before asking, so the count in the question and the rows
            // sent match the files present at this moment.
            AggiornaElencoInvio(false);
            if (lstFatture.Items.Count == 0)
            {
                Log("Invio non avviato: nessun file .xml in " + CartellaFattureEmesse + ".");
                return;
            }

            int quante = lstFatture.Items.Count;
            // Nothing is sent unless the user answers Yes. Each part of the question depends on
            // the count, as in "1 fattura" or "4 fatture".
            if (!Ask("Trasmettere allo SdI " + (quante == 1 ? "1 fattura" : quante + " fatture") + " da\r\n" +
                     CartellaFattureEmesse + " ?\r\n\r\nLe fatture partono una alla volta e l'invio non si annulla.\r\n" +
                     "Quelle accettate vengono spostate in\r\n" + CartellaFattureAttive + "\\<partita IVA>\\Trasmesse.",
                    "Trasmissione allo SdI"))
            {
                Log("Invio annullato dall'utente.");
                return;
            }

            string db = txtDatabase.Text.Trim();
            string utente = txtIdUtente.Text.Trim();
            string password = txtPassword.Text;
            // Rows are copied into a separate list so the worker iterates its own collection and
            // not lstFatture.Items. Cells are changed only through Riporta.
            List<ListViewItem> righe = new List<ListViewItem>();
            foreach (ListViewItem r in lstFatture.Items) righe.Add(r);

            invioInCorso = true;
            SetBusy(true, "trasmissione delle fatture");
            // Changing view would replace the rows the worker updates, so it waits for the end.
            radVistaFile.Enabled = radVistaCliente.Enabled = false;
            SegnalaInvio("Trasmissione in corso...", ColRestore, ColDotHalf);
            Log(new string('-', 90));
            Log("=== Trasmissione allo SdI: " + quante + (quante == 1 ? " fattura ===" : " fatture ==="));

            Thread t = new Thread(delegate()
            {
                int fatte = 0, rifiutate = 0, saltate = 0;
                string interrotto = null;

                // Invoices are sent strictly one at a time, in list order. fatte counts accepted
                // ones, rifiutate those refused by the HUB, and saltate those never attempted.
                // interrotto stays null unless the run stops early.
                foreach (ListViewItem riga in righe)
                {
                    Fattura f = (Fattura)riga.Tag;

                    // Prima di ogni fattura ci si assicura di avere un token valido;
                    // se non si ottiene, l'invio si ferma qui.
                    Hub.Esito tok = Hub.AssicuraToken(db, utente, password, Log);
                    if (!tok.Ok)
                    {
                        interrotto = tok.Messaggio;
                        // Everything not yet accepted or rejected counts as not attempted, the
                        // current invoice included. With 10 rows, 3 accepted and 1 rejected, a
                        // token failure on the fifth gives saltate = 10 - 3 - 1 = 6.
                        saltate = righe.Count - fatte - rifiutate;
                        break;
                    }

                    Log("  " + f.Nome + "  (n. " + (f.Numero.Length > 0 ? f.Numero : "?") +
                        " del " + (f.DataItaliana.Length > 0 ? f.DataItaliana : "?") + ")");
                    Hub.Esito e;
                    // A read failure becomes a failed Esito whose message starts with "File non
                    // leggibile". It then goes through the same branches below as an answer from
                    // the HUB.
                    try { e = Hub.Upload(tok.Token, Cartella.Byte(f.Percorso), Log); }
                    catch (Exception ex) { e = new Hub.Esito(); e.Ok = false; e.Messaggio = "File non leggibile: " + ex.Message; }

                    if (e.Ok)
                    {
                        fatte++;
                        Log("    OK: " + e.Messaggio);
                        // Archivia moves the accepted file. It returns an empty string on success,
                        // or a warning suffix that is appended to the Esito cell when the move
                        // fails.
                        Riporta(riga, e.Messaggio + Archivia(f), ColDotOn);
                    }
                    else if (e.Temporaneo)
                    {
                        // Problema temporaneo dell'HUB: non dipende dalla fattura.
                        // Si ferma senza dare per rifiutate quelle che non sono state nemmeno tentate.
                        interrotto = e.Messaggio;
                        // Counted the same way as a token failure: the current invoice is part of
                        // saltate, and its row is marked amber with the HUB message.
                        saltate = righe.Count - fatte - rifiutate;
                        Riporta(riga, e.Messaggio, ColRestore);
                        break;
                    }
                    else
                    {
                        // A rejected invoice stays in the folder, and the loop goes on with the
                        // next one.
                        rifiutate++;
                        Log("    RIFIUTATA: " + e.Messaggio + " - resta in cartella");
                        Riporta(riga, e.Messaggio, ColDotOff);
                    }
                }

                // Cleanup and the final summary run on the UI thread. This is where the view radio
                // buttons are enabled again.
                Chiama(delegate
                {
                    invioInCorso = false;
                    SetBusy(false, "");
                    radVistaFile.Enabled = radVistaCliente.Enabled = true;
                    ConcludiTrasmissione(fatte, rifiutate, saltate, interrotto);
                });
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// Le fatture accettate dall'HUB non hanno piu' motivo di stare nella cartella da trasmettere:
        /// vengono spostate nell'archivio delle fatture attive.
        private string Archivia(Fattura f)
        {
            // Runs on the transmission worker. On success f.Percorso is replaced with the new
            // location, so the Fattura in the row's Tag points at the archived file. On failure
            // the error text from Cartella.Archivia is logged and returned as a suffix for the
            // Esito cell.
            string errore;
            string destinazione = Cartella.Archivia(CartellaFattureAttive, f, out errore);
            if (destinazione != null)
            {
                f.Percorso = destinazione;
                Log("    Archiviata in " + destinazione);
                return "";
            }
            Log("    ATTENZIONE: non archiviata (" + errore + "), resta in " + f.Percorso);
            return "  -  non archiviata: " + errore;
        }

        private void Riporta(ListViewItem riga, string testo, Color colore)
        {
            // Hands the update of the row's last cell and colour to the UI thread. It also scrolls
            // the row into view, so progress stays visible on long lists.
            Chiama(delegate { riga.SubItems[riga.SubItems.Count - 1].Text = testo; riga.ForeColor = colore; riga.EnsureVisible(); });
        }

        /// <summary>
        /// Builds the summary and picks the status colour by priority: an interruption first, then
        /// rejections. Green appears only when nothing was rejected and nothing interrupted.
        /// Example: 3 sent, 1 rejected and 6 not attempted after an interruption gives "3 fatture
        /// trasmesse, 1 rifiutata, 6 non tentate. Interrotto: ..." in amber. Log lines then say
        /// where each group of files now is.
        /// </summary>
        private void ConcludiTrasmissione(int inviate, int rifiutate, int saltate, string interrotto)
        {
            string esito = inviate + (inviate == 1 ? " fattura trasmessa" : " fatture trasmesse");
            if (rifiutate > 0) esito += ", " + rifiutate + (rifiutate == 1 ? " rifiutata" : " rifiutate");
            if (saltate > 0) esito += ", " + saltate + (saltate == 1 ? " non tentata" : " non tentate");

            if (interrotto != null)
            {
                SegnalaInvio(esito + ". Interrotto: " + interrotto, ColRestore, ColDotHalf);
                Log("=== Trasmissione interrotta: " + interrotto + " ===");
            }
            else if (rifiutate > 0)
            {
                SegnalaInvio(esito + ". Il motivo del rifiuto e' nella colonna Esito.", ColRestore, ColDotHalf);
                Log("=== Trasmissione conclusa: " + esito + " ===");
            }
            else
            {
                SegnalaInvio(esito + ".", ColTestoNota, ColDotOn);
                Log("=== Trasmissione conclusa: " + esito + " ===");
            }
            if (inviate > 0) Log("Le trasmesse sono in " + CartellaFattureAttive + "\\<partita IVA>\\Trasmesse.");
            if (rifiutate > 0)
                Log("Le " + rifiutate + (rifiutate == 1 ? " rifiutata resta" : " rifiutate restano") + " in " + CartellaFattureEmesse +
                    ": e' li' che si correggono e si ritentano.");
            if (saltate > 0)
                Log("Le " + saltate + " non tentate restano in " + CartellaFattureEmesse +
                    ": non sono state rifiutate, vanno ritentate.");
            Log(new string('-', 90));
        }

        /// Esegue una azione sulla interfaccia grafica solo se c'e' ancora.
        private void Chiama(Action azione)
        {
            // Drops the action when the form is disposed or has no handle yet, because BeginInvoke
            // needs a window handle. From a worker the action is queued with BeginInvoke and the
            // worker does not wait for it; on the UI thread it runs at once. The two catches cover
            // the window closing between the check and the call.
            if (this.IsDisposed || !this.IsHandleCreated) return;
            try { if (this.InvokeRequired) this.BeginInvoke(azione); else azione(); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void SvuotaCartella()
        {
            // Refused during a transmission. It works only on the top level of
            // CartellaFattureEmesse and counts every file, not only .xml ones.
            if (invioInCorso) return;
            if (!Directory.Exists(CartellaFattureEmesse))
            {
                SegnalaInvio("La cartella " + CartellaFattureEmesse + " non esiste.", ColRestore, ColDotHalf);
                return;
            }
            string[] file = Directory.GetFiles(CartellaFattureEmesse, "*", SearchOption.TopDirectoryOnly);
            if (file.Length == 0)
            {
                SegnalaInvio("La cartella e' gia' vuota.", ColTestoTenue, ColDotUnknown);
                Log("Svuota cartella: " + CartellaFattureEmesse + " e' gia' vuota.");
                return;
            }
            // The question warns that rejected invoices are removed too. Nothing is moved unless
            // the user answers Yes.
            if (!Ask("Togliere " + (file.Length == 1 ? "1 file" : file.Length + " file") + " da\r\n" + CartellaFattureEmesse +
                     " ?\r\n\r\nI file vengono spostati nel cestino di Windows, da dove si possono ancora recuperare.\r\n" +
                     "Le fatture rifiutate dall'HUB sono qui dentro: verrebbero tolte anche quelle.",
                    "Svuota cartella"))
            {
                Log("Svuota cartella: annullato dall'utente.");
                return;
            }
            int nonRimossi; bool cestino;
            // Cartella.Svuota returns how many files were removed, and reports through out
            // parameters how many could not be removed and whether the recycle bin was used. The
            // message says "definitivamente" when the bin was not used.
            int tolti = Cartella.Svuota(CartellaFattureEmesse, out nonRimossi, out cestino);
            string dove = cestino ? "nel cestino" : "definitivamente (cestino non disponibile)";
            string esito = tolti + (tolti == 1 ? " file tolto " : " file tolti ") + dove;
            if (nonRimossi > 0) esito += ", " + nonRimossi + (nonRimossi == 1 ? " non rimosso" : " non rimossi");
            Log("Svuota cartella: " + esito + " da " + CartellaFattureEmesse + ".");
            // The list is rebuilt first. SegnalaInvio then replaces the count message it leaves
            // with the outcome, shown amber if any file remained.
            AggiornaElencoInvio(false);
            SegnalaInvio(esito + ".", nonRimossi > 0 ? ColRestore : ColTestoNota, nonRimossi > 0 ? ColDotHalf : ColDotOn);
        }

        private void ApriCartella(string cartella)
        {
            try
            {
                // A missing folder is only logged; nothing is created.
                if (!Directory.Exists(cartella)) { Log("La cartella " + cartella + " non esiste."); return; }
                Process.Start("explorer.exe", "\"" + cartella + "\"");
            }
            catch (Exception ex) { Log("Impossibile aprire la cartella: " + ex.Message); }
        }

        // ============================================================
        // SCHEDA PARAMETRI: credenziali dell'HUB
        // ============================================================

        private Panel CostruisciParametri()
        {
            // Same three-column grid as the DOWNLOAD tab. CaricaCredenziali fills the three text
            // boxes. Every operation reads them when it starts: database and user trimmed, the
            // password as typed.
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.AutoScroll = true;
            outer.Padding = new Padding(16, 12, 16, 8);
            outer.BackColor = ColBg;

            TableLayoutPanel t = new TableLayoutPanel();
            t.Dock = DockStyle.Top;
            t.AutoSize = true;
            t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.ColumnCount = 3;
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int r = 0;

            Label intro = new Label();
            intro.Text = "Credenziali dell'HUB Fatturazione Professionisti, le stesse con cui si entra nel portale. " +
                "All'avvio vengono lette da fatturazioneprofessionisti.txt, il file di tre righe - database, ID utente, password - " +
                "che sta nella cartella dell'applicazione. I campi restano modificabili a mano, ma il file non viene riscritto: " +
                "alla riapertura tornano i valori che ci sono scritti. La password non compare mai nel registro operazioni ne' nel file di log.";
            intro.AutoSize = false;
            intro.Dock = DockStyle.Fill;
            intro.Height = 76;
            intro.Margin = new Padding(4, 0, 4, 12);
            intro.ForeColor = ColTestoNota;
            t.Controls.Add(intro, 0, r);
            t.SetColumnSpan(intro, 3);
            r++;

            t.Controls.Add(EtichettaCampo("Database"), 0, r);
            txtDatabase = CampoTesto();
            this.tip.SetToolTip(txtDatabase,
                "Nome del database ricevuto da Fatturazione Professionisti.\r\nPrima riga di fatturazioneprofessionisti.txt.");
            t.Controls.Add(txtDatabase, 1, r);
            r++;

            t.Controls.Add(EtichettaCampo("ID Utente"), 0, r);
            txtIdUtente = CampoTesto();
            this.tip.SetToolTip(txtIdUtente, "Email indicata come nome utente per l'accesso al portale.\r\nSeconda riga di fatturazioneprofessionisti.txt.");
            t.Controls.Add(txtIdUtente, 1, r);
            r++;

            t.Controls.Add(EtichettaCampo("Password"), 0, r);
            txtPassword = CampoTesto();
            // Masked by default. The Mostra checkbox just flips UseSystemPasswordChar.
            txtPassword.UseSystemPasswordChar = true;
            this.tip.SetToolTip(txtPassword, "Password di accesso al portale.\r\nTerza riga di fatturazioneprofessionisti.txt.");
            t.Controls.Add(txtPassword, 1, r);
            r++;

            chkMostra = new CheckBox();
            chkMostra.Text = "Mostra la password";
            chkMostra.AutoSize = true;
            chkMostra.Margin = new Padding(4, 2, 4, 8);
            chkMostra.ForeColor = ColTestoTenue;
            chkMostra.CheckedChanged += delegate { txtPassword.UseSystemPasswordChar = !chkMostra.Checked; };
            t.Controls.Add(chkMostra, 1, r);
            r++;

            Panel operaz = new Panel();
            operaz.Dock = DockStyle.Fill;
            operaz.Height = 52;
            operaz.Margin = new Padding(4, 10, 4, 6);
            btnRileggi = new Button();
            btnRileggi.Text = "Rileggi il file";
            btnRileggi.Width = 230;
            btnRileggi.Height = 40;
            btnRileggi.Location = new Point(0, 6);
            StilePulsante(btnRileggi, ColAccent);
            // true marks a manual reread: presets are applied again but the selected tab is not
            // changed.
            btnRileggi.Click += delegate { CaricaCredenziali(true); };
            this.tip.SetToolTip(btnRileggi,
                "Rilegge fatturazioneprofessionisti.txt e ricompila i tre campi.\r\nServe quando il file viene riscritto mentre l'applicazione e' aperta.");
            operaz.Controls.Add(btnRileggi);

            Button btnCartella = new Button();
            btnCartella.Text = "Apri la cartella";
            btnCartella.Width = 170;
            btnCartella.Height = 40;
            btnCartella.Location = new Point(244, 6);
            StilePulsante(btnCartella, ColAccent);
            btnCartella.Click += delegate { ApriCartellaApplicazione(); };
            this.tip.SetToolTip(btnCartella,
                "Apre in Esplora risorse la cartella dell'applicazione,\r\ndove va messo fatturazioneprofessionisti.txt.");
            operaz.Controls.Add(btnCartella);
            t.Controls.Add(operaz, 0, r);
            t.SetColumnSpan(operaz, 3);
            r++;

            Panel boxEsito = new Panel();
            boxEsito.Dock = DockStyle.Fill;
            boxEsito.Height = 34;
            boxEsito.Margin = new Padding(4, 6, 4, 0);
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
            boxEsito.Controls.Add(lblEsitoParam);
            boxEsito.Controls.Add(dotParam);
            t.Controls.Add(boxEsito, 0, r);
            t.SetColumnSpan(boxEsito, 3);
            r++;

            Label lblFonte = new Label();
            // Credenziali.Percorso is read once, when the tab is built.
            lblFonte.Text = "File delle credenziali: " + Credenziali.Percorso;
            lblFonte.AutoSize = false;
            lblFonte.Dock = DockStyle.Fill;
            lblFonte.Height = 24;
            lblFonte.Margin = new Padding(4, 4, 4, 0);
            lblFonte.ForeColor = ColTestoTenue;
            t.Controls.Add(lblFonte, 0, r);
            t.SetColumnSpan(lblFonte, 3);

            outer.Controls.Add(t);
            return outer;
        }

        /// <summary>
        /// Sets the Parametri status text, its colour and the dot colour together; the null checks
        /// allow calls before the tab exists.
        /// </summary>
        private void SegnalaParam(string testo, Color colore, Color pallino)
        {
            if (lblEsitoParam != null) { lblEsitoParam.Text = testo; lblEsitoParam.ForeColor = colore; }
            if (dotParam != null) dotParam.ForeColor = pallino;
        }

        /// Legge fatturazioneprofessionisti.txt e ne ricava credenziali, cartella di scarico
        /// e preimpostazioni del download.
        private void CaricaCredenziali(bool richiesta)
        {
            // The download folder and presets are applied before the fields, whatever happens to
            // the credentials. Presets are applied only when the file exists, and may switch tabs
            // only at startup. Three outcomes follow: a usable file fills the fields and checks
            // them with CampiMancanti; a missing file asks for manual entry; a present but
            // unusable one shows d.Errore, or "vuoto" when that is null. Fields are overwritten
            // only in the first case, so a failed reread keeps what is typed.
            Credenziali.DaFile d = Credenziali.Leggi();
            ApplicaCartellaScarico(d);
            if (d.Presente) ApplicaPreimpostazioni(d, !richiesta);

            if (d.Valido)
            {
                txtDatabase.Text = d.Database;
                txtIdUtente.Text = d.IdUtente;
                txtPassword.Text = d.Password;

                string mancanti = CampiMancanti();
                if (mancanti.Length > 0)
                {
                    SegnalaParam("Credenziali lette da fatturazioneprofessionisti.txt, ma " + mancanti + ": completare a mano.",
                        ColRestore, ColDotHalf);
                    Log("Credenziali lette da " + Credenziali.Percorso + " - incomplete: " + mancanti + ".");
                }
                else
                {
                    SegnalaParam("Credenziali lette da fatturazioneprofessionisti.txt: premere VERIFICA per provarle sull'HUB.",
                        ColTestoNota, ColDotUnknown);
                    // Only database and user are logged; the password is left out.
                    Log("Credenziali lette da " + Credenziali.Percorso + " - database: " + d.Database + ", utente: " + d.IdUtente + ".");
                }
            }
            else if (!d.Presente)
            {
                SegnalaParam("fatturazioneprofessionisti.txt non trovato nella cartella dell'applicazione: compilare i tre campi a mano.",
                    ColTestoTenue, ColDotUnknown);
                if (richiesta) Log("fatturazioneprofessionisti.txt non trovato in " + Credenziali.Percorso + ".");
                else Log("Credenziali: fatturazioneprofessionisti.txt non trovato, campi da compilare a mano.");
            }
            else
            {
                SegnalaParam("fatturazioneprofessionisti.txt presente ma non utilizzabile (" + (d.Errore == null ? "vuoto" : d.Errore) + "): compilare a mano.",
                    ColRestore, ColDotHalf);
                Log("ATTENZIONE: " + Credenziali.Percorso + " non utilizzabile: " + (d.Errore == null ? "vuoto" : d.Errore));
            }
        }

        /// Quali tra database, ID utente e password non sono stati compilati.
        private string CampiMancanti()
        {
            // Builds an Italian phrase that is empty when all three fields are filled. Database
            // and user are missing when blank after trimming. The password is missing only when
            // empty, so a password of spaces counts as filled. Example: all three missing gives
            // "mancano il database, l'ID utente e la password"; database and password missing
            // gives "mancano il database e la password".
            List<string> mancanti = new List<string>();
            if (txtDatabase.Text.Trim().Length == 0) mancanti.Add("il database");
            if (txtIdUtente.Text.Trim().Length == 0) mancanti.Add("l'ID utente");
            if (txtPassword.Text.Length == 0) mancanti.Add("la password");

            if (mancanti.Count == 0) return "";
            if (mancanti.Count == 1) return "manca " + mancanti[0];
            return "mancano " + string.Join(", ", mancanti.ToArray(), 0, mancanti.Count - 1) +
                   " e " + mancanti[mancanti.Count - 1];
        }

        private void VerificaCredenziali()
        {
            // Moves to Parametri first so the result is visible there. Incomplete fields are
            // reported without contacting the HUB.
            if (verificaInCorso) return;
            VaiA(pagParametri);

            string mancanti = CampiMancanti();
            if (mancanti.Length > 0)
            {
                SegnalaParam("Credenziali incomplete: " + mancanti + ". L'HUB non risponderebbe.", ColRestore, ColDotHalf);
                Log("Verifica: credenziali incomplete, " + mancanti + ".");
                return;
            }

            ProvaCredenziali(delegate(Hub.Esito e) { MostraEsitoVerifica(e); });
        }

        /// Prova le credenziali in background e poi esegue l'azione richiesta con il risultato.
        /// Se il token dell'HUB e' ancora valido per le stesse credenziali non ne chiede uno nuovo,
        /// ma lo fa confermare all'HUB.
        private void ProvaCredenziali(Action<Hub.Esito> poi)
        {
            // Values are copied on the UI thread before the worker starts. The password goes to
            // the HUB calls, while Log receives only database and user.
            string db = txtDatabase.Text.Trim();
            string utente = txtIdUtente.Text.Trim();
            string password = txtPassword.Text;

            verificaInCorso = true;
            SetBusy(true, "verifica delle credenziali");
            SegnalaParam("Verifica in corso...", ColRestore, ColDotHalf);
            Log(new string('-', 90));
            Log("=== Verifica delle credenziali ===");
            Log("  Database : " + db + "   Utente: " + utente + "   (la password non viene mai registrata)");

            Thread t = new Thread(delegate()
            {
                Hub.Esito e;
                bool riusato;
                // When Hub.TokenValido accepts these three values, the stored Hub.Token is checked
                // with Hub.Verifica instead of asking Hub.Autentica for a new one. riusato changes
                // only the wording of the log line.
                if (Hub.TokenValido(db, utente, password))
                {
                    riusato = true;
                    e = Hub.Verifica(Hub.Token, Log);
                }
                else
                {
                    riusato = false;
                    e = Hub.Autentica(db, utente, password, Log);
                }

                Chiama(delegate
                {
                    // The flag and busy state are cleared before poi runs, so the callback can
                    // start another operation, as EseguiTrasmissione does with TrasmettiDavvero.
                    verificaInCorso = false;
                    SetBusy(false, "");
                    Log(e.Ok
                        ? "=== Verifica riuscita: " + (riusato ? "token gia' in corso di validita', confermato dall'HUB." : "l'HUB ha rilasciato il token.") + " ==="
                        : (e.Temporaneo ? "=== Verifica rimandata: " : "=== Verifica NON riuscita: ") + e.Messaggio + " ===");
                    Log(new string('-', 90));
                    poi(e);
                });
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private void MostraEsitoVerifica(Hub.Esito e)
        {
            // Three outcomes. Accepted is green, with Hub.SecondiResidui appended when positive. A
            // temporary failure is amber, meaning the credentials were not judged. A rejection is
            // red with the HUB message. dotParam's tooltip is rewritten each time so it matches
            // the dot.
            if (e.Ok)
            {
                string resto = Hub.SecondiResidui > 0 ? "   Token valido ancora per " + Hub.SecondiResidui + " secondi." : "";
                SegnalaParam("Credenziali accettate dall'HUB." + resto, ColTestoNota, ColDotOn);
                this.tip.SetToolTip(dotParam, "Credenziali accettate dall'HUB.");
            }
            else if (e.Temporaneo)
            {
                // Rete assente o servizio momentaneamente fermo: le credenziali non sono state giudicate
                SegnalaParam(e.Messaggio + " Le credenziali non c'entrano: riprovare tra poco.", ColRestore, ColDotHalf);
                this.tip.SetToolTip(dotParam, "Verifica rimandata: riprovare tra poco.");
            }
            else
            {
                SegnalaParam("L'HUB ha rifiutato le credenziali: " + e.Messaggio, Color.Firebrick, ColDotOff);
                this.tip.SetToolTip(dotParam, "Credenziali rifiutate dall'HUB.");
            }
        }

        private void AvvisaAccountMancante()
        {
            // Modal warning, followed by the page at Hub.UrlProvaGratis opened through ApriPagina.
            // EseguiTrasmissione reaches this both for incomplete fields and for credentials the
            // HUB refused.
            MessageBox.Show(this,
                "ATTENZIONE: Per poter trasmettere le fatture elettroniche, devi aprire un account sul portale " +
                "FATTURAZIONE PROFESSIONISTI.",
                "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            Log("Trasmissione non avviata: serve un account su Fatturazione Professionisti.");
            ApriPagina(Hub.UrlProvaGratis);
        }

        /// Apre l'elenco delle fatture emesse dell'HUB negli ultimi mesi nel browser di sistema.
        private void ApriFattureTrasmesse()
        {
            // The range runs from Hub.MesiIndietro months before today through today.
            // Hub.IndirizzoElenco builds the address from the credentials and that range. The log
            // and status show the range, never the address.
            string db = txtDatabase.Text.Trim();
            string utente = txtIdUtente.Text.Trim();
            string password = txtPassword.Text;

            string mancanti = CampiMancanti();
            if (mancanti.Length > 0)
            {
                SegnalaInvio("Credenziali incomplete: " + mancanti + ". Il portale non risponderebbe.", ColRestore, ColDotHalf);
                Log("Fatture trasmesse: credenziali incomplete, " + mancanti + ".");
                VaiA(pagParametri);
                return;
            }

            DateTime oggi = DateTime.Today;
            // AddMonths keeps the day of the month where it exists. Example: two months back
            // from 31/05 is 31/03, and from 30/04 it is 28/02 or 29/02.
            DateTime inizio = oggi.AddMonths(-Hub.MesiIndietro);
            string indirizzo = Hub.IndirizzoElenco(db, utente, password, inizio, oggi);
            Log("Fatture trasmesse: elenco dal " + inizio.ToString("dd/MM/yyyy") + " al " + oggi.ToString("dd/MM/yyyy") +
                " per il database " + db + ".");
            SegnalaInvio("Elenco delle fatture emesse dal " + inizio.ToString("dd/MM/yyyy") + " al " + oggi.ToString("dd/MM/yyyy") + ", aperto nel browser.",
                ColTestoNota, ColDotOn);
            ApriPagina(indirizzo);
        }

        /// Apre l'indirizzo nel browser installato. Nel log finisce l'indirizzo
        /// senza la password.
        private void ApriPagina(string indirizzo)
        {
            // An empty or null address does nothing. The version without the password, made by
            // Hub.SenzaPassword, is computed first and is the only form written to the log,
            // whether opening succeeds or fails. When ApriPaginaCon is set, it takes the place of
            // Process.Start.
            if (string.IsNullOrEmpty(indirizzo)) return;
            string senzaPassword = Hub.SenzaPassword(indirizzo);
            try
            {
                if (ApriPaginaCon != null) ApriPaginaCon(indirizzo);
                else Process.Start(indirizzo);
                Log("Aperta la pagina " + senzaPassword);
            }
            catch (Exception ex) { Log("Impossibile aprire " + senzaPassword + ": " + ex.Message); }
        }

        /// Apre in Esplora risorse la cartella dove vive l'applicazione.
        private void ApriCartellaApplicazione()
        {
            // Application.StartupPath is the executable's folder. It is quoted for paths
            // containing spaces, and a failure is only logged.
            try { Process.Start("explorer.exe", "\"" + Application.StartupPath + "\""); }
            catch (Exception ex) { Log("Impossibile aprire la cartella: " + ex.Message); }
        }

        /// Se impostato, apre le pagine al posto del browser di sistema.
        public static Action<string> ApriPaginaCon = null;

        // ============================================================
        // COSTRUTTORI COMUNI DI CONTROLLI
        // ============================================================

        private static Label EtichettaCampo(string testo)
        {
            // Bold label for the grid's first column, vertically centred against the 30-pixel
            // rows.
            return new Label() { Text = testo, AutoSize = false, Dock = DockStyle.Fill, Height = 30,
                Margin = new Padding(4, 6, 4, 0), TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.75f, FontStyle.Bold) };
        }

        private static TextBox CampoTesto()
        {
            // Shared style for the three credential fields, with a monospaced font so similar
            // characters are easier to tell apart.
            return new TextBox() { Dock = DockStyle.Fill, Margin = new Padding(4, 4, 4, 4),
                BackColor = Color.White, Font = new Font("Consolas", 10f) };
        }

        private static DateTimePicker CampoData()
        {
            // The custom format shows day/month/year. Anchor Left keeps the 160-pixel picker at
            // its own width instead of stretching across the cell.
            return new DateTimePicker() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy",
                Width = 160, Anchor = AnchorStyles.Left, Margin = new Padding(4, 4, 4, 4),
                Font = new Font("Segoe UI", 9.75f) };
        }

        /// Stile dei pulsanti in testata: sfondo bianco, scritta blu, bordo bianco.
        private static void StileHeader(Button b)
        {
            // FlatStyle.Flat is required for the FlatAppearance border settings below to take
            // effect.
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

        /// Pulsante piu' piccolo dentro la barra dell'invio.
        private static void StileRiga(Button b, Color colore)
        {
            // Applies the full action style, then replaces its 10-point font with a 9-point one.
            // The order matters because StilePulsante also sets the font.
            StilePulsante(b, colore);
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }

        /// Pulsante di azione (bordo colorato, sfondo bianco).
        private static void StilePulsante(Button b, Color colore)
        {
            // Text and border take the given colour on a white background. Flat style makes the
            // border colour apply.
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

        // ============================================================
        // SCRITTURA DEL REGISTRO OPERAZIONI E STATO DELL'INTERFACCIA
        // ============================================================

        private void Log(string text)
        {
            // Can be called from any thread. On a disposed form the line goes only to the file.
            // From a worker the call is posted to the UI thread, where Log runs again and writes
            // both the box and the file, so each line reaches the file once. If posting fails, or
            // the handle does not exist yet, the line goes only to the file.
            if (this.IsDisposed) { Sys.AppendLogFile(text); return; }

            if (txtLog.InvokeRequired)
            {
                if (!this.IsHandleCreated) { Sys.AppendLogFile(text); return; }
                try { txtLog.BeginInvoke(new Action<string>(Log), new object[] { text }); }
                catch (ObjectDisposedException) { Sys.AppendLogFile(text); }
                catch (InvalidOperationException) { Sys.AppendLogFile(text); }
                return;
            }

            txtLog.AppendText(text + Environment.NewLine);
            // Moves the caret to the end and scrolls, so the newest line stays in view.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
            Sys.AppendLogFile(text);
        }

        private void SetBusy(bool busy, string what)
        {
            // Enables or disables the seven action buttons together, shows the operation name in
            // lblBusy and switches the wait cursor. It is called with true on the UI thread before
            // a worker starts, and with false from that worker's Chiama callback. The open-folder
            // buttons and the log buttons stay usable throughout.
            if (btnVerificaHeader != null) btnVerificaHeader.Enabled = !busy;
            if (btnRileggi != null) btnRileggi.Enabled = !busy;
            if (btnTrasmetti != null) btnTrasmetti.Enabled = !busy;
            if (btnAggiorna != null) btnAggiorna.Enabled = !busy;
            if (btnSvuota != null) btnSvuota.Enabled = !busy;
            if (btnTrasmesse != null) btnTrasmesse.Enabled = !busy;
            if (btnDownload != null) btnDownload.Enabled = !busy;
            lblBusy.Text = busy ? "Operazione in corso: " + what : "";
            this.Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void SetLogVisible(bool visible)
        {
            // Hides the log box and its title and shrinks the footer to FooterChiuso, leaving only
            // the button bar. Log keeps writing to the file either way.
            logVisibile = visible;
            txtLog.Visible = visible;
            lblLogTitle.Visible = visible;
            footerPanel.Height = visible ? FooterAperto : FooterChiuso;
            btnToggleLog.Text = visible ? "Nascondi registro" : "Mostra registro";
        }

        private bool Ask(string text, string caption)
        {
            // Modal Yes/No box owned by the form; only Yes returns true.
            return MessageBox.Show(this, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
