/*
 * Declares the settings for posting a batch of GST documents and the request that names a posting
 * job by its id. The posting request holds single cgst, sgst and igst ledger names alongside
 * string-keyed dictionaries of ledger names for the same heads and for purchases. The type does
 * not say which of these takes precedence.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Security.Cryptography;

namespace OfflineTallyConnector
{
    internal sealed class GstPostRequest : CompanyRequest
    {
        public string purchaseVoucherType { get; set; }
        public string debitNoteVoucherType { get; set; }
        public string creditNoteVoucherType { get; set; }
        public string defaultSupplierLedger { get; set; }
        public bool percentWise { get; set; }
        public bool useRoundOff { get; set; }
        /// <summary>
        /// Kept as a string, like every date in these request types.
        /// </summary>
        public string oldEntryPostingDate { get; set; }
        public string exemptLedger { get; set; }
        public string igstExemptLedger { get; set; }
        public string cessLedger { get; set; }
        public string roundOffLedger { get; set; }
        public Dictionary<string, string> purchaseLedgers { get; set; }
        public Dictionary<string, string> igstPurchaseLedgers { get; set; }
        public Dictionary<string, string> cgstLedgers { get; set; }
        public Dictionary<string, string> sgstLedgers { get; set; }
        public Dictionary<string, string> igstLedgers { get; set; }
        public string cgstLedger { get; set; }
        public string sgstLedger { get; set; }
        public string igstLedger { get; set; }
        public bool createMissingStockItems { get; set; }
        public List<string> overwriteStockItems { get; set; }
        /// <summary>
        /// continueOnError and allowDuplicates both default to false when omitted.
        /// </summary>
        public bool continueOnError { get; set; }
        public bool allowDuplicates { get; set; }
        public List<GstDocument> documents { get; set; }       // edited rows from the UI
    }

    internal sealed class GstPostingJobRequest
    {
        /// <summary>
        /// A string id, matching the id property of GstPostingJob.
        /// </summary>
        public string jobId { get; set; }
    }
}
