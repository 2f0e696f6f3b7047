/*
 * Reads company names, ledger names, serial numbers and a purchase voucher collection over local
 * ODBC, and maps summary rows into purchase and GST voucher row models. Each query method tries a
 * list of DSN names in turn and keeps the last exception. It throws an InvalidOperationException
 * wrapping that exception only after every DSN has been tried. ToPurchaseRows and ToGstVoucherRows
 * filter rows to a period through DateInPeriod and NormalizeTallyDate, take absolute tax amounts,
 * fill a missing total tax from its parts and round to two decimals. The GST mapper also derives a
 * transaction type and a return sign from the nature and voucher type text.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace OfflineTallyConnector
{
    internal static class TallyOdbcClient
    {
        /// <summary>
        /// Within each DSN that opens, the queries run in order on one connection, and the first
        /// query that yields at least one usable serial wins. A failing query only records its
        /// error, and the next query is tried on the same connection.
        /// </summary>
        public static List<string> QuerySerials(int port)
        {
            // Port-specific DSN names come before the generic ones, and the 64-bit name before the
            // other in each pair.
            string[] dsns = { "TallyODBC64_" + port, "TallyODBC_" + port, "TallyODBC64", "TallyODBC" };
            string[] queries =
            {
                "SELECT $SerialNumber FROM Company",
                "SELECT SerialNumber FROM Company",
                "SELECT $LicenseNumber FROM Company",
                "SELECT LicenseNumber FROM Company",
                "SELECT $TallySerialNumber FROM Company",
                "SELECT TallySerialNumber FROM Company",
                "SELECT $TallySerialNo FROM Company",
                "SELECT TallySerialNo FROM Company",
                "SELECT $SerialNo FROM Company",
                "SELECT SerialNo FROM Company",
                "SELECT $RemoteSerialNumber FROM Company",
                "SELECT RemoteSerialNumber FROM Company",
                "SELECT $AdminSerialNumber FROM Company",
                "SELECT AdminSerialNumber FROM Company",
                "SELECT $SerialNumber FROM Companies",
                "SELECT SerialNumber FROM Companies",
                "SELECT $LicenseNumber FROM Companies",
                "SELECT LicenseNumber FROM Companies"
            };
            Exception lastError = null;
            foreach (string dsn in dsns)
            {
                try
                {
                    // The 2-second connect timeout and 1-second command timeout bound the cost of
                    // up to 4 × 18 attempts.
                    using (OdbcConnection connection = new OdbcConnection("DSN=" + dsn + ";Connection Timeout=2;"))
                    {
                        connection.Open();
                        foreach (string sql in queries)
                        {
                            try
                            {
                                List<string> serials = new List<string>();
                                using (OdbcCommand command = connection.CreateCommand())
                                {
                                    command.CommandText = sql;
                                    command.CommandTimeout = 1;
                                    using (OdbcDataReader reader = command.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            string serial = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture).Trim();
                                            // A value needs a nonzero digit to count, so "0" or a
                                            // purely alphabetic value is ignored. Duplicates are
                                            // dropped case-insensitively while the first-seen
                                            // order is kept.
                                            if (serial.Length > 0 &&
                                                System.Text.RegularExpressions.Regex.IsMatch(serial, "[1-9]"))
                                            {
                                                bool exists = false;
                                                foreach (string current in serials)
                                                {
                                                    if (string.Equals(current, serial, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        exists = true;
                                                        break;
                                                    }
                                                }
                                                if (!exists) serials.Add(serial);
                                            }
                                        }
                                    }
                                }
                                // A query that returns rows but no usable serial falls through to
                                // the next query rather than ending the search.
                                if (serials.Count > 0) return serials;
                            }
                            catch (Exception error)
                            {
                                lastError = error;
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    lastError = error;
                }
            }
            // The inner exception is the last failure. It is null when every attempt ran without
            // error but found no usable serial.
            throw new InvalidOperationException("Tally serial number was not available through local ODBC.", lastError);
        }

        public static List<string> QueryNames(int port, string table)
        {
            // Only these two names are accepted because the table name is concatenated into the
            // SQL text.
            if (table != "Company" && table != "Ledger")
                throw new InvalidDataException("Unsupported Tally ODBC table.");
            string[] dsns = { "TallyODBC64_" + port, "TallyODBC_" + port };
            Exception lastError = null;
            foreach (string dsn in dsns)
            {
                try
                {
                    List<string> names = new List<string>();
                    using (OdbcConnection connection = new OdbcConnection("DSN=" + dsn + ";"))
                    {
                        connection.Open();
                        using (OdbcCommand command = connection.CreateCommand())
                        {
                            command.CommandText = "SELECT $Name FROM " + table;
                            command.CommandTimeout = 10;
                            using (OdbcDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string name = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture).Trim();
                                    // Duplicates are removed with exact, case-sensitive matching,
                                    // and the list is then sorted case-insensitively in the
                                    // current culture. An exception partway through discards the
                                    // partial list and moves on to the next DSN.
                                    if (name.Length > 0 && !names.Contains(name)) names.Add(name);
                                }
                            }
                        }
                    }
                    names.Sort(StringComparer.CurrentCultureIgnoreCase);
                    return names;
                }
                catch (Exception error)
                {
                    lastError = error;
                }
            }
            throw new InvalidOperationException("Tally ODBC DSN was not available for port " + port + ".", lastError);
        }

        public static List<TallyPurchaseRow> QueryPurchaseCollection(int port)
        {
            string[] dsns = { "TallyODBC64_" + port, "TallyODBC_" + port };
            // The column order here fixes the reader indexes used below: 0 is GSTIN, 1 the invoice
            // number, 2 the invoice date, and so on through 15, the voucher type.
            const string sql = "SELECT $GSTNumbers, $InvoiceNumber, $InvoiceDate, $MyDefPartyName, " +
                "$CGSTAmt, $SGSTAmt, $IGSTAmt, $CessAmt, $TotalTaxAmt, $InvoiceValue, $MasterIds, " +
                "$VoucherNumber, $Reference, $ReferenceDate, $Date, $VchTypes FROM PRGPurTSG_VchCollection";
            Exception lastError = null;
            foreach (string dsn in dsns)
            {
                try
                {
                    List<TallyPurchaseRow> rows = new List<TallyPurchaseRow>();
                    using (OdbcConnection connection = new OdbcConnection("DSN=" + dsn + ";Connection Timeout=5;"))
                    {
                        connection.Open();
                        using (OdbcCommand command = connection.CreateCommand())
                        {
                            command.CommandText = sql;
                            command.CommandTimeout = 60;
                            using (OdbcDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string reference = Text(reader, 12);
                                    string voucherNumber = Text(reader, 11);
                                    // Column 14 goes to date unchanged; DateText formats DateTime
                                    // values but passes text through without normalizing it.
                                    string originalDate = DateText(reader, 14);
                                    string referenceDate = DateText(reader, 13);
                                    // The invoice date is the reference date (13), falling back to
                                    // the invoice date column (2). The same value fills
                                    // invoiceDate, supplierInvoiceDate and referenceDate.
                                    if (referenceDate.Length == 0) referenceDate = DateText(reader, 2);
                                    // The invoice number is chosen in this order: Reference (12),
                                    // then InvoiceNumber (1), then VoucherNumber (11).
                                    string invoiceNumber = reference.Length > 0 ? reference : Text(reader, 1);
                                    if (invoiceNumber.Length == 0) invoiceNumber = voucherNumber;
                                    TallyPurchaseRow row = new TallyPurchaseRow
                                    {
                                        gstin = Text(reader, 0),
                                        invoiceNumber = invoiceNumber,
                                        invoiceDate = referenceDate,
                                        supplierInvoiceDate = referenceDate,
                                        partyName = Text(reader, 3),
                                        cgst = Math.Abs(Amount(reader, 4)),
                                        sgst = Math.Abs(Amount(reader, 5)),
                                        igst = Math.Abs(Amount(reader, 6)),
                                        cess = Math.Abs(Amount(reader, 7)),
                                        totalTax = Math.Abs(Amount(reader, 8)),
                                        invoiceValue = Math.Abs(Amount(reader, 9)),
                                        masterId = Text(reader, 10),
                                        voucherNumber = voucherNumber,
                                        reference = reference,
                                        referenceDate = referenceDate,
                                        date = originalDate,
                                        voucherType = Text(reader, 15)
                                    };
                                    // When the total tax column is zero it is rebuilt from its
                                    // parts. For example, CGST 90 + SGST 90 gives 180.
                                    if (row.totalTax == 0) row.totalTax = row.cgst + row.sgst + row.igst + row.cess;
                                    // A row whose chosen invoice number is still blank is dropped.
                                    // No date filtering happens here.
                                    if (!string.IsNullOrWhiteSpace(row.invoiceNumber)) rows.Add(row);
                                }
                            }
                        }
                    }
                    return rows;
                }
                catch (Exception error)
                {
                    lastError = error;
                }
            }
            throw new InvalidOperationException("TDL collection PRGPurTSG_VchCollection was not available through Tally ODBC.", lastError);
        }

        private static void VerifyCompany(OdbcConnection connection, string requestedCompany)
        {
            // Names are compared by letters and digits only, in upper case, so "A.B. Traders" and
            // "AB TRADERS" match. A blank selection fails before any query runs.
            string requested = NormalizeIdentity(requestedCompany);
            if (requested.Length == 0) throw new InvalidDataException("Select a Tally company.");
            bool matched = false;
            using (OdbcCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT $Name FROM Company";
                command.CommandTimeout = 10;
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    // One matching row from the company list is enough; all rows are still read.
                    while (reader.Read())
                        if (NormalizeIdentity(Text(reader, 0)) == requested) matched = true;
                }
            }
            // The message tells the caller that the XML route applies whenever this check fails.
            if (!matched) throw new InvalidOperationException("Tally ODBC is not scoped to the selected company. XML fallback will be used.");
        }

        private static string NormalizeIdentity(string value)
        {
            StringBuilder output = new StringBuilder();
            foreach (char character in value ?? string.Empty)
                if (char.IsLetterOrDigit(character)) output.Append(Char.ToUpperInvariant(character));
            return output.ToString();
        }

        internal static List<TallyPurchaseRow> ToPurchaseRows(
            List<OdbcGstSummaryRow> source,
            string fromDate,
            string toDate)
        {
            List<TallyPurchaseRow> rows = new List<TallyPurchaseRow>();
            foreach (OdbcGstSummaryRow row in source ?? new List<OdbcGstSummaryRow>())
            {
                string date;
                // fromDate and toDate must be yyyyMMdd strings. A row whose date cannot be parsed,
                // or falls outside the inclusive range, is skipped.
                if (!DateInPeriod(row.date, fromDate, toDate, out date)) continue;
                string reference = (row.reference ?? string.Empty).Trim(),
                       referenceDate = NormalizeTallyDate(row.referenceDate);
                // A purchase voucher without a supplier Reference number is skipped; it would
                // otherwise create blank invoice rows.
                if (reference.Length == 0) continue;
                // Amounts are made absolute, so a negative source amount is stored as positive.
                decimal cgst = Math.Abs(row.cgst), sgst = Math.Abs(row.sgst), igst = Math.Abs(row.igst), cess = Math.Abs(row.cess), totalTax = Math.Abs(row.totalTax);
                // A zero total tax is rebuilt from CGST, SGST, IGST and cess before rounding.
                if (totalTax == 0) totalTax = cgst + sgst + igst + cess;
                rows.Add(new TallyPurchaseRow
                {
                    gstin = (row.gstin ?? string.Empty).Trim(),
                    invoiceNumber = reference,
                    invoiceDate = referenceDate,
                    supplierInvoiceDate = referenceDate,
                    partyName = (row.partyName ?? string.Empty).Trim(),
                    masterId = (row.masterId ?? string.Empty).Trim(),
                    voucherNumber = (row.voucherNumber ?? string.Empty).Trim(),
                    reference = reference,
                    referenceDate = referenceDate,
                    date = date,
                    voucherType = (row.voucherType ?? string.Empty).Trim(),
                    cgst = decimal.Round(cgst, 2),
                    sgst = decimal.Round(sgst, 2),
                    igst = decimal.Round(igst, 2),
                    cess = decimal.Round(cess, 2),
                    totalTax = decimal.Round(totalTax, 2),
                    invoiceValue = decimal.Round(Math.Abs(row.invoiceValue), 2)
                });
            }
            return rows;
        }

        internal static List<TallyGstVoucherRow> ToGstVoucherRows(
            List<OdbcGstSummaryRow> source,
            string fallbackTransactionType,
            string fromDate,
            string toDate)
        {
            List<TallyGstVoucherRow> rows = new List<TallyGstVoucherRow>();
            foreach (OdbcGstSummaryRow item in source ?? new List<OdbcGstSummaryRow>())
            {
                string date;
                if (!DateInPeriod(item.date, fromDate, toDate, out date)) continue;
                // The invoice number is Reference when present, otherwise the voucher number. Rows
                // with neither are skipped.
                string voucherNumber = (item.voucherNumber ?? string.Empty).Trim(),
                    reference = (item.reference ?? string.Empty).Trim(),
                    invoiceNumber = reference.Length > 0 ? reference : voucherNumber;
                if (invoiceNumber.Length == 0) continue;
                string transactionType = SummaryTransactionType(item, fallbackTransactionType);
                // Returns and notes are kept as positive amounts. Only the net fields carry the
                // sign, so a sales credit note worth 1180 stores invoiceValue 1180 and
                // netInvoiceValue -1180.
                decimal sign = IsSummaryReturn(item, transactionType) ? -1m : 1m;
                decimal cgst = Math.Abs(item.cgst), sgst = Math.Abs(item.sgst), igst = Math.Abs(item.igst),
                    cess = Math.Abs(item.cess), totalTax = Math.Abs(item.totalTax);
                if (totalTax == 0) totalTax = cgst + sgst + igst + cess;
                decimal taxable = Math.Abs(item.taxableValue), invoiceValue = Math.Abs(item.invoiceValue);
                // A missing invoice value is rebuilt as taxable value plus tax. For example, 1000
                // + 180 = 1180.
                if (invoiceValue == 0 && (taxable != 0 || totalTax != 0)) invoiceValue = taxable + totalTax;
                // Ignore empty placeholder rows that carry neither an invoice value nor tax.
                if (invoiceValue < 0.005m && totalTax < 0.005m) continue;
                rows.Add(new TallyGstVoucherRow
                {
                    transactionType = transactionType,
                    gstin = (item.gstin ?? string.Empty).Trim(),
                    partyName = (item.partyName ?? string.Empty).Trim(),
                    invoiceNumber = invoiceNumber,
                    invoiceDate = date,
                    masterId = (item.masterId ?? string.Empty).Trim(),
                    voucherNumber = voucherNumber,
                    reference = reference,
                    referenceDate = NormalizeTallyDate(item.referenceDate),
                    date = date,
                    voucherType = (item.voucherType ?? string.Empty).Trim(),
                    gstNature = (item.nature ?? string.Empty).Trim(),
                    invoiceValue = decimal.Round(invoiceValue, 2),
                    taxableValue = decimal.Round(taxable, 2),
                    totalTax = decimal.Round(totalTax, 2),
                    cgst = decimal.Round(cgst, 2),
                    sgst = decimal.Round(sgst, 2),
                    igst = decimal.Round(igst, 2),
                    cess = decimal.Round(cess, 2),
                    netInvoiceValue = decimal.Round(invoiceValue * sign, 2),
                    netTaxableValue = decimal.Round(taxable * sign, 2),
                    netTotalTax = decimal.Round(totalTax * sign, 2)
                });
            }
            return rows;
        }

        private static string SummaryTransactionType(OdbcGstSummaryRow item, string fallback)
        {
            // NormalizeIdentity removes the joining space, so a match can span both fields. For
            // example, nature "Credit" and voucher type "Note" give "CREDITNOTE".
            string identity = NormalizeIdentity((item.nature ?? string.Empty) + " " +
                (item.voucherType ?? string.Empty));
            // Purchase is tested first, so text mentioning both purchase and sales resolves to
            // purchase.
            if (identity.Contains("PURCHASE")) return "purchase";
            if (identity.Contains("SALES") || identity.Contains("SALE")) return "sales";
            // Any fallback other than "sales", in any case and including null, yields "purchase".
            return string.Equals(fallback, "sales", StringComparison.OrdinalIgnoreCase)
                ? "sales" : "purchase";
        }

        private static bool IsSummaryReturn(OdbcGstSummaryRow item, string transactionType)
        {
            string identity = NormalizeIdentity((item.nature ?? string.Empty) + " " +
                (item.voucherType ?? string.Empty));
            // "RETURN" anywhere marks a return for either type. A credit note counts only for
            // sales, and a debit note only for purchase.
            if (identity.Contains("RETURN")) return true;
            if (transactionType == "sales" && identity.Contains("CREDITNOTE")) return true;
            if (transactionType == "purchase" && identity.Contains("DEBITNOTE")) return true;
            return false;
        }

        private static bool DateInPeriod(string value, string fromDate, string toDate, out string normalized)
        {
            // normalized is set even when the method returns false. If either bound fails to
            // parse, every row is out of period.
            normalized = NormalizeTallyDate(value);
            DateTime invoice, from, to;
            return DateTime.TryParseExact(normalized, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out invoice) &&
                DateTime.TryParseExact(fromDate, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out from) &&
                DateTime.TryParseExact(toDate, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out to) && invoice >= from && invoice <= to;
        }

        internal static string NormalizeTallyDate(string value)
        {
            string raw = (value ?? string.Empty).Trim();
            if (raw.Length == 0) return string.Empty;
            DateTime parsed;
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "dd-MM-yyyy", "d-M-yyyy",
                "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy", "dd-MMM-yyyy", "d-MMM-yyyy",
                "dd-MMM-yy", "d-MMM-yy" };
            // The explicit day-first formats are tried before the general parse, so "05/04/2024"
            // becomes 2024-04-05 and "5-Apr-24" also becomes 2024-04-05. Text neither step can
            // parse becomes an empty string.
            if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces, out parsed) ||
                DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return string.Empty;
        }

        private static string Text(OdbcDataReader reader, int index)
        {
            // DBNull becomes an empty string; any other value becomes trimmed invariant text.
            return reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture).Trim();
        }

        private static string DateText(OdbcDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return string.Empty;
            object value = reader.GetValue(index);
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        private static decimal Amount(OdbcDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return 0m;
            object value = reader.GetValue(index);
            decimal parsed;
            // A direct conversion is tried first. If it throws, the value is treated as text:
            // commas are removed, a leading minus or a " Dr" suffix marks it negative, and every
            // character except digits and dots is stripped. For example, "1234.50 Dr" gives
            // -1234.50, and text that still fails to parse gives 0.
            try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
            catch
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture).Replace(",", string.Empty).Trim();
                bool negative = text.StartsWith("-") || text.IndexOf(" Dr", StringComparison.OrdinalIgnoreCase) >= 0;
                text = Regex.Replace(text, "[^0-9.]", string.Empty);
                return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? (negative ? -parsed : parsed) : 0m;
            }
        }
    }
}
