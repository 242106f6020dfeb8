/*
 * Downloads electronic invoices from the Aruba e-invoicing HUB in a Windows Forms program, with
 * small static helpers around it. Program sets the TLS protocols and starts MainForm. Sys and
 * Parametri place the log, data and settings files. Credenziali keeps the user ID and password
 * encrypted with DPAPI, or reads them from a plain text file beside the EXE. Aruba keeps the
 * access token in static fields, and Autentica must succeed first, because Get, LeggiPartitaIva,
 * Elenco and ScaricaFile all send that token and refuse to run without it. Elenco walks the result
 * pages into Fattura objects, and ScaricaFile turns their Base64 content into bytes, fetching it
 * by file name when the listing had none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace TurboAruba {
    /// <summary>Punto di ingresso. Nessun dettaglio tecnico è mostrato all'utente.</summary>
    static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for features such as
        /// common dialogs and the clipboard.
        /// </summary>
        [STAThread]
        static void Main() {
            // TLS 1.3 is requested together with 1.2. If setting the pair throws, the catch falls
            // back to TLS 1.2 alone. If even that throws, the runtime default stays in place.
            try {
                ServicePointManager.SecurityProtocol =
                       SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            } catch {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch { }
            }
            // Both settings must come before the first form is created. Run then blocks until
            // MainForm closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Machine-wide data folder used for the daily log, the credential file and the older copy of
    /// the parameter file.
    /// </summary>
    static class Sys {
        // Cartella dati al livello macchina.
        public const string DataDirName = "TurboAruba";
        /// <summary>
        /// Each read rebuilds the path under the common application data folder and creates the
        /// folder if it is missing, so callers can write into it at once.
        /// </summary>
        public static string DataDir {
            get {
                string d = Path.Combine(Environment.GetFolderPath(
                                        Environment.SpecialFolder.CommonApplicationData), DataDirName);   // macchina
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }
        /// <summary>
        /// One log per day: the name carries the current local date as yyyyMMdd, so lines written
        /// after midnight go to a new file.
        /// </summary>
        public static string LogFile {
            get {
                return Path.Combine(DataDir, "fatture-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            }
        }
        /// <summary>
        /// Appends one timestamped UTF-8 line. Any failure is swallowed, so logging never
        /// interrupts the caller.
        /// </summary>
        public static void AppendLogFile(string line) {
            try { File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
    }

    /// <summary>
    /// Credenziali cifrate (DPAPI, ambito utente): non finiscono mai in chiaro su disco.
    /// </summary>
    static class Credenziali {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. A file protected with different
        /// entropy, or by a different Windows user, cannot be decrypted by Carica.
        /// </summary>
        static readonly byte[] Entropia =
            Encoding.UTF8.GetBytes("TurboAruba/credenziali/v1");

        /// <summary>
        /// The file sits in the machine-wide folder, but its content is bound to the current user
        /// through the DPAPI scope.
        /// </summary>
        public static string Percorso {
            get {
                return Path.Combine(Sys.DataDir, "credenziali.dat");
            }
        }

        /// <summary>
        /// Only checks that the file is present; a file that exists can still fail to decrypt in
        /// Carica.
        /// </summary>
        public static bool Esistono() {
            try { return File.Exists(Percorso); } catch { return false; }
        }

        /// <summary>
        /// Joins the ID and password with a newline, which is the separator Carica splits on.
        /// Newlines are removed from the password only. The file is stored as Base64 so the
        /// encrypted bytes can be written as ASCII text, and an existing file is overwritten.
        /// Exceptions reach the caller.
        /// </summary>
        public static void Salva(string idUtente, string password) {
            string chiaro = idUtente + "\n" + password.Replace("\r", "").Replace("\n", "");   // l'HUB non accetta ritorni a capo nella password
            byte[] cifrato = ProtectedData.Protect(Encoding.UTF8.GetBytes(chiaro), Entropia,
                                                   DataProtectionScope.CurrentUser);
            File.WriteAllText(Percorso, Convert.ToBase64String(cifrato), Encoding.ASCII);
        }

        /// <summary>
        /// Reverses Salva. It returns false with errore null when there is no file, and false with
        /// the exception message when Base64 decoding or decryption fails, so a caller can tell
        /// "nothing saved" from "unreadable".
        /// </summary>
        public static bool Carica(out string idUtente, out string password, out string errore) {
            idUtente = "";
            password = "";
            errore = null;
            try {
                if (!File.Exists(Percorso)) return false;
                byte[] cifrato = Convert.FromBase64String(File.ReadAllText(Percorso, Encoding.ASCII).Trim());
                byte[] chiaro  = ProtectedData.Unprotect(cifrato, Entropia, DataProtectionScope.CurrentUser);
                string testo   = Encoding.UTF8.GetString(chiaro);
                int i = testo.IndexOf('\n');
                // Text with no newline is taken as an ID with an empty password.
                if (i < 0) { idUtente = testo; return true; }
                idUtente = testo.Substring(0, i);
                // Everything after the first newline is the password; Salva has already removed
                // any newlines from it.
                password = testo.Substring(i + 1);
                return true;
            } catch (Exception ex) {
                errore = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Deletion errors are ignored, so a file that could not be removed will still be found by
        /// Esistono.
        /// </summary>
        public static void Elimina() {
            try { if (File.Exists(Percorso)) File.Delete(Percorso); } catch { }
        }

        // ------------------------------------------------------------------
        //  Credenziali scritte dal gestionale, in un file esterno alla EXE
        //      <cartella della EXE>\TurboFatture.txt
        //  Si cerca anche il vecchio nome, per non rompere le automazioni gia' attive.
        // ------------------------------------------------------------------
        public const string NomeFileEsterno      = "TurboFatture.txt";
        public const string NomeFileEsternoVecchio = "UtenteAruba.txt";

        /// <summary>
        /// Prefers the new name and falls back to the old name only when the new file is absent and
        /// the old one exists. When neither exists it returns the new name, so callers always get a
        /// path, never null.
        /// </summary>
        public static string PercorsoFileEsterno {
            get {
                string nuovo = Path.Combine(Application.StartupPath, NomeFileEsterno);
                if (File.Exists(nuovo)) return nuovo;
                string vecchio = Path.Combine(Application.StartupPath, NomeFileEsternoVecchio);
                return File.Exists(vecchio) ? vecchio : nuovo;
            }
        }
        public static bool EsisteFileEsterno() {
            try { return File.Exists(PercorsoFileEsterno); } catch { return false; }
        }

        /// <summary>Legge ID utente e password dal file esterno. Non tocca i dati del programma.</summary>
        public static DaGestionale LeggiDaFile() {
            // The result starts with empty strings, zero numbers, Valido false and Errore null.
            // That lets callers tell "no file" (Errore null) from "bad file" (Errore set).
            DaGestionale r = new DaGestionale();
            try {
                if (!File.Exists(PercorsoFileEsterno)) return r;   // nessun file: nessun errore
                string[] righe;
                // Encoding.Default with byte-order-mark detection reads an ANSI file in the
                // machine code page, and still recognises UTF-8 or UTF-16 files that start with a
                // BOM.
                using (StreamReader sr = new StreamReader(PercorsoFileEsterno, Encoding.Default, true))
                    righe = sr.ReadToEnd().Split('\n');
                if (righe.Length > 0) r.IdUtente = righe[0].Trim();
                if (righe.Length > 1) r.Password = righe[1].TrimEnd('\r', '\n');  // solo il fine riga: gli spazi possono far parte della password
                if (righe.Length > 2) r.PartitaIva = righe[2].Trim();
                if (righe.Length > 3) r.Modalita = LeggiNumero(righe[3]);        // 1 download, 2 download e piu' azioni
                if (righe.Length > 4) r.TipoFatture = LeggiNumero(righe[4]);     // 0 tutte, 1 ricevute, 2 emesse
                if (righe.Length > 5) r.ModalitaAziende = LeggiNumero(righe[5]);     // 1 archivia le aziende che ha sul computer, 2 non archiviarle
                // Only an empty ID together with an empty password makes the file invalid. An ID
                // without a password, or a password without an ID, still gives Valido true.
                if (r.IdUtente.Length == 0 && r.Password.Length == 0) {
                    r.Errore = "il file e' vuoto"; return r;
                }
                r.Valido = true;
                return r;
            } catch (Exception ex) {
                r.Errore = ex.Message;
                return r;
            }
        }

        /// <summary>
        /// Accetta una riga tutta numerica, "TipoFatture : 0", "TipoFatture=0": prende la
        /// prima cifra, o 0 se non c'è. Così un eventuale titolo non fa cadere nulla.
        /// </summary>
        static int LeggiNumero(string riga) {
            // Trace: "TipoFatture : 2" becomes " 2" after the colon, then "2", and parses to 2.
            // "Tipo 2 (emesse)" has no separator and fails to parse, so its first digit, 2, is
            // returned. A whole value such as "12" parses as 12, but inside text only the first
            // single digit counts, so "x12" gives 1.
            if (string.IsNullOrEmpty(riga)) return 0;
            string s = riga.Trim();
            // Only the first ':' or '=' splits the line; everything after it is the candidate
            // value.
            int p = s.IndexOfAny(new char[] { ':', '=' });
            if (p >= 0) s = s.Substring(p + 1);
            s = s.Trim();
            int n;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            foreach (char c in s)
                if (c >= '0' && c <= '9') return c - '0';
            return 0;
        }

        /// <summary>
        /// Plain carrier filled by LeggiDaFile. Fields keep their defaults for lines the file does
        /// not have.
        /// </summary>
        public class DaGestionale {
            public bool   Valido;
            public string IdUtente = "";
            public string Password = "";
            public string PartitaIva = "";
            public int    Modalita;       // 1 solo download, 2 download e tutte le azioni
            public int    TipoFatture;    // 0 tutte, 1 solo ricevute, 2 solo emesse
            public int    ModalitaAziende;    // 1 = archivia le aziende che ha sul computer, 2 = non archiviarle
            public string Errore;
        }
    }

    /// <summary>Parametri non sensibili, in Application.StartupPath\parametri.txt in testo semplice e leggibile.</summary>
    static class Parametri {
        public const string NomeFile = "parametri.txt";
        // Il file sta nella cartella del programma. Il vecchio file nella cartella dati
        // si usa solo se qua non c'è.
        public static string PercorsoVecchio {
            get { return Path.Combine(Sys.DataDir, NomeFile); }
        }
        /// <summary>
        /// Carica reads this path first and PercorsoVecchio only when this file is missing. Salva
        /// always writes here and then deletes the old copy.
        /// </summary>
        public static string Percorso {
            get { return Path.Combine(Application.StartupPath, NomeFile); }
        }

        /// <summary>Il file e' stato letto da un posto o da quell'altro?</summary>
        public static string LettiDa;

        // ------------------------------------------------------------------
        //  Cartella dei download come la riporta Windows (Known Folder),
        //  reindirizzamenti compresi.
        // ------------------------------------------------------------------
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>
        /// Asks the shell for the Downloads known folder, so a folder moved by the user or by
        /// policy is honoured. The string the shell allocates is freed in finally even if the
        /// conversion throws. On a non-zero result, a null pointer or an exception, it falls back
        /// to UserProfile\Downloads.
        /// </summary>
        public static string CartellaDownloadPredefinita() {
            try {
                IntPtr p;
                Guid download = new Guid("374DE290-123F-4565-9164-39C4925E467B");   // FOLDERID_Downloads
                if (SHGetKnownFolderPath(download, 0, IntPtr.Zero, out p) == 0 && p != IntPtr.Zero) {
                    try { return Marshal.PtrToStringUni(p); }
                    finally { Marshal.FreeCoTaskMem(p); }
                }
            } catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>La cartella nella quale si raccolgono le copie archiviate, dentro ai download.</summary>
        public const string NomeCartellaBackup = "Rentator_FilesArchiviati";

        /// <summary>
        /// Returns an empty string rather than null when the download folder is empty or
        /// Path.Combine rejects it, for example because of invalid path characters. Callers test
        /// Length.
        /// </summary>
        public static string CartellaBackupDa(string cartellaDownload) {
            if (string.IsNullOrEmpty(cartellaDownload)) return "";
            try { return Path.Combine(cartellaDownload, NomeCartellaBackup); }
            catch (Exception) { return ""; }
        }

        /// <summary>La cartella dei backup dentro ai download, creata se non c'e'; errore se non si puo'.</summary>
        public static string AssicuraCartellaBackup(string cartellaDownload, out string errore) {
            // Three outcomes. With no download folder set, it returns null with an error. If the
            // download folder does not exist or the subfolder cannot be created, it returns the
            // path together with an error. On success it returns the path with errore null.
            // Callers must therefore check errore, not only the return value.
            errore = null;
            string c = CartellaBackupDa(cartellaDownload);
            if (c.Length == 0) { errore = "cartella di download non impostata"; return null; }
            // The download folder itself is never created here; only the backup subfolder inside
            // an existing download folder is.
            if (!Directory.Exists(cartellaDownload)) { errore = "la cartella di download non esiste"; return c; }
            try {
                if (!Directory.Exists(c)) {
                    Directory.CreateDirectory(c);
                }
                return c;
            } catch (Exception ex) { errore = ex.Message; return c; }
        }

        /// <summary>
        /// Outputs start empty and LettiDa starts null, so a missing or unreadable file gives empty
        /// values, and read errors are swallowed. Lines with no '=', or with '=' first, are
        /// skipped; this covers the '#' lines written by Salva. Keys match ignoring case, and
        /// unknown keys are ignored. A later line with the same key overrides an earlier one. Only
        /// the first '=' splits, so a value may itself contain '='.
        /// </summary>
        public static void Carica(out string partitaIva, out string cartellaDownload) {
            partitaIva = "";
            cartellaDownload = "";
            LettiDa = null;
            try {
                string daLeggere = File.Exists(Percorso) ? Percorso
                                 : (File.Exists(PercorsoVecchio) ? PercorsoVecchio : null);
                if (daLeggere == null) return;
                LettiDa = daLeggere;
                foreach (string riga in File.ReadAllLines(daLeggere, Encoding.UTF8)) {
                    int i = riga.IndexOf('=');
                    if (i <= 0) continue;
                    string chiave  = riga.Substring(0, i).Trim();
                    string valore  = riga.Substring(i + 1).Trim();
                    if (valore.Length == 0) continue;                    // un campo vuoto non cancella quello di prima
                    if (string.Equals(chiave, "PartitaIva", StringComparison.OrdinalIgnoreCase))
                        partitaIva = valore;
                    else if (string.Equals(chiave, "CartellaDownload", StringComparison.OrdinalIgnoreCase))
                        cartellaDownload = valore;
                }
            } catch { }
        }

        /// <summary>
        /// Writes both keys to the file in the program folder, overwriting it, and only then
        /// removes the old copy in the data folder. If the write throws, the exception reaches the
        /// caller before the old file is touched.
        /// </summary>
        public static void Salva(string partitaIva, string cartellaDownload) {
            File.WriteAllLines(Percorso, new string[] {
                "# Parametri di TurboFatture.exe",
                "# Modificabili anche da qui, con un editor di testo.",
                "PartitaIva="       + partitaIva,
                "CartellaDownload=" + cartellaDownload
            }, Encoding.UTF8);
            // Una sola versione alla volta, per non creare dubbi su quale sia quella buona.
            try { if (File.Exists(PercorsoVecchio)) File.Delete(PercorsoVecchio); } catch { }
        }

        /// <summary>Controllo di leggibilità: 11 cifre. Non sostituisce il controllo matematico fatto dall'HUB.</summary>
        public static bool PareUnaPartitaIva(string s) {
            // Checks only length and digits. "01234567890" passes, while a ten-digit string or one
            // with an "IT" prefix fails.
            if (string.IsNullOrEmpty(s) || s.Length != 11) return false;
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }

    /// <summary>
    /// Dialogo con l'HUB di Fatturazione Elettronica Aruba.
    ///
    /// Modo d'uso:
    ///   1. POST  auth/signin        (utente/password)    -> token di accesso
    ///   2. GET   services/invoice/.../findByUsername      -> elenco documenti, con metadati e contenuto
    ///   3. GET   services/invoice/.../getByFilename       -> uno solo, per nome file
    /// </summary>
    static class Aruba {
        /// <summary>
        /// Signin, Servizi and UserInfo return these production addresses unless the environment
        /// variable below is set.
        /// </summary>
        public const string UrlSignin            = "https://auth.fatturazioneelettronica.aruba.it/auth/signin";
        public const string UrlSigninDemo        = "https://demoauth.fatturazioneelettronica.aruba.it/auth/signin";
        public const string UrlServizi           = "https://ws.fatturazioneelettronica.aruba.it/services/invoice/";
        public const string UrlServiziDemo       = "https://demows.fatturazioneelettronica.aruba.it/services/invoice/";
        public const string UrlUserInfo          = "https://auth.fatturazioneelettronica.aruba.it/auth/userInfo";
        public const string UrlUserInfoDemo      = "https://demoauth.fatturazioneelettronica.aruba.it/auth/userInfo";
        public const bool   Demo                 = false;

        // TURBOFATTURE_HUB, when set, is the base address of another HUB (for example a local stand-in).
        static string HubAlternativo { get { return Environment.GetEnvironmentVariable("TURBOFATTURE_HUB"); } }
        /// <summary>
        /// The variable's value is used exactly as written, and "auth/signin" is appended with no
        /// separator, so the value must end with '/'.
        /// </summary>
        public static string Signin  { get { return HubAlternativo == null ? UrlSignin : HubAlternativo + "auth/signin";  } }
        public static string Servizi { get { return HubAlternativo == null ? UrlServizi : HubAlternativo + "services/invoice/"; } }
        public static string UserInfo { get { return HubAlternativo == null ? UrlUserInfo : HubAlternativo + "auth/userInfo"; } }

        // Tra due tentativi di autenticazione passano almeno SecondiTraTentativi secondi.
        private static DateTime ultimoTentativo = DateTime.MinValue;
        /// <summary>
        /// Checked in Autentica against ultimoTentativo. That field is set before the request goes
        /// out, so failed and network-error attempts also start the 15-second wait.
        /// </summary>
        const int SecondiTraTentativi = 15;

        // ------------------------------------------------------------------
        //  Token di accesso, in memoria per tutta la durata del programma.
        //  L'HUB lo rilascia con una durata: non si rifà a ogni chiamata.
        // ------------------------------------------------------------------
        static string   tokenAttivo;
        /// <summary>
        /// Token cache shared by every call. Autentica fills it, TokenValido compares it with the
        /// caller's credentials, Get sends tokenAttivo, and ScordaToken clears it.
        /// </summary>
        static string   tokenUtente;
        static string   tokenPassword;     // solo della sessione, mai su disco
        static DateTime tokenScadenza = DateTime.MinValue;
        /// <summary>
        /// VAT number cached by LeggiPartitaIva. ScordaToken clears it; a new Autentica does not.
        /// </summary>
        static string   partitaIva;

        /// <summary>Il token c'è, vale per questo utente e non è vicino alla scadenza.</summary>
        public static bool TokenValido(string idUtente, string password) {
            // Example: a token granted for 3600 seconds counts as expired 3540 seconds after
            // issue. A different ID or password also makes it invalid before expiry, so changing
            // credentials forces a new sign-in.
            return tokenAttivo != null
                && tokenUtente   == idUtente
                && tokenPassword == password
                && DateTime.Now < tokenScadenza.AddSeconds(-60);   // margine di un minuto sulla scadenza
        }
        public static string Token { get { return tokenAttivo; } }
        /// <summary>
        /// Whole seconds left until the real expiry, without the one-minute margin used by
        /// TokenValido. Never negative, and 0 when there is no token.
        /// </summary>
        public static int SecondiResidui {
            get {
                if (tokenAttivo == null) return 0;
                double s = (tokenScadenza - DateTime.Now).TotalSeconds;
                return s > 0 ? (int)s : 0;
            }
        }
        /// <summary>Dimentica il token: alla prossima operazione se ne rifà uno.</summary>
        public static void ScordaToken() {
            tokenAttivo   = null;
            tokenUtente   = null;
            tokenPassword = null;
            tokenScadenza = DateTime.MinValue;
            partitaIva    = null;
        }

        /// <summary>
        /// Outcome of Autentica. Token and Scadenza are set only on success, and Scadenza is the
        /// raw expires_in text. RiprovaTra is set for local throttling and for HTTP 429. Temporaneo
        /// is also set for HTTP 5xx and network errors, where RiprovaTra stays 0.
        /// </summary>
        public class Esito {
            public bool   Ok;
            public string Messaggio;
            /// <summary>Se valorizzato, la risposta dell'HUB è "torna a provare tra tante secondi" e NON dice che le credenziali sono sbagliate.</summary>
            public bool   Temporaneo;
            public int    RiprovaTra;
            public string Token;
            public string Scadenza;
        }

        /// <summary>
        /// Verifica le credenziali. Chiama l'HUB una sola volta e NON riprova mai da solo
        /// a fronte di un rifiuto: una password a caso, indovinata male due o tre volte,
        /// e' una reale possibilita' di bloccare l'account.
        /// </summary>
        public static Esito Autentica(string idUtente, string password, Action<string> log) {
            // Possible results: throttled locally, token issued, 2xx without a token, 429, 5xx,
            // 400/401/403, another HTTP error, network failure, or another exception. None of them
            // retries.
            Esito esito = new Esito();

            // Un tentativo troppo vicino al precedente non viene inviato all'HUB.
            double secondiPassati = (DateTime.Now - ultimoTentativo).TotalSeconds;
            if (secondiPassati < SecondiTraTentativi) {
                // Example: a call 4.2 seconds after the previous one gives 15 - 4.2 = 10.8,
                // rounded up to 11 seconds to wait; the log line shows 4 seconds.
                int mancano = (int)Math.Ceiling(SecondiTraTentativi - secondiPassati);
                esito.Ok = false;
                esito.Temporaneo = true;
                esito.RiprovaTra = mancano;
                esito.Messaggio = "Tentativo troppo ravvicinato: attendere " + mancano + " secondi.";
                if (log != null) log("  Richiesta non inviata: ultimo tentativo " + (int)secondiPassati + " secondi fa.");
                return esito;
            }
            // Stored before the request, so the next attempt is throttled whatever this one
            // returns. A throttled call does not move it, so waiting the reported seconds is
            // enough.
            ultimoTentativo = DateTime.Now;

            string url  = Signin;
            // Form-encoded OAuth password-grant body. Both values are escaped so that '&', '=' or
            // '+' in the password reach the HUB unchanged.
            string info = "grant_type=password&username=" + Uri.EscapeDataString(idUtente) +
                          "&password=" + Uri.EscapeDataString(password);

            if (log != null) {
                log("  Ambiente : PRODUZIONE");
                log("  Indirizzo: POST " + url);
                log("  Utente   : " + idUtente + "   (la password non viene mai registrata)");
            }

            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method        = "POST";
                req.ContentType   = "application/x-www-form-urlencoded";
                req.Accept        = "application/json";
                req.UserAgent     = "TurboFatture/1.0 (Rentator)";
                // 45 seconds for the whole request and for each stream read or write.
                req.Timeout       = 45000;
                req.ReadWriteTimeout = 45000;

                byte[] corpo = Encoding.UTF8.GetBytes(info);
                // The length is set before the request stream is opened, so the body goes out with
                // a Content-Length header.
                req.ContentLength = corpo.Length;
                using (Stream s = req.GetRequestStream()) s.Write(corpo, 0, corpo.Length);

                string risposta;
                HttpStatusCode stato;
                // GetResponse throws WebException for non-success statuses, which is why HTTP
                // error codes are handled in the catch below.
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
                    stato = res.StatusCode;
                    risposta = LeggiTutto(res);
                }

                if (log != null) log("  Risposta : HTTP " + (int)stato + " " + stato);

                // A success status with no access_token counts as a failure, but not a temporary
                // one. The body is logged with tokens and passwords shortened by Oscura and cut to
                // 400 characters.
                string token = EstraiValore(risposta, "access_token");
                if (string.IsNullOrEmpty(token)) {
                    esito.Ok = false;
                    esito.Messaggio = "L'HUB ha risposto senza token di accesso.";
                    if (log != null) log("  Corpo    : " + Accorcia(Oscura(risposta), 400));
                    return esito;
                }

                esito.Ok = true;
                esito.Token = token;
                esito.Scadenza = EstraiValore(risposta, "expires_in");
                esito.Messaggio = "Credenziali valide: l'HUB ha rilasciato un token di accesso.";

                // Il token va tenuto e usato con le chiamate della stessa sessione: non si
                // richiede di nuovo in ogni clic. Senza durata valida si considerano 3600 secondi.
                {
                    int sec;
                    // Example: expires_in "1800" sets the expiry 30 minutes from now. A missing,
                    // non-numeric, zero or negative value gives 3600 seconds.
                    if (!int.TryParse(esito.Scadenza, out sec) || sec <= 0) sec = 3600;
                    // The cache is overwritten only on success. A failed attempt leaves any
                    // earlier token in place.
                    tokenAttivo   = token;
                    tokenUtente   = idUtente;
                    tokenPassword = password;
                    tokenScadenza = DateTime.Now.AddSeconds(sec);
                    if (log != null) {
                        log("  Token    : " + Accorcia(token, 12) + " (troncato)");
                        log("  Validita': " + sec + " secondi, fino alle " + tokenScadenza.ToString("HH:mm:ss"));
                    }
                }
                return esito;

            } catch (WebException ex) {
                // Without a response object, the failure happened before any HTTP status arrived,
                // for example a DNS, connection or timeout error. That case is handled after this
                // block.
                HttpWebResponse res = ex.Response as HttpWebResponse;
                if (res != null) {
                    int codice = (int)res.StatusCode;
                    string corpo = "";
                    try { corpo = LeggiTutto(res); } catch { }
                    if (log != null) {
                        log("  Risposta : HTTP " + codice + " " + res.StatusCode);
                        if (corpo.Length > 0) log("  Corpo    : " + Accorcia(Oscura(corpo), 400));
                    }
                    // error_description is preferred as the reason shown to the user, with error
                    // as the fallback.
                    string motivo = EstraiValore(corpo, "error_description");
                    if (string.IsNullOrEmpty(motivo)) motivo = EstraiValore(corpo, "error");

                    esito.Ok = false;

                    // 429 significa "non provare per un po'", non "password sbagliata":
                    // va segnalato in modo diverso, e nessuna nuova richiesta va mandata
                    // in questo periodo (l'HUB terrebbe bloccata anche quella).
                    if (codice == 429) {
                        // Retry-After is used only as a positive whole number of seconds. An
                        // HTTP-date form or any other value keeps the 60-second default; for
                        // example "120" gives 120.
                        int attesa = 60;
                        string ra = res.Headers["Retry-After"];
                        int secondi;
                        if (!string.IsNullOrEmpty(ra) && int.TryParse(ra.Trim(), out secondi) && secondi > 0) attesa = secondi;
                        esito.Temporaneo = true;
                        esito.RiprovaTra = attesa;
                        esito.Messaggio = "Troppe richieste ravvicinate: l'HUB ha sospeso temporaneamente " +
                                          "le autenticazioni. Riprovare tra " + attesa + " secondi. " +
                                          "Le credenziali non c'entrano.";
                        if (log != null && !string.IsNullOrEmpty(ra)) log("  Retry-After: " + ra);
                        return esito;
                    }

                    // Server errors are temporary, with no suggested wait.
                    if (codice >= 500) {
                        esito.Temporaneo = true;
                        esito.Messaggio = "L'HUB non e' momentaneamente disponibile (HTTP " + codice + ")." +
                                          (string.IsNullOrEmpty(motivo) ? "" : " " + motivo);
                        return esito;
                    }
                    // These codes are reported as rejected credentials and are not marked
                    // temporary, so callers should not repeat the attempt automatically.
                    if (codice == 400 || codice == 401 || codice == 403) {
                        esito.Messaggio = "ID utente o password non riconosciuti dall'HUB (HTTP " + codice + ")." +
                                          (string.IsNullOrEmpty(motivo) ? "" : " " + motivo);
                    } else {
                        esito.Messaggio = "L'HUB ha risposto con un errore HTTP " + codice + "." +
                                          (string.IsNullOrEmpty(motivo) ? "" : " " + motivo);
                    }
                    return esito;
                }

                // No HTTP response at all: marked temporary, because the HUB could not be reached.
                esito.Ok = false;
                esito.Temporaneo = true;
                esito.Messaggio = "Non e' stato possibile contattare l'HUB: " + ex.Message;
                if (log != null) log("  ERRORE di rete: " + ex.Status + " - " + ex.Message);
                return esito;
            } catch (Exception ex) {
                // Any other exception, for example while building the request, is reported as not
                // temporary.
                esito.Ok = false;
                esito.Messaggio = "Verifica non riuscita: " + ex.Message;
                if (log != null) log("  ERRORE: " + ex.Message);
                return esito;
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8 whatever charset is declared. A null stream gives an empty
        /// string.
        /// </summary>
        static string LeggiTutto(HttpWebResponse res) {
            using (Stream s = res.GetResponseStream()) {
                if (s == null) return "";
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Pesca la prima coppia "chiave": "valore" -- o "chiave": valore -- anche se e' annidata.
        /// Serve solo a estrarre access_token, expires_in, errorCode e simili quando il loro nome
        /// non e' ripetibile all'interno della stessa risposta.
        /// </summary>
        public static string EstraiValore(string json, string chiave) {
            // A text search, not a JSON parse: it finds the first occurrence of the quoted key,
            // ignoring case, at any depth. Trace for {"expires_in": 3600}: the colon after the key
            // is found, the space is skipped, no quote follows, so it reads up to '}' and returns
            // "3600". A quoted value is returned up to the next quote, with escape sequences left
            // as written.
            if (string.IsNullOrEmpty(json)) return null;
            // The quotes are part of the search, so the key error does not match
            // "error_description".
            string cerca = "\"" + chiave + "\"";
            int p = json.IndexOf(cerca, StringComparison.OrdinalIgnoreCase);
            if (p < 0) return null;
            p = json.IndexOf(':', p + cerca.Length);
            if (p < 0) return null;
            p++;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            if (p >= json.Length) return null;
            if (json[p] == '"') {
                int e = json.IndexOf('"', p + 1);
                if (e < 0) return null;
                return json.Substring(p + 1, e - p - 1);
            }
            int f = p;
            while (f < json.Length && json[f] != ',' && json[f] != '}' && json[f] != ']') f++;
            return json.Substring(p, f - p).Trim();
        }

        /// <summary>Nasconde eventuali valori sensibili nel testo da registrare.</summary>
        static string Oscura(string testo) {
            // Each sensitive value found is replaced everywhere in the text by its first four
            // characters plus "...". Values of four characters or fewer are left as they are. Only
            // the first occurrence of each key is looked up.
            if (string.IsNullOrEmpty(testo)) return testo;
            string[] chiavi = { "access_token", "refresh_token", "password" };
            foreach (string c in chiavi) {
                string v = EstraiValore(testo, c);
                if (!string.IsNullOrEmpty(v) && v.Length > 4)
                    testo = testo.Replace(v, Accorcia(v, 4) + "...");
            }
            return testo;
        }

        /// <summary>
        /// Cuts to at most quanti characters. Null and empty strings pass through unchanged.
        /// </summary>
        static string Accorcia(string s, int quanti) {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length > quanti ? s.Substring(0, quanti) : s;
        }

        // ==================================================================
        //  Partita IVA dell'intestatario, letta con il token gia' ottenuto.
        // ==================================================================

        public static string PartitaIvaNota { get { return partitaIva; } }

        /// <summary>
        /// Returns the cached value when there is one. Otherwise it calls userInfo with the current
        /// token, preferring vatCode and falling back to fiscalCode, and caches only a non-empty
        /// result. It needs a token from Autentica, since Get refuses to run without one.
        /// </summary>
        public static string LeggiPartitaIva(Action<string> log, out string errore) {
            if (!string.IsNullOrEmpty(partitaIva)) { errore = null; return partitaIva; }
            string risposta = Get(UserInfo, log, out errore);
            if (risposta == null) return null;
            string piva = EstraiValore(risposta, "vatCode");
            if (string.IsNullOrEmpty(piva)) piva = EstraiValore(risposta, "fiscalCode");
            if (string.IsNullOrEmpty(piva)) { errore = "L'HUB non ha restituito la partita IVA dell'intestatario."; return null; }
            partitaIva = piva;
            if (log != null) log("  Intestatario: " + EstraiValore(risposta, "userDescription") + " - partita IVA " + piva);
            return piva;
        }

        // ==================================================================
        //  Chiamate di consultazione
        // ==================================================================

        /// <summary>
        /// GET con il token di accesso. In caso di errore restituisce null e mette il
        /// motivo in <paramref name="errore"/> (e lo registra, se richiesto).
        /// </summary>
        public static string Get(string url, Action<string> log, out string errore) {
            // Only checks that a token exists, not whether it has expired. An expired token comes
            // back as HTTP 401, with the hint added below.
            errore = null;
            if (string.IsNullOrEmpty(tokenAttivo)) { errore = "Nessun token: verificare prima le credenziali."; return null; }
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method    = "GET";
                req.Accept    = "application/json";
                req.UserAgent = "TurboFatture/1.0 (Rentator)";
                // 120 seconds here, against 45 for sign-in.
                req.Timeout   = 120000;
                req.ReadWriteTimeout = 120000;
                req.Headers.Add("Authorization", "Bearer " + tokenAttivo);
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
                    return LeggiTutto(res);
                }
            } catch (WebException ex) {
                HttpWebResponse res = ex.Response as HttpWebResponse;
                if (res != null) {
                    string corpo = "";
                    try { corpo = LeggiTutto(res); } catch { }
                    int codice = (int)res.StatusCode;
                    // Error text is taken from Message, then errorDescription; matching ignores
                    // case. Example: a 404 with body {"message":"x"} gives "HTTP 404 - x".
                    string msg = EstraiValore(corpo, "Message");
                    if (string.IsNullOrEmpty(msg)) msg = EstraiValore(corpo, "errorDescription");
                    if (string.IsNullOrEmpty(msg)) msg = EstraiValore(corpo, "message");
                    errore = "HTTP " + codice + (string.IsNullOrEmpty(msg) ? "" : " - " + msg);
                    if (codice == 401) errore += " (token scaduto o non abilitato: rifare la verifica delle credenziali)";
                } else {
                    errore = ex.Message;
                }
                if (log != null) log("  ERRORE: " + errore);
                return null;
            } catch (Exception ex) {
                errore = ex.Message;
                if (log != null) log("  ERRORE: " + errore);
                return null;
            }
        }

        /// <summary>
        /// One listed document. FileBase64 is filled only when the listing includes the content.
        /// DateTime.MinValue marks a date that was missing or could not be parsed.
        /// </summary>
        public class Fattura {
            public string Id;
            public string Filename;
            public string Numero;
            public string Controparte;
            public DateTime DataFattura;
            public DateTime DataRicezione;
            public string FileBase64;
        }

        /// <summary>
        /// Elenco dei documenti di un periodo.
        /// ricevute=true  -> documenti passivi (fatture elettroniche ricevute)
        /// ricevute=false -> documenti attivi (fatture emesse)
        /// </summary>
        public static List<Fattura> Elenco(bool ricevute, string username, DateTime da, DateTime a,
                                           Action<string> log, out string errore) {
            // Returns null with errore as soon as any page fails, discarding pages already read.
            // Returns an empty list when the HUB reports no documents.
            errore = null;
            List<Fattura> tutte = new List<Fattura>();
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raised to the maximum because listings may carry Base64 file contents, and the
            // default limit would reject large responses.
            js.MaxJsonLength = Int32.MaxValue;

            // pagine starts at 1 so the first page is always requested; each response then
            // replaces it with totalPages. Example: totalPages 3 requests pages 1, 2 and 3, at
            // most 100 items each. A missing or zero totalPages stops after the current page.
            int pagina = 1, pagine = 1;
            while (pagina <= pagine) {
                // "in" lists received documents and "out" lists issued ones. Both dates are
                // formatted by Iso.
                string url = Servizi + (ricevute ? "in" : "out") +
                             "/findByUsername?username=" + Uri.EscapeDataString(username) +
                             "&startDate=" + Iso(da) + "&endDate=" + Iso(a) +
                             "&page=" + pagina + "&size=100";
                string risposta = Get(url, log, out errore);
                if (risposta == null) return null;

                Dictionary<string, object> d = null;
                try { d = js.DeserializeObject(risposta) as Dictionary<string, object>; }
                catch (Exception ex) { errore = "Risposta dell'HUB non leggibile: " + ex.Message; return null; }
                if (d == null) { errore = "Risposta dell'HUB non riconosciuta."; return null; }

                // Elenco vuoto con un codice d'errore: l'HUB ha rifiutato la richiesta.
                object[] elenco = Campo(d, "content") as object[];
                string errCode = Testo(d, "errorCode");
                // An error code counts as a refusal only when the page has no content, and "0000"
                // and "0" mean success. A non-empty page is processed even if it carries a code.
                if (elenco == null || elenco.Length == 0) {
                    if (!string.IsNullOrEmpty(errCode) && errCode != "0000" && errCode != "0") {
                        errore = Spiega(errCode, Testo(d, "errorDescription"));
                        return null;
                    }
                }

                // totalElements is only logged; the loop is driven by totalPages.
                int trovati = Intero(d, "totalElements");
                pagine      = Intero(d, "totalPages");
                if (pagine <= 0) pagine = 1;
                if (log != null && pagina == 1)
                    log("  L'HUB riporta " + trovati + " documenti nel periodo interrogato.");

                if (elenco != null) foreach (object o in elenco) {
                    Dictionary<string, object> r = o as Dictionary<string, object>;
                    if (r == null) continue;
                    Fattura f = new Fattura();
                    f.Id        = Testo(r, "id");
                    f.Filename  = Testo(r, "filename");
                    f.FileBase64 = Testo(r, "file");
                    f.DataRicezione = Data(Testo(r, "creationDate"));

                    Dictionary<string, object> contro =
                        Campo(r, ricevute ? "sender" : "receiver") as Dictionary<string, object>;
                    if (contro != null) f.Controparte = Testo(contro, "description");

                    object[] fatture = Campo(r, "invoices") as object[];
                    // A record may hold several invoices; only the first one supplies Numero and
                    // DataFattura.
                    if (fatture != null && fatture.Length > 0) {
                        Dictionary<string, object> fat = fatture[0] as Dictionary<string, object>;
                        if (fat != null) {
                            f.Numero = Testo(fat, "number");
                            f.DataFattura = Data(Testo(fat, "invoiceDate"));
                        }
                    }
                    if (f.DataFattura == DateTime.MinValue) f.DataFattura = f.DataRicezione;
                    tutte.Add(f);
                }
                pagina++;
            }
            return tutte;
        }

        /// <summary>Contenuto del singolo documento: del documento riportato nei metadati, oppure tirandolo giù con getByFilename.</summary>
        public static byte[] ScaricaFile(bool ricevute, string username, Fattura f,
                                         Action<string> log, out string errore) {
            // Uses the Base64 already in the listing when present, so no extra call is made;
            // otherwise it fetches the document by file name. Either way the text is decoded here,
            // and invalid Base64 gives null with errore set.
            errore = null;
            string b64 = f.FileBase64;
            if (string.IsNullOrEmpty(b64)) {
                string url = Servizi + (ricevute ? "in" : "out") +
                             "/getByFilename?username=" + Uri.EscapeDataString(username) +
                             "&filename=" + Uri.EscapeDataString(f.Filename);
                string risposta = Get(url, log, out errore);
                if (risposta == null) return null;
                // The first "file" key in the response, found by text search, supplies the
                // content.
                b64 = EstraiValore(risposta, "file");
                if (string.IsNullOrEmpty(b64)) { errore = "L'HUB non ha restituito il contenuto del documento."; return null; }
            }
            try { return Convert.FromBase64String(b64); }
            catch (Exception ex) { errore = "Contenuto non decodificabile: " + ex.Message; return null; }
        }

        /// <summary>
        /// Code 0093 gets a long explanation: the credentials are correct, but the contract lacks
        /// web-service access. Any other code is shown together with its description.
        /// </summary>
        static string Spiega(string codice, string descrizione) {
            if (codice == "0093")
                return "L'HUB non consente la consultazione a questo contratto (errore 0093, " +
                       (string.IsNullOrEmpty(descrizione) ? "errore deleghe utente" : descrizione) +
                       "). Le credenziali sono corrette: i web service di Fatturazione Elettronica " +
                       "Aruba sono pero' riservati alle utenze Premium, o alle utenze base collegate " +
                       "a una Premium tramite delega. Va richiesta l'abilitazione ad Aruba: nel " +
                       "programma non c'e' nulla da correggere.";
            return "L'HUB ha risposto con l'errore " + codice +
                   (string.IsNullOrEmpty(descrizione) ? "" : ": " + descrizione);
        }

        /// <summary>
        /// The value is written as given, with a literal Z appended; no conversion to UTC happens
        /// here. Invariant culture keeps digits and separators fixed.
        /// </summary>
        static string Iso(DateTime d) {
            return d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Empty or unparseable text gives DateTime.MinValue, which Elenco treats as "no date".
        /// </summary>
        static DateTime Data(string s) {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime d;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                     DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }
        /// <summary>
        /// A null dictionary, a null name or a missing key all give null.
        /// </summary>
        static object Campo(Dictionary<string, object> d, string nome) {
            if (d == null || nome == null) return null;
            object v;
            return d.TryGetValue(nome, out v) ? v : null;
        }
        /// <summary>
        /// Numbers and booleans are converted with invariant culture, so the output does not depend
        /// on the machine's regional settings.
        /// </summary>
        static string Testo(Dictionary<string, object> d, string nome) {
            object v = Campo(d, nome);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A missing value, or one that cannot be converted to an int, gives 0.
        /// </summary>
        static int Intero(Dictionary<string, object> d, string nome) {
            object v = Campo(d, nome);
            if (v == null) return 0;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
    }
}
