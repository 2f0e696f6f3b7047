/*
 * Serves the three 26AS routes: posting TDS credits as journals, posting commission journals, and
 * comparing 26AS rows with TDS vouchers in Tally. Both posting routes validate the request and
 * port first. They then pass PostOnce a request signature, the duplicate override, the company,
 * the row count and a delegate that builds the import XML and sends it with a two-minute timeout.
 * The comparison reads deductor ledgers and vouchers from each selected company, indexes parties
 * by the TAN in their ledger description, and matches each 26AS row to at most one voucher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        private void Post26AsCredits(Form26AsPostRequest input, Stream stream)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select a Tally company.");
            // Either a single tdsLedger or a non-empty tdsLedgers list passes this check. The
            // journal builder then takes each row's own ledger before the request's single one,
            // and throws for a row with neither.
            if (string.IsNullOrWhiteSpace(input.tdsLedger) && (input.tdsLedgers == null || input.tdsLedgers.Count == 0)) throw new InvalidDataException("Select the TDS ledger from Tally.");
            if (input.transactions == null || input.transactions.Count == 0) throw new InvalidDataException("Select at least one 26AS TDS transaction.");
            int port = ValidateTallyPort(input.tallyPort);
            // Runs before PostOnce, so a request with repeated transactions is rejected before any
            // signature is computed or anything is sent.
            ValidateUnique26AsTransactions(input.transactions);
            // Party ledger resolution sits inside the delegate, so it happens only when PostOnce
            // invokes the delegate, right before the import XML is built from the resolved
            // ledgers.
            PostOnce(PostingJournal.Form26AsSignature(input), input.allowDuplicates, input.company, input.transactions.Count, stream, delegate
            {
                Resolve26AsPartyLedgers(input, port);
                return TallyClient.Send(TallyXml.Form26AsTdsVoucherImport(input), port, 120000);
            });
        }

        /// <summary>
        /// Same flow as Post26AsCredits, except that the commission ledger is checked against Tally
        /// before PostOnce instead of party ledgers being resolved inside the delegate.
        /// </summary>
        private void Post26AsCommissionJournals(Form26AsJvPostRequest input, Stream stream)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select a Tally company.");
            if (string.IsNullOrWhiteSpace(input.commissionLedger)) throw new InvalidDataException("Select the commission ledger from Tally.");
            if (input.transactions == null || input.transactions.Count == 0) throw new InvalidDataException("Select at least one 26AS transaction.");
            int port = ValidateTallyPort(input.tallyPort);
            ValidateUnique26AsTransactions(input.transactions);
            Validate26AsCommissionLedger(input, port);
            PostOnce(PostingJournal.Form26AsJvSignature(input), input.allowDuplicates, input.company, input.transactions.Count, stream,
                delegate { return TallyClient.Send(TallyXml.Form26AsCommissionJvImport(input), port, 120000); });
        }

        /// <summary>
        /// Returns one row per 26AS transaction with its match status, plus the count of matched
        /// rows; nothing is written to Tally.
        /// </summary>
        private void Compare26As(Form26AsCompareRequest input, Stream stream)
        {
            Validate26AsCompareRequest(input);
            int port = ValidateTallyPort(input.tallyPort);
            // Keeps only the digits of each bound, so separators in the posted dates never reach
            // SVFROMDATE or SVTODATE. A blank bound becomes empty, and Envelope then omits it.
            string fromDate = Regex.Replace(input.fromDate ?? string.Empty, "[^0-9]", string.Empty);
            string toDate = Regex.Replace(input.toDate ?? string.Empty, "[^0-9]", string.Empty);
            // Case-insensitive set of every named TDS ledger, taken from both the list and the
            // single field, trimmed and without blanks.
            HashSet<string> tdsLedgers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string ledger in input.tdsLedgers ?? new List<string>()) if (!string.IsNullOrWhiteSpace(ledger)) tdsLedgers.Add(ledger.Trim());
            if (!string.IsNullOrWhiteSpace(input.tdsLedger)) tdsLedgers.Add(input.tdsLedger.Trim());
            // The request's company comes first, followed by the extra companies without blanks,
            // merged through MergeUnique.
            List<string> companies = new List<string> { input.company.Trim() };
            MergeUnique(companies, (input.companies ?? new List<string>()).FindAll(delegate(string item) { return !string.IsNullOrWhiteSpace(item); }));

            // Maps each TAN to party ledgers across all companies. A ledger whose description
            // holds no recognisable TAN is left out, and several ledgers may share one TAN.
            Dictionary<string, List<TdsPartyRef>> partiesByTan = new Dictionary<string, List<TdsPartyRef>>(StringComparer.OrdinalIgnoreCase);
            List<TdsVoucher> vouchers = new List<TdsVoucher>();
            foreach (string company in companies)
            {
                foreach (TdsDeductorLedger ledger in TallyXml.ParseTdsDeductorLedgers(TallyClient.Send(TallyXml.TdsDeductorLedgerRequest(company), port, 30000)))
                {
                    string tan = TallyXml.NormalizeTan(ledger.description);
                    if (tan.Length == 0) continue;
                    if (!partiesByTan.ContainsKey(tan)) partiesByTan[tan] = new List<TdsPartyRef>();
                    partiesByTan[tan].Add(new TdsPartyRef { company = company, ledgerName = ledger.name });
                }
                // Each voucher carries the company it was read from, which the party match below
                // compares against.
                vouchers.AddRange(TallyXml.ParseTdsVouchers(TallyClient.Send(TallyXml.TdsVoucherRequest(company, fromDate, toDate), port, 120000), company));
            }

            // A voucher that matched one row is skipped for later rows, so two identical 26AS rows
            // need two vouchers to both match.
            HashSet<TdsVoucher> used = new HashSet<TdsVoucher>();
            List<Form26AsComparisonRow> rows = new List<Form26AsComparisonRow>();
            foreach (Form26AsCompareTransaction transaction in input.transactions)
            {
                string tan = TallyXml.NormalizeTan(transaction.tan);
                // The raw TAN is kept for display when it cannot be normalised.
                Form26AsComparisonRow row = new Form26AsComparisonRow { key = transaction.key, tan = tan.Length > 0 ? tan : transaction.tan, portalTax = transaction.amount, portalDeposited = transaction.depositedAmount };
                rows.Add(row);
                List<TdsPartyRef> parties;
                if (!partiesByTan.TryGetValue(tan, out parties))
                {
                    row.status = "No Tally ledger has TAN " + row.tan + ".";
                    continue;
                }
                // Defaults shown when no voucher qualifies: the first ledger for the TAN and a
                // not-found status.
                row.partyLedger = parties[0].ledgerName;
                row.tallyCompany = parties[0].company;
                row.status = "No TDS voucher of " + row.partyLedger + " in the period.";
                foreach (TdsVoucher voucher in vouchers)
                {
                    // A voucher qualifies when it has an entry for one of this TAN's ledgers in
                    // the voucher's own company and an entry in one of the TDS ledgers. The first
                    // entry of each kind is used.
                    TdsPartyRef party = parties.Find(delegate(TdsPartyRef item) { return item.company == voucher.company && voucher.entries.Exists(delegate(TdsVoucherEntry entry) { return string.Equals(entry.ledgerName, item.ledgerName, StringComparison.OrdinalIgnoreCase); }); });
                    TdsVoucherEntry tds = voucher.entries.Find(delegate(TdsVoucherEntry entry) { return tdsLedgers.Contains(entry.ledgerName); });
                    if (party == null || tds == null || used.Contains(voucher)) continue;
                    row.partyLedger = party.ledgerName;
                    row.tallyCompany = party.company;
                    row.tdsLedger = tds.ledgerName;
                    // Tally amounts are signed, so the absolute value is compared. A Tally entry
                    // of -1500.00 against a 26AS amount of 1500.004 differs by 0.004 and matches.
                    row.tallyTdsAmount = Math.Abs(tds.amount);
                    row.voucherNumber = voucher.voucherNumber;
                    row.voucherDate = voucher.date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    row.matched = Math.Abs(row.tallyTdsAmount - transaction.amount) < 0.01m;
                    row.status = row.matched ? "Matched" : "TDS amount differs: Tally " + row.tallyTdsAmount.ToString("0.00", CultureInfo.InvariantCulture) + ", 26AS " + transaction.amount.ToString("0.00", CultureInfo.InvariantCulture) + ".";
                    // A mismatch leaves the voucher unused and the search continues. If no later
                    // voucher matches, the row reports the last mismatch seen.
                    if (!row.matched) continue;
                    used.Add(voucher);
                    break;
                }
            }
            WriteJson(stream, 200, new { success = true, matched = rows.FindAll(delegate(Form26AsComparisonRow row) { return row.matched; }).Count, rows });
        }
    }
}
