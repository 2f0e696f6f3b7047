/*
 * Declares a filing-status row for a party's GST return in one period, and a refresh request that
 * narrows the refresh by party type, party name and a list of return types.
 */
using System.Collections.Generic;
using System.Data.Odbc;

namespace OfflineTallyConnector
{
    internal sealed class GstFilingStatusRow
    {
        public string partyName { get; set; }
        public string groupName { get; set; }
        public string gstin { get; set; }
        public string returnType { get; set; }
        public string returnPeriod { get; set; }
        public string filingDate { get; set; }
        public string status { get; set; }
        public string filingMode { get; set; }
        /// <summary>
        /// isPlaceholder and live are independent flags, while filingDate, returnPeriod and
        /// lastUpdatedAt are all kept as strings.
        /// </summary>
        public bool isPlaceholder { get; set; }
        public bool live { get; set; }
        public string lastUpdatedAt { get; set; }
    }

    internal sealed class GstFilingStatusRefreshRequest : CompanyRequest
    {
        public string partyType { get; set; }
        public string partyName { get; set; }
        /// <summary>
        /// Null when not supplied, which is a distinct value from an empty list.
        /// </summary>
        public List<string> returnTypes { get; set; }
    }
}
