/*
 * Builds a Windows Forms launcher window whose tabs start the main program for one of ten users,
 * run updates, open work folders, make ZIP backups, edit the update addresses and start the
 * program elevated. Each user button passes its own database file, taken from the program folder,
 * to the launcher executable beside this program. The quick update downloads an executable to the
 * temp folder and starts it only after Windows verifies its Authenticode signature. The
 * traditional update opens a web page instead. Both update addresses are read live from two text
 * boxes that the settings tab fills from an INI file beside the program and writes back on save.
 * Backups zip a folder into the Downloads folder, preferring the physical PC's Downloads in a
 * remote session.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;

namespace Rentator
{
    // Modulo di avvio di Rentator: finestra con i dieci pulsanti
    // che aprono l'utente corrispondente (1..10).
    // Ogni utente ha il proprio file RentatorCLI1..10.accdr,
    // nella stessa cartella del programma, aperto con Rentator.exe.
    public class PannelloUtenti : Form
    {
        /// <summary>
        /// NUM_UTENTI sets how many user buttons and user database copies exist. COLONNE sets the
        /// grid width, so 10 users in 5 columns fill the two rows that CreaGriglia declares.
        /// </summary>
        private const int NUM_UTENTI = 10;
        private const int COLONNE = 5;

        private const string LAUNCHER  = "Rentator.exe";
        /// <summary>
        /// The {0} is replaced by the user number, so user 3 maps to RentatorCLI3.accdr.
        /// </summary>
        private const string DB_FORMATO = "RentatorCLI{0}.accdr";
        private const string FILE_ICONA = "Rentator.ico";
        private const string TITOLO     = "Rentator - Pannello utenti";

        // Carattere della finestra.
        internal const string FONT_NOME  = "Calibri";
        internal const float  FONT_CORPO = 10f;

        /// <summary>
        /// Tab titles, added in this order by CreaSchede; the first one is the tab shown at start.
        /// </summary>
        private const string SCHEDA_UTENTI   = "Selezione utente";
        private const string SCHEDA_AGGIORN  = "Aggiornamento";
        private const string SCHEDA_CARTELLE = "Cartelle principali";
        private const string SCHEDA_BACKUP   = "Backup";
        private const string SCHEDA_IMPOST   = "Impostazioni";
        private const string SCHEDA_ADMIN    = "Amministratore";

        // Aggiornamenti: i due indirizzi predefiniti e il file
        // delle impostazioni locali (accanto al programma).
        private const string URL_RAPIDO      = "https://download.example/RentatorPRO.exe";
        /// <summary>
        /// Fallback for the traditional update when its text box is blank or holds no saved value.
        /// </summary>
        private const string URL_TRADIZIONALE = "https://sito.example/aggiornamento.html";
        /// <summary>
        /// The file name is combined with the program folder, so the settings live beside the
        /// executable.
        /// </summary>
        private const string FILE_IMPOSTAZIONI = "PannelloUtenti.ini";
        /// <summary>
        /// Keys looked up case-insensitively in the settings file and written back verbatim by
        /// Salva_Click.
        /// </summary>
        private const string CHIAVE_RAPIDO      = "AggiornamentoRapido";
        private const string CHIAVE_TRADIZIONALE = "AggiornamentoTradizionale";

        // Prima scheda: copia del database di origine sui file utente.
        // Backup: cartelle da salvare, formato del nome del file

        private const string ORIGINE_UTENTI = @"C:\Coge07\Rentator.accdr";
        /// <summary>
        /// Source folders for the folder buttons and the backups; a missing one produces the
        /// CARTELLA_ASSENTE message.
        /// </summary>
        private const string CARTELLA_ARCHIVI = @"C:\Coge07\Basedati";
        private const string CARTELLA_GENERATI = @"C:\Rentator_FilesCreati";
        private const string CARTELLA_IMPORTAMI = @"C:\Importami";
        private const string CARTELLA_EMESSE   = @"C:\Rentator\FattureEmesse";
        private const string CARTELLA_RICEVUTE = @"C:\Rentator\FattureRicevute";
        private const string CARTELLA_ATTIVE   = @"C:\Rentator\FattureAttive";
        private const string CARTELLA_ASSENTE  = "Cartella NON presente";
        /// <summary>
        /// The yyyyMMdd date makes one archive name per day, so a second backup on the same day
        /// collides and asks before replacing.
        /// </summary>
        private const string NOME_ARCHIVI = "Archivi_Rentator_{0:yyyyMMdd}.zip";
        private const string NOME_ATTIVE  = "FattureAttiveBLU_{0:yyyyMMdd}.zip";
        private const string NOME_PASSIVE = "FatturePassiveBLU_{0:yyyyMMdd}.zip";
        // Radice delle unita' del computer fisico in sessione remota.
        private const string RADICE_REMOTA = @"\\tsclient";

        // Cartella DOWNLOAD: identificatore KNOWNFOLDERID
        // FOLDERID_Download di Windows.
        private static readonly Guid FOLDERID_Download = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Asked before either update runs; the No button is the default, so pressing Enter
        /// cancels.
        /// </summary>
        private const string DOMANDA_CHIUSO =
            "ATTENZIONE: Per effettuare l'aggiornamento in modo corretto, " +
            "il software Rentator NON deve essere in esecuzione.\n\n" +
            "Sei sicuro che sia chiuso ?";

        /// <summary>
        /// LATO_ICONA is both the size requested from the icon file and the side of the square
        /// button image.
        /// </summary>
        private const int LATO_ICONA     = 48;
        private const int LARGHEZZA_PULSANTE = 120;
        private const int ALTEZZA_PULSANTE   = 110;
        private const int BORDO_SUPERIORE    = 12;
        /// <summary>
        /// SPOSTAMENTO is reused for the tab header padding, label spacing and the gap above the
        /// settings buttons.
        /// </summary>
        private const int SPOSTAMENTO        = 4;

        /// <summary>
        /// Program folder without a trailing backslash; it is the base for the icon, the launcher,
        /// the user databases and the settings file.
        /// </summary>
        private readonly string              cartella;
        /// <summary>
        /// Null when neither the icon file nor the executable's icon can be loaded.
        /// </summary>
        private readonly Icon                icona;
        /// <summary>
        /// A single bitmap shared by all ten user buttons.
        /// </summary>
        private readonly Bitmap              immagine;
        private readonly TabControl          schede;
        private readonly TableLayoutPanel    griglia;
        /// <summary>
        /// Created at declaration so they already exist when the settings panel fills them and when
        /// the update buttons read them; edits take effect on the next click, even without saving.
        /// </summary>
        private readonly TextBox             campoRapido       = new TextBox();
        private readonly TextBox             campoTradizionale = new TextBox();

        public PannelloUtenti()
        {
            // Strips the trailing backslash that BaseDirectory normally carries; Path.Combine
            // works the same either way.
            cartella = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // cartella must be set first, and icona must be loaded before immagine, because
            // CaricaImmagine falls back to icona.
            icona    = CaricaIcona();
            immagine = CaricaImmagine(LATO_ICONA);

            Text            = TITOLO;
            StartPosition   = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;

            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor     = Color.White;
            // Set before the grid is built, because CreaPulsante reads Font.Height to size the
            // label margin.
            Font          = new Font(FONT_NOME, FONT_CORPO);

            // With a null icon the form keeps the default Windows Forms icon.
            if (icona != null)
                Icon = icona;

            // The grid must exist before CreaSchede, which puts griglia in the first tab.
            griglia = CreaGriglia();
            schede  = CreaSchede();
            Controls.Add(schede);
        }

        private TabControl CreaSchede()
        {
            // Pages appear in this order, and SelectedIndex 0 opens on user selection; the Point
            // padding widens each tab header by BORDO_SUPERIORE horizontally and SPOSTAMENTO
            // vertically.
            return new TabControl
            {
                Dock    = DockStyle.Fill,
                Padding = new Point(BORDO_SUPERIORE, SPOSTAMENTO),

                TabPages =
                {
                    CreaScheda(SCHEDA_UTENTI, griglia),
                    CreaScheda(SCHEDA_AGGIORN, CreaPannelloAggiornamento()),
                    CreaScheda(SCHEDA_CARTELLE, CreaPannelloCartelle()),
                    CreaScheda(SCHEDA_BACKUP, CreaPannelloBackup()),
                    CreaScheda(SCHEDA_IMPOST, CreaPannelloImpostazioni()),
                    CreaScheda(SCHEDA_ADMIN, CreaPannelloAmministratore())
                },

                SelectedIndex = 0
            };
        }

        /// <summary>
        /// Wraps a panel in a white tab page and docks it to fill the page; a null panel yields an
        /// empty page.
        /// </summary>
        private static TabPage CreaScheda(string titolo, Control contenuto)
        {
            TabPage scheda = new TabPage(titolo);
            // Area chiara anche sotto le schede non selezionate.
            scheda.BackColor                = Color.White;
            scheda.UseVisualStyleBackColor  = false;
            if (contenuto != null)
            {
                contenuto.Dock = DockStyle.Fill;
                scheda.Controls.Add(contenuto);
            }
            return scheda;
        }

        // Adatta la finestra alla griglia dei pulsanti utente
        // piu' la cornice delle schede.
        protected override void OnLoad(EventArgs e)
        {
            // Runs after the handle exists, so the TabControl's size and display rectangle are
            // already laid out here.
            base.OnLoad(e);
            // The frame is what the tab control takes beyond its display area; for example a
            // 300x200 control with a 292x170 display area gives 8x30, covering the headers and
            // borders.
            Size cornice = new Size(schede.Width  - schede.DisplayRectangle.Width,
                                    schede.Height - schede.DisplayRectangle.Height);
            // The window is sized to the user grid only, so the other tabs get the same area.
            ClientSize = griglia.PreferredSize + cornice;
            // Re-centres because the client size changed after StartPosition had placed the
            // window.
            CenterToScreen();
        }

        // Prima l'icona dei file distribuiti, poi quella del programma.
        private Icon CaricaIcona()
        {
            // Asks for the 48x48 size; Icon picks the closest image the file holds.
            try
            {
                string percorso = Path.Combine(cartella, FILE_ICONA);
                if (File.Exists(percorso))
                    return new Icon(percorso, LATO_ICONA, LATO_ICONA);
            }
            catch
            {
                // Icona non valida: si prova l'icona del programma.
            }
            try
            {
                // Falls back to the icon embedded in the running executable.
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // Null tells the constructor and CaricaImmagine that no icon is available.
                return null;
            }
        }

        // Immagine dei pulsanti. Un file .ico contiene piu' dimensioni
        // dell'immagine: si sceglie quella piu' adatta al lato chiesto,
        // altrimenti si ripiega sull'icona caricata. Per i PNG dentro
        // l'ico si usa direttamente Image.
        private Bitmap CaricaImmagine(int lato)
        {
            // The button image is taken straight from the icon file's best frame, which keeps the
            // sharpest size instead of rescaling the form icon.
            try
            {
                string percorso = Path.Combine(cartella, FILE_ICONA);
                if (File.Exists(percorso))
                {
                    // A null result means the file is not a usable icon, and the code falls
                    // through to the icon fallback.
                    Bitmap bmp = FrameDaIco(percorso, lato);
                    if (bmp != null)
                        return bmp;
                }
            }
            catch
            {
                // File non leggibile: si ripiega sull'icona .NET.
            }
            try
            {
                // ToBitmap creates a new bitmap, which Ridimensiona disposes after scaling.
                return icona == null
                    ? null
                    : Ridimensiona(icona.ToBitmap(), lato);
            }
            catch
            {
                return null;
            }
        }

        // La miglior dimensione fra quelle dell'.ico: le immagini
        // piu' piccole del lato chiesto sono penalizzate.
        private static Bitmap FrameDaIco(string percorso, int lato)
        {
            // Parses the ICO file format directly: a 6-byte header holding reserved, type and
            // count fields, followed by one 16-byte directory entry per image.
            byte[] dati = File.ReadAllBytes(percorso);
            // A type field other than 1 means the file is not an icon, and the caller falls back.
            if (dati.Length < 6 || BitConverter.ToUInt16(dati, 2) != 1)
                return null;

            int fotogrammi = BitConverter.ToUInt16(dati, 4);
            // The directory must fit in the file; for example 3 frames need at least 6 + 3*16 = 54
            // bytes.
            if (fotogrammi < 1 || dati.Length < 6 + fotogrammi * 16)
                return null;

            int migliore = -1;
            int miglioreScarto = int.MaxValue;
            for (int i = 0; i < fotogrammi; i++)
            {
                int indice = 6 + i * 16;
                // A width byte of 0 stands for 256 pixels in the ICO format.
                int dimensione = dati[indice] == 0 ? 256 : dati[indice];
                // Larger frames cost their excess and smaller ones four times their shortfall,
                // since shrinking looks better than enlarging. With lato 48, frames of 32, 64 and
                // 256 score 64, 16 and 208, so the 64 frame wins. On ties the first frame is kept,
                // because the comparison is strict.
                int scarto = dimensione >= lato
                    ? dimensione - lato
                    : (lato - dimensione) * 4;
                if (scarto < miglioreScarto)
                {
                    miglioreScarto = scarto;
                    migliore = indice;
                }
            }
            if (migliore < 0)
                return null;

            // Bytes 8 to 11 of the entry hold the image size and bytes 12 to 15 its offset in the
            // file.
            int lunghezza = (int)BitConverter.ToUInt32(dati, migliore + 8);
            int offset    = (int)BitConverter.ToUInt32(dati, migliore + 12);
            // Rejects empty images and ranges that run past the end of the file; the caller then
            // falls back.
            if (lunghezza <= 0 || offset < 0 || offset + lunghezza > dati.Length)
                return null;

            // Detected by the first two bytes of the PNG signature; embedded PNG frames can be
            // decoded by Image directly.
            bool png = lunghezza > 8 && dati[offset] == 0x89 && dati[offset + 1] == 0x50;
            if (!png)
            {
                // Un fotogramma bitmap non ha l'intestazione dell'.ico: gliela si
                // da', con lui come unica immagine.
                byte[] unico = new byte[22 + lunghezza];
                // Builds a one-image ICO in memory: first the reserved and type fields from the
                // original header.
                Array.Copy(dati, 0, unico, 0, 4);
                // The image count becomes 1; its high byte stays zero from the array allocation.
                unico[4] = 1;
                // Copies the first 12 bytes of the chosen entry, meaning the dimensions, colour
                // fields, planes, bit count and size, but not the old offset.
                Array.Copy(dati, migliore, unico, 6, 12);
                // The new offset is 22, the 6-byte header plus one 16-byte entry; its other three
                // bytes stay zero.
                unico[18] = 22;
                Array.Copy(dati, offset, unico, 22, lunghezza);
                // From here on the whole rebuilt buffer is the stream source.
                dati = unico;
                offset = 0;
                lunghezza = unico.Length;
            }

            // Image.FromStream needs its stream open while the image is used, so scaling happens
            // inside these using blocks. For PNG frames the Icon is null, which a using statement
            // allows.
            using (MemoryStream flusso = new MemoryStream(dati, offset, lunghezza))
            using (Icon temporanea = png ? null : new Icon(flusso))
            using (Image origine = png ? Image.FromStream(flusso) : temporanea.ToBitmap())
            {
                return Ridimensiona(origine, lato);
            }
        }

        /// <summary>
        /// Always returns a new 32-bit ARGB square of lato pixels, stretching non-square sources.
        /// It disposes origine, so callers must not use their image afterwards.
        /// </summary>
        private static Bitmap Ridimensiona(Image origine, int lato)
        {
            Bitmap bmp = new Bitmap(lato, lato, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(origine, 0, 0, lato, lato);
            }
            origine.Dispose();
            return bmp;
        }

        private TableLayoutPanel CreaGriglia()
        {
            // Two rows hold the ten buttons at five per row.
            int righe = 2;

            TableLayoutPanel tabella = new TableLayoutPanel();
            tabella.ColumnCount = COLONNE;
            tabella.RowCount    = righe;
            tabella.AutoSize    = true;
            // GrowAndShrink lets PreferredSize report the buttons' real footprint, which OnLoad
            // uses to size the window.
            tabella.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabella.Padding = new Padding(BORDO_SUPERIORE);
            tabella.Dock = DockStyle.Fill;

            for (int col = 0; col < COLONNE; col++)
                tabella.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int riga = 0; riga < righe; riga++)
                tabella.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Controls added without a cell fill left to right, then top to bottom, so users 1 to
            // 5 form the top row and 6 to 10 the bottom row.
            for (int numero = 1; numero <= NUM_UTENTI; numero++)
            {
                tabella.Controls.Add(CreaPulsante(numero));
            }
            return tabella;
        }

        private Button CreaPulsante(int numero)
        {
            Button pulsante = new Button();
            pulsante.Text         = "Utente " + numero;
            // The user number is kept in Tag and read back by Pulsante_Click, so one handler
            // serves all buttons.
            pulsante.Tag          = numero;
            pulsante.Size         = new Size(LARGHEZZA_PULSANTE, ALTEZZA_PULSANTE);
            pulsante.Margin       = new Padding(8);
            pulsante.FlatStyle    = FlatStyle.Standard;
            pulsante.UseVisualStyleBackColor = true;
            // Overlay with top image and bottom text puts the icon above the label inside the same
            // 120x110 button.
            pulsante.TextImageRelation = TextImageRelation.Overlay;
            pulsante.ImageAlign        = ContentAlignment.TopCenter;
            pulsante.TextAlign         = ContentAlignment.BottomCenter;
            // Margine sotto l'etichetta, calcolato sull'altezza del font.
            int gioco = 50;
            // Uses the form's font height; for a Font.Height of 15 this gives (50 - 15) / 2 - 4 =
            // 13 pixels, and very tall fonts clamp to 0.
            int fondo = Math.Max(0, (gioco - Font.Height) / 2 - 4);
            // The 16-pixel top padding pushes the image down from the button edge.
            pulsante.Padding = new Padding(0, 16, 0, fondo);
            if (immagine != null)
                pulsante.Image = immagine;
            pulsante.Click += Pulsante_Click;
            return pulsante;
        }

        private void Pulsante_Click(object sender, EventArgs e)
        {
            // The cast holds because CreaPulsante stores an int in every user button's Tag.
            int numero = (int)((Button)sender).Tag;
            string database = Path.Combine(cartella, string.Format(DB_FORMATO, numero));
            string lancio = Path.Combine(cartella, LAUNCHER);

            // Both files are checked before starting, so the user gets a specific message instead
            // of a launch exception.
            if (!File.Exists(lancio))
            {
                Errore("Programma di avvio non trovato:\n\n" + lancio);
                return;
            }
            if (!File.Exists(database))
            {
                Errore("Database dell'Utente " + numero + " non trovato:\n\n" + database);
                return;
            }

            try
            {
                ProcessStartInfo avvio = new ProcessStartInfo();
                avvio.FileName         = lancio;
                // The path is quoted so a program folder containing spaces still reaches the
                // launcher as one argument.
                avvio.Arguments        = "\"" + database + "\"";
                avvio.WorkingDirectory = cartella;
                // Without the shell, FileName must be an executable and is started directly, with
                // the program folder as its working directory.
                avvio.UseShellExecute  = false;
                Process.Start(avvio);
            }
            catch (Exception ex)
            {
                Errore("Impossibile avviare l'Utente " + numero + ".\n\n" + ex.Message);
            }
        }

        // ---------------- scheda Aggiornamento ----------------

        private Control CreaPannelloAggiornamento()
        {
            TableLayoutPanel tabella = new TableLayoutPanel();
            tabella.ColumnCount = 2;
            tabella.RowCount    = 2;
            tabella.AutoSize    = true;
            tabella.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabella.Padding     = new Padding(BORDO_SUPERIORE);
            tabella.BackColor   = Color.White;
            tabella.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabella.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabella.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabella.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Button creaUtenti = CreaPulsanteAggiornamento("Creazione UTENTI", CreazioneUtenti_Click);
            creaUtenti.Margin = new Padding(24, 0, 0, 10);
            tabella.Controls.Add(CreaPulsanteAggiornamento("Aggiornamento rapido", Rapido_Click), 0, 0);
            tabella.Controls.Add(CreaPulsanteAggiornamento("Aggiornamento tradizionale", Tradizionale_Click), 0, 1);
            tabella.Controls.Add(creaUtenti, 1, 0);
            return tabella;
        }

        /// <summary>
        /// Shared factory for the fixed-size action buttons; the backup, settings and administrator
        /// panels reuse it as well.
        /// </summary>
        private static Button CreaPulsanteAggiornamento(string testo, EventHandler azione)
        {
            Button pulsante = new Button();
            pulsante.Text      = testo;
            pulsante.Size      = new Size(220, 34);
            pulsante.Margin    = new Padding(0, 0, 0, 10);
            pulsante.FlatStyle = FlatStyle.Standard;
            pulsante.TextAlign = ContentAlignment.MiddleCenter;
            pulsante.UseVisualStyleBackColor = true;
            pulsante.Click    += azione;
            return pulsante;
        }

        private bool ConfermaRentatorChiuso()
        {
            // Button2, the No button, is the default, so the update proceeds only on an explicit
            // Yes.
            return MessageBox.Show(this, DOMANDA_CHIUSO, TITOLO,
                                   MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Warning,
                                   MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        // Aggiornamento rapido: scarica l'eseguibile e lo lancia, solo se
        // la sua firma digitale risulta valida.
        private void Rapido_Click(object sender, EventArgs e)
        {
            // A blank text box falls back to the built-in address.
            string indirizzo = Indirizzo(campoRapido, URL_RAPIDO);
            if (!IndirizzoValido(indirizzo, "rapido")) return;

            // The file name comes from the URI path without the query string; a path ending in
            // /Setup.exe gives Setup.exe.
            string nome = Path.GetFileName(new Uri(indirizzo).LocalPath);
            // A path ending in a slash has no file name, so a fixed name is used.
            if (nome.Length == 0)
                nome = "Aggiornamento.exe";

            // Asked only after the address passed validation, and before anything is downloaded.
            if (!ConfermaRentatorChiuso())
                return;

            string destinazione = Path.Combine(Path.GetTempPath(), nome);

            // The download runs inside this modal window; its Annullato and Errore properties are
            // read before the using block disposes it.
            using (FinestraDownload finestra = new FinestraDownload(indirizzo, destinazione, TITOLO))
            {
                finestra.ShowDialog(this);
                if (finestra.Annullato)
                    return;
                if (finestra.Errore != null)
                {
                    Errore("Impossibile scaricare l'aggiornamento da:\n\n" + indirizzo +
                           "\n\n" + finestra.Errore.Message);
                    return;
                }
            }

            // The downloaded file is never started unless Windows accepts its signature.
            if (!FirmaValida(destinazione))
            {
                Errore("L'aggiornamento scaricato non ha una firma digitale valida " +
                       "e non viene avviato:\n\n" + destinazione);
                return;
            }

            try
            {
                // Shell execution starts the downloaded file as the user would by opening it.
                Process.Start(new ProcessStartInfo
                {
                    FileName        = destinazione,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Errore("Impossibile avviare l'aggiornamento scaricato:\n\n" +
                       destinazione + "\n\n" + ex.Message);
            }
        }

        // Aggiornamento tradizionale: apre la pagina del sito.
        private void Tradizionale_Click(object sender, EventArgs e)
        {
            string indirizzo = Indirizzo(campoTradizionale, URL_TRADIZIONALE);
            // Validation comes first, so an invalid address is reported without asking about
            // Rentator being closed.
            if (!IndirizzoValido(indirizzo, "tradizionale")) return;
            if (!ConfermaRentatorChiuso()) return;

            try
            {
                // With the shell, an http or https address opens in the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName        = indirizzo,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Errore("Impossibile aprire la pagina:\n\n" + indirizzo +
                       "\n\n" + ex.Message);
            }
        }

        // Copia il database di origine sui file utente 1..10 nella
        // cartella del database di origine; quelli che ci sono gia' si
        // sovrascrivono solo dopo la conferma.
        private void CreazioneUtenti_Click(object sender, EventArgs e)
        {
            if (!File.Exists(ORIGINE_UTENTI))
            {
                Errore("Database di origine non trovato:\n\n" + ORIGINE_UTENTI);
                return;
            }

            // The user copies are created beside the source database, in its own folder.
            string cartellaOrigine = Path.GetDirectoryName(ORIGINE_UTENTI);
            string destinazione = null;

            bool esistono = false;
            // The scan stops at the first existing user file; one is enough to ask before
            // overwriting.
            for (int utente = 1; utente <= NUM_UTENTI && !esistono; utente++)
                esistono = File.Exists(Path.Combine(cartellaOrigine, string.Format(DB_FORMATO, utente)));
            // Button2 is the default, so only an explicit Yes overwrites existing data.
            if (esistono && MessageBox.Show(this,
                    "I database degli utenti esistono gia' in:\n\n" + cartellaOrigine +
                    "\n\nSovrascriverli con il database di origine? " +
                    "I dati che contengono andranno persi.",
                    TITOLO, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // The finally block restores the normal cursor even when the error path returns early.
            Cursor = Cursors.WaitCursor;
            try
            {
                for (int utente = 1; utente <= NUM_UTENTI; utente++)
                {
                    // destinazione is kept outside the loop, so the error message names the file
                    // whose copy failed.
                    destinazione = Path.Combine(cartellaOrigine,
                                                string.Format(DB_FORMATO, utente));
                    // A failure partway leaves the earlier users overwritten and the later ones
                    // untouched.
                    File.Copy(ORIGINE_UTENTI, destinazione, true);
                }
            }
            catch (Exception ex)
            {
                Errore("Impossibile creare il file:\n\n" + destinazione + "\n\n" +
                       ex.Message + "\n\nSe il database e' aperto, chiudi Rentator e riprova.");
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            MessageBox.Show(this,
                "Creati i database dei " + NUM_UTENTI + " utenti in:\n\n" + cartellaOrigine,
                TITOLO, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------------- scheda Cartelle principali ----------------

        private Control CreaPannelloCartelle()
        {
            // A 2-column, 4-row grid with each button placed in an explicit cell.
            TableLayoutPanel tabella = new TableLayoutPanel();
            tabella.ColumnCount = 2;
            tabella.RowCount    = 4;
            tabella.AutoSize    = true;
            tabella.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabella.Padding     = new Padding(BORDO_SUPERIORE);
            tabella.BackColor   = Color.White;
            for (int col = 0; col < tabella.ColumnCount; col++)
                tabella.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int riga = 0; riga < tabella.RowCount; riga++)
                tabella.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            tabella.Controls.Add(CreaPulsanteCartella("Archivi Contabili", CARTELLA_ARCHIVI), 0, 0);
            tabella.Controls.Add(CreaPulsanteCartella("Files Generati", CARTELLA_GENERATI), 1, 0);
            tabella.Controls.Add(CreaPulsanteCartella("Fatture da registrare", CARTELLA_IMPORTAMI), 0, 1);
            tabella.Controls.Add(CreaPulsanteCartella("Fatture da inviare", CARTELLA_EMESSE), 1, 1);
            tabella.Controls.Add(CreaPulsanteCartella("Fatture di acquisto registrate", CARTELLA_RICEVUTE), 0, 2);
            tabella.Controls.Add(CreaPulsanteCartella("Fatture di vendita registrate", CARTELLA_ATTIVE), 1, 2);
            // The Downloads and Documents paths are resolved once, when the panel is built; a null
            // path only surfaces as an error when the button is clicked.
            tabella.Controls.Add(CreaPulsanteCartella("Cartella DOWNLOAD", CartellaDownload()), 0, 3);
            tabella.Controls.Add(CreaPulsanteCartella("Cartella DOCUMENTI", CartellaDocumenti()), 1, 3);
            return tabella;
        }

        private Button CreaPulsanteCartella(string testo, string percorso)
        {
            Button pulsante = new Button();
            pulsante.Text      = testo;
            // The folder path travels in Tag to the shared Cartella_Click handler.
            pulsante.Tag       = percorso;
            pulsante.Size      = new Size(230, 34);
            pulsante.Margin    = new Padding(0, 0, BORDO_SUPERIORE, 10);
            pulsante.FlatStyle = FlatStyle.Standard;
            pulsante.TextAlign = ContentAlignment.MiddleCenter;
            pulsante.UseVisualStyleBackColor = true;
            pulsante.Click    += Cartella_Click;
            return pulsante;
        }

        // Apre la cartella in Esplora file.
        private void Cartella_Click(object sender, EventArgs e)
        {
            string cartellaDaAprire = (string)((Button)sender).Tag;

            // A null path from the lookups, an empty one, or a folder that does not exist all give
            // the same "not present" message.
            if (string.IsNullOrEmpty(cartellaDaAprire) ||
                !Directory.Exists(cartellaDaAprire))
            {
                Errore(CARTELLA_ASSENTE);
                return;
            }

            try
            {
                // Opening a folder path through the shell shows it in File Explorer.
                Process.Start(new ProcessStartInfo
                {
                    FileName        = cartellaDaAprire,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Errore("Impossibile aprire la cartella:\n\n" + cartellaDaAprire +
                       "\n\n" + ex.Message);
            }
        }

        private static string CartellaDocumenti()
        {
            try
            {
                // GetFolderPath returns an empty string when the folder is unavailable, which
                // Cartella_Click treats like a missing folder.
                return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            catch
            {
                return null;
            }
        }

        // DOWNLOAD dell'utente del Windows su cui gira il programma.
        private static string CartellaDownload()
        {
            try
            {
                IntPtr percorso;
                // A return value of 0 (S_OK) means success; flags 0 and a null token ask for the
                // current user's folder.
                if (SHGetKnownFolderPath(FOLDERID_Download, 0, IntPtr.Zero, out percorso) == 0)
                {
                    try
                    {
                        return Marshal.PtrToStringUni(percorso);
                    }
                    finally
                    {
                        // The shell allocates the returned string with the COM task allocator, so
                        // it is freed here even after a failed conversion.
                        Marshal.FreeCoTaskMem(percorso);
                    }
                }
            }
            catch
            {
                // Riga successiva.
            }
            try
            {
                // Fallback path under the user profile; it is not checked for existence here, that
                // is left to the callers.
                string profilo = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profilo))
                    return Path.Combine(profilo, "Downloads");
            }
            catch
            {
                // Riga successiva.
            }
            // Null means neither lookup produced a path.
            return null;
        }

        // ---------------- scheda Backup ----------------

        private Control CreaPannelloBackup()
        {
            // One column with one backup button per row.
            TableLayoutPanel tabella = new TableLayoutPanel();
            tabella.ColumnCount = 1;
            tabella.RowCount    = 3;
            tabella.AutoSize    = true;
            tabella.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabella.Padding     = new Padding(BORDO_SUPERIORE);
            tabella.BackColor   = Color.White;
            tabella.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int riga = 0; riga < tabella.RowCount; riga++)
                tabella.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            tabella.Controls.Add(
                CreaPulsanteBackup("Backup archivi", CARTELLA_ARCHIVI, NOME_ARCHIVI), 0, 0);
            tabella.Controls.Add(
                CreaPulsanteBackup("Backup fatture attive", CARTELLA_ATTIVE, NOME_ATTIVE), 0, 1);
            tabella.Controls.Add(
                CreaPulsanteBackup("Backup fatture passive", CARTELLA_RICEVUTE, NOME_PASSIVE), 0, 2);
            return tabella;
        }

        private Button CreaPulsanteBackup(string testo, string origine, string formato)
        {
            // The anonymous delegate captures origine and formato, so each button zips its own
            // folder under its own name pattern.
            return CreaPulsanteAggiornamento(testo,
                delegate(object sender, EventArgs e) { EseguiBackup(origine, formato); });
        }

        // Un file ZIP con la data di oggi nel nome, salvato nella
        // cartella DOWNLOAD.
        private void EseguiBackup(string origine, string formato)
        {
            // The source is checked and listed before a destination is chosen, so an empty or
            // missing folder never asks about Downloads.
            if (!Directory.Exists(origine))
            {
                Errore(CARTELLA_ASSENTE);
                return;
            }
            // The recursive listing is taken once; the same array feeds the archive and the file
            // count in the success message.
            string[] file = Directory.GetFiles(origine, "*", SearchOption.AllDirectories);
            if (file.Length == 0)
            {
                Errore("Nessun file da salvare in:\n\n" + origine);
                return;
            }

            bool remota;
            // remota reports whether the physical PC's Downloads folder was chosen, and it only
            // affects the final message.
            string destinazione = CartellaBackup(out remota);
            if (destinazione == null)
            {
                Errore("Cartella DOWNLOAD non trovata:\n\nimpossibile depositare il backup.");
                return;
            }

            // The format's yyyyMMdd placeholder receives the current local date.
            string archivio = Path.Combine(destinazione, string.Format(formato, DateTime.Now));

            // Button2 is the default, so an existing archive is replaced only after an explicit
            // Yes.
            if (File.Exists(archivio) &&
                MessageBox.Show(this,
                    "Esiste gia' un backup di oggi:\n\n" + archivio + "\n\nVuoi sostituirlo ?",
                    TITOLO, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // The "N" format gives 32 hex digits without hyphens, a unique temporary name.
            string temporaneo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            Cursor = Cursors.WaitCursor;
            try
            {
                // The archive is built in the temp folder first, so a failure never leaves a
                // partial file or destroys the previous backup at the destination.
                CreaZip(origine, file, temporaneo);
                File.Copy(temporaneo, archivio, true);
            }
            catch (Exception ex)
            {
                Errore("Impossibile creare il backup:\n\n" + archivio + "\n\n" +
                       ex.Message + "\n\nSe un archivio e' aperto, chiudi Rentator e riprova.");
                return;
            }
            finally
            {
                // Cleanup errors are ignored, so they cannot hide the outcome of the backup
                // itself.
                try { if (File.Exists(temporaneo)) File.Delete(temporaneo); }
                catch { }
                Cursor = Cursors.Default;
            }

            MessageBox.Show(this,
                "Backup di " + file.Length + " file completato in:\n\n" + archivio +
                "\n\n(cartella DOWNLOAD " + (remota ? "del PC fisico)" : "di questo computer)"),
                TITOLO, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Contenuto ricorsivo della cartella, percorsi relativi dentro
        // lo zip (estrazione in cartella = ricreazione identica).
        private static void CreaZip(string origine, string[] file, string zip)
        {
            // The extra 1 skips the separator after the root; for C:\Coge07\Basedati (18
            // characters) entries start at index 19, so C:\Coge07\Basedati\a\b.x becomes a/b.x.
            int lunghezzaRadice = origine.TrimEnd('\\').Length + 1;
            using (FileStream destinazione = new FileStream(zip, FileMode.Create,
                                                            FileAccess.Write, FileShare.None))
            using (ZipArchive archivio = new ZipArchive(destinazione, ZipArchiveMode.Create))
            {
                foreach (string percorso in file)
                {
                    // ZIP entry names use forward slashes, so the subfolders are rebuilt on
                    // extraction.
                    string voce = percorso.Substring(lunghezzaRadice).Replace('\\', '/');
                    ZipArchiveEntry entrata = archivio.CreateEntry(voce, CompressionLevel.Optimal);
                    try
                    {
                        // If the time cannot be read or stored in the entry, the entry keeps the
                        // timestamp CreateEntry gave it.
                        entrata.LastWriteTime = File.GetLastWriteTime(percorso);
                    }
                    catch
                    {
                    }
                    // FileShare.ReadWrite lets files still open in another program be read; a file
                    // that disappeared after the listing throws, and EseguiBackup reports that as
                    // a failed backup.
                    using (FileStream sorgente = new FileStream(percorso, FileMode.Open,
                                                                FileAccess.Read, FileShare.ReadWrite))
                    using (Stream flussoVoce = entrata.Open())
                    {
                        sorgente.CopyTo(flussoVoce);
                    }
                }
            }
        }

        // Destinazione del backup: nelle sessioni remote la DOWNLOAD
        // del PC fisico (unita' \\tsclient\<lettera>) modificata piu'
        // di recente; altrimenti la DOWNLOAD dell'utente del Windows.
        private static string CartellaBackup(out bool remota)
        {
            // The remote search runs first, so in a remote session the backup lands on the
            // physical PC whenever one of its Downloads folders is reachable.
            string destinazione = CartellaDownloadRemota();
            remota = destinazione != null;
            if (!remota)
            {
                destinazione = CartellaDownload();
                // Only the local path is checked for existence here; the remote one was already
                // checked during the search.
                if (destinazione == null || !Directory.Exists(destinazione))
                    return null;
            }
            return destinazione;
        }

        private static string CartellaDownloadRemota()
        {
            // Outside a Remote Desktop session the search is skipped and the local Downloads
            // folder is used.
            if (!SystemInformation.TerminalServerSession)
                return null;

            string trovata = null;
            DateTime piuRecente = DateTime.MinValue;

            // Each client drive shared into the session is looked for as
            // \\tsclient\<letter>\Users, for letters C through Z.
            for (char lettera = 'C'; lettera <= 'Z'; lettera++)
            {
                string utenti;
                string[] proprietari;
                try
                {
                    utenti = RADICE_REMOTA + @"\" + lettera + @"\Users";
                    if (!Directory.Exists(utenti))
                        continue;
                    // A drive that is missing or unreadable is skipped without stopping the
                    // search.
                    proprietari = Directory.GetDirectories(utenti);
                }
                catch
                {
                    continue;
                }

                foreach (string proprietario in proprietari)
                {
                    string nome = Path.GetFileName(proprietario);
                    // Shared and template profiles are skipped so that only real user profiles
                    // compete.
                    if (nome.StartsWith("Public", StringComparison.OrdinalIgnoreCase) ||
                        nome.StartsWith("Default", StringComparison.OrdinalIgnoreCase) ||
                        nome.StartsWith("All Users", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        string download = Path.Combine(proprietario, "Downloads");
                        if (!Directory.Exists(download))
                            continue;
                        // The candidate is the Downloads folder with the latest last-write time
                        // across all drives and profiles.
                        DateTime ultimo = Directory.GetLastWriteTime(download);
                        // The comparison is strict, so on equal times the folder found first, on
                        // the earlier drive letter, is kept.
                        if (ultimo > piuRecente)
                        {
                            piuRecente = ultimo;
                            trovata = download;
                        }
                    }
                    catch
                    {
                        // Cartella non accessibile: si prosegue.
                    }
                }
            }
            // Null when no profile on any shared drive has an accessible Downloads folder.
            return trovata;
        }

        // ---------------- scheda Amministratore ----------------

        private Control CreaPannelloAmministratore()
        {
            TableLayoutPanel tabella = new TableLayoutPanel();
            tabella.ColumnCount = 1;
            tabella.RowCount    = 1;
            tabella.AutoSize    = true;
            tabella.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabella.Padding     = new Padding(BORDO_SUPERIORE);
            tabella.BackColor   = Color.White;
            tabella.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabella.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Button pulsante = CreaPulsanteAggiornamento(
                "Esegui Rentator come AMMINISTRATORE", Amministratore_Click);
            // Widened to fit the longer label than the standard action button allows.
            pulsante.Width = 300;
            tabella.Controls.Add(pulsante, 0, 0);
            return tabella;
        }

        // Con «runas» Windows chiede la conferma dell'elevazione e il
        // programma parte come amministratore.
        private void Amministratore_Click(object sender, EventArgs e)
        {
            // The launcher is started with no database argument here, unlike the user buttons.
            string lancio = Path.Combine(cartella, LAUNCHER);
            if (!File.Exists(lancio))
            {
                Errore("Programma di avvio non trovato:\n\n" + lancio);
                return;
            }

            try
            {
                ProcessStartInfo avvio = new ProcessStartInfo();
                avvio.FileName         = lancio;
                avvio.WorkingDirectory = cartella;
                // A Verb is only honoured when the shell starts the process, so UseShellExecute
                // must be true here.
                avvio.UseShellExecute  = true;
                avvio.Verb             = "runas";
                Process.Start(avvio);
            }
            catch (Win32Exception ex)
            {
                if (ex.NativeErrorCode != 1223) // annullato dall'UAC
                    Errore("Impossibile avviare Rentator come amministratore:\n\n" +
                           lancio + "\n\n" + ex.Message);
            }
            catch (Exception ex)
            {
                Errore("Impossibile avviare Rentator come amministratore:\n\n" +
                       lancio + "\n\n" + ex.Message);
            }
        }

        // ---------------- scheda Impostazioni ----------------

        private Control CreaPannelloImpostazioni()
        {
            // The settings file is read once, when the panel is built; later changes in the text
            // boxes only reach the file through Salva_Click.
            string[] righe = RigheImpostazioni();

            TableLayoutPanel tabella = new TableLayoutPanel();
            tabella.ColumnCount = 1;
            tabella.RowCount    = 5;
            tabella.AutoSize    = true;
            tabella.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabella.Padding     = new Padding(BORDO_SUPERIORE);
            tabella.BackColor   = Color.White;
            tabella.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int riga = 0; riga < tabella.RowCount; riga++)
                tabella.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            tabella.Controls.Add(Etichetta("PATH Aggiornamento rapido"), 0, 0);
            // PreparaCampo fills the same TextBox instances that the update handlers read, so the
            // loaded value is live at once.
            tabella.Controls.Add(PreparaCampo(campoRapido,
                Impostazione(righe, CHIAVE_RAPIDO, URL_RAPIDO)), 0, 1);
            tabella.Controls.Add(Etichetta("PATH aggiornamento tradizionale"), 0, 2);
            tabella.Controls.Add(PreparaCampo(campoTradizionale,
                Impostazione(righe, CHIAVE_TRADIZIONALE, URL_TRADIZIONALE)), 0, 3);

            FlowLayoutPanel pulsanti = new FlowLayoutPanel();
            pulsanti.AutoSize     = true;
            pulsanti.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pulsanti.Margin       = new Padding(0, SPOSTAMENTO * 2, 0, 0);
            // With no wrapping, the two buttons stay side by side on one line.
            pulsanti.WrapContents = false;

            Button salva = CreaPulsanteAggiornamento("Salva impostazioni", Salva_Click);
            salva.Margin = new Padding(0, 0, BORDO_SUPERIORE, 0);
            Button predefiniti = CreaPulsanteAggiornamento("Ripristina predefiniti", Predefiniti_Click);
            predefiniti.Margin = new Padding(0);

            pulsanti.Controls.Add(salva);
            pulsanti.Controls.Add(predefiniti);
            tabella.Controls.Add(pulsanti, 0, 4);
            return tabella;
        }

        private static Label Etichetta(string testo)
        {
            return new Label
            {
                Text    = testo,
                AutoSize = true,
                Margin  = new Padding(0, 0, 0, SPOSTAMENTO)
            };
        }

        /// <summary>
        /// Returns the same TextBox it received, so it can be added to the table in one expression.
        /// </summary>
        private static TextBox PreparaCampo(TextBox campo, string valore)
        {
            campo.Text   = valore;
            campo.Width  = 500;
            campo.Margin = new Padding(0, 0, 0, BORDO_SUPERIORE);
            return campo;
        }

        private static string Indirizzo(TextBox campo, string predefinito)
        {
            // Surrounding spaces are ignored, and a field left blank means the built-in default.
            string testo = campo.Text.Trim();
            return testo.Length == 0 ? predefinito : testo;
        }

        // Accetta soltanto indirizzi web (http:// o https://).
        private bool IndirizzoValido(string indirizzo, string aggiornamento)
        {
            Uri uri;
            // Must be an absolute URI; Uri.Scheme is lowercase, so it compares directly with the
            // http and https constants. Relative text or other schemes are rejected.
            if (Uri.TryCreate(indirizzo, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return true;
            }
            // The message names which update failed, using the label the caller passed in.
            Errore("L'indirizzo dell'aggiornamento " + aggiornamento +
                   " non e' valido:\n\n" + indirizzo +
                   "\n\nCorreggilo nella scheda \"Impostazioni\": " +
                   "deve cominciare con http:// oppure https://");
            return false;
        }

        private void Salva_Click(object sender, EventArgs e)
        {
            string rapido = Indirizzo(campoRapido, URL_RAPIDO);
            string tradizionale = Indirizzo(campoTradizionale, URL_TRADIZIONALE);
            // Both addresses must be valid before anything is written, so the file never receives
            // a bad value.
            if (!IndirizzoValido(rapido, "rapido")) return;
            if (!IndirizzoValido(tradizionale, "tradizionale")) return;

            // Campi ripuliti anche a video, come saranno letti.
            campoRapido.Text       = rapido;
            campoTradizionale.Text = tradizionale;

            string destinazione = PercorsoImpostazioni();
            try
            {
                // Rewrites the whole file; the key names match CHIAVE_RAPIDO and
                // CHIAVE_TRADIZIONALE, so Impostazione finds them at the next start.
                File.WriteAllLines(destinazione, new string[]
                {
                    "; Impostazioni del pannello utenti Rentator",
                    "AggiornamentoRapido=" + rapido,
                    "AggiornamentoTradizionale=" + tradizionale
                });
            }
            catch (Exception ex)
            {
                Errore("Impossibile salvare le impostazioni in:\n\n" + destinazione +
                       "\n\n" + ex.Message);
                return;
            }
            MessageBox.Show(this,
                "Impostazioni salvate in:\n\n" + destinazione,
                TITOLO, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Changes only the text boxes; the file keeps its old values until Salva_Click runs.
        /// </summary>
        private void Predefiniti_Click(object sender, EventArgs e)
        {
            campoRapido.Text       = URL_RAPIDO;
            campoTradizionale.Text = URL_TRADIZIONALE;
        }

        private string PercorsoImpostazioni()
        {
            return Path.Combine(cartella, FILE_IMPOSTAZIONI);
        }

        /// <summary>
        /// An empty array when the file is missing or unreadable, which makes every Impostazione
        /// lookup return its default.
        /// </summary>
        private string[] RigheImpostazioni()
        {
            try
            {
                string percorso = PercorsoImpostazioni();
                if (File.Exists(percorso))
                    return File.ReadAllLines(percorso);
            }
            catch
            {
                // File illeggibile: valgono i predefiniti.
            }
            return new string[0];
        }

        /// <summary>
        /// Returns the value of the first line whose trimmed key matches, ignoring case. Lines
        /// without '=' or starting with '=' are skipped, as are comment lines, whose key never
        /// matches. For example, "aggiornamentorapido = valore" gives "valore". An empty value
        /// keeps searching, and the default is returned when nothing matches.
        /// </summary>
        private static string Impostazione(string[] righe, string chiave, string predefinito)
        {
            foreach (string riga in righe)
            {
                int posizione = riga.IndexOf('=');
                if (posizione <= 0)
                    continue;
                if (!string.Equals(riga.Substring(0, posizione).Trim(), chiave,
                                   StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string valore = riga.Substring(posizione + 1).Trim();
                if (valore.Length > 0)
                    return valore;
            }
            return predefinito;
        }

        private void Errore(string messaggio)
        {
            // Owned by the form, so the error box stays modal over it.
            MessageBox.Show(this, messaggio, TITOLO, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Windows Forms and the shell dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Must run before any control is created, which the constructor does.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PannelloUtenti());
        }

        /// <summary>
        /// Resolves a known folder by its identifier; the caller must free the returned string with
        /// FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags, IntPtr hToken, out IntPtr percorso);

        // Firma Authenticode dell'eseguibile, verificata da Windows
        // (WINTRUST_ACTION_GENERIC_VERIFY_V2, senza finestre). Dove la
        // verifica non si puo' fare, la firma non e' valida.
        private static readonly Guid VERIFICA_FIRMA = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns true only when WinVerifyTrust returns 0; any other result, or an exception
        /// inside the try, counts as unsigned.
        /// </summary>
        private static bool FirmaValida(string percorso)
        {
            WintrustFileInfo file = new WintrustFileInfo();
            file.cbStruct      = (uint)Marshal.SizeOf(typeof(WintrustFileInfo));
            file.pcwszFilePath = percorso;
            // WintrustData refers to the file information through a pointer, so the structure is
            // copied into unmanaged memory.
            IntPtr puntatore = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            // false, because the freshly allocated block holds no earlier structure to free.
            Marshal.StructureToPtr(file, puntatore, false);
            try
            {
                WintrustData dati = new WintrustData();
                dati.cbStruct      = (uint)Marshal.SizeOf(typeof(WintrustData));
                dati.dwUIChoice    = 2;   // WTD_UI_NONE
                dati.dwUnionChoice = 1;   // WTD_CHOICE_FILE
                dati.pFile         = puntatore;
                // A null window handle together with WTD_UI_NONE keeps the check free of any
                // dialog.
                return WinVerifyTrust(IntPtr.Zero, VERIFICA_FIRMA, ref dati) == 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Frees the unmanaged copy of the path string that StructureToPtr created, before
                // the block itself is released.
                Marshal.DestroyStructure(puntatore, typeof(WintrustFileInfo));
                Marshal.FreeHGlobal(puntatore);
            }
        }

        /// <summary>
        /// The field order must match the native WINTRUST_FILE_INFO; the path is marshalled as a
        /// Unicode string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo
        {
            public uint   cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native WINTRUST_DATA layout; cbStruct tells the API which size of the
        /// structure is being passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustData
        {
            public uint   cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint   dwUIChoice;
            public uint   fdwRevocationChecks;
            public uint   dwUnionChoice;
            public IntPtr pFile;
            public uint   dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint   dwProvFlags;
            public uint   dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Takes the action identifier as a pointer to a GUID, which the LPStruct marshalling
        /// provides.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid azione, ref WintrustData dati);
    }
}
