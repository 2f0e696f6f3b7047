using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    public sealed class GstFixture : ConnectorFixture { public GstFixture() : base("gst-seed.xml") { } }

    [CollectionDefinition("gst")]
    public sealed class GstCollection : ICollectionFixture<GstFixture> { }

    // GST posting, GST vouchers, GSTR-2B corrections and their rules; a month a test.
    [Collection("gst")]
    public sealed class GstTests
    {
        private const string Acme = "Acme Traders Pvt. Ltd.", Sharma = "\"gstin\":\"27AAPFS1234K1Z5\",\"tradeName\":\"Sharma Stores\"";
        private const string Ledgers = ",\"purchaseLedgers\":{\"18\":\"Purchase @18%\"},\"cgstLedger\":\"Input CGST\",\"sgstLedger\":\"Input SGST\"";
        private readonly GstFixture _tally;

        public GstTests(GstFixture tally)
        {
            _tally = tally;
        }

        [Fact]
        public void PostsAPurchaseBatchInABackgroundJob()
        {
            string batch = Request("{" + Sharma + ",\"number\":\"SS/301\",\"date\":\"2025-06-02\",\"taxable\":1000,\"cgst\":90,\"sgst\":90}," +
                "{\"gstin\":\"29AABCV1234M1Z2\",\"tradeName\":\"Verma Agencies\",\"number\":\"VA-9\",\"date\":\"2025-06-03\",\"taxable\":2000,\"igst\":360}," +
                "{" + Sharma + ",\"number\":\"SS/302\",\"date\":\"2025-06-04\",\"taxable\":1000,\"cgst\":90,\"sgst\":90,\"inventoryMode\":true,\"inventoryItems\":[" +
                "{\"stockItemName\":\"Steel Rod\",\"hsn\":\"7214\",\"gstRate\":18,\"unit\":\"Nos\",\"quantity\":10,\"amount\":500}," +
                "{\"stockItemName\":\"Copper Wire\",\"hsn\":\"7408\",\"gstRate\":18,\"unit\":\"Kg\",\"quantity\":2.5,\"amount\":500}]}",
                Ledgers + ",\"igstLedger\":\"Input IGST\",\"createMissingStockItems\":true");
            Dictionary<string, object> job = Post(batch);
            Assert.Equal(new object[] { "completed", 3 }, new[] { job["state"], job["created"] });
            List<Dictionary<string, object>> rows = Vouchers("20250601", "20250630");
            Assert.Equal(new[] { "SS/301", "VA-9", "SS/302" }, rows.Select(row => row["invoiceNumber"]));
            Assert.Equal("Verma Agencies", rows[1]["partyName"]);
            Assert.Equal(new[] { 2360m, 360m }, Amounts(rows[1], "invoiceValue", "igst"));
            Assert.Contains(StockItems(), item => item.name == "Copper Wire" && item.unit == "Kg" && item.hsn == "7408");
            Assert.Equal(409, _tally.Send("POST", "/api/gst/post", batch).Status);
        }

        [Fact]
        public void ReadsTheGstVouchersOfAPeriod()
        {
            Dictionary<string, object> row = Assert.Single(Vouchers("20250401", "20250430"));
            Assert.Equal(new object[] { "purchase", "SS/101", "2025-04-05", "PV-1", "27AAPFS1234K1Z5", "Purchase" },
                new[] { "transactionType", "invoiceNumber", "invoiceDate", "voucherNumber", "gstin", "gstNature" }.Select(key => row[key]));
            Assert.Equal(new[] { 1180m, 1000m, 90m, 90m, 0m, 180m }, Amounts(row, "invoiceValue", "taxableValue", "cgst", "sgst", "igst", "netTotalTax"));
        }

        [Fact]
        public void CorrectsTheBillNumberAndDateFromGstr2B()
        {
            Dictionary<string, object> result = _tally.Post("/api/gstr2b/update", "{\"tallyPort\":" + _tally.TallyPort + ",\"company\":\"" + Acme + "\",\"updates\":[{\"voucherNumber\":\"PV-2\",\"voucherType\":\"Purchase\",\"oldDate\":\"2025-07-05\",\"newReference\":\"SS/150A\",\"newDate\":\"2025-07-04\"}]}");
            Assert.Equal(new object[] { true, 1 }, new[] { result["success"], result["altered"] });
            Dictionary<string, object> row = Assert.Single(Vouchers("20250701", "20250731"));
            Assert.Equal(new object[] { "SS/150A", "2025-07-04", 1000m }, new[] { row["invoiceNumber"], row["invoiceDate"], Amounts(row, "invoiceValue")[0] });
        }

        [Fact]
        public void FailedDocumentsBecomeIssuesWithContinueOnErrorElseTheJobStops()
        {
            string documents = "{" + Sharma + ",\"number\":\"E-1\",\"date\":\"2025-05-03\",\"taxable\":100,\"cgst\":9,\"sgst\":9,\"inventoryMode\":true,\"inventoryItems\":[{\"stockItemName\":\"Brass Sheet\",\"quantity\":1,\"amount\":100}]}," +
                "{" + Sharma + ",\"number\":\"E-2\",\"date\":\"2025-05-03\",\"taxable\":200,\"cgst\":18,\"sgst\":18}";
            Dictionary<string, object> stopped = Post(Request(documents, Ledgers));
            Assert.Equal(new object[] { "failed", 1 }, new[] { stopped["state"], stopped["created"] });
            Assert.Equal("GST document E-1 was not posted: Stock Item 'Brass Sheet' does not exist! Posting stopped after 1 voucher(s).", stopped["message"]);

            // Tally took E-2 with the batch; with continueOnError E-2 is skipped and E-1 is an issue.
            Dictionary<string, object> continued = Post(Request(documents, Ledgers + ",\"continueOnError\":true"));
            Assert.Equal(new object[] { "completed_with_errors", 0, 1, 1 }, new[] { "state", "created", "alreadyPosted", "failed" }.Select(key => continued[key]));
            Assert.Equal("E-1", ((Dictionary<string, object>)Assert.Single((ArrayList)continued["issues"]))["number"]);
            Assert.Equal("E-2", Assert.Single(Vouchers("20250501", "20250531"))["invoiceNumber"]);
        }

        [Fact]
        public void AJobWaitsWhileTallyIsUnreachableAndCanBeCancelled()
        {
            // The connector's own port does not answer Tally's XML.
            Dictionary<string, object> job = _tally.Post("/api/gst/post", Request("{" + Sharma + ",\"number\":\"W-1\",\"date\":\"2025-11-02\",\"taxable\":100}", Ledgers).Replace(":" + _tally.TallyPort + ",", ":" + _tally.Port + ","), 202);
            Dictionary<string, object> waiting = Wait(job, "waiting");
            Assert.Contains("Could not connect to TallyPrime", (string)waiting["lastError"]);
            Assert.Equal(true, _tally.Post("/api/gst/post/cancel", "{\"jobId\":\"" + job["jobId"] + "\"}")["cancelRequested"]);
            Dictionary<string, object> cancelled = Wait(job);
            Assert.Equal(new object[] { "cancelled", 0 }, new[] { cancelled["state"], cancelled["processed"] });
        }

        [Fact]
        public void AJobResumedAfterARestartDoesNotRepostItsInFlightBatch()
        {
            string first = "{" + Sharma + ",\"partyLedgerName\":\"Sharma Stores\",\"number\":\"R-1\",\"date\":\"2025-10-02\",\"taxable\":100,\"cgst\":9,\"sgst\":9}";
            Assert.Equal("completed", Post(Request(first, Ledgers))["state"]);
            // The connector stopped while the batch of was on its way to Tally, and R-1 reached it.
            GstPostingJob job = new GstPostingJob { id = Guid.NewGuid().ToString("N"), signature = "resumed", state = "running", total = 2, inFlightIndex = 0, mastersResolved = true,
                request = new JavaScriptSerializer().Deserialize<GstPostRequest>(Request(first + "," + first.Replace("R-1", "R-2"), Ledgers)) };
            File.WriteAllText(Path.Combine(ConnectorFixture.DataFolder, "JalnolixPdfToTally", "gst-post-jobs", job.id + ".json"), new JavaScriptSerializer().Serialize(job));
            typeof(LocalServer).GetMethod("ResumePersistedGstPostingJobs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Dictionary<string, object> resumed = Wait(new Dictionary<string, object> { { "jobId", job.id } });
            Assert.Equal(new object[] { "completed", 1, 1 }, new[] { resumed["state"], resumed["alreadyPosted"], resumed["created"] });
            Assert.Equal(new[] { "R-1", "R-2" }, Vouchers("20251001", "20251031").Select(row => row["invoiceNumber"]));
        }

        [Fact]
        public void MissingPurchaseTaxAndPartyLedgersAreCreatedBeforePosting()
        {
            // L-1: a party named like an existing one with another GSTIN; L-2: an exempt inter-state purchase.
            Dictionary<string, object> job = Post(Request("{\"gstin\":\"27AAACS9999Q1Z1\",\"tradeName\":\"Sharma Stores\",\"number\":\"L-1\",\"date\":\"2025-09-02\",\"taxable\":1000,\"cgst\":140,\"sgst\":140,\"cess\":120}," +
                "{" + Sharma + ",\"number\":\"L-2\",\"date\":\"2025-09-03\",\"placeOfSupply\":\"29-Karnataka\",\"taxable\":500}", ",\"percentWise\":true,\"purchaseLedgers\":{\"28\":\"Purchase @28%\"}," +
                "\"cgstLedgers\":{\"28\":\"CGST @14%\"},\"sgstLedgers\":{\"28%\":\"SGST @14%\"},\"cgstLedger\":\"Input CGST\",\"cessLedger\":\"Cess\",\"exemptLedger\":\"Exempt\",\"igstExemptLedger\":\"Interstate Exempt\""));
            Assert.Equal(new object[] { "completed", 2 }, new[] { job["state"], job["created"] });
            Dictionary<string, SupplierLedger> ledgers = TallyXml.ParseSupplierLedgers(TallyClient.Send(TallyXml.LedgerGstinListRequest(Acme), _tally.TallyPort, 10000)).ToDictionary(ledger => ledger.name);
            Assert.Equal(new[] { "Sundry Creditors", "27AAACS9999Q1Z1" }, new[] { ledgers["Sharma Stores - 27AAACS9999Q1Z1"].group, ledgers["Sharma Stores - 27AAACS9999Q1Z1"].gstin });
            Assert.Equal(new[] { "Purchase Accounts", "Purchase Accounts", "Duties & Taxes", "Duties & Taxes" }, new[] { "Purchase @28%", "Interstate Exempt", "CGST @14%", "Cess" }.Select(name => ledgers[name].group));
            List<Dictionary<string, object>> rows = Vouchers("20250901", "20250930");
            Assert.Equal(new[] { 140m, 140m, 120m, 1400m }, Amounts(rows[0], "cgst", "sgst", "cess", "invoiceValue"));
            Assert.Equal(new[] { 500m, 0m }, Amounts(rows[1], "taxableValue", "totalTax"));
        }

        [Fact]
        public void StockMastersAreCompletedButAConflictOrAMissingNameStopsThePosting()
        {
            Func<string, string, Dictionary<string, object>> post = (number, line) => Post(Request("{" + Sharma + ",\"number\":\"" + number + "\",\"date\":\"2025-08-02\",\"taxable\":100," +
                "\"cgst\":9,\"sgst\":9,\"inventoryMode\":true,\"inventoryItems\":[{\"quantity\":1,\"amount\":100," + line + "}]}", Ledgers + ",\"createMissingStockItems\":true"));
            Assert.Equal("A stock item name is missing. Every Zoho item line must have its own Tally item name.", post("K-1", "\"stockItemName\":\" \"")["message"]);
            Assert.StartsWith("Stock item 'steel rod' has HSN/SAC 7214 instead of 7308 in Tally.", (string)post("K-2", "\"stockItemName\":\"steel rod\",\"hsn\":\"7308\",\"gstRate\":18")["message"]);
            Assert.Equal("completed", post("K-3", "\"stockItemName\":\"Plain Bolt\",\"hsn\":\"7318\",\"gstRate\":18,\"unit\":\"Nos\"")["state"]);
            AutoStockMaster bolt = StockItems().Single(item => item.name == "Plain Bolt");
            Assert.Equal(new object[] { "7318", 18m, "Taxable", "Fasteners" }, new object[] { bolt.hsn, bolt.gstRate, bolt.taxability, bolt.parent });
            Assert.Equal("K-3", Assert.Single(Vouchers("20250801", "20250831"))["invoiceNumber"]);

            // Every line of an item that matches a Tally master only without punctuation takes the master's name.
            string boltLine = "{\"stockItemName\":\"Plain-Bolt\",\"hsn\":\"7318\",\"gstRate\":18,\"unit\":\"Nos\",\"quantity\":1,\"amount\":50}";
            Assert.Equal("completed", Post(Request("{" + Sharma + ",\"number\":\"K-4\",\"date\":\"2025-08-03\",\"taxable\":100,\"cgst\":9,\"sgst\":9,\"inventoryMode\":true,\"inventoryItems\":[" +
                boltLine + "," + boltLine + "]}", Ledgers + ",\"createMissingStockItems\":true"))["state"]);
        }

        [Fact]
        public void EveryVoucherBalancesAndCreditNotesReverseTheEntries()
        {
            string party = "{" + Sharma + ",\"partyLedgerName\":\"Sharma Stores\",";
            GstPostRequest input = new JavaScriptSerializer().Deserialize<GstPostRequest>(Request(party + "\"number\":\"B-1\",\"date\":\"2025-03-28\",\"cgst\":90.3,\"sgst\":90.3,\"cess\":10.2," +
                "\"invoiceValue\":1191,\"inventoryMode\":true,\"inventoryItems\":[{\"stockItemName\":\"Steel Rod\",\"gstRate\":18,\"amount\":400},{\"stockItemName\":\"Copper Wire\",\"gstRate\":18,\"amount\":600.4}]}," +
                party + "\"number\":\"B-2\",\"date\":\"2025-04-20\",\"noteType\":\"C\",\"taxable\":100,\"cgst\":9,\"sgst\":9}," +
                "{\"transactionNature\":\"journal\",\"number\":\"B-3\",\"date\":\"2025-04-21\",\"accountLines\":[{\"ledgerName\":\"Rent\",\"debit\":500},{\"ledgerName\":\"Cash\",\"credit\":500}]}",
                Ledgers + ",\"useRoundOff\":true,\"cessLedger\":\"Cess\",\"oldEntryPostingDate\":\"2025-04-01\""));
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(TallyXml.BuildGstVoucherImport(input));
            XmlNodeList vouchers = xml.GetElementsByTagName("VOUCHER");
            foreach (XmlElement voucher in vouchers)
                Assert.Equal(0m, voucher.SelectNodes("ALLLEDGERENTRIES.LIST/AMOUNT | */ACCOUNTINGALLOCATIONS.LIST/AMOUNT").Cast<XmlNode>().Sum(amount => decimal.Parse(amount.InnerText, CultureInfo.InvariantCulture)));
            Func<int, string, string> entry = (index, ledger) => vouchers[index].SelectSingleNode(ledger.Length == 0 ? "VOUCHERTYPENAME" : "ALLLEDGERENTRIES.LIST[LEDGERNAME='" + ledger + "']/AMOUNT").InnerText;
            Assert.Equal(new[] { "20250401", "20250328" }, new[] { vouchers[0]["DATE"].InnerText, vouchers[0]["REFERENCEDATE"].InnerText });
            Assert.Equal(new[] { "1191.00", "0.20", "Credit Note", "-118.00", "100.00", "Journal" },
                new[] { entry(0, "Sharma Stores"), entry(0, "Round Off"), entry(1, ""), entry(1, "Sharma Stores"), entry(1, "Purchase @18%"), entry(2, "") });
            input.documents[2].accountLines[1].credit = 400;
            Assert.Equal("The debits and credits of GST document B-3 do not match.", Assert.Throws<InvalidDataException>(() => TallyXml.BuildGstVoucherImport(input)).Message);
        }

        private string Request(string documents, string options)
        {
            return "{\"tallyPort\":" + _tally.TallyPort + ",\"company\":\"" + Acme + "\",\"purchaseVoucherType\":\"Purchase\"" + options + ",\"documents\":[" + documents + "]}";
        }

        private Dictionary<string, object> Post(string request)
        {
            return Wait(_tally.Post("/api/gst/post", request, 202));
        }

        private Dictionary<string, object> Wait(Dictionary<string, object> job, string state = null)
        {
            for (int attempt = 0; ; attempt++)
            {
                Dictionary<string, object> status = _tally.Post("/api/gst/post/status", "{\"jobId\":\"" + job["jobId"] + "\"}");
                if ((state == null ? !(bool)status["inProgress"] : (string)status["state"] == state) || attempt > 300) return status;
                Thread.Sleep(250);
            }
        }

        private List<Dictionary<string, object>> Vouchers(string fromDate, string toDate)
        {
            return ((ArrayList)_tally.Post("/api/gst/vouchers", "{\"tallyPort\":" + _tally.TallyPort + ",\"company\":\"" + Acme + "\",\"fromDate\":\"" + fromDate +
                "\",\"toDate\":\"" + toDate + "\"}")["rows"]).Cast<Dictionary<string, object>>().ToList();
        }

        private static decimal[] Amounts(Dictionary<string, object> row, params string[] keys)
        {
            return keys.Select(key => Convert.ToDecimal(row[key])).ToArray();
        }

        private List<AutoStockMaster> StockItems()
        {
            return TallyXml.ParseAutoStockItems(TallyClient.Send(TallyXml.AutoStockListRequest(Acme), _tally.TallyPort, 10000), new DateTime(2025, 12, 31));
        }
    }
}
