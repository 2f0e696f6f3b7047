/*
 * Builds the Tally XML for the 26AS features and parses what Tally sends back. Export requests go
 * through CollectionRequest and imports through ImportRequest, shared with the rest of TallyXml.
 * The two journal builders share AppendJournal, which writes a two-entry Journal voucher per
 * transaction, and every optional value goes through AppendElement. Parsing uses Load, NameOf,
 * ChildText and Amount, and an unreadable response yields an empty list instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace OfflineTallyConnector
{
    // 26AS: TDS deductor ledgers, party ledger creation, TDS and commission vouchers.
    internal static partial class TallyXml
    {
        /// <summary>
        /// Ledger collection for one company. Description is fetched because Compare26As reads each
        /// party's TAN from it.
        /// </summary>
        public static string TdsDeductorLedgerRequest(string company)
        {
            return CollectionRequest("JalnolixTdsDeductors", company, "<TYPE>Ledger</TYPE><FETCH>Name, Parent, Description, IsTDSDeductable</FETCH>", string.Empty);
        }

        /// <summary>
        /// Skips ledgers without a name; an unreadable response gives an empty list.
        /// </summary>
        public static List<TdsDeductorLedger> ParseTdsDeductorLedgers(string response)
        {
            List<TdsDeductorLedger> ledgers = new List<TdsDeductorLedger>();
            XmlDocument document = Load(response);
            if (document == null) return ledgers;
            foreach (XmlElement element in document.GetElementsByTagName("LEDGER"))
            {
                string name = NameOf(element);
                if (name.Length == 0) continue;
                // Records whether the flag was present at all, so a ledger with no flag can be
                // told apart from one marked No. isTdsDeductable is true only for a
                // case-insensitive Yes.
                bool hasFlag = element.GetElementsByTagName("ISTDSDEDUCTABLE").Count > 0;
                ledgers.Add(new TdsDeductorLedger
                {
                    name = name,
                    description = ChildText(element, "DESCRIPTION"),
                    hasTdsDeductableFlag = hasFlag,
                    isTdsDeductable = hasFlag && string.Equals(ChildText(element, "ISTDSDEDUCTABLE"), "Yes", StringComparison.OrdinalIgnoreCase)
                });
            }
            return ledgers;
        }

        /// <summary>
        /// Writes one Create message per ledger, all in a single All Masters import for the
        /// company. Name and parent are always written, even when blank, and bill-wise tracking is
        /// always on; the other fields appear only when non-blank.
        /// </summary>
        public static string BuildSupplierLedgerImport(string company, List<SupplierLedger> ledgers)
        {
            StringBuilder messages = new StringBuilder();
            foreach (SupplierLedger ledger in ledgers)
            {
                messages.Append("<TALLYMESSAGE><LEDGER NAME=\"").Append(Escape(ledger.name)).Append("\" ACTION=\"Create\"><NAME.LIST><NAME>").Append(Escape(ledger.name))
                    .Append("</NAME></NAME.LIST><PARENT>").Append(Escape(ledger.group)).Append("</PARENT><ISBILLWISEON>Yes</ISBILLWISEON>");
                AppendElement(messages, "DESCRIPTION", ledger.description);
                AppendElement(messages, "COUNTRYOFRESIDENCE", ledger.country);
                AppendElement(messages, "LEDSTATENAME", ledger.state);
                AppendElement(messages, "GSTREGISTRATIONTYPE", ledger.gstRegistrationType);
                AppendElement(messages, "PARTYGSTIN", ledger.gstin);
                AppendElement(messages, "PINCODE", ledger.pincode);
                if (ledger.isTdsDeductable) messages.Append("<ISTDSDEDUCTABLE>Yes</ISTDSDEDUCTABLE>");
                // The four parts are joined only to test whether any is non-blank. Inside the list
                // each blank part is skipped, so a ledger with only a city gets a single ADDRESS
                // line.
                if (!string.IsNullOrWhiteSpace(ledger.address1 + ledger.address2 + ledger.address3 + ledger.city))
                {
                    messages.Append("<ADDRESS.LIST>");
                    foreach (string line in new[] { ledger.address1, ledger.address2, ledger.address3, ledger.city }) AppendElement(messages, "ADDRESS", line);
                    messages.Append("</ADDRESS.LIST>");
                }
                messages.Append("</LEDGER></TALLYMESSAGE>");
            }
            return ImportRequest("All Masters", company, messages.ToString());
        }

        // Each credit: its TDS amount debited to its TDS ledger (the row's, else the request's),
        // credited to its party ledger.
        public static string Form26AsTdsVoucherImport(Form26AsPostRequest input)
        {
            // The loop index goes into error messages as a 1-based number, so the second
            // transaction is reported as 26AS transaction 2.
            StringBuilder messages = new StringBuilder();
            for (int index = 0; index < input.transactions.Count; index++)
            {
                Form26AsTransaction transaction = input.transactions[index];
                string tdsLedger = !string.IsNullOrWhiteSpace(transaction.tdsLedger) ? transaction.tdsLedger.Trim() : (input.tdsLedger ?? string.Empty).Trim();
                if (tdsLedger.Length == 0) throw new InvalidDataException("26AS transaction " + (index + 1) + " has no TDS ledger.");
                // A row with no narration and section 194C gets the narration 26AS TDS credit |
                // Section 194C. A row's own narration also gets the section appended.
                string narration = string.IsNullOrWhiteSpace(transaction.narration) ? "26AS TDS credit" : transaction.narration.Trim();
                if (!string.IsNullOrWhiteSpace(transaction.section)) narration += " | Section " + transaction.section.Trim();
                AppendJournal(messages, transaction, index, tdsLedger, transaction.partyLedger, narration);
            }
            return ImportRequest("Vouchers", input.company, messages.ToString());
        }

        // Each transaction's amount debited to its party ledger and credited to the commission ledger.
        public static string Form26AsCommissionJvImport(Form26AsJvPostRequest input)
        {
            StringBuilder messages = new StringBuilder();
            for (int index = 0; index < input.transactions.Count; index++)
            {
                Form26AsTransaction transaction = input.transactions[index];
                // The party ledger name is preferred; the 26AS party name is used when none is
                // set.
                string party = !string.IsNullOrWhiteSpace(transaction.partyLedger) ? transaction.partyLedger : transaction.partyName;
                // The section is added only to the default narration. A row with its own narration
                // keeps it unchanged, while a blank one with section 194H becomes 26AS commission
                // u/s 194H.
                string narration = string.IsNullOrWhiteSpace(transaction.narration) ? "26AS commission" + (string.IsNullOrWhiteSpace(transaction.section) ? string.Empty : " u/s " + transaction.section.Trim()) : transaction.narration.Trim();
                AppendJournal(messages, transaction, index, party, input.commissionLedger, narration);
            }
            return ImportRequest("Vouchers", input.company, messages.ToString());
        }

        /// <summary>
        /// Vouchers of the company in the given period; the bounds are passed through unchanged as
        /// SVFROMDATE and SVTODATE.
        /// </summary>
        public static string TdsVoucherRequest(string company, string fromDate, string toDate)
        {
            return CollectionRequest("JalnolixTdsVouchers", company, "<TYPE>Voucher</TYPE><FETCH>Date, VoucherNumber, VoucherTypeName, AllLedgerEntries</FETCH>", string.Empty, fromDate, toDate);
        }

        public static List<TdsVoucher> ParseTdsVouchers(string response, string company)
        {
            List<TdsVoucher> vouchers = new List<TdsVoucher>();
            XmlDocument document = Load(response);
            if (document == null) return vouchers;
            foreach (XmlElement element in document.GetElementsByTagName("VOUCHER"))
            {
                DateTime date;
                // A missing or malformed DATE leaves date at DateTime.MinValue instead of failing
                // the parse.
                DateTime.TryParseExact(ChildText(element, "DATE"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                TdsVoucher voucher = new TdsVoucher { company = company, date = date, voucherNumber = ChildText(element, "VOUCHERNUMBER"), entries = new List<TdsVoucherEntry>() };
                // Only direct children named ALLLEDGERENTRIES.LIST or LEDGERENTRIES.LIST become
                // entries, and their amounts keep Tally's sign.
                foreach (XmlNode node in element.ChildNodes)
                {
                    XmlElement entry = node as XmlElement;
                    if (entry == null || (entry.LocalName != "ALLLEDGERENTRIES.LIST" && entry.LocalName != "LEDGERENTRIES.LIST")) continue;
                    voucher.entries.Add(new TdsVoucherEntry { ledgerName = ChildText(entry, "LEDGERNAME"), amount = Amount(ChildText(entry, "AMOUNT")) });
                }
                vouchers.Add(voucher);
            }
            return vouchers;
        }

        /// <summary>
        /// Appends one Journal voucher with two entries carrying the transaction's amount.
        /// </summary>
        private static void AppendJournal(StringBuilder messages, Form26AsTransaction transaction, int index, string debitLedger, string creditLedger, string narration)
        {
            // The normalised date must reduce to exactly eight digits once dashes are removed.
            // Anything else throws, naming the 1-based row.
            string date = TallyOdbcClient.NormalizeTallyDate(transaction.date).Replace("-", string.Empty);
            if (date.Length != 8) throw new InvalidDataException("26AS transaction " + (index + 1) + " has an invalid date.");
            // Two decimals in invariant culture, so 1500 becomes 1500.00 whatever the machine's
            // locale.
            string amount = transaction.amount.ToString("0.00", CultureInfo.InvariantCulture);
            messages.Append("<TALLYMESSAGE><VOUCHER VCHTYPE=\"Journal\" ACTION=\"Create\"><DATE>").Append(date).Append("</DATE><VOUCHERTYPENAME>Journal</VOUCHERTYPENAME>");
            AppendElement(messages, "REFERENCE", transaction.reference);
            AppendElement(messages, "NARRATION", narration);
            // The debit side is deemed positive and carries the negated amount, and the credit
            // side carries the plain amount. For 1500 the entries read -1500.00 and 1500.00 and
            // sum to zero. Ledger names are trimmed and escaped, and a null name is written as an
            // empty LEDGERNAME.
            messages.Append("<ALLLEDGERENTRIES.LIST><LEDGERNAME>").Append(Escape((debitLedger ?? string.Empty).Trim())).Append("</LEDGERNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><AMOUNT>-").Append(amount).Append("</AMOUNT></ALLLEDGERENTRIES.LIST>")
                .Append("<ALLLEDGERENTRIES.LIST><LEDGERNAME>").Append(Escape((creditLedger ?? string.Empty).Trim())).Append("</LEDGERNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><AMOUNT>").Append(amount).Append("</AMOUNT></ALLLEDGERENTRIES.LIST>")
                .Append("</VOUCHER></TALLYMESSAGE>");
        }

        /// <summary>
        /// Null or blank values write nothing, so no empty tag appears; other values are trimmed
        /// and escaped.
        /// </summary>
        private static void AppendElement(StringBuilder xml, string tag, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) xml.Append('<').Append(tag).Append('>').Append(Escape(value.Trim())).Append("</").Append(tag).Append('>');
        }
    }
}
