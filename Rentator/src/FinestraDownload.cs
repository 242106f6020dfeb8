/*
 * Downloads a file from a URL to a local path in a small dialog with a progress bar and a cancel
 * button. The download starts once the form is shown. Progress events update the bar and label.
 * The completion event records cancellation or error, deletes the partial file on failure, and
 * closes the form. Closing before completion is refused and turned into a cancel request, so the
 * form closes only through completion or a failed start; callers then read Annullato and Errore.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Rentator
{
	internal class FinestraDownload : Form
	{
		private readonly WebClient client = new WebClient();
		private readonly ProgressBar barra = new ProgressBar();
		private readonly Label stato = new Label();
		private readonly string indirizzo;
		private readonly string destinazione;
		private bool annullato;
		/// <summary>
		/// Gates closing in OnFormClosing; it is set only in Completato or when the download fails
		/// to start.
		/// </summary>
		private bool completato;
		private Exception errore;

		public bool Annullato
		{
			get { return annullato; }
		}

		public Exception Errore
		{
			get { return errore; }
		}

		public FinestraDownload(string indirizzo, string destinazione, string titolo)
		{
			this.indirizzo = indirizzo;
			this.destinazione = destinazione;

			Text = titolo;
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = false;
			BackColor = Color.White;
			Font = new Font(PannelloUtenti.FONT_NOME, PannelloUtenti.FONT_CORPO);
			ClientSize = new Size(420, 120);

			stato.Text = "Download dell'aggiornamento in corso...";
			stato.AutoSize = false;
			stato.Bounds = new Rectangle(16, 16, 388, 20);

			barra.Bounds = new Rectangle(16, 44, 388, 20);
			barra.Minimum = 0;
			barra.Maximum = 100;
			barra.Style = ProgressBarStyle.Marquee;

			Button bottoneAnnulla = new Button();
			bottoneAnnulla.Text = "Annulla";
			bottoneAnnulla.Size = new Size(90, 28);
			bottoneAnnulla.Location = new Point(314, 76);
			bottoneAnnulla.UseVisualStyleBackColor = true;
			bottoneAnnulla.Click += delegate
			{
				client.CancelAsync();
			};
			CancelButton = bottoneAnnulla;

			Controls.Add(stato);
			Controls.Add(barra);
			Controls.Add(bottoneAnnulla);

			client.DownloadProgressChanged += Avanzamento;
			client.DownloadFileCompleted += Completato;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			try
			{
				// Sets the protocol for the whole process before the request; an exception from
				// this assignment is ignored and the download still starts.
				try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11; }
				catch { }
				client.DownloadFileAsync(new Uri(indirizzo), destinazione);
			}
			catch (Exception ex)
			{
				errore = ex;
				completato = true;
				Close();
			}
		}

		private void Avanzamento(object sender, DownloadProgressChangedEventArgs e)
		{
			// TotalBytesToReceive is -1 when the length is unknown, so the marquee stays and only
			// received bytes are shown.
			if (e.TotalBytesToReceive > 0)
			{
				barra.Style = ProgressBarStyle.Continuous;
				// Clamps the percentage to the bar's 0–100 range.
				barra.Value = Math.Min(100, Math.Max(0, e.ProgressPercentage));
				// Divides by 1048576 bytes, so 5242880 bytes shows as 5.0 MB.
				stato.Text = string.Format("Download dell'aggiornamento in corso... {0:N1} MB di {1:N1} MB", e.BytesReceived / 1048576D, e.TotalBytesToReceive / 1048576D);
			}
			else
			{
				stato.Text = string.Format("Download dell'aggiornamento in corso... {0:N1} MB", e.BytesReceived / 1048576D);
			}
		}

		private void Completato(object sender, AsyncCompletedEventArgs e)
		{
			annullato = e.Cancelled;
			errore = e.Error;
			completato = true;

			if (annullato || errore != null)
			{
				// Removes the partial file; any failure to delete it is ignored.
				try { if (File.Exists(destinazione)) File.Delete(destinazione); }
				catch { }
			}

			Close();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!completato)
			{
				// Vetoes the close and requests cancellation; Completato then fires with Cancelled
				// set and closes the form again.
				e.Cancel = true;
				client.CancelAsync();
			}
			base.OnFormClosing(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) client.Dispose();
			base.Dispose(disposing);
		}
	}
}
