/*
 * Declares the request and data shapes for posting bank and Form 26AS transactions, updating a
 * ledger's TAN, and comparing portal TDS figures with vouchers, along with the result row of that
 * comparison. Each request type extends CompanyRequest and adds its own ledger names, flags and
 * transaction list. The TDS voucher type nests a list of ledger entries. The comparison row pairs
 * the portal tax and deposited amounts with the voucher-side amount, number, date, ledger and
 * company.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace OfflineTallyConnector
{
    internal sealed class PostRequest : CompanyRequest
    {
        public string bankLedger { get; set; }
        public string counterLedger { get; set; }
        public string cashLedger { get; set; }
        public bool allowDuplicates { get; set; }
        public List<TransactionRow> transactions { get; set; } // edited rows from the UI
    }

    internal sealed class Form26AsPostRequest : CompanyRequest
    {
        public string tdsLedger { get; set; }
        /// <summary>
        /// The single tdsLedger and the tdsLedgers list are both present. Neither is required by
        /// the type, and each is null when omitted.
        /// </summary>
        public List<string> tdsLedgers { get; set; }
        /// <summary>
        /// Defaults to false when the caller leaves it out.
        /// </summary>
        public bool allowDuplicates { get; set; }
        public List<Form26AsTransaction> transactions { get; set; }
    }

    internal sealed class Form26AsJvPostRequest : CompanyRequest
    {
        public string commissionLedger { get; set; }
        public bool allowDuplicates { get; set; }
        public List<Form26AsTransaction> transactions { get; set; }
    }

    internal sealed class LedgerTanUpdateRequest : CompanyRequest
    {
        public string ledgerName { get; set; }
        public string tan { get; set; }
    }

    internal sealed class Form26AsCompareRequest : CompanyRequest
    {
        public string tdsLedger { get; set; }
        public List<string> tdsLedgers { get; set; }
        /// <summary>
        /// Null when not supplied, like the other list properties in these request types.
        /// </summary>
        public List<string> companies { get; set; }
        public List<Form26AsCompareTransaction> transactions { get; set; }
    }
    internal sealed class Form26AsCompareTransaction
    {
        public string key { get; set; }
        public string tan { get; set; }
        public string date { get; set; }
        public decimal amount { get; set; }
        /// <summary>
        /// Held separately from amount, so the tax figure and the deposited figure of one entry can
        /// differ.
        /// </summary>
        public decimal depositedAmount { get; set; }
    }
    internal sealed class Form26AsComparisonRow
    {
        public string key { get; set; }
        public string tan { get; set; }
        public string partyLedger { get; set; }
        public decimal portalTax { get; set; }
        public decimal portalDeposited { get; set; }
        public decimal tallyTdsAmount { get; set; }
        public string voucherNumber { get; set; }
        public string voucherDate { get; set; }
        public string tdsLedger { get; set; }
        public string tallyCompany { get; set; }
        /// <summary>
        /// matched and status are independent fields, and nothing in this type keeps them
        /// consistent with each other.
        /// </summary>
        public bool matched { get; set; }
        public string status { get; set; }
    }

    internal sealed class TdsDeductorLedger
    {
        public string name { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Paired with isTdsDeductable so that a false value can be told apart from a flag that was
        /// never found; a single bool would read false in both cases.
        /// </summary>
        public bool hasTdsDeductableFlag { get; set; }
        public bool isTdsDeductable { get; set; }
    }
    internal sealed class TdsPartyRef
    {
        public string company { get; set; }
        public string ledgerName { get; set; }
    }

    internal sealed class TdsVoucher
    {
        public string company { get; set; }
        /// <summary>
        /// Unlike Form26AsTransaction.date and TransactionRow.date, which are strings, this date is
        /// a DateTime.
        /// </summary>
        public DateTime date { get; set; }
        public string voucherNumber { get; set; }
        public List<TdsVoucherEntry> entries { get; set; }
    }

    internal sealed class TdsVoucherEntry
    {
        public string ledgerName { get; set; }
        public decimal amount { get; set; }
    }

    internal sealed class Form26AsTransaction
    {
        public string date { get; set; }
        public string partyLedger { get; set; }
        public string partyName { get; set; }
        public string tdsLedger { get; set; }
        public string tan { get; set; }
        public string section { get; set; }
        public string reference { get; set; }
        public string narration { get; set; }
        public decimal amount { get; set; }
    }

    internal sealed class TransactionRow
    {
        public string date { get; set; }
        public string narration { get; set; }
        public string reference { get; set; }
        /// <summary>
        /// Debit, credit and balance are set independently, and the type does not derive balance
        /// from the other two.
        /// </summary>
        public decimal debit { get; set; }
        public decimal credit { get; set; }
        public decimal balance { get; set; }
        public bool isContra { get; set; }
    }
}
