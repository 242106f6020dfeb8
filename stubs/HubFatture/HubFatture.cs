// Stand-in for the two e-invoicing services that the programs talk to, for trying and testing on
// this machine: the Aruba HUB (TurboFatture.exe: auth/signin, auth/userInfo,
// services/invoice/in|out/findByUsername and getByFilename) and the portal's REST service
// (TurboProfessionisti.exe: auth.php, verify.php, download.php, upload.php).
// It serves the real invoice files (.xml and .p7m) of one folder for one account.
// Start: mono HubFatture.exe <porta> <cartella> <utente> <password> <database> <partitaIva>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;

namespace HubFatture
{
    internal static class Servizio
    {
        static string cartella, utente, password, database, partitaIva;
        static readonly HashSet<string> gettoni = new HashSet<string>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static int Main(string[] argomenti)
        {
            if (argomenti.Length < 6)
            {
                Console.Error.WriteLine("uso: HubFatture.exe <porta> <cartella> <utente> <password> <database> <partitaIva>");
                return 2;
            }
            cartella = Path.GetFullPath(argomenti[1]);
            utente = argomenti[2]; password = argomenti[3]; database = argomenti[4]; partitaIva = argomenti[5];
            HttpListener ascolto = new HttpListener();
            ascolto.Prefixes.Add("http://127.0.0.1:" + argomenti[0] + "/");
            ascolto.Start();
            Console.WriteLine("In ascolto su http://127.0.0.1:" + argomenti[0] + "/ per " + cartella);
            while (true)
            {
                HttpListenerContext c = ascolto.GetContext();
                int stato = 200;
                object risposta;
                try { risposta = Rispondi(c.Request, ref stato); }
                catch (Exception ex) { stato = 500; risposta = new { message = ex.Message }; }
                byte[] corpo = Encoding.UTF8.GetBytes(json.Serialize(risposta));
                c.Response.StatusCode = stato;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = corpo.Length;
                c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                c.Response.Close();
            }
        }

        static object Rispondi(HttpListenerRequest r, ref int stato)
        {
            string percorso = r.Url.AbsolutePath.Trim('/');
            var q = r.QueryString;
            string gettone = (r.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            string corpo;
            using (StreamReader sr = new StreamReader(r.InputStream, Encoding.UTF8)) corpo = sr.ReadToEnd();

            // ---- HUB di Aruba ----
            if (percorso == "auth/signin")
            {
                var modulo = HttpUtility.ParseQueryString(corpo);
                if (modulo["grant_type"] != "password" || modulo["username"] != utente || modulo["password"] != password)
                {
                    stato = 401;
                    return new { error = "invalid_grant", error_description = "Credenziali non valide" };
                }
                // Every token handed out stays in gettoni until the process ends, so it keeps
                // working after the 1800 seconds reported in expires_in, whereas an OAuth bearer
                // token is rejected once that lifetime has passed.
                return new { access_token = NuovoGettone(), token_type = "bearer", expires_in = 1800 };
            }
            if (percorso.StartsWith("auth/") || percorso.StartsWith("services/"))
            {
                if (!gettoni.Contains(gettone)) { stato = 401; return new { message = "Token mancante o non valido" }; }
                if (percorso == "auth/userInfo")
                    return new { username = utente, vatCode = partitaIva, userDescription = "Intestatario " + partitaIva };
                bool ricevute = percorso.StartsWith("services/invoice/in/");
                if (percorso.EndsWith("/findByUsername"))
                    return Elenco(ricevute, Data(q["startDate"]), Data(q["endDate"]), int.Parse(q["page"]), int.Parse(q["size"]));
                if (percorso.EndsWith("/getByFilename"))
                {
                    string file = Path.Combine(cartella, Path.GetFileName(q["filename"] ?? ""));
                    if (!File.Exists(file)) { stato = 404; return new { message = "Documento " + q["filename"] + " non trovato" }; }
                    return new { filename = Path.GetFileName(file), file = Convert.ToBase64String(File.ReadAllBytes(file)) };
                }
            }

            // ---- Servizio REST del portale ----
            if (percorso.EndsWith("auth.php"))
            {
                if (q["db"] != database || q["email"] != utente || q["pass"] != password)
                    return new { esito = "KO", note = "Utente, password o database non riconosciuti" };
                return new { esito = "OK", token = NuovoGettone() };
            }
            if (percorso.EndsWith(".php"))
            {
                if (percorso.EndsWith("verify.php")) gettone = q["token"];
                if (!gettoni.Contains(gettone)) return new { esito = "KO", note = "Token non valido o scaduto" };
                if (percorso.EndsWith("verify.php")) return new { esito = "OK", note = "Token valido" };
                Dictionary<string, string> parti = Parti(r.ContentType, corpo);
                if (percorso.EndsWith("download.php")) return Scarico(parti);
                if (percorso.EndsWith("upload.php")) return Carico(parti);
            }
            stato = 404;
            return new { message = "Servizio " + percorso + " inesistente" };
        }

        static string NuovoGettone()
        {
            string g = Guid.NewGuid().ToString("N");
            gettoni.Add(g);
            return g;
        }

        static DateTime Data(string testo)
        {
            return DateTime.Parse(testo.TrimEnd('Z'), CultureInfo.InvariantCulture);
        }

        /// <summary>Una fattura della cartella: il file, l'XML (anche dentro un .p7m) e i campi che servono.</summary>
        class Documento
        {
            public string File, Xml, Cedente, Cessionario, NomeCedente, NomeCessionario, Numero, Data;
            public DateTime Ricezione;
        }

        static List<Documento> Documenti()
        {
            List<Documento> elenco = new List<Documento>();
            foreach (string f in Directory.GetFiles(cartella).OrderBy(f => f, StringComparer.Ordinal))
            {
                string estensione = Path.GetExtension(f).ToLowerInvariant();
                if (estensione != ".xml" && estensione != ".p7m") continue;
                byte[] dati = File.ReadAllBytes(f);
                if (estensione == ".p7m")
                {
                    SignedCms busta = new SignedCms();
                    busta.Decode(dati[0] == 0x30 ? dati : Convert.FromBase64String(string.Concat(
                        Encoding.ASCII.GetString(dati).Split('\n').Where(riga => !riga.StartsWith("-----")))));
                    dati = busta.ContentInfo.Content;
                }
                XmlDocument doc = new XmlDocument();
                using (MemoryStream ms = new MemoryStream(dati)) doc.Load(ms);
                elenco.Add(new Documento
                {
                    File = Path.GetFileName(f),
                    Xml = doc.OuterXml,
                    Cedente = Testo(doc, "CedentePrestatore", "IdCodice"),
                    Cessionario = Testo(doc, "CessionarioCommittente", "IdCodice"),
                    NomeCedente = Testo(doc, "CedentePrestatore", "Denominazione"),
                    NomeCessionario = Testo(doc, "CessionarioCommittente", "Denominazione"),
                    Numero = Testo(doc, "DatiGeneraliDocumento", "Numero"),
                    Data = Testo(doc, "DatiGeneraliDocumento", "Data"),
                    Ricezione = new FileInfo(f).LastWriteTime,
                });
            }
            return elenco;
        }

        static string Testo(XmlDocument doc, string parte, string campo)
        {
            XmlNode n = doc.SelectSingleNode("//*[local-name()='" + parte + "']//*[local-name()='" + campo + "']");
            return n == null ? "" : n.InnerText.Trim();
        }

        static object Elenco(bool ricevute, DateTime da, DateTime a, int pagina, int quanti)
        {
            List<Documento> scelti = Documenti()
                .Where(d => (ricevute ? d.Cessionario : d.Cedente) == partitaIva && d.Ricezione >= da && d.Ricezione <= a).ToList();
            var contenuto = scelti.Skip((pagina - 1) * quanti).Take(quanti).Select(d => new Dictionary<string, object>
            {
                { "id", d.File },
                { "filename", d.File },
                { "creationDate", d.Ricezione.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) },
                { ricevute ? "sender" : "receiver", new { description = ricevute ? d.NomeCedente : d.NomeCessionario } },
                { "invoices", new[] { new { number = d.Numero, invoiceDate = d.Data } } },
            }).ToList();
            return new { content = contenuto, totalElements = scelti.Count, totalPages = (scelti.Count + quanti - 1) / quanti, number = pagina, size = quanti };
        }

        static object Scarico(Dictionary<string, string> parti)
        {
            DateTime inizio = DateTime.Parse(parti["inizio"], CultureInfo.InvariantCulture);
            DateTime fine = DateTime.Parse(parti["fine"], CultureInfo.InvariantCulture).AddDays(1);
            bool ricezione = parti.ContainsKey("tipodata") && parti["tipodata"] == "ricezione";
            List<Documento> nelPeriodo = Documenti().Where(d =>
            {
                DateTime quando = ricezione ? d.Ricezione : DateTime.Parse(d.Data, CultureInfo.InvariantCulture);
                return quando >= inizio && quando < fine;
            }).ToList();
            return new
            {
                esito = "OK",
                inviate = nelPeriodo.Where(d => d.Cedente == partitaIva).Select(d => d.Xml).ToArray(),
                ricevute = nelPeriodo.Where(d => d.Cedente != partitaIva).Select(d => d.Xml).ToArray(),
            };
        }

        static object Carico(Dictionary<string, string> parti)
        {
            string xml;
            if (!parti.TryGetValue("xml", out xml)) return new { esito = "KO", note = "Nessun file xml nella richiesta" };
            XmlDocument doc = new XmlDocument();
            try { doc.LoadXml(xml); }
            catch (XmlException ex) { return new { esito = "KO", note = "XML non valido: " + ex.Message }; }
            if (doc.DocumentElement.LocalName != "FatturaElettronica")
                return new { esito = "KO", note = "Il documento non e' una fattura elettronica" };
            string nome = "IT" + Testo(doc, "CedentePrestatore", "IdCodice") + "_" + Guid.NewGuid().ToString("N").Substring(0, 5) + ".xml";
            File.WriteAllText(Path.Combine(cartella, nome), xml, new UTF8Encoding(false));
            return new { esito = "OK", note = "Fattura ricevuta come " + nome };
        }

        /// <summary>I campi di un corpo multipart/form-data.</summary>
        static Dictionary<string, string> Parti(string tipo, string corpo)
        {
            Dictionary<string, string> parti = new Dictionary<string, string>();
            int b = (tipo ?? "").IndexOf("boundary=");
            if (b < 0) return parti;
            string confine = "--" + tipo.Substring(b + 9);
            foreach (string parte in corpo.Split(new[] { confine }, StringSplitOptions.None))
            {
                int n = parte.IndexOf("name=\""), testa = parte.IndexOf("\r\n\r\n");
                if (n < 0 || testa < 0) continue;
                string nome = parte.Substring(n + 6, parte.IndexOf('"', n + 6) - n - 6);
                string valore = parte.Substring(testa + 4);
                parti[nome] = valore.EndsWith("\r\n") ? valore.Substring(0, valore.Length - 2) : valore;
            }
            return parti;
        }
    }
}
