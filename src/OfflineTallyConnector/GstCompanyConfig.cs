/*
 * Declares the request shape and the stored-record shape for a per-company configuration held as a
 * string-keyed dictionary of untyped values; the record adds a saved timestamp kept as a string.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Security.Cryptography;

namespace OfflineTallyConnector
{
    internal sealed class CompanyLedgerConfigRequest
    {
        public string company { get; set; }
        public Dictionary<string, object> config { get; set; }
    }
    internal sealed class CompanyLedgerConfigRecord
    {
        public string company { get; set; }
        public string savedUtc { get; set; }
        public Dictionary<string, object> config { get; set; }
    }
}
