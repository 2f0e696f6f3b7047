/*
 * Declares plain property containers for accounting reports: a cash-credit limit row that carries
 * its own list of transactions, request shapes for the CA, TDS-expense and FIFO outstanding
 * reports that extend CompanyRequest, and the ledger, working-item and output types of a FIFO
 * outstanding listing. None of these types holds logic. Every member is an auto-property whose
 * value is null, zero or false until other code sets it, so the transactions and voucherTypes
 * lists stay null unless they are assigned.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace OfflineTallyConnector
{
    internal sealed class CashCreditLimitRow
    {
        public string ledgerName { get; set; }
        public string groupName { get; set; }
        public string alias { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Money figures are decimal, so balances, consumption and limits keep exact base-10 values
        /// when added or subtracted, with no binary rounding.
        /// </summary>
        public decimal creditLimit { get; set; }
        public decimal openingBalance { get; set; }
        public decimal closingBalance { get; set; }
        public decimal consumed { get; set; }
        public decimal availableBalance { get; set; }
        public decimal overLimit { get; set; }
        public decimal transactionDebits { get; set; }
        public decimal transactionCredits { get; set; }
        public decimal transactionNet { get; set; }
        /// <summary>
        /// Null until assigned, so code reading a row that was built without transactions must
        /// allow for a missing list, not only an empty one.
        /// </summary>
        public List<CashCreditTransaction> transactions { get; set; }
    }

    internal sealed class CashCreditTransaction
    {
        public long masterId { get; set; }
        /// <summary>
        /// The date is kept as a string here, unlike FifoWorkingItem.date, which is a DateTime.
        /// </summary>
        public string date { get; set; }
        public string voucherType { get; set; }
        public string voucherNumber { get; set; }
        public string reference { get; set; }
        public string narration { get; set; }
        public decimal amount { get; set; }
    }

    internal sealed class CaReportRequest : CompanyRequest
    {
        public string report { get; set; }
        public string format { get; set; }           // "xls" | "xlsx" | "excel" | "pdf"
        /// <summary>
        /// Defaults to 0 when not supplied, so a zero amount cannot be told apart from an absent
        /// one.
        /// </summary>
        public decimal amount { get; set; }
        public bool download { get; set; }
    }

    // TDS > Expenses - Payment Tracker.
    internal sealed class TdsExpensesReportRequest : CompanyRequest
    {
        public string format { get; set; }
        public bool download { get; set; }
    }

    // FIFO Outstanding.
    internal sealed class FifoOutstandingRequest : CompanyRequest
    {
        public string partyType { get; set; }          // Debtor | Creditor
        /// <summary>
        /// Null when not supplied; a null list and an empty list are distinct values for this
        /// property.
        /// </summary>
        public List<string> voucherTypes { get; set; }
    }
    internal sealed class FifoLedgerInfo
    {
        public string name { get; set; }
        public string groupName { get; set; }
        public string partyType { get; set; }          // Debtor | Creditor
        public decimal openingBalance { get; set; }
    }
    internal sealed class FifoWorkingItem
    {
        public FifoLedgerInfo party { get; set; }
        /// <summary>
        /// A DateTime rather than a string like FifoOutstandingRow.billDate, so working items can
        /// be compared and ordered by date directly.
        /// </summary>
        public DateTime date { get; set; }
        public string billNumber { get; set; }
        public string voucherType { get; set; }
        public decimal remaining { get; set; }
        public decimal order { get; set; }
    }
    internal sealed class FifoOutstandingRow
    {
        public string partyName { get; set; }
        public string groupName { get; set; }
        public string partyType { get; set; }
        public string billDate { get; set; }
        public string billNumber { get; set; }
        public string voucherType { get; set; }
        public decimal amount { get; set; }
        public string balanceType { get; set; }          // Dr | Cr
        public bool isZero { get; set; }
    }
}
