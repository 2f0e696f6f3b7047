/*
 * Declares one flat type that carries a GST document together with everything needed to post it:
 * party and shipping details, tax amounts split by head, tax lines, and either inventory item
 * lines or account lines. Every date, including the document, reference, order, delivery-note and
 * lr dates, is a plain string, and every figure is a decimal. The three lists and all strings
 * default to null, and both flags default to false.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Security.Cryptography;

namespace OfflineTallyConnector
{
    internal sealed class GstDocument
    {
        public string source { get; set; }
        public string gstin { get; set; }
        public string tradeName { get; set; }
        public string number { get; set; }
        public string date { get; set; }
        public string section { get; set; }
        public string noteType { get; set; }
        public string placeOfSupply { get; set; }
        /// <summary>
        /// The tax heads are stored apart from taxable and invoiceValue, and the type does not
        /// check that taxable plus igst, cgst, sgst and cess equals invoiceValue.
        /// </summary>
        public decimal taxable { get; set; }
        public decimal igst { get; set; }
        public decimal cgst { get; set; }
        public decimal sgst { get; set; }
        public decimal cess { get; set; }
        public decimal invoiceValue { get; set; }
        public List<GstTaxLine> taxLines { get; set; }
        public string partyLedgerName { get; set; }
        /// <summary>
        /// inventoryMode sits beside both inventoryItems and accountLines, and the type itself does
        /// not stop both lists from being filled.
        /// </summary>
        public bool inventoryMode { get; set; }
        public List<GstInventoryLine> inventoryItems { get; set; }
        public List<GstAccountLine> accountLines { get; set; }
        public string purchaseLedger { get; set; }
        public string voucherType { get; set; }
        public string reference { get; set; }
        public string referenceNo { get; set; }
        public string narration { get; set; }
        public string costCentre { get; set; }
        public string billType { get; set; }
        public string transactionNature { get; set; }
        public string partyGroup { get; set; }
        public string partyState { get; set; }
        public string country { get; set; }
        public string gstRegistrationType { get; set; }
        public string referenceDate { get; set; }
        public string orderNo { get; set; }
        public string orderDate { get; set; }
        public string deliveryNoteNo { get; set; }
        public string deliveryNoteDate { get; set; }
        public string dispatchDoc { get; set; }
        public string transport { get; set; }
        public string destination { get; set; }
        public string lrNo { get; set; }
        public string lrDate { get; set; }
        public string vehicleNo { get; set; }
        public string partyAddress1 { get; set; }
        public string partyAddress2 { get; set; }
        public string partyAddress3 { get; set; }
        public string partyCity { get; set; }
        public string partyPincode { get; set; }
        public string shippedName { get; set; }
        public string shippedAddress1 { get; set; }
        public string shippedAddress2 { get; set; }
        public string shippedAddress3 { get; set; }
        public string shippedState { get; set; }
        public string shippedCity { get; set; }
        public string shippedPincode { get; set; }
        public string shippedGstin { get; set; }
        public bool isEcommerceSupply { get; set; }
        /// <summary>
        /// rcm, rcmAccountingMode and ineligibleItc are strings rather than flags, so each can hold
        /// more than two values.
        /// </summary>
        public string rcm { get; set; }
        public string rcmAccountingMode { get; set; }
        public string ineligibleItc { get; set; }
        public string importId { get; set; }
    }
}
