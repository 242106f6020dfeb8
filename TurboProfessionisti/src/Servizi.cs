/*
 * Lists the XML invoices at the top of a folder as Fattura objects, archives each one under
 * radice\<supplier code>\Trasmesse, and empties folders. Elenco calls LeggiIntestazione for every
 * file, which parses it with Documenti's reader settings and its tree-search helpers. A parse
 * failure is only logged, so the file still appears in the list with blank fields. Archivia
 * depends on the PartitaIvaCedente that Elenco filled in, checks it as a single folder name
 * through CartellaArchivio, and moves the file with Documenti.SpostaIn. Svuota tries the recycle
 * bin first and falls back to permanent deletion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.VisualBasic.FileIO;

namespace TurboProfessionisti
{
	/// <summary>
	/// Values are kept as the text found in the XML; DataItaliana and TotaleItaliano convert them
	/// only for display.
	/// </summary>
	internal class Fattura
	{
		public string Percorso = "";
		public string Nome = "";
		public string Numero = "";
		public string Data = "";
		public string Cliente = "";
		public string PartitaIvaCedente = "";
		public string Totale = "";
		/// <summary>
		/// File size in bytes; stays 0 if it cannot be read.
		/// </summary>
		public long Byte;

		public string DataItaliana
		{
			get
			{
				DateTime d;
				// A yyyy-MM-dd value is shown as dd/MM/yyyy; any other text is returned unchanged.
				if (DateTime.TryParseExact(Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
					return d.ToString("dd/MM/yyyy");
				return Data;
			}
		}

		public string TotaleItaliano
		{
			get
			{
				decimal importo;
				// L'importo arriva con il punto decimale.
				if (Totale.Length > 0 && decimal.TryParse(Totale, NumberStyles.Float, CultureInfo.InvariantCulture, out importo))
					return importo.ToString("N2", CultureInfo.GetCultureInfo("it-IT"));
				// A total that does not parse is shown as empty, whereas an unparsable date is
				// shown as it is.
				return "";
			}
		}
	}

	/// <summary>Elenco dei documenti e archiviazione nelle cartelle delle trasmesse.</summary>
	internal static class Cartella
	{
		public const string NomeTrasmesse = "Trasmesse";

		public static List<Fattura> Elenco(string cartella, Action<string> log)
		{
			List<Fattura> elenco = new List<Fattura>();
			// A missing folder gives an empty list rather than an exception.
			if (!Directory.Exists(cartella)) return elenco;
			// Only .xml files directly in the folder are listed; subfolders and other extensions
			// are ignored.
			string[] file = Directory.GetFiles(cartella, "*.xml", System.IO.SearchOption.TopDirectoryOnly);
			// Case-insensitive ordinal sort so the list order does not depend on the file system.
			Array.Sort(file, StringComparer.OrdinalIgnoreCase);
			foreach (string percorso in file)
			{
				Fattura x = new Fattura();
				x.Percorso = percorso;
				x.Nome = Path.GetFileName(percorso);
				try { x.Byte = new FileInfo(percorso).Length; } catch { }
				// Errors are logged inside, and the entry is added anyway.
				LeggiIntestazione(x, log);
				elenco.Add(x);
			}
			return elenco;
		}

		private static void LeggiIntestazione(Fattura x, Action<string> log)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				using (FileStream fs = File.OpenRead(x.Percorso))
				using (XmlReader r = XmlReader.Create(fs, Documenti.ImpostazioniSicure()))
					doc.Load(r);
				XmlNode cedente = Documenti.PrimoPerNome(doc.DocumentElement, "CedentePrestatore");
				x.PartitaIvaCedente = Documenti.CodiceDi(cedente);
				XmlNode cliente = Documenti.PrimoPerNome(doc.DocumentElement, "CessionarioCommittente");
				x.Cliente = Documenti.NomeDi(cliente);
				XmlNode generali = Documenti.PrimoPerNome(doc.DocumentElement, "DatiGeneraliDocumento");
				// Without DatiGeneraliDocumento, number, date and total stay empty, but supplier
				// and customer are already set.
				if (generali == null) return;
				XmlNode numero = Documenti.PrimoPerNome(generali, "Numero");
				XmlNode data = Documenti.PrimoPerNome(generali, "Data");
				if (numero != null) x.Numero = numero.InnerText.Trim();
				if (data != null) x.Data = data.InnerText.Trim();
				// The total is the first body's, the one the number and date come from.
				x.Totale = TotaleDi(Documenti.PrimoPerNome(doc.DocumentElement, "FatturaElettronicaBody") ?? doc.DocumentElement, generali);
			}
			catch (Exception ex)
			{
				// log may be null, in which case the error is dropped silently.
				if (log != null) log("  " + x.Nome + ": intestazione non leggibile (" + ex.Message + ")");
			}
		}

		/// <summary>Totale del documento: se manca ImportoTotaleDocumento si sommano imponibile e imposta di ogni riepilogo.</summary>
		private static string TotaleDi(XmlNode radice, XmlNode generali)
		{
			// An explicit document total is preferred and returned as written.
			XmlNode tot = Documenti.PrimoPerNome(generali, "ImportoTotaleDocumento");
			if (tot != null && tot.InnerText.Trim().Length > 0)
				return tot.InnerText.Trim();
			List<XmlNode> riepiloghi = new List<XmlNode>();
			// Only summaries under radice are summed, so in a file with several bodies only the
			// first body counts.
			Documenti.TuttiPerNome(radice, "DatiRiepilogo", riepiloghi);
			if (riepiloghi.Count == 0) return "";
			// Example: summaries 100 + 22 and 50 + 11 give 183.
			decimal totale = 0;
			bool trovato = false;
			foreach (XmlNode riepilogo in riepiloghi)
			{
				totale += Numero(Documenti.PrimoPerNome(riepilogo, "ImponibileImporto"), ref trovato);
				totale += Numero(Documenti.PrimoPerNome(riepilogo, "Imposta"), ref trovato);
			}
			// Returns empty when no amount parsed, so a real 0 is kept distinct from a missing
			// total.
			if (!trovato) return "";
			return totale.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Sets trovato only on a successful parse and never resets it to false.
		/// </summary>
		private static decimal Numero(XmlNode nodo, ref bool trovato)
		{
			if (nodo == null) return 0;
			decimal valore;
			if (decimal.TryParse(nodo.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out valore))
			{
				trovato = true;
				return valore;
			}
			return 0;
		}

		public static byte[] Byte(string percorso)
		{
			// The BOM check returns a copy without the first three bytes; otherwise the array read
			// from disk is returned as is.
			byte[] dati = File.ReadAllBytes(percorso);
			// Toglie il BOM UTF-8 in testa, se c'e'.
			if (dati.Length >= 3 && dati[0] == 0xEF && dati[1] == 0xBB && dati[2] == 0xBF)
			{
				byte[] senzaBom = new byte[dati.Length - 3];
				Array.Copy(dati, 3, senzaBom, 0, senzaBom.Length);
				return senzaBom;
			}
			return dati;
		}

		/// <summary>Cartella delle trasmesse dove archiviare: la partita IVA del cedente.</summary>
		public static string CartellaArchivio(string radice, Fattura f)
		{
			// Null signals that no archive folder can be derived; Archivia turns this into an
			// error message.
			if (f.PartitaIvaCedente.Length == 0) return null;
			if (!NomeCartellaValido(f.PartitaIvaCedente)) return null;
			return Path.Combine(Path.Combine(radice, f.PartitaIvaCedente), NomeTrasmesse);
		}

		/// <summary>Vero se il nome indica una sola cartella dentro la radice.</summary>
		private static bool NomeCartellaValido(string nome)
		{
			// Invalid characters include the path separators, so a code cannot name a nested
			// folder.
			if (nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
			string t = nome.Trim();
			// Names made only of dots and spaces, such as "..", are rejected because they would
			// not stay inside radice.
			return t.Length > 0 && t.Trim('.', ' ').Length > 0;
		}

		/// <summary>Sposta il file nella sua cartella delle trasmesse; se il nome esiste gia' ci si aggiunge data e ora.</summary>
		public static string Archivia(string radice, Fattura f, out string errore)
		{
			errore = null;
			string cartella = CartellaArchivio(radice, f);
			if (cartella == null)
			{
				// The message depends on which of the two checks in CartellaArchivio failed.
				errore = f.PartitaIvaCedente.Length == 0 ? "manca la partita IVA del cedente" : "partita IVA del cedente non valida";
				return null;
			}
			try
			{
				if (!Directory.Exists(cartella)) Directory.CreateDirectory(cartella);
				// If the name already exists there, SpostaIn appends a timestamp instead of
				// overwriting.
				return Documenti.SpostaIn(f.Percorso, cartella);
			}
			catch (Exception ex)
			{
				errore = ex.Message;
				return null;
			}
		}

		/// <summary>Svuota la cartella al cestino; se non ci riesce il file viene eliminato definitivamente.</summary>
		public static int Svuota(string cartella, out int nonRiusciti, out bool nelCestino)
		{
			nonRiusciti = 0;
			// Stays true unless at least one file had to be deleted permanently, including when
			// nothing was deleted.
			nelCestino = true;
			if (!Directory.Exists(cartella)) return 0;
			int fatti = 0;
			// Only files at the top level are removed; subfolders are left in place.
			foreach (string percorso in Directory.GetFiles(cartella, "*", System.IO.SearchOption.TopDirectoryOnly))
			{
				try
				{
					// Errors may show a system dialog before the exception reaches the catch.
					FileSystem.DeleteFile(percorso, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
					fatti++;
				}
				catch
				{
					try
					{
						// Fallback when the recycle bin fails: permanent deletion.
						File.Delete(percorso);
						fatti++;
						nelCestino = false;
					}
					catch
					{
						nonRiusciti++;
					}
				}
			}
			// Counts files removed either way; failures are reported in nonRiusciti.
			return fatti;
		}
	}
}
