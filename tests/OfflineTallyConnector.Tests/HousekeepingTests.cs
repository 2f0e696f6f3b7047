/*
 * Drives the connector's housekeeping endpoints over HTTP against a Tally server loaded from
 * housekeeping-seed.xml: copying users into other companies, moving a voucher's entry from one
 * ledger to another, and finding and deleting duplicate vouchers. Every test shares one fixture,
 * so changes made in Tally by one test stay for the rest. Body fixes the port and company and
 * leaves the JSON object open, and AlterBody and RemoveBody copy identifiers out of scan rows, so
 * each alter or remove here follows a scan. Some checks skip the connector and read Tally directly
 * through TallyClient and TallyXml to see what was actually stored.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    /// <summary>
    /// The base constructor receives the seed file name, and the collection definition below makes
    /// xUnit build this fixture once and hand the same instance to every class marked
    /// [Collection("housekeeping")].
    /// </summary>
    public sealed class HousekeepingFixture : ConnectorFixture { public HousekeepingFixture() : base("housekeeping-seed.xml") { } }

    /// <summary>
    /// This name has to match the string in the [Collection] attribute on the test class; if it
    /// does not, that class gets no shared HousekeepingFixture.
    /// </summary>
    [CollectionDefinition("housekeeping")]
    public sealed class HousekeepingCollection : ICollectionFixture<HousekeepingFixture> { }

    // User transfer, ledger replacement and duplicate vouchers; each test keeps to its own vouchers' month.
    [Collection("housekeeping")]
    public sealed class HousekeepingTests
    {
        /// <summary>
        /// The one shared fixture instance; anything it writes to Tally is still there for later
        /// tests in the collection.
        /// </summary>
        private readonly HousekeepingFixture _connector;

        public HousekeepingTests(HousekeepingFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void TransfersUsersIntoOtherCompanies()
        {
            // Target names go in as "Acme Exports LLP" and "ACME RETAIL", and role "accountant" in
            // lower case; the checks below expect the company's stored casing "Acme Retail" in
            // results[1] and a stored role of "Accountant", so names and roles are matched without
            // regard to case.
            Dictionary<string, object> answer = _connector.Post("/api/users/transfer", "{\"tallyPort\":" + _connector.TallyPort + ",\"targetCompanies\":[\"Acme Exports LLP\",\"ACME RETAIL\"]," +
                "\"users\":[{\"userName\":\"ravi\",\"password\":\"r1\",\"userRole\":\"accountant\",\"allowBrowserAccess\":true},{\"userName\":\"meena\",\"password\":\"m1\",\"userRole\":\"Owner\"}]}");
            Assert.Equal(true, answer["success"]);
            Assert.Equal("Acme Retail", ((Dictionary<string, object>)((ArrayList)answer["results"])[1])["company"]);
            // Users returns names in the order Tally lists them, and the expected array follows
            // the order of the request.
            Assert.Equal(new[] { "ravi", "meena" }, Users("Acme Exports LLP").ToArray());
            string stored = TallyClient.Send(UserCollection("Acme Retail"), _connector.TallyPort, 10000);
            // The role is saved with the target's casing and allowBrowserAccess true is saved as
            // Yes; meena has no allowBrowserAccess, so this string is only searched for ravi's
            // entry.
            Assert.Contains("<USERROLE>Accountant</USERROLE><ALLOWBROWSERACCESS>Yes</ALLOWBROWSERACCESS>", stored);
        }

        [Fact]
        public void ScansALedgersVouchersAndMovesOneToAnotherLedger()
        {
            // The ledger is given in lower case and still matches; June holds one HDFC Bank
            // voucher, a 5000 credit.
            Dictionary<string, object> row = Rows("/api/ledger-replace/scan", "20250601", "20250630", ",\"sourceLedger\":\"hdfc bank\"")[0];
            Assert.Equal(true, row["eligible"]);
            Assert.Equal(5000m, row["amount"]);
            Assert.Equal("Cr", row["side"]);

            // AlterBody sends back masterId, alterId, guid and amount from this scan row, so the
            // alter acts on exactly the voucher that was scanned.
            Dictionary<string, object> altered = _connector.Post("/api/ledger-replace/alter", AlterBody("20250601", "20250630", row, "ICICI Bank"));
            Assert.Equal(true, altered["success"]);
            // After the alter, no June voucher remains under HDFC Bank and exactly one appears
            // under ICICI Bank, so the entry was moved and not copied.
            Assert.Empty(Rows("/api/ledger-replace/scan", "20250601", "20250630", ",\"sourceLedger\":\"HDFC Bank\""));
            Assert.Single(Rows("/api/ledger-replace/scan", "20250601", "20250630", ",\"sourceLedger\":\"ICICI Bank\""));
        }

        [Fact]
        public void FindsDuplicateVouchersAndRemovesACopy()
        {
            // April holds one pair of identical vouchers, and the scan returns both copies.
            List<Dictionary<string, object>> rows = Rows("/api/duplicates/scan", "20250401", "20250430", string.Empty);
            Assert.Equal(2, rows.Count);
            Assert.Equal(rows[0]["duplicateKey"], rows[1]["duplicateKey"]);
            // A duplicate key is 32 lower-case hex characters, and both copies in a group share
            // it.
            Assert.Matches("^[0-9a-f]{32}$", (string)rows[1]["duplicateKey"]);
            // duplicateCount is the size of the group (2), and duplicatePosition numbers the
            // copies from 1.
            Assert.Equal(new object[] { 2, 2, 1, 2 }, new[] { rows[0]["duplicateCount"], rows[1]["duplicateCount"], rows[0]["duplicatePosition"], rows[1]["duplicatePosition"] });

            // Removing the second copy deletes one voucher; a rescan then finds nothing, because
            // one remaining voucher no longer makes a group.
            Dictionary<string, object> removed = _connector.Post("/api/duplicates/remove", RemoveBody("20250401", "20250430", rows[1]));
            Assert.Equal(1, removed["deleted"]);
            Assert.Empty(Rows("/api/duplicates/scan", "20250401", "20250430", string.Empty));
        }

        [Fact]
        public void UserTransferRefusesARoleATargetLacksBeforeCreatingAnyUser()
        {
            // The final argument is the expected HTTP status. Acme Retail comes first in the list
            // and does have the role, yet the check on the next lines finds no kiran there: all
            // targets are checked before any user is created.
            Dictionary<string, object> refused = _connector.Post("/api/users/transfer", "{\"tallyPort\":" + _connector.TallyPort + ",\"targetCompanies\":[\"Acme Retail\",\"Acme Exports LLP\"]," +
                "\"users\":[{\"userName\":\"kiran\",\"password\":\"k1\",\"userRole\":\"Auditor\"}]}", 422);
            Assert.Contains("'kiran' has the role 'Auditor', which 'Acme Exports LLP' does not have", (string)refused["message"]);
            Assert.DoesNotContain("kiran", Users("Acme Retail"));
        }

        [Fact]
        public void LedgerReplaceAlterRefusesStaleVouchersAndMissingTargets()
        {
            // July has two HDFC Bank vouchers; the second is not eligible because it carries more
            // than one entry for that ledger.
            List<Dictionary<string, object>> rows = Rows("/api/ledger-replace/scan", "20250701", "20250731", ",\"sourceLedger\":\"HDFC Bank\"");
            Assert.Equal(new object[] { true, false }, new[] { rows[0]["eligible"], rows[1]["eligible"] });
            Assert.Contains("more than one entry", (string)rows[1]["reason"]);

            // A target ledger that does not exist in the company is refused with 422 before
            // anything changes.
            HttpResult missing = _connector.Send("POST", "/api/ledger-replace/alter", AlterBody("20250701", "20250731", rows[0], "Axis Bank"));
            Assert.Equal(422, missing.Status);
            Assert.Contains("not present in this Tally company", missing.Body);

            // Changes the first July voucher directly in Tally by its masterId, setting its amount
            // to 2000 and a new narration, so the row captured by the scan above no longer matches
            // what Tally holds.
            TallyClient.Send("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Import</TALLYREQUEST><TYPE>Data</TYPE><ID>Vouchers</ID></HEADER><BODY><DESC><STATICVARIABLES>" +
                "<SVCURRENTCOMPANY>Acme Traders Pvt. Ltd.</SVCURRENTCOMPANY></STATICVARIABLES></DESC><DATA><TALLYMESSAGE><VOUCHER ACTION=\"Alter\"><MASTERID>" + rows[0]["masterId"] +
                "</MASTERID><DATE>20250705</DATE><VOUCHERTYPENAME>Payment</VOUCHERTYPENAME><NARRATION>Edited in Tally</NARRATION><LEDGERENTRIES.LIST><LEDGERNAME>Rent</LEDGERNAME><AMOUNT>-2000.00</AMOUNT>" +
                "</LEDGERENTRIES.LIST><LEDGERENTRIES.LIST><LEDGERNAME>HDFC Bank</LEDGERNAME><AMOUNT>2000.00</AMOUNT></LEDGERENTRIES.LIST></VOUCHER></TALLYMESSAGE></DATA></BODY></ENVELOPE>", _connector.TallyPort, 10000);
            // The same alter request now fails with 422 and asks for a fresh scan, because the
            // voucher changed after it was scanned.
            HttpResult stale = _connector.Send("POST", "/api/ledger-replace/alter", AlterBody("20250701", "20250731", rows[0], "ICICI Bank"));
            Assert.Equal(422, stale.Status);
            Assert.Contains("Scan again", stale.Body);
        }

        [Fact]
        public void DuplicateRemovalKeepsTheLastCopyAndRefusesARemovedOne()
        {
            // May holds its own pair of duplicates, separate from April's, so this test does not
            // touch the pair used by FindsDuplicateVouchersAndRemovesACopy.
            List<Dictionary<string, object>> rows = Rows("/api/duplicates/scan", "20250501", "20250531", string.Empty);
            Assert.Equal(1, _connector.Post("/api/duplicates/remove", RemoveBody("20250501", "20250531", rows[1]))["deleted"]);

            // rows[0] is now the only voucher left of its pair, and removing it is refused.
            HttpResult last = _connector.Send("POST", "/api/duplicates/remove", RemoveBody("20250501", "20250531", rows[0]));
            Assert.Equal(422, last.Status);
            Assert.Contains("only remaining voucher", last.Body);
            // rows[1] was already deleted, so its masterId no longer belongs to the group.
            HttpResult again = _connector.Send("POST", "/api/duplicates/remove", RemoveBody("20250501", "20250531", rows[1]));
            Assert.Equal(422, again.Status);
            Assert.Contains("no longer in this duplicate group", again.Body);
        }

        [Fact]
        public void ScansAndRemovalsNeedAValidPeriodOfAYearAndAScannedKey()
        {
            // Dates are accepted as yyyyMMdd or yyyy-MM-dd; February 30 fails as a date, so the
            // From date is refused.
            Assert.Contains("valid From date", Scan("2025-02-30", "20250630").Body);
            Assert.Contains("cannot be after", Scan("20250701", "20250630").Body);
            // From 20250401 to 20260402 is 367 days counting both ends, which is refused; the next
            // line's span from 2025-04-01 to 2026-03-31 is 365 days and is accepted.
            Assert.Contains("366 days or less", Scan("20250401", "20260402").Body);
            Assert.Equal(200, Scan("2025-04-01", "2026-03-31").Status);
            // "abc" is not a 32-character hex key like the ones a scan returns, so the remove is
            // refused without any scan.
            HttpResult badKey = _connector.Send("POST", "/api/duplicates/remove", "{\"tallyPort\":" + _connector.TallyPort +
                ",\"company\":\"Acme Traders Pvt. Ltd.\",\"fromDate\":\"20250401\",\"toDate\":\"20250430\",\"masterId\":1,\"duplicateKey\":\"abc\"}");
            Assert.Equal(422, badKey.Status);
        }

        /// <summary>
        /// Returns the raw HttpResult, not parsed JSON, so tests can read the status and error text
        /// of refused requests; it always scans the Rent ledger.
        /// </summary>
        private HttpResult Scan(string fromDate, string toDate)
        {
            return _connector.Send("POST", "/api/ledger-replace/scan", Body(fromDate, toDate) + ",\"sourceLedger\":\"Rent\"}");
        }

        /// <summary>
        /// The object is left open with no closing brace, so callers append more fields and then
        /// add "}" themselves.
        /// </summary>
        private string Body(string fromDate, string toDate)
        {
            return "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"Acme Traders Pvt. Ltd.\",\"fromDate\":\"" + fromDate + "\",\"toDate\":\"" + toDate + "\"";
        }

        private List<Dictionary<string, object>> Rows(string path, string fromDate, string toDate, string extra)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            // Parsed JSON gives arrays as ArrayList and objects as Dictionary<string, object>, so
            // each element is cast as it is copied.
            foreach (object row in (ArrayList)_connector.Post(path, Body(fromDate, toDate) + extra + "}")["rows"]) rows.Add((Dictionary<string, object>)row);
            return rows;
        }

        private string AlterBody(string fromDate, string toDate, Dictionary<string, object> row, string target)
        {
            // alterId and guid are sent as strings, while masterId and amount are written in as
            // bare numbers; confirmed is always true.
            return Body(fromDate, toDate) + ",\"sourceLedger\":\"HDFC Bank\",\"masterId\":" + row["masterId"] + ",\"alterId\":\"" + row["alterId"] + "\",\"guid\":\"" + row["guid"] +
                "\",\"amount\":" + row["amount"] + ",\"targetLedger\":\"" + target + "\",\"confirmed\":true}";
        }

        private string RemoveBody(string fromDate, string toDate, Dictionary<string, object> row)
        {
            return Body(fromDate, toDate) + ",\"masterId\":" + row["masterId"] + ",\"duplicateKey\":\"" + row["duplicateKey"] + "\"}";
        }

        private static string UserCollection(string company)
        {
            // Asks Tally to export the User collection for the company named in SVCURRENTCOMPANY;
            // the name is inserted as it is, with no XML escaping.
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>Users</ID></HEADER><BODY><DESC><STATICVARIABLES><SVCURRENTCOMPANY>" +
                company + "</SVCURRENTCOMPANY></STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"Users\"><TYPE>User</TYPE></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
        }

        private List<string> Users(string company)
        {
            // Sends that export and collects the names of the USER elements in the reply.
            return TallyXml.ParseNames(TallyClient.Send(UserCollection(company), _connector.TallyPort, 10000), "USER");
        }
    }
}
