/*
 * Declares a request that carries a list of voucher updates. Each update names a voucher by master
 * id, number and type, and holds its old date beside a new reference and a new date.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Security.Cryptography;

namespace OfflineTallyConnector
{
    internal sealed class Gstr2BUpdateRequest : CompanyRequest
    {
        public List<Gstr2BVoucherUpdate> updates { get; set; }       // voucher updates to apply
    }
    internal sealed class Gstr2BVoucherUpdate
    {
        /// <summary>
        /// A string here, while CashCreditTransaction holds masterId as a long and Itc01PurchaseLot
        /// holds it as a decimal.
        /// </summary>
        public string masterId { get; set; }
        public string voucherNumber { get; set; }
        public string voucherType { get; set; }
        public string oldDate { get; set; }
        public string newReference { get; set; }
        public string newDate { get; set; }
    }
}
