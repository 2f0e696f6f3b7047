/*
 * Plain data holders with no behavior: one stock item line with tax, batch and godown fields, one
 * bill allocation, and the tallies and message of an import. Nothing here validates or links the
 * records; any code that fills them must keep them consistent.
 */
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace OfflineTallyConnector
{
    /// <summary>
    /// Dates stay as unparsed strings, so their format is neither checked nor converted here.
    /// </summary>
    internal sealed class GstInventoryLine
    {
        public string stockItemName { get; set; }
        public string stockGroup { get; set; }
        public string alias { get; set; }
        public string description { get; set; }
        public string hsn { get; set; }
        public string gstTypeOfSupply { get; set; }
        public string gstTaxability { get; set; }
        public string unit { get; set; }
        public decimal quantity { get; set; }
        public decimal actualQuantity { get; set; }
        public decimal mrp { get; set; }
        public string partNo { get; set; }
        public string category { get; set; }
        public decimal rate { get; set; }
        public decimal discount { get; set; }
        public decimal amount { get; set; }
        public decimal gstRate { get; set; }
        public string batchName { get; set; }
        public string godown { get; set; }
        public string manufacturingDate { get; set; }
        public string expiryDate { get; set; }
        public string purchaseLedger { get; set; }
    }

    /// <summary>
    /// Bill type is free text rather than an enum, so any value is accepted.
    /// </summary>
    internal sealed class GstBillAllocation
    {
        public string name { get; set; }
        public string date { get; set; }
        public decimal amount { get; set; }
        public string billType { get; set; }
    }

    /// <summary>
    /// Public fields, not properties; counters start at zero and Success at false until set.
    /// </summary>
    internal sealed class ImportResult
    {
        public bool Success;
        public int Created;
        public int Altered;
        public int Deleted;
        public int Errors;
        public int Exceptions;
        public string Message;
    }
}
