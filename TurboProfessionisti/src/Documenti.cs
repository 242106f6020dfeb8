using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.Pkcs;
using System.Xml;

namespace TurboProfessionisti
{
	/// <summary>Ricerca dei documenti fiscali e archiviazione nella cartella delle trasmesse.</summary>
	internal static class Documenti
	{
		private static string cartellaBanco;
		private static string cartellaConfigurata;

		/// <summary>
		/// The first non-empty value wins: the folder set at run time, then the configured one,
		/// then Sys.CartellaDownload().
		/// </summary>
		public static string CartellaRadice
		{
			get
			{
				if (!string.IsNullOrEmpty(cartellaBanco)) return cartellaBanco;
				if (!string.IsNullOrEmpty(cartellaConfigurata)) return cartellaConfigurata;
				return Sys.CartellaDownload();
			}
			set { cartellaBanco = value; }
		}

		public static string CartellaConfigurata
		{
			get { return cartellaConfigurata; }
			set { cartellaConfigurata = value; }
		}

		/// <summary>Vero quando la destinazione arriva solo dalla cartella configurata.</summary>
		public static bool DestinazioneDaFile
		{
			// True only when no run-time folder is set and a configured one exists, so the
			// configured folder is the one in use.
			get { return string.IsNullOrEmpty(cartellaBanco) && !string.IsNullOrEmpty(cartellaConfigurata); }
		}

		public static string Cartella()
		{
			return CartellaRadice;
		}

		/// <summary>Dati dell'intestazione del documento.</summary>
		public class Intestazione
		{
			public string CedenteIva = "";
			public string CessionarioIva = "";
			public string Numero = "";
			public DateTime Data = DateTime.MinValue;

			/// <summary>
			/// For received documents the customer's code is used, otherwise the supplier's.
			/// </summary>
			public string Codice(bool ricevute)
			{
				return ricevute ? CessionarioIva : CedenteIva;
			}

			public bool Cedente(string piva) { return CedenteIva == piva; }
			public bool Cessionario(string piva) { return CessionarioIva == piva; }
		}

		/// <summary>Un documento letto da un file o da una voce di uno zip.</summary>
		public class Voce
		{
			public string Nome;
			public byte[] Dati;
			public string Errore;
		}

		public static bool EstensioneUtile(string percorso)
		{
			string estensione = Path.GetExtension(percorso ?? "").ToLowerInvariant();
			return estensione == ".zip" || estensione == ".xml" || estensione == ".p7m";
		}

		/// <summary>Vero se il file comincia con la firma degli zip (PK 03 04).</summary>
		public static bool PareZip(string percorso)
		{
			try
			{
				byte[] testa = new byte[4];
				using (FileStream fs = File.OpenRead(percorso))
					if (fs.Read(testa, 0, 4) < 4) return false;
				return testa[0] == 0x50 && testa[1] == 0x4B && testa[2] == 3 && testa[3] == 4;
			}
			catch { return false; }
		}

		/// <summary>I documenti del file: una voce per file dello zip, oppure il file stesso. Il file e' chiuso al ritorno.</summary>
		public static List<Voce> Contenuto(string percorso)
		{
			List<Voce> voci = new List<Voce>();
			string nome = Path.GetFileName(percorso);
			try
			{
				if (!PareZip(percorso))
				{
					voci.Add(new Voce { Nome = nome, Dati = File.ReadAllBytes(percorso) });
					return voci;
				}
				using (ZipArchive zip = ZipFile.OpenRead(percorso))
					foreach (ZipArchiveEntry voce in zip.Entries)
					{
						// Folder entries have no name after the last separator.
						if (voce.Name.Length == 0) continue;
						try
						{
							using (Stream s = voce.Open())
							using (MemoryStream ms = new MemoryStream())
							{
								s.CopyTo(ms);
								voci.Add(new Voce { Nome = voce.FullName, Dati = ms.ToArray() });
							}
						}
						catch (Exception ex) { voci.Add(new Voce { Nome = voce.FullName, Errore = ex.Message }); }
					}
			}
			catch (Exception ex) { voci.Add(new Voce { Nome = nome, Errore = ex.Message }); }
			return voci;
		}

		/// <summary>
		/// L'XML cosi' com'e', oppure il contenuto di un P7M (DER, o Base64 con o senza cornice PEM),
		/// senza verificare la firma.
		/// </summary>
		public static byte[] EstraiXml(byte[] dati, out bool firmato)
		{
			int p = 0;
			if (dati.Length >= 3 && dati[0] == 0xEF && dati[1] == 0xBB && dati[2] == 0xBF) p = 3;
			while (p < dati.Length && char.IsWhiteSpace((char)dati[p])) p++;
			firmato = !(p < dati.Length && dati[p] == (byte)'<');
			if (!firmato) return dati;

			byte[] busta = dati;
			// DER starts with the SEQUENCE tag 0x30; anything else is taken as Base64 text, whose
			// PEM frame lines are dropped.
			if (dati.Length > 0 && dati[0] != 0x30)
			{
				System.Text.StringBuilder corpo = new System.Text.StringBuilder();
				foreach (string riga in System.Text.Encoding.ASCII.GetString(dati).Split('\n'))
					if (!riga.Trim().StartsWith("-----")) corpo.Append(riga.Trim());
				try { busta = Convert.FromBase64String(corpo.ToString()); }
				catch { busta = dati; }
			}
			SignedCms firma = new SignedCms();
			firma.Decode(busta);
			return firma.ContentInfo.Content;
		}

		/// <summary>radice\codice\Ricevute|Emesse\anno\mese: solo il percorso, la cartella la crea chi chiama.</summary>
		public static string Cartella(string radice, string codice, bool ricevute, DateTime data)
		{
			return Path.Combine(radice, codice, ricevute ? "Ricevute" : "Emesse", data.ToString("yyyy"), data.ToString("MM"));
		}

		public static string Cartella(string piva, bool ricevute, DateTime data)
		{
			return Cartella(@"C:\Importami", piva, ricevute, data);
		}

		/// <summary>Il nome del file senza cartella e senza .p7m, con estensione .xml.</summary>
		public static string NomeXml(string nome)
		{
			string n = Path.GetFileName(nome.Replace('\\', '/'));
			if (n.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
			return n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? n : Path.ChangeExtension(n, ".xml");
		}

		/// <summary>Sposta il file nella cartella; se il nome esiste gia' ci si aggiunge data e ora.</summary>
		public static string SpostaIn(string file, string cartella)
		{
			string nome = Path.GetFileName(file);
			string nuovo = Path.Combine(cartella, nome);
			if (File.Exists(nuovo))
				nuovo = Path.Combine(cartella, Path.GetFileNameWithoutExtension(nome) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(nome));
			File.Move(file, nuovo);
			return nuovo;
		}

		public static Intestazione LeggiIntestazione(string xml)
		{
			XmlDocument doc = Carica(xml, false);
			return LeggiIntestazione(doc);
		}

		public static Intestazione LeggiIntestazione(byte[] xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			using (MemoryStream ms = new MemoryStream(xml))
			using (XmlReader r = XmlReader.Create(ms, ImpostazioniSicure()))
				doc.Load(r);
			return LeggiIntestazione(doc);
		}

		/// <summary>
		/// Every field keeps its default when its element is missing: "" for the codes and number,
		/// DateTime.MinValue for the date.
		/// </summary>
		private static Intestazione LeggiIntestazione(XmlDocument doc)
		{
			Intestazione i = new Intestazione();
			i.CedenteIva = CodiceDi(PrimoPerNome(doc.DocumentElement, "CedentePrestatore"));
			i.CessionarioIva = CodiceDi(PrimoPerNome(doc.DocumentElement, "CessionarioCommittente"));
			XmlNode generali = PrimoPerNome(doc.DocumentElement, "DatiGeneraliDocumento");
			if (generali != null)
			{
				XmlNode numero = PrimoPerNome(generali, "Numero");
				if (numero != null) i.Numero = numero.InnerText.Trim();
				XmlNode data = PrimoPerNome(generali, "Data");
				DateTime d;
				// Only the yyyy-MM-dd form is accepted; any other text leaves Data at
				// DateTime.MinValue.
				if (data != null && DateTime.TryParseExact(data.InnerText.Trim(), "yyyy-MM-dd",
					CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
					i.Data = d;
			}
			return i;
		}

		/// <summary>Elimina allegati e firme. Restituisce il documento in byte.</summary>
		public static byte[] Ripulisci(string xml, out int allegati, out int firme)
		{
			// Whitespace is preserved so the saved bytes keep the original layout apart from the
			// removed elements.
			XmlDocument doc = Carica(xml, true);
			return Ripulisci(doc, out allegati, out firme);
		}

		/// <summary>Come sopra, a partire dai byte del documento.</summary>
		public static byte[] Ripulisci(byte[] xml, out int allegati, out int firme)
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.XmlResolver = null;
			using (MemoryStream ms = new MemoryStream(xml))
			using (XmlReader r = XmlReader.Create(ms, ImpostazioniSicure()))
				doc.Load(r);
			return Ripulisci(doc, out allegati, out firme);
		}

		/// <summary>
		/// Both counts are zero when the document holds no Allegati or Signature elements.
		/// </summary>
		private static byte[] Ripulisci(XmlDocument doc, out int allegati, out int firme)
		{
			allegati = 0;
			firme = 0;
			allegati = RimuoviTutti(doc, "Allegati");
			firme = RimuoviTutti(doc, "Signature");
			XmlDeclaration dichiarazione = doc.FirstChild as XmlDeclaration;
			// The declaration is set to UTF-8 to match the writer's encoding, so the saved header
			// names the encoding the bytes are in.
			if (dichiarazione != null) dichiarazione.Encoding = "UTF-8";

			XmlWriterSettings impostazioni = new XmlWriterSettings();
			// UTF8Encoding(false) writes no byte order mark.
			impostazioni.Encoding = new System.Text.UTF8Encoding(false);
			impostazioni.Indent = false;
			impostazioni.OmitXmlDeclaration = false;
			using (MemoryStream ms = new MemoryStream())
			{
				using (XmlWriter w = XmlWriter.Create(ms, impostazioni))
				{
					doc.Save(w);
					w.Flush();
				}
				return ms.ToArray();
			}
		}

		/// <summary>Rimuove tutti gli elementi con il nome locale indicato e ne restituisce il numero.</summary>
		private static int RimuoviTutti(XmlDocument doc, string nomeLocale)
		{
			// Nodes are gathered first and removed afterwards, since removing them while walking
			// ChildNodes would change the list being walked.
			List<XmlNode> daRimuovere = new List<XmlNode>();
			TuttiPerNome(doc.DocumentElement, nomeLocale, daRimuovere);
			int n = 0;
			foreach (XmlNode nodo in daRimuovere)
			{
				// A node inside one already removed still has its parent, so it is removed from
				// the detached branch and counted too.
				if (nodo.ParentNode == null) continue;
				nodo.ParentNode.RemoveChild(nodo);
				n++;
			}
			return n;
		}

		/// <summary>Nome standard della trasmissione: IT + partita IVA + identificativo + .xml.</summary>
		public static string NomeFile(Intestazione i, bool ricevute, int progressivo)
		{
			string codice = i.Codice(ricevute);
			// The supplier code comes first even for received documents; the customer code is used
			// only when the supplier code is empty.
			string partitaIva = i.CedenteIva.Length > 0 ? i.CedenteIva : codice;
			string nome = "IT" + (partitaIva.Length > 0 ? partitaIva : "sconosciuto");
			// Without a number the counter is padded to five digits, e.g. 42 gives "00042".
			nome += "_" + (i.Numero.Length > 0 ? i.Numero : progressivo.ToString("00000"));
			nome += ".xml";
			// I caratteri non validi nel nome diventano trattini bassi.
			foreach (char c in Path.GetInvalidFileNameChars())
				nome = nome.Replace(c, '_');
			return nome;
		}

		private static XmlDocument Carica(string xml, bool conservaSpazi)
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = conservaSpazi;
			doc.XmlResolver = null;
			using (StringReader sr = new StringReader(xml))
			using (XmlReader r = XmlReader.Create(sr, ImpostazioniSicure()))
				doc.Load(r);
			return doc;
		}

		/// <summary>DTD rifiutato e risolutore sempre spento nella lettura dei documenti.</summary>
		public static XmlReaderSettings ImpostazioniSicure()
		{
			XmlReaderSettings s = new XmlReaderSettings();
			s.XmlResolver = null;
			// Any DTD in the input raises an error instead of being read.
			s.DtdProcessing = DtdProcessing.Prohibit;
			return s;
		}

		/// <summary>Codice fiscale o partita IVA del soggetto, IdFiscaleIVA per primo.</summary>
		public static string CodiceDi(XmlNode parte)
		{
			if (parte == null) return "";
			XmlNode iva = PrimoPerNome(parte, "IdFiscaleIVA");
			if (iva != null)
			{
				XmlNode codice = PrimoPerNome(iva, "IdCodice");
				if (codice != null && codice.InnerText.Trim().Length > 0)
					return codice.InnerText.Trim();
			}
			XmlNode cf = PrimoPerNome(parte, "CodiceFiscale");
			return cf == null ? "" : cf.InnerText.Trim();
		}

		public static string NomeDi(XmlNode parte)
		{
			if (parte == null) return "";
			XmlNode anagrafica = PrimoPerNome(parte, "Anagrafica");
			if (anagrafica == null) anagrafica = parte;
			XmlNode denominazione = PrimoPerNome(anagrafica, "Denominazione");
			if (denominazione != null && denominazione.InnerText.Trim().Length > 0)
				return denominazione.InnerText.Trim();
			XmlNode nome = PrimoPerNome(anagrafica, "Nome");
			XmlNode cognome = PrimoPerNome(anagrafica, "Cognome");
			return ((nome == null ? "" : nome.InnerText.Trim()) + " " + (cognome == null ? "" : cognome.InnerText.Trim())).Trim();
		}

		/// <summary>
		/// Depth-first search by local name ignoring namespace prefixes; the root itself is checked
		/// first, so a match on the starting node returns that node.
		/// </summary>
		public static XmlNode PrimoPerNome(XmlNode radice, string nomeLocale)
		{
			if (radice == null) return null;
			if (radice.LocalName == nomeLocale) return radice;
			foreach (XmlNode figlio in radice.ChildNodes)
			{
				XmlNode trovato = PrimoPerNome(figlio, nomeLocale);
				if (trovato != null) return trovato;
			}
			return null;
		}

		/// <summary>Raccoglie tutti i nodi con il nome locale indicato.</summary>
		public static void TuttiPerNome(XmlNode radice, string nomeLocale, List<XmlNode> raccolta)
		{
			if (radice == null) return;
			if (radice.LocalName == nomeLocale) raccolta.Add(radice);
			foreach (XmlNode figlio in radice.ChildNodes)
				TuttiPerNome(figlio, nomeLocale, raccolta);
		}
	}
}
