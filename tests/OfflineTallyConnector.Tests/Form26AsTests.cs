using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    /// <summary>
    /// Differs from the base fixture only in its seed, which holds the TDS ledgers and vouchers.
    /// </summary>
    public sealed class TdsFixture : ConnectorFixture
    {
        public TdsFixture() : base("tds-seed.xml") { }
    }

    [CollectionDefinition("tds")]
    public sealed class TdsCollection : ICollectionFixture<TdsFixture> { }

    [Collection("tds")]
    public sealed class Form26AsTests
    {
        private const string Company = "Acme Traders Pvt. Ltd.";
        private readonly TdsFixture _connector;

        public Form26AsTests(TdsFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void PostsTdsCreditsOnceCreatingMissingParties()
        {
            // The first row's TAN is in lower case with spaces and must still match an existing
            // party ledger's TAN, while the second row's TAN matches no ledger. The two rows also
            // use two date formats.
            string batch = "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"" + Company + "\",\"tdsLedger\":\"TDS Receivable\",\"transactions\":[" +
                "{\"date\":\"15-Jul-2024\",\"partyName\":\"Sharma Stores Pvt Ltd\",\"tan\":\"mums 12345 a\",\"section\":\"194C\",\"reference\":\"Q2-1\",\"amount\":1200}," +
                "{\"date\":\"2024-07-20\",\"partyName\":\"Verma Agencies\",\"tan\":\"PNEV11111C\",\"section\":\"194H\",\"reference\":\"Q2-2\",\"amount\":800}]}";
            Dictionary<string, object> posted = _connector.Post("/api/26as/post", batch);
            Assert.Equal(true, posted["success"]);
            // created counts the posted vouchers, one per row.
            Assert.Equal(2, posted["created"]);

            List<AutoLedgerMaster> ledgers = TallyXml.ParseAutoLedgers(TallyClient.Send(TallyXml.AutoLedgerListRequest(Company), _connector.TallyPort, 5000));
            // The party with the unknown TAN is created exactly once, under Sundry Debtors.
            Assert.Single(ledgers, ledger => ledger.name == "Verma Agencies" && ledger.parent == "Sundry Debtors");
            // The matched party is not created under the name from its row; its voucher uses the
            // existing ledger name instead.
            Assert.DoesNotContain(ledgers, ledger => ledger.name == "Sharma Stores Pvt Ltd");
            List<TdsVoucher> vouchers = TallyXml.ParseTdsVouchers(TallyClient.Send(TallyXml.TdsVoucherRequest(Company, "20240701", "20240731"), _connector.TallyPort, 5000), Company);
            Assert.Contains(vouchers, voucher => voucher.entries.Exists(entry => entry.ledgerName == "Sharma Stores" && entry.amount == 1200m));

            // The same batch sent again is refused with 409.
            _connector.Post("/api/26as/post", batch, 409);
        }

        [Fact]
        public void PostsCommissionJournalsAgainstTallysLedger()
        {
            // The commission ledger is given in lower case and still resolves to Tally's ledger.
            Dictionary<string, object> posted = _connector.Post("/api/26as/jv", "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"" + Company + "\",\"commissionLedger\":\"commission received\"," +
                "\"transactions\":[{\"date\":\"2024-08-01\",\"partyLedger\":\"Gupta Traders\",\"tan\":\"DELG54321B\",\"section\":\"194H\",\"amount\":5000}]}");
            Assert.Equal(true, posted["success"]);
            Assert.Equal(1, posted["created"]);
        }

        [Fact]
        public void ComparesPortalCreditsWithTallysTdsVouchers()
        {
            // Row a matches a June TDS voucher of its TAN's party. Row b has the same TAN and is
            // not matched, and no ledger has row c's TAN.
            Dictionary<string, object> result = _connector.Post("/api/26as/compare", "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"" + Company + "\",\"fromDate\":\"2024-06-01\",\"toDate\":\"2024-06-30\",\"tdsLedgers\":[\"TDS Receivable\"],\"transactions\":[" +
                "{\"key\":\"a\",\"tan\":\"MUMS12345A\",\"amount\":1500},{\"key\":\"b\",\"tan\":\"MUMS12345A\",\"amount\":99},{\"key\":\"c\",\"tan\":\"BLRX99999Z\",\"amount\":10}]}");
            // Rows come back in the order of the request.
            ArrayList rows = (ArrayList)result["rows"];
            Dictionary<string, object> matched = (Dictionary<string, object>)rows[0];
            Assert.Equal(true, matched["matched"]);
            Assert.Equal("Sharma Stores", matched["partyLedger"]);
            Assert.Equal("J-7", matched["voucherNumber"]);
            Assert.Equal("No TDS voucher of Sharma Stores in the period.", ((Dictionary<string, object>)rows[1])["status"]);
            Assert.Equal("No Tally ledger has TAN BLRX99999Z.", ((Dictionary<string, object>)rows[2])["status"]);
            // Only row a counts as matched.
            Assert.Equal(1, result["matched"]);
        }

        [Fact]
        public void BatchesAreRefusedForAmbiguousTanRepeatedRowsAndUnknownCommissionLedger()
        {
            // Shared start of each request; each call appends its own fields and the closing
            // brace.
            string prefix = "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"" + Company + "\",";
            string row = "{\"date\":\"2024-09-01\",\"partyName\":\"Gupta\",\"tan\":\"DELG54321B\",\"amount\":300}";
            // The seed has more than one ledger with this TAN, so the party cannot be chosen.
            Assert.Contains("More than one Tally ledger has TAN DELG54321B", (string)_connector.Post("/api/26as/post", prefix + "\"tdsLedger\":\"TDS Receivable\",\"transactions\":[" + row + "]}", 422)["message"]);
            // The same row twice in one batch is refused.
            Assert.Contains("same transaction more than once", (string)_connector.Post("/api/26as/post", prefix + "\"tdsLedger\":\"TDS Receivable\",\"transactions\":[" + row + "," + row + "]}", 422)["message"]);
            // An unknown commission ledger is refused by name and company.
            Assert.Equal("Commission ledger 'Brokerage' is not available in " + Company + ".", _connector.Post("/api/26as/jv", prefix + "\"commissionLedger\":\"Brokerage\",\"transactions\":[" + row + "]}", 422)["message"]);
        }
    }
}
