/*
 * Plain data holders for ledger and account lines. A SupplierLedger carries one ledger master's
 * fields, which TallyXml.BuildSupplierLedgerImport turns into a Tally create message, leaving out
 * blank values.
 */
namespace OfflineTallyConnector
{
    internal sealed class SupplierLedger
    {
        public string name { get; set; }
        public string gstin { get; set; }
        public string group { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string gstRegistrationType { get; set; }
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string address3 { get; set; }
        public string city { get; set; }
        public string pincode { get; set; }
        public string description { get; set; }
        /// <summary>
        /// When true, the import writes ISTDSDEDUCTABLE as Yes; when false, the tag is left out
        /// instead of being sent as No.
        /// </summary>
        public bool isTdsDeductable { get; set; }
        public bool isReverseChargeApplicable { get; set; }
    }

    internal sealed class GstAccountLine
    {
        public string ledgerName { get; set; }
        public decimal debit { get; set; }
        public decimal credit { get; set; }
    }

    internal sealed class GstTaxLine
    {
    }
}
