/*
 * Shows the files at the top level of one folder in a window centred on its parent and kept out of
 * the taskbar. They appear as a three-column details list (name, size, last write time), sorted so
 * the most recently modified file comes first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TurboAruba
{
    /// <summary>Elenco dei file di una cartella: nome, dimensione e ultima modifica, i piu' recenti per primi.</summary>
    public class FinestraElenco : Form
    {
        public FinestraElenco(string titolo, string cartella)
        {
            Text = titolo;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 460);
            BackColor = Color.FromArgb(245, 247, 250);
            Font = new Font("Segoe UI", 9.75f);
            ShowInTaskbar = false;

            ListView elenco = new ListView();
            elenco.Dock = DockStyle.Fill;
            elenco.View = View.Details;
            elenco.FullRowSelect = true;
            elenco.Columns.Add("Nome", 380);
            elenco.Columns.Add("Dimensione", 110, HorizontalAlignment.Right);
            elenco.Columns.Add("Ultima modifica", 170);

            // GetFiles lists only the folder itself, not its subfolders. A missing folder makes it
            // throw inside the constructor, so the window is never built.
            FileInfo[] file = new DirectoryInfo(cartella).GetFiles();
            // The comparison takes b before a, which reverses the order: a file written today
            // lands above one written yesterday.
            Array.Sort(file, delegate (FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
            foreach (FileInfo f in file)
            {
                ListViewItem riga = new ListViewItem(f.Name);
                // N0 groups digits by the current culture, so 1234567 bytes reads "1.234.567 byte"
                // under it-IT and "1,234,567 byte" under en-US.
                riga.SubItems.Add(f.Length.ToString("N0") + " byte");
                riga.SubItems.Add(f.LastWriteTime.ToString("dd/MM/yyyy HH:mm:ss"));
                elenco.Items.Add(riga);
            }
            Controls.Add(elenco);
        }
    }
}
