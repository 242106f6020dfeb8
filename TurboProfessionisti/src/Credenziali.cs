/*
 * Reads a settings file kept next to the executable, one value per line: database, user id and
 * password, then five numeric presets (download, criterion, year, month, tab) and a download
 * folder. Leggi fills a DaFile and never throws, because every exception ends up in Errore. Its
 * Presente, Valido and Errore fields tell apart a missing file, an empty or unreadable one, and a
 * usable one. Numeric lines go through LeggiNumero, and the folder line goes through
 * LeggiPercorso, which accepts only rooted paths and leaves the reason for a rejection in
 * CartellaNonCapita.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TurboProfessionisti
{
	/// <summary>
	/// Credenziali del file fatturazioneprofessionisti.txt nella cartella dell'eseguibile.
	/// </summary>
	internal static class Credenziali
	{
		public const string NomeFile = "fatturazioneprofessionisti.txt";

		public static string Percorso
		{
			// The file is looked up in the executable's folder, not in the current working
			// directory.
			get { return Path.Combine(Application.StartupPath, NomeFile); }
		}

		public static bool Esiste()
		{
			// Any exception from the check counts as "file missing".
			try { return File.Exists(Percorso); }
			catch { return false; }
		}

		public class DaFile
		{
			/// <summary>
			/// Set only when no exception occurred and at least one of the first three lines is
			/// non-empty.
			/// </summary>
			public bool Valido;
			/// <summary>
			/// True as soon as the file exists, even if reading it later fails and Errore is set.
			/// </summary>
			public bool Presente;
			public string Errore;
			public string Database = "";
			public string IdUtente = "";
			public string Password = "";
			public int Download;
			public int Criterio;
			public int Anno;
			public int Mese;
			public int Tab;
			public string CartellaDownload = "";
			/// <summary>
			/// Null when there is no rejected path; otherwise it holds the reason LeggiPercorso
			/// gave.
			/// </summary>
			public string CartellaNonCapita;

			/// <summary>Vero se il file contiene almeno una preimpostazione.</summary>
			public bool HaPreimpostazioni
			{
				// A rejected folder still counts as a preset, because CartellaNonCapita is
				// non-null then.
				get { return Download != 0 || Criterio != 0 || Anno != 0 || Mese != 0 || Tab != 0 || CartellaDownload.Length > 0 || CartellaNonCapita != null; }
			}
		}

		public static DaFile Leggi()
		{
			DaFile esito = new DaFile();
			try
			{
				if (!File.Exists(Percorso))
					return esito;
				esito.Presente = true;
				string testo;
				// With BOM detection on, a byte order mark overrides the default code page.
				using (StreamReader sr = new StreamReader(Percorso, System.Text.Encoding.Default, true))
					testo = sr.ReadToEnd();
				// Ogni riga col proprio valore.
				string[] righe = testo.Split('\n');
				// Splitting on '\n' leaves a trailing '\r' on Windows line endings; Trim removes
				// it here and in LeggiNumero.
				if (righe.Length > 0) esito.Database = righe[0].Trim();
				if (righe.Length > 1) esito.IdUtente = righe[1].Trim();
				// Only CR/LF are removed, so leading and trailing spaces stay part of the
				// password.
				if (righe.Length > 2) esito.Password = righe[2].TrimEnd('\r', '\n');
				// Missing lines leave the zero or empty defaults.
				if (righe.Length > 3) esito.Download = LeggiNumero(righe[3]);
				if (righe.Length > 4) esito.Criterio = LeggiNumero(righe[4]);
				if (righe.Length > 5) esito.Anno = LeggiNumero(righe[5]);
				if (righe.Length > 6) esito.Mese = LeggiNumero(righe[6]);
				if (righe.Length > 7) esito.Tab = LeggiNumero(righe[7]);
				// La cartella di download arriva ultima.
				if (righe.Length > 8) esito.CartellaDownload = LeggiPercorso(righe[8], out esito.CartellaNonCapita);
				// Presets alone do not make the file valid.
				if (esito.Database.Length == 0 && esito.IdUtente.Length == 0 && esito.Password.Length == 0)
				{
					esito.Errore = "il file e' vuoto";
					return esito;
				}
				esito.Valido = true;
				return esito;
			}
			catch (Exception ex)
			{
				esito.Errore = ex.Message;
				return esito;
			}
		}

		/// <summary>O solo il numero, o un nome seguito da ':' o '=' e dal numero.</summary>
		private static int LeggiNumero(string riga)
		{
			// Only the first ':' or '=' splits the line: "Mese: 3" gives 3, "7" gives 7, and text
			// that does not parse, such as "abc", gives 0.
			if (string.IsNullOrEmpty(riga)) return 0;
			string s = riga.Trim();
			int indice = s.IndexOfAny(new char[] { ':', '=' });
			if (indice >= 0) s = s.Substring(indice + 1);
			s = s.Trim();
			int valore;
			return int.TryParse(s, System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out valore) ? valore : 0;
		}

		/// <summary>Il percorso da solo o dopo un nome seguito da ':' o '=', con o senza virgolette.</summary>
		/// <param name="motivo">Perche' il percorso non e' stato accettato; null se non c'e' stato problema.</param>
		private static string LeggiPercorso(string riga, out string motivo)
		{
			motivo = null;
			if (string.IsNullOrEmpty(riga)) return "";
			string s = riga.Trim();
			if (s.Length == 0) return "";
			int indice = s.IndexOfAny(new char[] { ':', '=' });
			// The prefix is dropped only if it has at least two characters, all letters or spaces,
			// so in "C:\Doc" the drive colon at index 1 is kept, while "Cartella = "D:\Doc""
			// becomes "D:\Doc".
			if (indice >= 2 && SoloLettere(s.Substring(0, indice)))
				s = s.Substring(indice + 1).Trim();
			s = s.Trim(new char[] { '"' }).Trim();
			if (s.Length == 0) return "";
			try
			{
				// Relative paths are rejected with a reason instead of being resolved against the
				// working directory.
				if (!Path.IsPathRooted(s))
				{
					motivo = "non e' un percorso completo";
					return "";
				}
				// Normalises the path, e.g. "C:\a\..\b" becomes "C:\b"; invalid characters throw
				// and become the reason.
				return Path.GetFullPath(s);
			}
			catch (Exception ex)
			{
				motivo = ex.Message;
				return "";
			}
		}

		private static bool SoloLettere(string s)
		{
			if (s.Length == 0) return false;
			foreach (char c in s)
				if (!char.IsLetter(c) && c != ' ') return false;
			return true;
		}
	}
}
