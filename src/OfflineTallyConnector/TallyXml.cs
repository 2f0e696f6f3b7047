/*
 * Builds the XML envelopes sent to Tally's XML interface and reads its replies. Request builders
 * return strings that pass through CollectionRequest, Envelope and ImportRequest, which add the
 * header, static variables such as company and period, and any inline TDL definitions. Parsers
 * load a reply with Load, which gives null for blank or malformed text, and then return empty
 * lists or fallback messages instead of throwing. Normalisers reduce GSTINs, TANs and master names
 * to forms that callers compare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    // Requests to and responses from TallyPrime's XML interface.
    internal static partial class TallyXml
    {
        /// <summary>
        /// Indexed by the two-digit numeric prefix of a GSTIN in StateFromGstin. Entry 0 is empty,
        /// and some names appear at more than one index.
        /// </summary>
        private static readonly string[] GstStateNames =
        {
            "", "Jammu & Kashmir", "Himachal Pradesh", "Punjab", "Chandigarh", "Uttarakhand", "Haryana", "Delhi",
            "Rajasthan", "Uttar Pradesh", "Bihar", "Sikkim", "Arunachal Pradesh", "Nagaland", "Manipur", "Mizoram",
            "Tripura", "Meghalaya", "Assam", "West Bengal", "Jharkhand", "Odisha", "Chhattisgarh", "Madhya Pradesh",
            "Gujarat", "Dadra & Nagar Haveli and Daman & Diu", "Dadra & Nagar Haveli and Daman & Diu", "Maharashtra",
            "Andhra Pradesh", "Karnataka", "Goa", "Lakshadweep", "Kerala", "Tamil Nadu", "Puducherry",
            "Andaman & Nicobar Islands", "Telangana", "Andhra Pradesh", "Ladakh"
        };

        /// <summary>
        /// Lists companies through a TDL filter that keeps only the one whose name equals
        /// ##SVCurrentCompany. No company is passed, so the request sets no SVCURRENTCOMPANY.
        /// </summary>
        public static string CurrentCompanyRequest()
        {
            return CollectionRequest("JalnolixCurrentCompany", null, "<TYPE>Company</TYPE><FETCH>Name</FETCH><FILTERS>JalnolixIsCurrentCompany</FILTERS>",
                "<SYSTEM TYPE=\"Formulae\" NAME=\"JalnolixIsCurrentCompany\">$Name = ##SVCurrentCompany</SYSTEM>");
        }

        /// <summary>
        /// Same collection, with the comparison written through $$IsEqual and under a different
        /// collection and formula name.
        /// </summary>
        public static string CurrentCompanyCollectionRequest()
        {
            return CollectionRequest("JalnolixCurrentCompanyScoped", null, "<TYPE>Company</TYPE><FETCH>Name</FETCH><FILTERS>JalnolixIsScopedCompany</FILTERS>",
                "<SYSTEM TYPE=\"Formulae\" NAME=\"JalnolixIsScopedCompany\">$$IsEqual:$Name:##SVCurrentCompany</SYSTEM>");
        }

        /// <summary>
        /// Asks for List of Companies as a collection; CompanyListReportRequest asks for the same
        /// id as report data.
        /// </summary>
        public static string CompanyListRequest()
        {
            return Envelope("Collection", "List of Companies", null, string.Empty);
        }

        public static string CompanyListReportRequest()
        {
            return Envelope("Data", "List of Companies", null, string.Empty);
        }

        /// <summary>
        /// Calls $$LicenseInfo as a function, with the method name as its only parameter;
        /// ParseLicenseSerial reads the value back from RESULT.
        /// </summary>
        public static string LicenseSerialRequest(string methodName)
        {
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Function</TYPE><ID>$$LicenseInfo</ID></HEADER>" +
                "<BODY><DESC><FUNCPARAMLIST><PARAM>" + Escape(methodName) + "</PARAM></FUNCPARAMLIST></DESC></BODY></ENVELOPE>";
        }

        /// <summary>
        /// Inline report with one line of two fields whose XML tags both end in SERIALNUMBER, which
        /// is what ParseSerials looks for.
        /// </summary>
        public static string LicenseSerialReportRequest()
        {
            return Envelope("Data", "JalnolixLicenseReport", null,
                "<REPORT NAME=\"JalnolixLicenseReport\"><FORMS>JalnolixLicenseReport</FORMS></REPORT>" +
                "<FORM NAME=\"JalnolixLicenseReport\"><PARTS>JalnolixLicenseReport</PARTS></FORM>" +
                "<PART NAME=\"JalnolixLicenseReport\"><LINES>JalnolixLicenseReport</LINES></PART>" +
                "<LINE NAME=\"JalnolixLicenseReport\"><FIELDS>JalnolixSerialNumber,JalnolixRemoteSerialNumber</FIELDS></LINE>" +
                "<FIELD NAME=\"JalnolixSerialNumber\"><SET>$$LicenseInfo:SerialNumber</SET><XMLTAG>SERIALNUMBER</XMLTAG></FIELD>" +
                "<FIELD NAME=\"JalnolixRemoteSerialNumber\"><SET>$$LicenseInfo:RemoteSerialNumber</SET><XMLTAG>REMOTESERIALNUMBER</XMLTAG></FIELD>");
        }

        /// <summary>
        /// Adds a computed SerialNumber to each company, which ParseSerials also picks up.
        /// </summary>
        public static string SerialListRequest()
        {
            return CollectionRequest("JalnolixCompanySerials", null,
                "<TYPE>Company</TYPE><FETCH>Name</FETCH><COMPUTE>SerialNumber : $$LicenseInfo:SerialNumber</COMPUTE>", string.Empty);
        }

        public static string LedgerListRequest(string company)
        {
            return CollectionRequest("JalnolixLedgers", company, "<TYPE>Ledger</TYPE><FETCH>Name</FETCH>", string.Empty);
        }

        public static string AutoLedgerListRequest(string company)
        {
            return CollectionRequest("JalnolixAutoLedgers", company, "<TYPE>Ledger</TYPE><FETCH>Name, Parent, PartyGSTIN, GSTRegistrationType</FETCH>", string.Empty);
        }

        /// <summary>
        /// GSTINs are normalised, so an invalid one is stored as empty.
        /// </summary>
        public static List<AutoLedgerMaster> ParseAutoLedgers(string response)
        {
            List<AutoLedgerMaster> ledgers = new List<AutoLedgerMaster>();
            XmlDocument document = Load(response);
            if (document == null) return ledgers;
            foreach (XmlElement element in document.GetElementsByTagName("LEDGER"))
            {
                string name = NameOf(element);
                if (name.Length == 0) continue;
                ledgers.Add(new AutoLedgerMaster { name = name, parent = ChildText(element, "PARENT"), gstin = NormalizeGstin(ChildText(element, "PARTYGSTIN")), gstRegistrationType = ChildText(element, "GSTREGISTRATIONTYPE") });
            }
            return ledgers;
        }

        /// <summary>
        /// type is the element tag to collect; masters without a name are skipped.
        /// </summary>
        public static List<IntercompanyGroupMaster> ParseIntercompanyGroups(string response, string type)
        {
            List<IntercompanyGroupMaster> groups = new List<IntercompanyGroupMaster>();
            XmlDocument document = Load(response);
            if (document == null) return groups;
            foreach (XmlElement element in document.GetElementsByTagName(type))
            {
                string name = NameOf(element);
                if (name.Length > 0) groups.Add(new IntercompanyGroupMaster { name = name, parent = ChildText(element, "PARENT") });
            }
            return groups;
        }

        /// <summary>
        /// Matches tag names case-insensitively at any depth. The first spelling of each name is
        /// kept, and later names that differ only in case are dropped.
        /// </summary>
        public static List<string> ParseNames(string response, string tag)
        {
            List<string> names = new List<string>();
            XmlDocument document = Load(response);
            if (document == null) return names;
            foreach (XmlElement element in document.GetElementsByTagName("*"))
            {
                if (!string.Equals(element.LocalName, tag, StringComparison.OrdinalIgnoreCase)) continue;
                string name = NameOf(element);
                if (name.Length > 0 && !names.Exists(delegate(string item) { return string.Equals(item, name, StringComparison.OrdinalIgnoreCase); }))
                    names.Add(name);
            }
            return names;
        }

        public static List<string> ParseLicenseSerial(string response)
        {
            return SerialValues(response, delegate(string name) { return name == "RESULT"; });
        }

        public static List<string> ParseSerials(string response)
        {
            return SerialValues(response, delegate(string name) { return name.EndsWith("SERIALNUMBER", StringComparison.Ordinal); });
        }

        /// <summary>
        /// Each count sums every element with that tag, so a reply holding several results is
        /// totalled.
        /// </summary>
        public static ImportResult ParseImportResult(string response)
        {
            ImportResult result = new ImportResult();
            XmlDocument document = Load(response);
            if (document == null)
            {
                result.Message = "Tally returned an unreadable import response.";
                return result;
            }
            result.Created = Count(document, "CREATED");
            result.Altered = Count(document, "ALTERED");
            result.Deleted = Count(document, "DELETED");
            result.Errors = Count(document, "ERRORS");
            result.Exceptions = Count(document, "EXCEPTIONS");
            string error = ResponseErrorMessage(response);
            int changed = result.Created + result.Altered + result.Deleted;
            // Success needs no error text, no errors or exceptions, and at least one record
            // created, altered or deleted. For example, CREATED 2 with ERRORS 1 fails with the
            // message Tally reported 1 error(s) and 0 exception(s).
            result.Success = error.Length == 0 && result.Errors == 0 && result.Exceptions == 0 && changed > 0;
            if (error.Length > 0) result.Message = error;
            else if (result.Errors > 0 || result.Exceptions > 0) result.Message = "Tally reported " + result.Errors + " error(s) and " + result.Exceptions + " exception(s).";
            else if (changed == 0) result.Message = "Tally did not create or alter any record.";
            else result.Message = "Created " + result.Created + ", altered " + result.Altered + ", deleted " + result.Deleted + ".";
            return result;
        }

        /// <summary>
        /// Checked in order. First, any LINEERROR texts are joined with spaces. Next, a bare
        /// RESPONSE root with no child elements gives its own text as the message. Then a
        /// HEADER/STATUS of 0 reports the BODY/DATA text, or a generic rejection. An unreadable
        /// reply, or any other shape, gives an empty string, meaning no error.
        /// </summary>
        public static string ResponseErrorMessage(string response)
        {
            XmlDocument document = Load(response);
            if (document == null || document.DocumentElement == null) return string.Empty;
            List<string> errors = new List<string>();
            foreach (XmlElement element in document.GetElementsByTagName("LINEERROR"))
                if (element.InnerText.Trim().Length > 0) errors.Add(element.InnerText.Trim());
            if (errors.Count > 0) return string.Join(" ", errors.ToArray());
            XmlElement root = document.DocumentElement;
            if (root.LocalName == "RESPONSE" && root.SelectSingleNode("*") == null) return root.InnerText.Trim();
            XmlNode status = root.SelectSingleNode("HEADER/STATUS");
            if (status != null && status.InnerText.Trim() == "0")
            {
                XmlNode data = root.SelectSingleNode("BODY/DATA");
                string text = data == null ? string.Empty : data.InnerText.Trim();
                return text.Length > 0 ? text : "Tally rejected the request.";
            }
            return string.Empty;
        }

        /// <summary>
        /// True when the error text names SVCurrentCompany in any case; null or empty gives false.
        /// </summary>
        public static bool IsCurrentCompanyScopeRejected(string error)
        {
            return !string.IsNullOrEmpty(error) && error.IndexOf("SVCurrentCompany", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string WithoutCurrentCompanyScope(string xml)
        {
            // Removes every SVCURRENTCOMPANY element, self-closing or with content, in any case,
            // so the same request can be sent with no company variable. Singleline lets the
            // content span lines, and the lazy match stops at the first closing tag.
            return Regex.Replace(xml ?? string.Empty, @"<SVCURRENTCOMPANY\b[^>]*?(/>|>.*?</SVCURRENTCOMPANY\s*>)", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public static string NormalizeGstin(string value)
        {
            // Upper-cases the value and drops everything but letters and digits, then requires two
            // digits followed by 13 letters or digits. 27 abcde1234f1z5 becomes 27ABCDE1234F1Z5;
            // any other length gives empty.
            string clean = Regex.Replace((value ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9]", string.Empty);
            return Regex.IsMatch(clean, "^[0-9]{2}[A-Z0-9]{13}$") ? clean : string.Empty;
        }

        public static string StateFromGstin(string gstin)
        {
            string clean = NormalizeGstin(gstin);
            if (clean.Length == 0) return string.Empty;
            // The pattern above guarantees two leading digits, so int.Parse cannot fail. Codes
            // past the end of GstStateNames give empty.
            int code = int.Parse(clean.Substring(0, 2), CultureInfo.InvariantCulture);
            return code < GstStateNames.Length ? GstStateNames[code] : string.Empty;
        }

        public static string NormalizeTan(string value)
        {
            // Whitespace and hyphens are removed first, and the pattern is not anchored, so a TAN
            // inside longer text is found: TAN: abcd-12345e gives ABCD12345E. Only the first match
            // counts.
            Match match = Regex.Match(Regex.Replace((value ?? string.Empty).ToUpperInvariant(), @"[\s-]", string.Empty), "[A-Z]{4}[0-9]{5}[A-Z]");
            return match.Success ? match.Value : string.Empty;
        }

        public static string MasterNameMatchKey(string value)
        {
            // Keeps only letters and digits, upper-cased, so A.B. Traders & Co and AB TRADERS CO
            // share the key ABTRADERSCO.
            StringBuilder key = new StringBuilder();
            foreach (char character in value ?? string.Empty)
                if (char.IsLetterOrDigit(character)) key.Append(char.ToUpperInvariant(character));
            return key.ToString();
        }

        private static string CollectionRequest(string name, string company, string body, string extraTdl, string fromDate = null, string toDate = null)
        {
            // The collection name is escaped as an attribute, but body and extraTdl are inserted
            // as given, so they must already be well-formed XML.
            return Envelope("Collection", name, company, "<COLLECTION NAME=\"" + Escape(name) + "\" ISMODIFY=\"No\">" + body + "</COLLECTION>" + extraTdl, fromDate, toDate);
        }

        // Dates are yyyymmdd; a collection of vouchers is narrowed to that period.
        private static string Envelope(string type, string id, string company, string tdl, string fromDate = null, string toDate = null)
        {
            // Company and period variables are written only when non-blank. The TDL block is added
            // only when tdl is non-empty, and tdl must not be null.
            StringBuilder xml = new StringBuilder();
            xml.Append("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>").Append(type)
                .Append("</TYPE><ID>").Append(Escape(id)).Append("</ID></HEADER><BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>");
            if (!string.IsNullOrWhiteSpace(company)) xml.Append("<SVCURRENTCOMPANY>").Append(Escape(company.Trim())).Append("</SVCURRENTCOMPANY>");
            if (!string.IsNullOrWhiteSpace(fromDate)) xml.Append("<SVFROMDATE>").Append(Escape(fromDate)).Append("</SVFROMDATE>");
            if (!string.IsNullOrWhiteSpace(toDate)) xml.Append("<SVTODATE>").Append(Escape(toDate)).Append("</SVTODATE>");
            xml.Append("</STATICVARIABLES>");
            if (tdl.Length > 0) xml.Append("<TDL><TDLMESSAGE>").Append(tdl).Append("</TDLMESSAGE></TDL>");
            return xml.Append("</DESC></BODY></ENVELOPE>").ToString();
        }

        // An import of TALLYMESSAGE elements into the company (masters: "All Masters", vouchers: "Vouchers").
        private static string ImportRequest(string id, string company, string messages)
        {
            // SVCURRENTCOMPANY is always written here, empty when company is null, and messages
            // are inserted unescaped.
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Import</TALLYREQUEST><TYPE>Data</TYPE><ID>" + Escape(id) + "</ID></HEADER>" +
                "<BODY><DESC><STATICVARIABLES><SVCURRENTCOMPANY>" + Escape((company ?? string.Empty).Trim()) + "</SVCURRENTCOMPANY></STATICVARIABLES></DESC>" +
                "<DATA>" + messages + "</DATA></BODY></ENVELOPE>";
        }

        // An amount or quantity as Tally writes it ("-1,180.00", " 20 Nos"); 0 when there is none.
        private static decimal Amount(string value)
        {
            // Commas are removed first. Only the first signed number found is used, so trailing
            // units are ignored, and text without digits gives 0.
            Match number = Regex.Match((value ?? string.Empty).Replace(",", string.Empty), @"-?[0-9]+(\.[0-9]+)?");
            return number.Success ? decimal.Parse(number.Value, NumberStyles.Number, CultureInfo.InvariantCulture) : 0m;
        }

        // A master's name: its NAME attribute, else its first NAME element.
        private static string NameOf(XmlElement element)
        {
            // A whitespace-only attribute counts as missing.
            string name = element.GetAttribute("NAME");
            return (string.IsNullOrWhiteSpace(name) ? ChildText(element, "NAME") : name).Trim();
        }

        private static string ChildText(XmlElement element, string tag)
        {
            // GetElementsByTagName searches all descendants in document order, so the first match
            // may be nested rather than a direct child.
            XmlNodeList children = element.GetElementsByTagName(tag);
            return children.Count == 0 ? string.Empty : children[0].InnerText.Trim();
        }

        private static string Escape(string value)
        {
            // & is replaced first so the entities added by later replacements are not escaped
            // again; null gives empty.
            return (value ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        // Tally writes control characters as character references that strict XML rejects.
        private static XmlDocument Load(string xml)
        {
            // Blank input and malformed XML both give null, which each parser treats as an empty
            // reply.
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                // DTDs are ignored and no resolver is set, so nothing external is fetched while
                // loading.
                XmlReaderSettings settings = new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) document.Load(reader);
                return document;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static int Count(XmlDocument document, string tag)
        {
            // Non-integer texts are skipped; two CREATED tags holding 1 and 2 give 3.
            int total = 0, value;
            foreach (XmlElement element in document.GetElementsByTagName(tag))
                if (int.TryParse(element.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) total += value;
            return total;
        }

        /// <summary>
        /// The predicate sees the tag upper-cased. A value counts only if it has a digit from 1 to
        /// 9, so blank values and values without a nonzero digit are dropped. Exact duplicates are
        /// kept once.
        /// </summary>
        private static List<string> SerialValues(string response, Predicate<string> isSerialTag)
        {
            List<string> serials = new List<string>();
            XmlDocument document = Load(response);
            if (document == null) return serials;
            foreach (XmlElement element in document.GetElementsByTagName("*"))
            {
                string serial = element.InnerText.Trim();
                if (isSerialTag(element.LocalName.ToUpperInvariant()) && Regex.IsMatch(serial, "[1-9]") && !serials.Contains(serial))
                    serials.Add(serial);
            }
            return serials;
        }
    }
}
