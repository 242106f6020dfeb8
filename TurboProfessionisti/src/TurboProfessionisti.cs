/*
 * Starts a Windows Forms application and handles its HTTP exchanges with a remote invoicing hub.
 * Main picks the TLS protocols and runs MainForm. Sys supplies a shared data folder, a daily log
 * file and the user's Downloads folder. Hub gets a short-lived token by sending credentials to
 * auth.php and caches it together with those credentials. Upload, Verifica and Download then send
 * that token as a Bearer header. Replies are JSON, probed by a light string scan for "esito",
 * "note" and "token", and every failure comes back as an Esito or Scarico with Ok false instead of
 * an exception.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TurboProfessionisti
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // If the runtime or OS rejects the TLS 1.2 plus 1.3 combination, it falls back to TLS
            // 1.2 alone; if that also throws, the framework default stays in force.
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }

            Application.EnableVisualStyles();
            // This must run before any window is created; Application.Run then blocks until
            // MainForm closes.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Static helpers for the paths and the log file that the rest of the program writes to.
    /// </summary>
    internal static class Sys
    {
        public const string DataDirName = "TurboProfessionisti";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>
        /// Each read combines the machine-wide application data folder with DataDirName and creates
        /// the folder if it is missing. A failure in CreateDirectory reaches the caller, except
        /// through AppendLogFile, which catches it.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataDirName);
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                return dir;
            }
        }

        public static string LogFile
        {
            // The name carries the current date as eight digits in year, month, day order, so a
            // new file begins each day.
            get { return Path.Combine(DataDir, "professionisti-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        /// <summary>
        /// Asks the shell for the known folder with this GUID and returns its path. A nonzero
        /// result, a null pointer or any exception, including a missing export, falls back to
        /// UserProfile\Downloads.
        /// </summary>
        public static string CartellaDownload()
        {
            try
            {
                Guid cartella = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                IntPtr percorso;
                if (SHGetKnownFolderPath(cartella, 0, IntPtr.Zero, out percorso) == 0 && percorso != IntPtr.Zero)
                {
                    // The shell allocates this string with the COM task allocator, so it is
                    // released with FreeCoTaskMem. This happens in finally, even if copying the
                    // string throws.
                    try { return Marshal.PtrToStringUni(percorso); }
                    finally { Marshal.FreeCoTaskMem(percorso); }
                }
            }
            catch { }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Each line gets a local timestamp and two spaces in front. Every error is swallowed, so a
        /// log folder that cannot be reached never stops the caller.
        /// </summary>
        public static void AppendLogFile(string line)
        {
            try
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }

    /// <summary>
    /// HTTP client for the hub, holding one cached token in static fields shared by every caller in
    /// the process.
    /// </summary>
    internal static class Hub
    {
        public const int MesiIndietro = 2;
        /// <summary>
        /// MinutiValiditaToken sets the local expiry of a cached token. TokenValido subtracts
        /// SecondiMargine from it, so a 3-minute token stops being reused 150 seconds after it was
        /// issued.
        /// </summary>
        public const int MinutiValiditaToken = 3;
        private const int SecondiMargine = 30;

        // TURBOPROFESSIONISTI_HUB, when set, replaces the service's address (for example with a local stand-in).
        public static string Base = Environment.GetEnvironmentVariable("TURBOPROFESSIONISTI_HUB") ?? "https://fatturazioneprofessionisti.it/REST/v1/";
        public static string UrlProvaGratis = "https://fatturazioneprofessionisti.it/prova_gratis";
        public static string UrlExportElenco = "https://fatturazioneprofessionisti.it/app/export_elenco.php";

        /// <summary>
        /// The credentials are kept with the token so it is reused only for the same db, user and
        /// password. ScordaToken clears all five fields together.
        /// </summary>
        private static string tokenAttivo;
        private static string tokenDb;
        private static string tokenUtente;
        private static string tokenPassword;
        private static DateTime tokenScadenza;

        /// <summary>
        /// Runs before the first use of any Hub member. It repeats Main's protocol choice, so the
        /// choice also holds where Hub is used without Main having run.
        /// </summary>
        static Hub()
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
        }

        /// <summary>
        /// These are computed from Base on each read, so a change to Base affects every later
        /// request.
        /// </summary>
        public static string UrlAuth { get { return Base + "auth.php"; } }
        public static string UrlVerify { get { return Base + "verify.php"; } }
        public static string UrlDownload { get { return Base + "download.php"; } }
        public static string UrlUpload { get { return Base + "upload.php"; } }
        public static string UrlEsito { get { return Base + "esito.php"; } }

        /// <summary>
        /// Builds a GET address carrying the credentials in its query. Text values are escaped, and
        /// the dates are written in invariant yyyy-MM-dd form; the date basis and the area are
        /// fixed.
        /// </summary>
        public static string IndirizzoElenco(string db, string email, string password, DateTime inizio, DateTime fine)
        {
            return UrlExportElenco +
                "?db=" + Uri.EscapeDataString(db) +
                "&email=" + Uri.EscapeDataString(email) +
                "&pass=" + Uri.EscapeDataString(password) +
                "&inizio=" + inizio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                "&fine=" + fine.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                "&tipodata=data&area=clienti";
        }

        /// <summary>
        /// Masks the value of a pass or password query parameter for display. The value starts
        /// after the '&amp;' or '?', the key and '=' (key length plus 2). For example
        /// "x?db=a&amp;pass=s3&amp;k=1" becomes "x?db=a&amp;pass=***&amp;k=1". Only the first match
        /// per key is masked, and the trailing '=' keeps "pass" from matching "password".
        /// </summary>
        public static string SenzaPassword(string indirizzo)
        {
            if (string.IsNullOrEmpty(indirizzo)) { return indirizzo; }
            foreach (string chiave in new string[] { "pass", "password" })
            {
                int p = indirizzo.IndexOf("&" + chiave + "=", StringComparison.OrdinalIgnoreCase);
                if (p < 0) { p = indirizzo.IndexOf("?" + chiave + "=", StringComparison.OrdinalIgnoreCase); }
                if (p < 0) { continue; }
                int inizioValore = p + chiave.Length + 2;
                int fine = indirizzo.IndexOf('&', inizioValore);
                if (fine < 0) { fine = indirizzo.Length; }
                indirizzo = indirizzo.Substring(0, inizioValore) + "***" + indirizzo.Substring(fine);
            }
            return indirizzo;
        }

        /// <summary>
        /// Valid only with a token present, the exact same three credential strings (ordinal
        /// equality) and the local clock more than SecondiMargine before expiry.
        /// </summary>
        public static bool TokenValido(string db, string utente, string password)
        {
            return tokenAttivo != null
                && tokenDb == db && tokenUtente == utente && tokenPassword == password
                && DateTime.Now < tokenScadenza.AddSeconds(-SecondiMargine);
        }

        public static string Token { get { return tokenAttivo; } }

        /// <summary>
        /// Counts whole seconds to the stored expiry, ignoring the margin, and truncates them: 95.7
        /// seconds gives 95. It is 0 with no token or once expiry has passed.
        /// </summary>
        public static int SecondiResidui
        {
            get
            {
                if (tokenAttivo == null) { return 0; }
                double s = (tokenScadenza - DateTime.Now).TotalSeconds;
                return s > 0 ? (int)s : 0;
            }
        }

        public static void ScordaToken()
        {
            tokenAttivo = null; tokenPassword = null; tokenUtente = null; tokenDb = null;
            tokenScadenza = DateTime.MinValue;
        }

        /// <summary>
        /// Returns the cached token with no network call while TokenValido holds. Otherwise it
        /// defers to Autentica, which replaces the cache only on success; a failed attempt leaves
        /// the old cached values as they were.
        /// </summary>
        public static Esito AssicuraToken(string db, string utente, string password, Action<string> log)
        {
            if (TokenValido(db, utente, password))
            {
                return new Esito { Ok = true, Token = tokenAttivo, Messaggio = "Token gia' in corso di validita' (" + SecondiResidui + " secondi)." };
            }
            return Autentica(db, utente, password, log);
        }

        /// <summary>
        /// Sends the escaped credentials by GET and accepts only a reply whose esito is OK and
        /// which carries a non-empty token. A 4xx or 5xx status makes GetResponse throw a
        /// WebException, which DaEccezione turns into an Esito.
        /// </summary>
        public static Esito Autentica(string db, string utente, string password, Action<string> log)
        {
            Esito esito = new Esito();
            string indirizzo = UrlAuth +
                "?db=" + Uri.EscapeDataString(db) +
                "&email=" + Uri.EscapeDataString(utente) +
                "&pass=" + Uri.EscapeDataString(password);

            // The logged address is built apart from the real one, so the password never reaches
            // the log. Db and email are written unescaped.
            if (log != null) { log("  Indirizzo: GET " + UrlAuth + "?db=" + db + "&email=" + utente + "&pass=***"); }

            try
            {
                HttpWebRequest req = Richiesta(indirizzo, "GET", null);
                string corpo;
                HttpStatusCode stato;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    stato = res.StatusCode;
                    corpo = LeggiTutto(res);
                }
                if (log != null) { log("  Risposta : HTTP " + (int)stato + " " + stato); }

                // Even with HTTP 200, any esito other than OK counts as a refusal. The logged body
                // has token and password values shortened by Oscura and is cut to 400 characters.
                if (!EsitoOk(corpo))
                {
                    esito.Ok = false;
                    esito.Messaggio = Note(corpo, "L'HUB ha rifiutato le credenziali.");
                    if (log != null) { log("  Corpo    : " + Accorcia(Oscura(corpo), 400)); }
                    return esito;
                }

                string token = EstraiValore(corpo, "token");
                if (string.IsNullOrEmpty(token))
                {
                    esito.Ok = false;
                    esito.Messaggio = "L'HUB ha risposto esito OK ma senza token.";
                    if (log != null) { log("  Corpo    : " + Accorcia(Oscura(corpo), 400)); }
                    return esito;
                }

                // The cache is written only after both checks pass. Expiry is measured from the
                // local time of receipt, not from anything the server returns.
                tokenAttivo = token;
                tokenDb = db;
                tokenUtente = utente;
                tokenPassword = password;
                tokenScadenza = DateTime.Now.AddMinutes(MinutiValiditaToken);

                esito.Ok = true;
                esito.Token = token;
                esito.Messaggio = "Token ottenuto, valido " + MinutiValiditaToken + " minuti.";
                if (log != null) { log("  Token    : ottenuto (non viene registrato), valido " + MinutiValiditaToken + " minuti."); }
                return esito;
            }
            catch (WebException wex)
            {
                return DaEccezione(esito, wex, log, "Richiesta del token non riuscita");
            }
            catch (Exception ex)
            {
                esito.Ok = false;
                esito.Messaggio = "Richiesta del token non riuscita: " + ex.Message;
                if (log != null) { log("  ERRORE: " + ex.Message); }
                return esito;
            }
        }

        /// <summary>
        /// Builds a multipart/form-data body by hand with one part named "xml" that carries the
        /// given bytes unchanged. It posts the body with the token as Bearer. A null xml ends in
        /// the general catch with the exception's message.
        /// </summary>
        public static Esito Upload(string token, byte[] xml, Action<string> log)
        {
            Esito esito = new Esito();
            try
            {
                // Hex ticks make the boundary differ between calls.
                string confine = "----TurboProfessionisti" + DateTime.Now.Ticks.ToString("x");
                MemoryStream corpo = new MemoryStream();

                Scrivi(corpo, "--" + confine + "\r\n");
                Scrivi(corpo, "Content-Disposition: form-data; name=\"xml\"\r\n");
                Scrivi(corpo, "Content-Type: text/xml\r\n\r\n");
                corpo.Write(xml, 0, xml.Length);
                // The closing delimiter ends the body. ContentLength is set from the finished
                // buffer before the request stream is opened.
                Scrivi(corpo, "\r\n--" + confine + "--\r\n");

                HttpWebRequest req = Richiesta(UrlUpload, "POST", token);
                req.ContentType = "multipart/form-data; boundary=" + confine;
                byte[] dati = corpo.ToArray();
                req.ContentLength = dati.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(dati, 0, dati.Length); }

                string risposta;
                HttpStatusCode stato;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    stato = res.StatusCode;
                    risposta = LeggiTutto(res);
                }
                if (log != null) { log("    Risposta: HTTP " + (int)stato + " " + stato); }

                if (EsitoOk(risposta))
                {
                    esito.Ok = true;
                    esito.Messaggio = Note(risposta, "Upload eseguito");
                    return esito;
                }
                esito.Ok = false;
                esito.Messaggio = Note(risposta, "L'HUB ha rifiutato la fattura senza dire perche'.");
                // The body logged here is not passed through Oscura.
                if (log != null) { log("    Corpo   : " + Accorcia(risposta, 400)); }
                return esito;
            }
            catch (WebException wex)
            {
                return DaEccezione(esito, wex, log, "Trasmissione non riuscita");
            }
            catch (Exception ex)
            {
                esito.Ok = false;
                esito.Messaggio = "Trasmissione non riuscita: " + ex.Message;
                if (log != null) { log("    ERRORE: " + ex.Message); }
                return esito;
            }
        }

        /// <summary>
        /// Sends the token both in the query and as a Bearer header. On success the same token is
        /// returned in Esito.Token.
        /// </summary>
        public static Esito Verifica(string token, Action<string> log)
        {
            Esito esito = new Esito();
            try
            {
                string indirizzo = UrlVerify + "?token=" + Uri.EscapeDataString(token);
                if (log != null) { log("  Indirizzo: GET " + UrlVerify + "?token=***"); }

                HttpWebRequest req = Richiesta(indirizzo, "GET", token);
                string corpo;
                HttpStatusCode stato;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    stato = res.StatusCode;
                    corpo = LeggiTutto(res);
                }
                if (log != null) { log("  Risposta : HTTP " + (int)stato + " " + stato); }

                if (EsitoOk(corpo))
                {
                    esito.Ok = true;
                    esito.Token = token;
                    esito.Messaggio = Note(corpo, "Token valido.");
                    return esito;
                }
                esito.Ok = false;
                esito.Messaggio = Note(corpo, "L'HUB non riconosce il token.");
                if (log != null) { log("  Corpo    : " + Accorcia(Oscura(corpo), 400)); }
                return esito;
            }
            catch (WebException wex)
            {
                return DaEccezione(esito, wex, log, "Verifica del token non riuscita");
            }
            catch (Exception ex)
            {
                esito.Ok = false;
                esito.Messaggio = "Verifica del token non riuscita: " + ex.Message;
                if (log != null) { log("  ERRORE: " + ex.Message); }
                return esito;
            }
        }

        /// <summary>
        /// Posts the inizio and fine dates as invariant yyyy-MM-dd fields. The tipodata=ricezione
        /// field is added only when perDataRicezione is set and is otherwise absent. After the
        /// esito check, the whole reply is parsed and its "ricevute" and "inviate" entries are
        /// gathered as strings.
        /// </summary>
        public static Scarico Download(string token, DateTime inizio, DateTime fine, bool perDataRicezione, Action<string> log)
        {
            Scarico scarico = new Scarico();
            try
            {
                string confine = "----TurboProfessionisti" + DateTime.Now.Ticks.ToString("x");
                MemoryStream corpo = new MemoryStream();
                Campo(corpo, confine, "inizio", inizio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Campo(corpo, confine, "fine", fine.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                if (perDataRicezione) { Campo(corpo, confine, "tipodata", "ricezione"); }
                Scrivi(corpo, "--" + confine + "--\r\n");

                HttpWebRequest req = Richiesta(UrlDownload, "POST", token);
                req.ContentType = "multipart/form-data; boundary=" + confine;
                byte[] dati = corpo.ToArray();
                req.ContentLength = dati.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(dati, 0, dati.Length); }

                if (log != null)
                {
                    log("  Indirizzo: POST " + UrlDownload + "   inizio=" + inizio.ToString("yyyy-MM-dd") +
                        " fine=" + fine.ToString("yyyy-MM-dd") + (perDataRicezione ? " tipodata=ricezione" : ""));
                }

                string risposta;
                HttpStatusCode stato;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    stato = res.StatusCode;
                    risposta = LeggiTutto(res);
                }
                if (log != null) { log("  Risposta : HTTP " + (int)stato + " " + stato + ", " + risposta.Length + " caratteri"); }

                if (!EsitoOk(risposta))
                {
                    scarico.Ok = false;
                    // Spiega may replace the hub's note with a longer explanation.
                    scarico.Messaggio = Spiega(Note(risposta, "L'HUB non ha restituito le fatture."));
                    if (log != null) { log("  Corpo    : " + Accorcia(Oscura(risposta), 400)); }
                    return scarico;
                }

                // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and
                // arrays into object[], which is what the root check and Raccogli rely on.
                // MaxJsonLength is raised to lift the default size limit.
                System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;
                object radice = ser.DeserializeObject(risposta);
                Dictionary<string, object> dizionario = radice as Dictionary<string, object>;
                if (dizionario == null)
                {
                    scarico.Ok = false;
                    scarico.Messaggio = "La risposta dell'HUB non e' nella forma attesa.";
                    return scarico;
                }

                Raccogli(dizionario, "ricevute", scarico.Ricevute);
                Raccogli(dizionario, "inviate", scarico.Inviate);

                scarico.Ok = true;
                scarico.Messaggio = scarico.Ricevute.Count + " ricevute, " + scarico.Inviate.Count + " inviate.";
                return scarico;
            }
            catch (WebException wex)
            {
                // The WebException goes through DaEccezione with a scratch Esito. Its message and
                // Temporaneo flag are then copied, so callers can still tell retryable failures
                // apart.
                Esito e = DaEccezione(new Esito(), wex, log, "Scarico non riuscito");
                scarico.Ok = false;
                scarico.Messaggio = e.Messaggio;
                scarico.Temporaneo = e.Temporaneo;
                return scarico;
            }
            catch (Exception ex)
            {
                scarico.Ok = false;
                scarico.Messaggio = "Scarico non riuscito: " + ex.Message;
                if (log != null) { log("  ERRORE: " + ex.Message); }
                return scarico;
            }
        }

        /// <summary>
        /// Appends to dove without clearing it. A missing or null key adds nothing. An array adds
        /// the ToString of each non-null element that is not blank. Any other value is added once
        /// as its ToString if it is not blank.
        /// </summary>
        private static void Raccogli(Dictionary<string, object> radice, string chiave, List<string> dove)
        {
            object valore;
            if (!radice.TryGetValue(chiave, out valore) || valore == null) { return; }
            object[] elementi = valore as object[];
            if (elementi == null)
            {
                string unico = valore.ToString();
                if (unico.Trim().Length > 0) { dove.Add(unico); }
                return;
            }
            foreach (object elemento in elementi)
            {
                if (elemento == null) { continue; }
                string testo = elemento.ToString();
                if (testo.Trim().Length > 0) { dove.Add(testo); }
            }
        }

        /// <summary>
        /// Writes one text part: the boundary line, a header naming the field, a blank line, then
        /// the value and CRLF. Name and value are inserted as given, with no escaping.
        /// </summary>
        private static void Campo(Stream s, string confine, string nome, string valore)
        {
            Scrivi(s, "--" + confine + "\r\n");
            Scrivi(s, "Content-Disposition: form-data; name=\"" + nome + "\"\r\n\r\n");
            Scrivi(s, valore + "\r\n");
        }

        /// <summary>
        /// Timeout (60 s) bounds getting the response or the request stream, and ReadWriteTimeout
        /// (120 s) bounds each stream read or write. A null or empty token, as in Autentica, sends
        /// no Authorization header.
        /// </summary>
        private static HttpWebRequest Richiesta(string url, string metodo, string token)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = metodo;
            req.Accept = "application/json";
            req.UserAgent = "TurboProfessionisti/1.0 (Rentator)";
            req.Timeout = 60000;
            req.ReadWriteTimeout = 120000;
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Add("Authorization", "Bearer " + token);
            }
            return req;
        }

        private static void Scrivi(Stream s, string testo)
        {
            // Encoding.UTF8.GetBytes emits no byte-order mark, so only the text itself enters the
            // body.
            byte[] b = Encoding.UTF8.GetBytes(testo);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Decodes the whole body as UTF-8 whatever charset the server declares. A null stream
        /// gives "". The response object itself is disposed by the caller.
        /// </summary>
        private static string LeggiTutto(HttpWebResponse res)
        {
            using (Stream s = res.GetResponseStream())
            {
                if (s == null) { return ""; }
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// With an HTTP response, it reads the body (a failed read leaves it ""), takes the note
        /// with no default, and sets Temporaneo only for codes of 500 and up, so 4xx failures count
        /// as final. For example cosa "Trasmissione non riuscita" with a 503 and note "busy" gives
        /// "Trasmissione non riuscita: l'HUB ha risposto HTTP 503. busy" with Temporaneo true.
        /// Without a response (name lookup, timeout, refused connection), Temporaneo is always
        /// true.
        /// </summary>
        private static Esito DaEccezione(Esito e, WebException wex, Action<string> log, string cosa)
        {
            HttpWebResponse risposta = wex.Response as HttpWebResponse;
            if (risposta != null)
            {
                string corpo = "";
                try { corpo = LeggiTutto(risposta); } catch { }
                int codice = (int)risposta.StatusCode;
                string nota = Note(corpo, null);
                e.Ok = false;
                e.Temporaneo = codice >= 500;
                e.Messaggio = cosa + ": l'HUB ha risposto HTTP " + codice + "." +
                    (string.IsNullOrEmpty(nota) ? "" : " " + nota);
                if (log != null)
                {
                    log("    HTTP " + codice + " " + risposta.StatusCode);
                    if (corpo.Length > 0) { log("    Corpo   : " + Accorcia(Oscura(corpo), 400)); }
                }
            }
            else
            {
                e.Ok = false;
                e.Temporaneo = true;
                e.Messaggio = cosa + ": non e' stato possibile contattare l'HUB (" + wex.Message + ")";
                if (log != null) { log("    ERRORE di rete: " + wex.Status + " - " + wex.Message); }
            }
            return e;
        }

        /// <summary>
        /// A note containing this phrase, in any letter case, is replaced by a fixed Italian
        /// explanation. Any other note, null or empty, is returned unchanged.
        /// </summary>
        public static string Spiega(string nota)
        {
            if (string.IsNullOrEmpty(nota)) { return nota; }
            if (nota.IndexOf("File inesistente", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "L'HUB risponde \"File inesistente\". Non dipende dalle credenziali " +
                       "(il token viene rilasciato e verify.php lo conferma valido) ne' dalla " +
                       "richiesta: la risposta e' la stessa con qualunque periodo e con qualunque " +
                       "forma dei parametri, perfino senza. E' una condizione dell'utenza sull'HUB, " +
                       "da chiarire con l'assistenza di Fatturazione Professionisti.";
            }
            return nota;
        }

        /// <summary>
        /// True only when the first "esito" value, trimmed, equals OK in any letter case. A missing
        /// key or a null body gives false.
        /// </summary>
        private static bool EsitoOk(string json)
        {
            string esito = EstraiValore(json, "esito");
            return esito != null && esito.Trim().Equals("OK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for "note" first, then "notes"; the quoted key keeps "note" from matching "notes".
        /// seManca may be null, as DaEccezione passes it.
        /// </summary>
        private static string Note(string json, string seManca)
        {
            string nota = EstraiValore(json, "note");
            if (string.IsNullOrEmpty(nota)) { nota = EstraiValore(json, "notes"); }
            return string.IsNullOrEmpty(nota) ? seManca : nota;
        }

        public static string EstraiValore(string json, string chiave)
        {
            if (string.IsNullOrEmpty(json)) { return null; }
            string cercata = "\"" + chiave + "\"";
            int posizione = json.IndexOf(cercata, StringComparison.OrdinalIgnoreCase);
            if (posizione < 0) { return null; }
            posizione = json.IndexOf(':', posizione + cercata.Length);
            if (posizione < 0) { return null; }
            posizione++;

            while (posizione < json.Length && (json[posizione] == ' ' || json[posizione] == '\t')) { posizione++; }
            if (posizione >= json.Length) { return null; }

            if (json[posizione] == '"')
            {
                StringBuilder v = new StringBuilder();
                posizione++;
                while (posizione < json.Length && json[posizione] != '"')
                {
                    if (json[posizione] == '\\' && posizione + 1 < json.Length)
                    {
                        char carattere = json[posizione + 1];
                        if (carattere == 'n') { v.Append('\n'); }
                        else if (carattere == 'r') { v.Append('\r'); }
                        else if (carattere == 't') { v.Append('\t'); }
                        else if (carattere == 'u' && posizione + 5 < json.Length)
                        {
                            int codice;
                            if (int.TryParse(json.Substring(posizione + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out codice))
                            {
                                v.Append((char)codice);
                                posizione += 6;
                                continue;
                            }
                        }
                        else { v.Append(carattere); }
                        // The backslash and the character after it are consumed together. A
                        // backslash in last position falls to the else branch and is kept.
                        posizione += 2;
                    }
                    else
                    {
                        v.Append(json[posizione]);
                        posizione++;
                    }
                }
                return v.ToString();
            }

            int fine = posizione;
            while (fine < json.Length && json[fine] != ',' && json[fine] != '}' && json[fine] != ']') { fine++; }
            return json.Substring(posizione, fine - posizione).Trim();
        }

        /// <summary>
        /// For each of token, pass and password, any extracted value longer than 4 characters is
        /// replaced everywhere in the text by its first 4 characters plus "...". For example
        /// "abcdef123" becomes "abcd...". Shorter values stay as they are.
        /// </summary>
        private static string Oscura(string testo)
        {
            if (string.IsNullOrEmpty(testo)) { return testo; }
            foreach (string chiave in new string[] { "token", "pass", "password" })
            {
                string valore = EstraiValore(testo, chiave);
                if (!string.IsNullOrEmpty(valore) && valore.Length > 4)
                {
                    testo = testo.Replace(valore, valore.Substring(0, 4) + "...");
                }
            }
            return testo;
        }

        /// <summary>
        /// CR and LF become spaces and the ends are trimmed. Text longer than quanti is cut to
        /// quanti characters plus "...", so a 450-character body logs as 400 characters and "...".
        /// </summary>
        private static string Accorcia(string s, int quanti)
        {
            if (string.IsNullOrEmpty(s)) { return s; }
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > quanti ? s.Substring(0, quanti) + "..." : s;
        }

        /// <summary>
        /// Outcome of the token, upload and verify calls. Token is filled only on success of
        /// Autentica, AssicuraToken or Verifica; Temporaneo is set only on the WebException paths.
        /// </summary>
        public class Esito
        {
            public bool Ok;
            public bool Temporaneo;
            public string Messaggio = "";
            public string Token = "";
        }

        /// <summary>
        /// Outcome of Download. Ricevute and Inviate hold the strings Raccogli gathered, and
        /// Temporaneo is copied from DaEccezione on network or HTTP failures.
        /// </summary>
        public class Scarico
        {
            public bool Ok;
            public bool Temporaneo;
            public string Messaggio = "";
            public List<string> Ricevute = new List<string>();
            public List<string> Inviate = new List<string>();
        }
    }
}
