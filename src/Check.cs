/*
 * Checks a VAT identification number against the caller's own by calling a remote XML-RPC service,
 * then unpacks the reply into the properties of a Check instance. Response builds a proxy from
 * IEvatr and points it at Url if one is set. It sends seven string arguments, parses the returned
 * XML text and reads fixed positions among its string elements to get the result code, two dates
 * and the echoed address fields. The code is then looked up in ErrorCodes to fill Message, with
 * both dates put into any placeholders. Each call overwrites the state left by the previous one,
 * so read results before calling again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CookComputing;
using CookComputing.XmlRpc;

namespace UID
{
    public class Check
    {
        /// <summary>
        /// The attribute sets the default endpoint for proxies generated from IEvatr; Response only
        /// replaces it when Url is non-empty.
        /// </summary>
        [XmlRpcUrl("https://evatr.bff-online.de/")]

        public interface IEvatr : IXmlRpcProxy
        {
            /// <summary>
            /// Maps the method onto the named remote call. The parameter order is the order sent
            /// over the wire, and Druck carries the text "ja" or "nein" rather than a bool.
            /// </summary>
            [XmlRpcMethodAttribute("evatrRPC")]
            String EvatrRPC(
                 String UstId_1,
                 String UstId_2,
                 String Firmenname,
                 String Ort,
                 String PLZ,
                 String Strasse,
                 String Druck
                 );
        }

        /// <summary>
        /// Set by Response from the reply. They are MinValue when the text does not parse, because
        /// TryParse writes the default on failure. They fill the {0} and {1} placeholders of the
        /// texts for codes 203 and 204.
        /// </summary>
        internal DateTime GueltigAb = DateTime.MinValue;
        internal DateTime GueltigBis = DateTime.MinValue;

        private Dictionary<int, string> _ErrorCodes = new Dictionary<int, string>();
        public Dictionary<int, string> ErrorCodes
        {
            get
            {
                // The table is filled lazily on read whenever it is empty. An empty dictionary
                // assigned through the setter gets the built-in entries added on the next read,
                // while a non-empty replacement is used as given.
                if (_ErrorCodes.Count == 0)
                {
                    _ErrorCodes.Add(200, "Die angefragte USt-IdNr. ist gültig.");
                    _ErrorCodes.Add(201, "Die angefragte USt-IdNr. ist ungültig.");
                    _ErrorCodes.Add(202, "Die angefragte USt-IdNr. ist ungültig. Sie ist nicht in der Unternehmerdatei des betreffenden EU-Mitgliedstaates registriert. \r\n\r\nHinweis: \r\nIhr Geschäftspartner kann seine gültige USt-IdNr. bei der für ihn zuständigen Finanzbehörde in Erfahrung bringen. Möglicherweise muss er einen Antrag stellen, damit seine USt-IdNr. in die Datenbank aufgenommen wird.");
                    _ErrorCodes.Add(203, "Die angefragte USt-IdNr. ist ungültig. Sie ist erst ab dem {0} gültig.");
                    _ErrorCodes.Add(204, "Die angefragte USt-IdNr. ist ungültig. Sie war im Zeitraum von {0} bis {1} gültig.");
                    _ErrorCodes.Add(205, "Ihre Anfrage kann derzeit durch den angefragten EU-Mitgliedstaat oder aus anderen Gründen nicht beantwortet werden. Bitte versuchen Sie es später noch einmal. Bei wiederholten Problemen wenden Sie sich bitte an das Bundeszentralamt für Steuern - Dienstsitz Saarlouis.");
                    _ErrorCodes.Add(206, "Ihre deutsche USt-IdNr. ist ungültig. Eine Bestätigungsanfrage ist daher nicht möglich. Den Grund hierfür können Sie beim Bundeszentralamt für Steuern - Dienstsitz Saarlouis - erfragen.");
                    _ErrorCodes.Add(207, "Ihnen wurde die deutsche USt-IdNr. ausschliesslich zu Zwecken der Besteuerung des innergemeinschaftlichen Erwerbs erteilt. Sie sind somit nicht berechtigt, Bestätigungsanfragen zu stellen.");
                    _ErrorCodes.Add(208, "Für die von Ihnen angefragte USt-IdNr. läuft gerade eine Anfrage von einem anderen Nutzer. Eine Bearbeitung ist daher nicht möglich. Bitte versuchen Sie es später noch einmal.");
                    _ErrorCodes.Add(209, "Die angefragte USt-IdNr. ist ungültig. Sie entspricht nicht dem Aufbau der für diesen EU-Mitgliedstaat gilt.");
                    _ErrorCodes.Add(210, "Die angefragte USt-IdNr. ist ungültig. Sie entspricht nicht den Prüfziffernregeln die für diesen EU-Mitgliedstaat gelten.");
                    _ErrorCodes.Add(211, "Die angefragte USt-IdNr. ist ungültig. Sie enthält unzulässige Zeichen.");
                    _ErrorCodes.Add(212, "Die angefragte USt-IdNr. ist ungültig. Sie enthält ein unzulässiges Länderkennzeichen.");
                    _ErrorCodes.Add(213, "Die Abfrage einer deutschen USt-IdNr. ist nicht möglich.");
                    _ErrorCodes.Add(214, "Ihre deutsche USt-IdNr. ist fehlerhaft. Sie beginnt mit 'DE' gefolgt von 9 Ziffern.");
                    _ErrorCodes.Add(215, "Ihre Anfrage enthält nicht alle notwendigen Angaben für eine einfache Bestätigungsanfrage (Ihre deutsche USt-IdNr. und die ausl. USt-IdNr.). Ihre Anfrage kann deshalb nicht bearbeitet werden.");
                    _ErrorCodes.Add(216, "Ihre Anfrage enthält nicht alle notwendigen Angaben für eine qualifizierte Bestätigungsanfrage (Ihre deutsche USt-IdNr., die ausl. USt-IdNr., Firmenname einschl. Rechtsform und Ort). Es wurde eine einfache Bestätigungsanfrage durchgeführt mit folgenden Ergebnis: Die angefragte USt-IdNr. ist gültig.");
                    _ErrorCodes.Add(217, "Bei der Verarbeitung der Daten aus dem angefragten EU-Mitgliedstaat ist ein Fehler aufgetreten. Ihre Anfrage kann deshalb nicht bearbeitet werden.");
                    _ErrorCodes.Add(218, "Eine qualifizierte Bestätigung ist zur Zeit nicht möglich. Es wurde eine einfache Bestätigungsanfrage mit folgendem Ergebnis durchgeführt: Die angefragte USt-IdNr. ist gültig.");
                    _ErrorCodes.Add(219, "Bei der Durchführung der qualifizierten Bestätigungsanfrage ist ein Fehler aufgetreten. Es wurde eine einfache Bestätigungsanfrage mit folgendem Ergebnis durchgeführt: Die angefragte USt-IdNr. ist gültig.");
                    _ErrorCodes.Add(220, "Bei der Anforderung der amtlichen Bestätigungsmitteilung ist ein Fehler aufgetreten. Sie werden kein Schreiben erhalten.");
                    _ErrorCodes.Add(221, "Die Anfragedaten enthalten nicht alle notwendigen Parameter oder einen ungültigen Datentyp. Weitere Informationen erhalten Sie bei den Hinweisen zum Schnittstelle - Aufruf.");
                    _ErrorCodes.Add(999, "Eine Bearbeitung Ihrer Anfrage ist zurzeit nicht möglich. Bitte versuchen Sie es später noch einmal.");
                    // int.TryParse in Response yields 0 when the code text is not numeric, so such
                    // replies map to this generic entry.
                    _ErrorCodes.Add(0, "Programmfehler!");
                }
                return _ErrorCodes;
            }
            set { _ErrorCodes = value; }
        }

        private Dictionary<char, string> _ErgParameter = new Dictionary<char, string>();
        public Dictionary<char, string> ErgParameter
        {
            get
            {
                // Filled lazily like ErrorCodes. The single uppercase letters are the keys that
                // ParameterMessage looks up.
                if (_ErgParameter.Count == 0)
                {
                    _ErgParameter.Add('A', "stimmt überein");
                    _ErgParameter.Add('B', "stimmt nicht überein");
                    _ErgParameter.Add('C', "nicht angefragt");
                    _ErgParameter.Add('D', "vom EU-Mitgliedsstaat nicht mitgeteilt");
                }
                return _ErgParameter;
            }
            set { _ErgParameter = value; }
        }

        /// <summary>
        /// Druck and the Erg_ properties hold text copied from the last reply. Callers may
        /// overwrite them, but each Response call clears and refills them.
        /// </summary>
        public string Druck
        {
            get { return _Druck; }
            set { _Druck = value; }
        }

        public string Erg_Str
        {
            get { return _Erg_Str; }
            set { _Erg_Str = value; }
        }

        public string Erg_PLZ
        {
            get { return _Erg_PLZ; }
            set { _Erg_PLZ = value; }
        }

        public string Erg_Ort
        {
            get { return _Erg_Ort; }
            set { _Erg_Ort = value; }
        }

        public string Erg_Name
        {
            get { return _Erg_Name; }
            set { _Erg_Name = value; }
        }

        /// <summary>
        /// Empty means the endpoint from the XmlRpcUrl attribute is used.
        /// </summary>
        private string _Url = string.Empty;
        public string Url
        {
            get { return _Url; }
            set { _Url = value; }
        }

        private string _Message = string.Empty;
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        private string _Erg_Name = string.Empty;
        private string _Erg_Ort = string.Empty;
        private string _Erg_PLZ = string.Empty;
        private string _Erg_Str = string.Empty;
        private string _Druck = string.Empty;


        /// <summary>
        /// Anfrage bei Evatr
        /// </summary>
        /// <param name="UstId_1">own ust id</param>
        /// <param name="UstId_2">check ust id</param>
        /// <param name="Firmenname">organisation name; may be empty string</param>
        /// <param name="Ort">organisation location; may be empty string</param>
        /// <param name="PLZ">postcode; may be empty string</param>
        /// <param name="Strasse">street; may be empty string</param>
        /// <param name="Druck">print response</param>
        /// <returns>result code</returns>        
        public int Response(string UstId_1, string UstId_2, string Firmenname, string Ort, string PLZ, string Strasse, bool Druck)
        {
            // Clearing first means that if the remote call or parsing throws, these fields stay
            // empty instead of keeping the previous call's values.
            _Message = string.Empty;
            _Erg_Name = string.Empty;
            _Erg_Ort = string.Empty;
            _Erg_PLZ = string.Empty;
            _Erg_Str = string.Empty;
            _Druck = string.Empty;

            int result = 0;
            // A new proxy is created for each call, so a change to Url takes effect on the next
            // Response.
            IEvatr Proxy = XmlRpcProxyGen.Create<IEvatr>();
            if (!string.IsNullOrEmpty(_Url))
            {
                Proxy.Url = _Url;
            }
            string resultXml = Proxy.EvatrRPC(UstId_1, UstId_2, Firmenname, Ort, PLZ, Strasse, Druck ? "ja" : "nein");

            System.Xml.XmlDocument resultDoc = new System.Xml.XmlDocument();
            // A null resolver stops LoadXml from fetching external resources referenced by the
            // reply, such as a DTD.
            resultDoc.XmlResolver = null;
            resultDoc.LoadXml(resultXml);
            // The reply is treated as a flat sequence of string elements in document order. The
            // indexes below pick values purely by position, so the reply's layout must match
            // exactly for the right fields to be read.
            System.Xml.XmlNodeList valueNodes = resultDoc.GetElementsByTagName("string");
            // If the text is not an integer, result becomes 0, which ErrorCodes maps to its
            // generic error text.
            int.TryParse(valueNodes[3].InnerXml, out result);

            DateTime.TryParse(valueNodes[23].InnerXml, out GueltigAb);
            DateTime.TryParse(valueNodes[25].InnerXml, out GueltigBis);

            // InnerText is used here instead of InnerXml, so escaped characters such as &amp; in
            // names or streets come back as plain characters.
            _Erg_Name = valueNodes[21].InnerText;
            _Erg_Ort = valueNodes[17].InnerText;
            _Erg_PLZ = valueNodes[9].InnerText;
            _Erg_Str = valueNodes[31].InnerText;
            _Druck = valueNodes[7].InnerText;

            // Codes missing from the table, for example 300, leave Message empty while the numeric
            // code is still returned to the caller.
            if (ErrorCodes.Keys.Contains(result))
            {
                // string.Format ignores extra arguments, so texts without placeholders pass
                // through unchanged. For 204 both dates appear in the current culture's short date
                // format, and a date that failed to parse prints as the earliest representable
                // date.
                _Message = string.Format(ErrorCodes[result], GueltigAb.ToShortDateString(), GueltigBis.ToShortDateString());
            }
            else
            {
                _Message = string.Empty;
            }
            return result;
        }



        /// <summary>
        /// Turns a one-letter result flag from the reply into its description, or returns an empty
        /// string if the letter is unknown.
        /// </summary>
        public string ParameterMessage(string parameter)
        {
            string result = string.Empty;
            char p = 'X';
            // char.TryParse only succeeds for a string of exactly one character. For null, "" or
            // "AB" it sets p to '\0', replacing the initial 'X'. That value is not a key, so the
            // method returns an empty string. Lowercase "a" also misses, because the keys are
            // uppercase.
            char.TryParse(parameter, out p);

            if (ErgParameter.Keys.Contains(p))
            {
                result = ErgParameter[p];
            }
            return result;
        }

    }
}
