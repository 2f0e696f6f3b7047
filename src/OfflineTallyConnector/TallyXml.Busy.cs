/*
 * Builds Tally requests that list a company's existing masters and voucher references, parses the
 * reference list into a set, and builds an import that creates a "Nos" unit. The reference set
 * lets a caller check by reference, ignoring case, which vouchers are already in Tally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace OfflineTallyConnector
{
    // BUSY: the masters and BUSY vouchers already in Tally, and the fallback unit.
    internal static partial class TallyXml
    {
        public static string BusyMasterListRequest(string company, string tallyType, string collectionName)
        {
            return CollectionRequest(collectionName, company, "<TYPE>" + Escape(tallyType) + "</TYPE><FETCH>Name</FETCH>", string.Empty);
        }

        // The vouchers of the BUSY financial year that starts on 1 April of the year.
        public static string BusyVoucherReferenceRequest(string company, int year)
        {
            // Year n gives n0401 to (n+1)0331, passed as the from and to dates of the collection.
            return CollectionRequest("JalnolixBusyVoucherReferences", company, "<TYPE>Voucher</TYPE><FETCH>Reference</FETCH>", string.Empty,
                year.ToString(CultureInfo.InvariantCulture) + "0401", (year + 1).ToString(CultureInfo.InvariantCulture) + "0331");
        }

        public static HashSet<string> ParseBusyVoucherReferences(string response)
        {
            // An error in the response throws instead of returning an empty set, which would read
            // as nothing posted.
            string error = ResponseErrorMessage(response);
            if (error.Length > 0) throw new InvalidDataException("Tally could not list the posted vouchers: " + error);
            HashSet<string> references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            XmlDocument document = Load(response);
            if (document == null) return references;
            // Blank references are skipped and the rest are trimmed, so copies that differ only by
            // surrounding spaces or case collapse into one entry.
            foreach (XmlElement element in document.GetElementsByTagName("REFERENCE"))
                if (element.InnerText.Trim().Length > 0) references.Add(element.InnerText.Trim());
            return references;
        }

        public static string BuildBusyNosUnitImport(string company)
        {
            return ImportRequest("All Masters", company,
                "<TALLYMESSAGE><UNIT NAME=\"Nos\" ACTION=\"Create\"><NAME>Nos</NAME><ORIGINALNAME>Numbers</ORIGINALNAME><ISSIMPLEUNIT>Yes</ISSIMPLEUNIT><DECIMALPLACES>0</DECIMALPLACES></UNIT></TALLYMESSAGE>");
        }
    }
}
