/*
 * Runs one short test for each basic connector job on the shared "connector" fixture: serving the
 * page and answering CORS preflight, detecting Tally and its companies, reading the licence
 * serial, and saving and loading a company's ledger configuration. Requests go through the
 * fixture's Send and Post helpers, and responses are read as parsed JSON dictionaries.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    // One short test a job, through the running connector and the Tally stand-in.
    [Collection("connector")]
    public sealed class JobTests
    {
        private readonly ConnectorFixture _connector;

        public JobTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void ServesThePageAndAnswersPreflight()
        {
            HttpResult page = _connector.Send("GET", "/");
            Assert.Equal(200, page.Status);
            Assert.StartsWith("text/html", page.Headers["Content-Type"]);
            Assert.Contains("Offline Tally Connector", page.Body);

            // A preflight gets 204 and echoes the caller's origin back in
            // Access-Control-Allow-Origin.
            HttpResult preflight = _connector.Send("OPTIONS", "/api/tally/detect", origin: "https://portal.example");
            Assert.Equal(204, preflight.Status);
            Assert.Equal("https://portal.example", preflight.Headers["Access-Control-Allow-Origin"]);
        }

        [Fact]
        public void DetectsTallyAndListsItsCompanies()
        {
            Dictionary<string, object> current = _connector.Post("/api/tally/detect", "{\"tallyPort\":" + _connector.TallyPort + "}");
            Assert.Equal(_connector.TallyPort, current["port"]);
            // Given a port, only that one port is checked, and by default only the current company
            // is listed.
            Assert.Equal(1, current["checkedPorts"]);
            Assert.Equal(new object[] { "Acme Traders Pvt. Ltd." }, ((ArrayList)current["companies"]).ToArray());

            // With includeAllOpenCompanies true, the other open companies follow the current one
            // in the list.
            Dictionary<string, object> open = _connector.Post("/api/tally/detect", "{\"tallyPort\":" + _connector.TallyPort + ",\"includeAllOpenCompanies\":true}");
            Assert.Equal(new object[] { "Acme Traders Pvt. Ltd.", "Acme Exports LLP" }, ((ArrayList)open["companies"]).ToArray());
        }

        [Fact]
        public void ReadsTheLicenceSerial()
        {
            Dictionary<string, object> licence = _connector.Post("/api/tally/license", "{\"tallyPort\":" + _connector.TallyPort + "}");
            Assert.Equal(new object[] { "790055501" }, ((ArrayList)licence["serials"]).ToArray());
            Assert.Equal("license-info-function", licence["detection"]);
        }

        [Fact]
        public void SavesAndLoadsACompanyLedgerConfiguration()
        {
            // The company is sent with spaces around it, and the plain name loads it below, so the
            // name is trimmed before the configuration is stored under DataFolder.
            Dictionary<string, object> saved = _connector.Post("/api/company-config/save", "{\"company\":\" Acme Traders Pvt. Ltd. \",\"config\":{\"igstLedger\":\"IGST Input\",\"rates\":[5,18]}}");
            Assert.StartsWith(ConnectorFixture.DataFolder, (string)saved["folder"]);

            Dictionary<string, object> loaded = _connector.Post("/api/company-config/load", "{\"company\":\"Acme Traders Pvt. Ltd.\"}");
            Dictionary<string, object> config = (Dictionary<string, object>)((Dictionary<string, object>)loaded["record"])["config"];
            Assert.Equal("IGST Input", config["igstLedger"]);
            Assert.Equal(new object[] { 5, 18 }, ((ArrayList)config["rates"]).ToArray());

            // A company with no saved configuration returns found false and not an error.
            Assert.Equal(false, _connector.Post("/api/company-config/load", "{\"company\":\"Acme Exports LLP\"}")["found"]);
        }
    }
}
