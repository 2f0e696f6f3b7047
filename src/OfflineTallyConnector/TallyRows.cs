/*
 * Declares row and master shapes for data read from company books: ledger and stock masters with
 * GST settings, purchase and GST voucher rows, a summary row, and the stock masters, purchase
 * lots, stock rows and ledger masters of the Itc01 types. It also declares the Clause44 row,
 * voucher detail, voucher context and ledger info types. All dates are strings and all money and
 * quantity figures are decimals. Totals and net figures are stored next to their parts and are
 * never derived from them within these types.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Security.Cryptography;

namespace OfflineTallyConnector
{
    internal sealed class AutoLedgerMaster
    {
        public string name { get; set; }
        public string parent { get; set; }
        public string gstin { get; set; }
        public string gstRegistrationType { get; set; }
    }
    internal sealed class AutoStockMaster
    {
        public string name { get; set; }
        public string parent { get; set; }
        public string unit { get; set; }
        public decimal closingQuantity { get; set; }
        public decimal closingRate { get; set; }
        /// <summary>
        /// closingQuantity, closingRate and closingValue are each stored separately, and the type
        /// does not compute the value from quantity times rate.
        /// </summary>
        public decimal closingValue { get; set; }
        public decimal standardCost { get; set; }
        public decimal standardPrice { get; set; }
        public string gstApplicable { get; set; }
        public string gstTypeOfSupply { get; set; }
        public string hsn { get; set; }
        public string taxability { get; set; }
        /// <summary>
        /// gstRate is a decimal, while gstApplicable, gstTypeOfSupply and taxability are strings
        /// and can hold any text.
        /// </summary>
        public decimal gstRate { get; set; }
    }
    internal sealed class TallyPurchaseRow
    {
        public string gstin { get; set; }
        public string invoiceNumber { get; set; }
        public string invoiceDate { get; set; }
        /// <summary>
        /// invoiceDate, supplierInvoiceDate, referenceDate and date are four separate string dates
        /// on one row.
        /// </summary>
        public string supplierInvoiceDate { get; set; }
        public string partyName { get; set; }
        public string partyGroup { get; set; }
        public string masterId { get; set; }
        public string voucherNumber { get; set; }
        public string reference { get; set; }
        public string referenceDate { get; set; }
        public string date { get; set; }
        public string voucherType { get; set; }
        public decimal cgst { get; set; }
        public decimal sgst { get; set; }
        public decimal igst { get; set; }
        public decimal cess { get; set; }
        /// <summary>
        /// Held apart from the cgst, sgst, igst and cess heads, so a row can carry a total that
        /// differs from their sum.
        /// </summary>
        public decimal totalTax { get; set; }
        public decimal invoiceValue { get; set; }
    }
    internal sealed class TallyGstVoucherRow
    {
        public string transactionType { get; set; }
        public string gstin { get; set; }
        public string partyName { get; set; }
        public string invoiceNumber { get; set; }
        public string invoiceDate { get; set; }
        public string masterId { get; set; }
        public string voucherNumber { get; set; }
        public string reference { get; set; }
        public string referenceDate { get; set; }
        public string date { get; set; }
        public string voucherType { get; set; }
        public string gstNature { get; set; }
        public decimal invoiceValue { get; set; }
        public decimal taxableValue { get; set; }
        public decimal totalTax { get; set; }
        public decimal cgst { get; set; }
        public decimal sgst { get; set; }
        public decimal igst { get; set; }
        public decimal cess { get; set; }
        /// <summary>
        /// The net figures sit beside the plain invoice, taxable and tax values, and the type
        /// enforces no relation between the two sets.
        /// </summary>
        public decimal netInvoiceValue { get; set; }
        public decimal netTaxableValue { get; set; }
        public decimal netTotalTax { get; set; }
    }
    internal sealed class OdbcGstSummaryRow
    {
        public string masterId { get; set; }
        public string date { get; set; }
        public string voucherNumber { get; set; }
        public string reference { get; set; }
        public string referenceDate { get; set; }
        public string voucherType { get; set; }
        public string partyName { get; set; }
        public string gstin { get; set; }
        public string nature { get; set; }
        public decimal taxableValue { get; set; }
        public decimal igst { get; set; }
        public decimal cgst { get; set; }
        public decimal sgst { get; set; }
        public decimal cess { get; set; }
        public decimal totalTax { get; set; }
        /// <summary>
        /// As in the other rows, totalTax and invoiceValue are stored as given, not summed from the
        /// heads.
        /// </summary>
        public decimal invoiceValue { get; set; }
    }
    internal sealed class Gstr2BLedgerInfo
    {
        public string name { get; set; }
        public string parent { get; set; }
        public string gstin { get; set; }
        public string taxType { get; set; }
        /// <summary>
        /// taxType and gstDutyHead are free strings, so any classification they imply is left to
        /// code that reads them.
        /// </summary>
        public string gstDutyHead { get; set; }
    }

    internal sealed class Itc01StockMaster
    {
        public string name { get; set; }
        public string unit { get; set; }
        public string goodsType { get; set; }
        /// <summary>
        /// Only a closing quantity is held here, with no value or rate beside it.
        /// </summary>
        public decimal closingQuantity { get; set; }
    }
    internal sealed class Itc01PurchaseLot
    {
        public string item { get; set; }
        public string unit { get; set; }
        public string goodsType { get; set; }
        public string party { get; set; }
        public string gstin { get; set; }
        public string invoice { get; set; }
        public string date { get; set; }
        /// <summary>
        /// masterId is a decimal in this type, while most other rows here keep it as a string.
        /// </summary>
        public decimal masterId { get; set; }
        public decimal quantity { get; set; }
        public decimal amount { get; set; }
        public decimal taxable { get; set; }
        public decimal cgst { get; set; }
        public decimal sgst { get; set; }
        public decimal igst { get; set; }
        /// <summary>
        /// Quantity, amount, taxable value and each tax head are stored independently for one lot.
        /// </summary>
        public decimal cess { get; set; }
    }
    internal sealed class Itc01StockRow
    {
        public string gstin { get; set; }
        public string invoice { get; set; }
        public string date { get; set; }
        public string partyName { get; set; }
        public string goodsType { get; set; }
        public string description { get; set; }
        /// <summary>
        /// uqc is a string and is not checked against unit or any list within this type.
        /// </summary>
        public string uqc { get; set; }
        public decimal quantity { get; set; }
        public decimal taxableValue { get; set; }
        public decimal cgst { get; set; }
        public decimal sgst { get; set; }
        public decimal igst { get; set; }
        public decimal cess { get; set; }
    }
    internal sealed class Itc01LedgerMaster
    {
        public string gstin { get; set; }
        /// <summary>
        /// Holds only a GSTIN and a registration type, with no name field.
        /// </summary>
        public string registrationType { get; set; }
    }
    internal sealed class Clause44Row
    {
        public string nature { get; set; }
        public string groupName { get; set; }
        public string ledgerName { get; set; }
        public decimal total { get; set; }
        /// <summary>
        /// The registered amount columns and totalRegistered are stored apart. With
        /// registeredExempt 100, composition 50 and otherRegistered 25, totalRegistered still holds
        /// whatever is assigned to it, not 175, unless other code sets it.
        /// </summary>
        public decimal registeredExempt { get; set; }
        public decimal composition { get; set; }
        public decimal otherRegistered { get; set; }
        public decimal totalRegistered { get; set; }
        public decimal unregistered { get; set; }
        public decimal excluded { get; set; }
        /// <summary>
        /// Null until assigned, so a row can exist without any voucher details attached.
        /// </summary>
        public List<Clause44VoucherDetail> vouchers { get; set; }
    }
    internal sealed class Clause44VoucherDetail
    {
        public string masterId { get; set; }
        public string voucherNumber { get; set; }
        public string reference { get; set; }
        public string narration { get; set; }
        public string date { get; set; }
        public string voucherType { get; set; }
        public string partyName { get; set; }
        public string partyGstin { get; set; }
        public string registrationType { get; set; }
        public string category { get; set; }
        public string taxability { get; set; }
        /// <summary>
        /// category, taxability and classificationBasis are free text that record how a voucher was
        /// sorted, next to the same amount columns as Clause44Row.
        /// </summary>
        public string classificationBasis { get; set; }
        public decimal total { get; set; }
        public decimal registeredExempt { get; set; }
        public decimal composition { get; set; }
        public decimal otherRegistered { get; set; }
        public decimal totalRegistered { get; set; }
        public decimal unregistered { get; set; }
        public decimal excluded { get; set; }
    }
    internal sealed class Clause44VoucherContext
    {
        public string masterId { get; set; }
        public string voucherNumber { get; set; }
        public string reference { get; set; }
        public string narration { get; set; }
        public string date { get; set; }
        public string voucherType { get; set; }
        public string partyName { get; set; }
        public string partyGstin { get; set; }
        public string registrationType { get; set; }
        public bool compositionParty { get; set; }
        public bool registeredParty { get; set; }
        public bool hasParty { get; set; }
        /// <summary>
        /// Each flag is independent, so the type allows combinations such as compositionParty being
        /// true while hasParty is false.
        /// </summary>
        public bool taxableVoucher { get; set; }
    }
    internal sealed class Clause44LedgerInfo
    {
        public string name { get; set; }
        public string parent { get; set; }
        public string gstin { get; set; }
        public string registrationType { get; set; }
        public string gstApplicable { get; set; }
        /// <summary>
        /// clauseOverride is a string, and the revenue and expense group flags are separate bools
        /// that can both be true or both false.
        /// </summary>
        public string clauseOverride { get; set; }
        public bool isRevenueGroup { get; set; }
        public bool isExpenseGroup { get; set; }
    }
}
