/*
 * Tests intercompany voucher transfer, bank transaction transfer and bank statement posting
 * against a connector seeded from "transfers-seed.xml". Transfer, BankMapping and Statement build
 * each request body as a JSON string. The fixture's Post sends it, checks the expected status and
 * returns the decoded object, and Refused reads the 422 message. Results are verified by reading
 * vouchers back through TallyClient and TallyXml, with Vouchers flattening each to one line. All
 * tests share one fixture, so their postings accumulate. The statement tests therefore read back
 * separate months, May and June.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    /// <summary>
    /// Only selects the seed file and passes it to the base constructor.
    /// </summary>
    public sealed class TransfersFixture : ConnectorFixture
    {
        public TransfersFixture() : base("transfers-seed.xml") { }
    }

    /// <summary>
    /// Through ICollectionFixture, xUnit creates one TransfersFixture for the "transfers"
    /// collection and hands the same instance to each test class in it.
    /// </summary>
    [CollectionDefinition("transfers")]
    public sealed class TransfersCollection : ICollectionFixture<TransfersFixture> { }

    // Intercompany voucher transfer, bank transaction transfer, bank statement posting.
    [Collection("transfers")]
    public sealed class TransferTests
    {
        /// <summary>
        /// Maps lowercase source type "sales" to target type Purchase. It renames the Sales ledger
        /// to Purchases and the target company's own party ledger to the source company's name.
        /// Because it is a raw fragment, it is spliced into Transfer's object.
        /// </summary>
        private const string SalesToPurchase = "\"mappings\":[{\"sourceVoucherType\":\"sales\",\"targetVoucherType\":\"Purchase\",\"ledgerMappings\":[" +
            "{\"sourceLedger\":\"Sales\",\"targetLedger\":\"Purchases\"},{\"sourceLedger\":\"Acme Exports LLP\",\"targetLedger\":\"Acme Traders Pvt. Ltd.\"}]}]";
        private readonly TransfersFixture _connector;

        public TransferTests(TransfersFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void CopiesMappedVouchersIntoTheTargetOnce()
        {
            // The preview lists vouchers 101 and 102 in that order. The first becomes a Purchase
            // marked opposite, for 5000.
            ArrayList rows = (ArrayList)_connector.Post("/api/intercompany/preview", Transfer(SalesToPurchase))["rows"];
            Assert.Equal(new object[] { 101, 102 }, Field(rows, "id"));
            Dictionary<string, object> first = (Dictionary<string, object>)rows[0];
            Assert.Equal("Purchase", first["targetVoucherType"]);
            Assert.Equal(true, first["opposite"]);
            Assert.Equal(5000m, first["amount"]);

            // Posting creates both vouchers. Read back, the party ledger carries the positive
            // amount and Purchases the negative one, for example 5000.00 and -5000.00.
            Dictionary<string, object> posted = _connector.Post("/api/intercompany/post", Transfer(SalesToPurchase + ",\"voucherIds\":[101,102]"));
            Assert.Equal(2, posted["created"]);
            Assert.Equal(new[] { "Purchase 20240405 S-1: Acme Traders Pvt. Ltd. 5000.00, Purchases -5000.00", "Purchase 20240410 S-2: Acme Traders Pvt. Ltd. 3000.00, Purchases -3000.00" },
                Vouchers("Acme Exports LLP", "Purchase"));
            // Posting the same IDs again, even in the reverse order, is refused with 409.
            Assert.Contains("already posted", (string)_connector.Post("/api/intercompany/post", Transfer(SalesToPurchase + ",\"voucherIds\":[102,101]"), 409)["message"]);
        }

        [Fact]
        public void CopiesABankLedgersTransactionsCreatingTheTargetBankLedger()
        {
            // createIfMissing lets the transfer create HDFC Bank in the target company.
            const string banks = "\"bankMappings\":[{\"sourceLedger\":\"HDFC Bank\",\"targetLedger\":\"HDFC Bank\",\"selected\":true,\"createIfMissing\":true}]";
            Dictionary<string, object> preview = _connector.Post("/api/bank-transfer/preview", Transfer(banks));
            ArrayList rows = (ArrayList)preview["rows"];
            Assert.Equal(new object[] { 103, 104 }, Field(rows, "id"));
            Assert.Equal(new object[] { "Payment", "Receipt" }, Field(rows, "targetVoucherType"));
            Assert.Equal(new object[] { "Rent", "Interest Received" }, Field(rows, "counterLedger"));
            // The preview already names HDFC Bank as a ledger it will create.
            Assert.Equal(new object[] { "HDFC Bank" }, ((ArrayList)preview["createdBankLedgerNames"]).ToArray());

            Dictionary<string, object> posted = _connector.Post("/api/bank-transfer/post", Transfer(banks + ",\"voucherIds\":[103,104]"));
            Assert.Equal(2, posted["created"]);
            // After posting, the target's ledger list must hold HDFC Bank under Bank Accounts.
            Assert.Contains(TallyXml.ParseAutoLedgers(TallyClient.Send(TallyXml.AutoLedgerListRequest("Acme Exports LLP"), _connector.TallyPort, 10000)),
                delegate(AutoLedgerMaster ledger) { return ledger.name == "HDFC Bank" && ledger.parent == "Bank Accounts"; });
            Assert.Equal(new[] { "Payment 20240412 BP-1: Rent -2000.00, HDFC Bank 2000.00" }, Vouchers("Acme Exports LLP", "Payment"));
            Assert.Equal(new[] { "Receipt 20240415 R-1: HDFC Bank -700.00, Interest Received 700.00" }, Vouchers("Acme Exports LLP", "Receipt"));
        }

        [Fact]
        public void PostsBankStatementRowsAsPaymentReceiptAndContra()
        {
            // A debit row becomes a Payment and a credit row a Receipt, while a contra debit goes
            // against the Cash ledger. The second row's date "03/05/2024" is read day first and
            // becomes 20240503.
            Dictionary<string, object> posted = _connector.Post("/api/bank/post", Statement("Rent", "\"cashLedger\":\"Cash\",\"transactions\":[" +
                "{\"date\":\"2024-05-02\",\"reference\":\"CHQ 11\",\"narration\":\"Rent\",\"debit\":1200},{\"date\":\"03/05/2024\",\"credit\":800}," +
                "{\"date\":\"2024-05-04\",\"narration\":\"ATM\",\"debit\":300,\"isContra\":true}]"));
            Assert.Equal(3, posted["created"]);
            // A null type keeps every voucher type, and the May range keeps out the June postings
            // of the other statement test.
            Assert.Equal(new[] { "Payment 20240502 : Rent -1200.00, HDFC Bank 1200.00", "Receipt 20240503 : HDFC Bank -800.00, Rent 800.00", "Contra 20240504 : Cash -300.00, HDFC Bank 300.00" },
                Vouchers("Acme Traders Pvt. Ltd.", null, "20240501", "20240531"));
        }

        [Fact]
        public void IntercompanyTransferRefusesOneCompanyAPeriodBackwardsAndMappingsTheTargetLacks()
        {
            // The replaced text matches only targetCompany, since it is followed by fromDate. The
            // refusal shows that companies differing only in case and punctuation count as one
            // company.
            Assert.Equal("Primary company and target company must be different.", Refused("/api/intercompany/preview", Transfer(SalesToPurchase).Replace("Acme Exports LLP\",\"from", "ACME TRADERS PVT LTD\",\"from")));
            // Only fromDate starts with "2024-04-01", so this moves it to 2024-05-01, after the
            // toDate of 2024-04-30.
            Assert.Equal("From date cannot be after To date.", Refused("/api/intercompany/preview", Transfer(SalesToPurchase).Replace("2024-04-01", "2024-05-01")));
            Assert.Equal("Target voucher type 'Sales' is not available in Acme Exports LLP.", Refused("/api/intercompany/preview", Transfer(SalesToPurchase.Replace("\"Purchase\"", "\"Sales\""))));
            // Matching the quoted "Purchases" changes the target ledger while leaving the
            // "Purchase" voucher type alone.
            Assert.Equal("Target ledger 'Sales' is not available in Acme Exports LLP.", Refused("/api/intercompany/preview", Transfer(SalesToPurchase.Replace("\"Purchases\"", "\"Sales\""))));
            // Voucher 105 is not among the mapped vouchers the preview returns, so it cannot be
            // posted.
            Assert.Contains("Voucher 105 is not in the preview", Refused("/api/intercompany/post", Transfer(SalesToPurchase + ",\"voucherIds\":[105]")));
        }

        [Fact]
        public void BankTransferNeedsBankLedgersOnBothSides()
        {
            // Rent exists but is not a bank ledger, so it cannot be the source.
            Assert.StartsWith("Source bank ledger 'Rent' is not available under Bank Accounts", Refused("/api/bank-transfer/preview", BankMapping("Rent", "Axis Bank", true)));
            // createIfMissing does not let a non-bank ledger of that name be reused.
            Assert.Equal("Target ledger 'Rent' already exists but is not a bank ledger. Choose another target bank ledger.", Refused("/api/bank-transfer/preview", BankMapping("SBI OD", "Rent", true)));
            // Without createIfMissing, a missing target bank ledger is an error.
            Assert.StartsWith("Target bank ledger 'SBI OD' does not exist.", Refused("/api/bank-transfer/preview", BankMapping("SBI OD", "SBI OD", false)));
            // Both ledgers are valid, so the preview succeeds with no rows in the April range and
            // nothing to create.
            Dictionary<string, object> overdraft = _connector.Post("/api/bank-transfer/preview", BankMapping("SBI OD", "Axis Bank", false));
            Assert.Equal(0, overdraft["count"]);
            Assert.Empty((ArrayList)overdraft["createdBankLedgerNames"]);
        }

        [Fact]
        public void BankStatementNeedsACounterLedgerAndPostsABatchOnceUnlessDuplicatesAreAllowed()
        {
            // No cashLedger is given, yet the contra credit is expected to post against Cash.
            const string deposit = "\"transactions\":[{\"date\":\"2024-06-05\",\"credit\":400,\"isContra\":true}]";
            // A counter ledger of only a space is treated as missing.
            Assert.Equal("Counter ledger is required.", Refused("/api/bank/post", Statement(" ", deposit)));
            Assert.Equal(1, _connector.Post("/api/bank/post", Statement("Rent", deposit))["created"]);
            Assert.Equal(new[] { "Contra 20240605 : HDFC Bank -400.00, Cash 400.00" }, Vouchers("Acme Traders Pvt. Ltd.", null, "20240601", "20240630"));
            // Posting the same batch again is refused with 409, until allowDuplicates is set.
            Assert.Contains("already posted", (string)_connector.Post("/api/bank/post", Statement("Rent", deposit), 409)["message"]);
            Assert.Equal(1, _connector.Post("/api/bank/post", Statement("Rent", deposit + ",\"allowDuplicates\":true"))["created"]);
        }

        private string Transfer(string fields)
        {
            // Fixes the source and target companies and the April 2024 range. The fields must be
            // complete JSON members with no leading comma.
            return "{\"tallyPort\":" + _connector.TallyPort + ",\"sourceCompany\":\"Acme Traders Pvt. Ltd.\",\"targetCompany\":\"Acme Exports LLP\",\"fromDate\":\"2024-04-01\",\"toDate\":\"2024-04-30\"," + fields + "}";
        }

        private string BankMapping(string source, string target, bool create)
        {
            // Inserts the ledger names unescaped, which is enough for the plain names the tests
            // use.
            return Transfer("\"bankMappings\":[{\"sourceLedger\":\"" + source + "\",\"targetLedger\":\"" + target + "\",\"selected\":true,\"createIfMissing\":" + (create ? "true" : "false") + "}]");
        }

        private string Statement(string counterLedger, string fields)
        {
            return "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"Acme Traders Pvt. Ltd.\",\"bankLedger\":\"HDFC Bank\",\"counterLedger\":\"" + counterLedger + "\"," + fields + "}";
        }

        private string Refused(string path, string json)
        {
            // Expects a 422 and returns only its message.
            return (string)_connector.Post(path, json, 422)["message"];
        }

        private static object[] Field(ArrayList rows, string name)
        {
            List<object> values = new List<object>();
            // Keeps the row order, so assertions can compare IDs and types positionally.
            foreach (Dictionary<string, object> row in rows) values.Add(row[name]);
            return values.ToArray();
        }

        // The company's vouchers as the stand-in holds them: "type date number: ledger amount, ...".
        private List<string> Vouchers(string company, string type, string fromDate = "20240101", string toDate = "20241231")
        {
            XmlDocument document = new XmlDocument();
            // Requests the company's vouchers for the date range, given as yyyyMMdd, and parses
            // the reply.
            document.LoadXml(TallyClient.Send(TallyXml.TransferVoucherRequest(company, fromDate, toDate), _connector.TallyPort, 10000));
            List<string> vouchers = new List<string>();
            foreach (XmlElement voucher in document.GetElementsByTagName("VOUCHER"))
            {
                // A null type keeps every voucher.
                if (type != null && voucher["VOUCHERTYPENAME"].InnerText != type) continue;
                List<string> entries = new List<string>();
                // Each ledger entry is rendered as "ledger amount" in the order Tally returned it.
                foreach (XmlElement entry in voucher.GetElementsByTagName("ALLLEDGERENTRIES.LIST")) entries.Add(entry["LEDGERNAME"].InnerText + " " + entry["AMOUNT"].InnerText);
                // A voucher without VOUCHERNUMBER gets an empty number, so statement postings read
                // as "Payment 20240502 : ...".
                vouchers.Add(voucher["VOUCHERTYPENAME"].InnerText + " " + voucher["DATE"].InnerText + " " + (voucher["VOUCHERNUMBER"] == null ? "" : voucher["VOUCHERNUMBER"].InnerText) + ": " + string.Join(", ", entries));
            }
            return vouchers;
        }
    }
}
