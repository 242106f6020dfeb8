/*
 * Shows a fixed-size notice window saying a separate launcher program is no longer needed, with
 * two buttons: one opens an information web page, the other starts that launcher if its executable
 * exists on disk. Main runs the message loop on PannelloCentrale. Its constructor sets the window
 * properties, then CostruisciInterfaccia builds the docked layout, wires both click handlers and
 * keeps the buttons centred on resize. The footer label is shared state: it is filled once from a
 * file-existence check, then each button handler overwrites it with the outcome of its action. A
 * successful launch closes the window, while a failure keeps it open and shows a message box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CynoFen
{
    internal static class Programma
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread for dialogs, the clipboard
        /// and drag-and-drop.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Both settings must come before the first form is created, or
            // SetCompatibleTextRenderingDefault throws.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until this form closes, and closing it ends the process.
            Application.Run(new PannelloCentrale());
        }
    }

    /// <summary>
    /// Notice window whose only actions are the two buttons; it keeps references to the controls it
    /// must change after construction.
    /// </summary>
    public class PannelloCentrale : Form
    {
        /// <summary>Percorso dell'eseguibile da avviare.</summary>
        public const string PercorsoLauncher = @"C:\Coge07\Rentator10.exe";

        /// <summary>Pagina informativa sull'esecuzione del software.</summary>
        public const string PaginaInformazioni = "https://www.produttore.example/esecuzione-del-software.html";

        /// <summary>
        /// Client-area size; with a fixed border and no maximize box, the user cannot change it.
        /// </summary>
        private const int LarghezzaFinestra = 840;
        private const int AltezzaFinestra = 415;

        /// <summary>
        /// The accent colour is shared by the header, the footer and the button borders and text.
        /// </summary>
        private static readonly Color ColAccent = Color.FromArgb(0, 90, 158);
        private static readonly Color ColBg = Color.FromArgb(245, 247, 250);
        private static readonly Color ColRosso = Color.FromArgb(176, 0, 32);

        private Button btnInfo;
        private Button btnEsegui;
        private Panel pulsanti;
        private Label lblPiede;

        public PannelloCentrale()
        {
            Text = "Rentator Launcher";
            BackColor = ColBg;
            Font = new Font("Segoe UI", 9.75f);
            try
            {
                // Any failure to extract the icon is swallowed, so the form keeps its default
                // icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(LarghezzaFinestra, AltezzaFinestra);
            StartPosition = FormStartPosition.CenterScreen;

            // Runs after Text is set, because the header title copies Text.
            CostruisciInterfaccia();
        }

        private void CostruisciInterfaccia()
        {
            // Fills whatever space the header and footer leave once they are docked.
            Panel corpo = new Panel();
            corpo.Dock = DockStyle.Fill;
            corpo.BackColor = ColBg;
            corpo.Padding = new Padding(26, 22, 26, 18);

            // Pulsanti, accostati e centrati.
            pulsanti = new Panel();
            pulsanti.Dock = DockStyle.Bottom;
            pulsanti.Height = 74;
            pulsanti.BackColor = ColBg;

            btnInfo = new Button();
            btnInfo.Text = "Voglio maggiori informazioni";
            btnInfo.Width = 300;
            btnInfo.Height = 46;
            StileComando(btnInfo);
            // Must follow StileComando, which sets a 9 pt font that this line overrides.
            btnInfo.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnInfo.Click += delegate { ApriInformazioni(); };
            pulsanti.Controls.Add(btnInfo);

            btnEsegui = new Button();
            btnEsegui.Text = @"Esegui comunque Rentator Launcher";
            btnEsegui.Width = 300;
            btnEsegui.Height = 46;
            StileComando(btnEsegui);
            btnEsegui.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnEsegui.Click += delegate { EseguiLauncher(); };
            pulsanti.Controls.Add(btnEsegui);

            // Re-centres the buttons whenever docking changes the panel size, because they use
            // absolute positions rather than docking.
            pulsanti.Resize += delegate { DisponiPulsanti(); };

            // Area del messaggio
            Panel riquadro = new Panel();
            riquadro.Dock = DockStyle.Fill;
            riquadro.BackColor = Color.White;
            riquadro.BorderStyle = BorderStyle.FixedSingle;
            riquadro.Padding = new Padding(22, 18, 22, 18);

            Label testo = new Label();
            testo.Dock = DockStyle.Fill;
            testo.AutoSize = false;
            testo.Font = new Font("Segoe UI", 11.5f);
            testo.ForeColor = Color.FromArgb(40, 40, 40);
            testo.Text = "A partire dalla release 20/07/26, il Rentator Launcher NON è più necessario. Per eseguire Rentator, fai doppio click sull'icona Rentator 10 del desktop. Se non l'hai già fatto, dall'area download di Rentator, installa Access Runtime 2013 (32 BIT).";

            Label titoloAvviso = new Label();
            titoloAvviso.Dock = DockStyle.Top;
            titoloAvviso.AutoSize = false;
            titoloAvviso.Height = 42;
            titoloAvviso.Font = new Font("Segoe UI", 13.5f, FontStyle.Bold);
            titoloAvviso.ForeColor = ColRosso;
            titoloAvviso.Text = "ATTENZIONE";

            // WinForms docks the last-added control first, so the Top title claims its strip
            // before testo fills the rest; the reverse order would hide the title.
            riquadro.Controls.Add(testo);
            riquadro.Controls.Add(titoloAvviso);

            corpo.Controls.Add(riquadro);
            // Same rule: pulsanti is added last, so it takes the bottom first and riquadro fills
            // the space above it.
            corpo.Controls.Add(pulsanti);

            // Intestazione (blu)
            Panel intestazione = new Panel();
            intestazione.Dock = DockStyle.Top;
            intestazione.Height = 74;
            intestazione.BackColor = ColAccent;

            Label titolo = new Label();
            titolo.Text = Text;
            titolo.ForeColor = Color.White;
            titolo.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            titolo.AutoSize = true;
            titolo.Location = new Point(18, 12);

            Label sottotitolo = new Label();
            sottotitolo.Text = "Come si avvia Rentator dalla release del 20/07/26.";
            sottotitolo.ForeColor = Color.FromArgb(215, 232, 245);
            sottotitolo.AutoSize = true;
            sottotitolo.Location = new Point(21, 45);

            intestazione.Controls.Add(sottotitolo);
            intestazione.Controls.Add(titolo);

            // Pie' di pagina
            Panel piede = new Panel();
            piede.Dock = DockStyle.Bottom;
            piede.Height = 74;
            piede.BackColor = ColAccent;

            lblPiede = new Label();
            lblPiede.Dock = DockStyle.Fill;
            lblPiede.AutoSize = false;
            lblPiede.Padding = new Padding(18, 14, 18, 8);
            lblPiede.ForeColor = Color.FromArgb(215, 232, 245);
            // Computed once at build time and refreshed only when a button handler overwrites it.
            lblPiede.Text = TestoPiede();
            piede.Controls.Add(lblPiede);

            Controls.Add(corpo);
            Controls.Add(piede);
            // The header is added last so it docks first at the top, the footer takes the bottom,
            // and corpo fills the middle.
            Controls.Add(intestazione);

            // Initial placement, before any Resize event has fired.
            DisponiPulsanti();
        }

        private void DisponiPulsanti()
        {
            int larghezzaTotale = btnInfo.Width + 18 + btnEsegui.Width;
            int x = (pulsanti.ClientSize.Width - larghezzaTotale) / 2;
            // Clamped so a panel narrower than the buttons left-aligns them instead of pushing
            // them off-screen.
            if (x < 0)
            {
                x = 0;
            }
            int y = (pulsanti.ClientSize.Height - btnInfo.Height) / 2;
            if (y < 0)
            {
                y = 0;
            }
            btnInfo.Location = new Point(x, y);
            btnEsegui.Location = new Point(x + btnInfo.Width + 18, y);
        }

        private static string TestoPiede()
        {
            // File.Exists returns false rather than throwing when the path is invalid or cannot be
            // accessed.
            if (File.Exists(PercorsoLauncher))
            {
                return "Il Launcher e' ancora installato in " + PercorsoLauncher + ": si puo' eseguire, ma non serve piu'.";
            }
            return "Il Launcher non risulta installato in " + PercorsoLauncher + ".";
        }

        private void ApriInformazioni()
        {
            try
            {
                // Any exception is caught below, where the footer and a warning box report it; the
                // footer changes only when Start does not throw.
                Process.Start(PaginaInformazioni);
                lblPiede.Text = "Pagina aperta nel browser: " + PaginaInformazioni;
            }
            catch (Exception ecc)
            {
                lblPiede.Text = "Non si e' potuta aprire la pagina: " + ecc.Message;
                MessageBox.Show(this,
                    "Non si e' potuta aprire la pagina delle informazioni.\r\n\r\n"
                    + PaginaInformazioni + "\r\n\r\n" + ecc.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void EseguiLauncher()
        {
            // This pre-check gives a specific message; if the file vanishes before the start, the
            // catch below still handles it.
            if (!File.Exists(PercorsoLauncher))
            {
                lblPiede.Text = @"Non trovato: " + PercorsoLauncher;
                MessageBox.Show(this,
                    "Il Rentator Launcher non si trova.\r\n\r\n" + PercorsoLauncher + "\r\n\r\n"
                    + "Per eseguire Rentator, fai doppio click sull'icona Rentator 10 del desktop.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(PercorsoLauncher);
                // Starts the program in its own folder so relative paths it uses resolve there.
                info.WorkingDirectory = Path.GetDirectoryName(PercorsoLauncher);
                info.UseShellExecute = true;
                Process.Start(info);
                // Closing the main form ends the message loop, so this process exits once the
                // launch succeeds.
                Close();
            }
            catch (Exception ecc)
            {
                // The window stays open after a failure so the user can retry or open the
                // information page.
                lblPiede.Text = "Avvio non riuscito: " + ecc.Message;
                MessageBox.Show(this,
                    "Non si e' potuto eseguire il Rentator Launcher.\r\n\r\n"
                    + PercorsoLauncher + "\r\n\r\n" + ecc.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Stile del pulsante di comando: piatto, bianco, bordo blu.</summary>
        private static void StileComando(Button b)
        {
            // UseVisualStyleBackColor is turned off below so the white BackColor is actually
            // painted.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = ColAccent;
            b.BackColor = Color.White;
            b.ForeColor = ColAccent;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            b.Margin = new Padding(0, 0, 6, 0);
        }
    }
}
