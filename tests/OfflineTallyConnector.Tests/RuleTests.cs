/*
 * Exercises the connector's request rules: origin and route checks on its HTTP router, the 503
 * answer when Tally is unreachable, the current-company import fallback, open-company name
 * matching and import-result parsing. Every test uses the single ConnectorFixture shared by the
 * "connector" collection, calling Send for HTTP requests and reading its Port and TallyPort. The
 * ImportWithFallback helper builds a Tally import envelope and calls a non-public static method of
 * LocalServer through reflection. FreePort supplies a loopback port on which nothing listens.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    /// <summary>
    /// xUnit runs every class in the "connector" collection against one fixture instance and does
    /// not run them in parallel with each other.
    /// </summary>
    [Collection("connector")]
    public sealed class RuleTests
    {
        private readonly ConnectorFixture _connector;

        public RuleTests(ConnectorFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void RouterRefusesForeignOriginsUnknownRoutesAndFilesOutsideTheWebRoot()
        {
            // A foreign origin is refused with 403, yet the CORS header still names the portal
            // origin rather than echoing the caller's.
            HttpResult foreign = _connector.Send("POST", "/api/tally/license", "{}", "https://evil.example");
            Assert.Equal(403, foreign.Status);
            Assert.Equal("https://portal.example", foreign.Headers["Access-Control-Allow-Origin"]);
            // The loopback origin on the connector's own port is accepted.
            Assert.Equal(200, _connector.Send("GET", "/", origin: "http://127.0.0.1:" + _connector.Port).Status);
            Assert.Equal(404, _connector.Send("POST", "/api/no-such-job", "{}").Status);
            // "%2e%2e" is a percent-encoded "..", so this path tries to climb out of the web root
            // and must not be served.
            Assert.Equal(404, _connector.Send("GET", "/%2e%2e/OfflineTallyConnector.csproj").Status);
            // A body holding only a company name is expected to fail validation with 422.
            Assert.Equal(422, _connector.Send("POST", "/api/company-config/save", "{\"company\":\"Acme\"}").Status);
        }

        [Fact]
        public void UnreachableTallyAnswers503()
        {
            // Nothing listens on a port that FreePort has just released, so the connector's call
            // to Tally cannot connect.
            HttpResult result = _connector.Send("POST", "/api/tally/license", "{\"tallyPort\":" + FreePort() + "}");
            Assert.Equal(503, result.Status);
            Assert.Contains("Could not connect to TallyPrime", result.Body);
        }

        [Fact]
        public void ScopeFallbackImportsOnlyIntoTheVerifiedCurrentCompany()
        {
            // The company is named here in different case and without punctuation, yet the import
            // is expected to succeed and create one ledger.
            ImportResult created = TallyXml.ParseImportResult(ImportWithFallback("ACME TRADERS PVT LTD", "Verma Agencies"));
            Assert.True(created.Success, created.Message);
            Assert.Equal(1, created.Created);

            // Reflection wraps any exception the invoked method throws in
            // TargetInvocationException, so the real error is read from InnerException.
            TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => ImportWithFallback("Acme Exports", "Gupta & Sons"));
            Assert.IsType<InvalidDataException>(refused.InnerException);
            Assert.Contains("will not use an unscoped import", refused.InnerException.Message);
        }

        [Fact]
        public void SingleOpenCompanyMatchNeedsExactlyOneOpenCompanyOfTheSameIdentity()
        {
            // The match ignores case, punctuation and surrounding spaces, returns the open
            // company's trimmed name, and skips the "0" and empty entries.
            Assert.Equal("Acme Traders Pvt. Ltd.", LocalServer.SingleOpenCompanyMatch("acme traders pvt ltd", new[] { " Acme Traders Pvt. Ltd. ", "0", "" }));
            Assert.Equal(string.Empty, LocalServer.SingleOpenCompanyMatch("Acme Traders", new[] { "Acme Exports LLP" }));
            // With two open companies the result is empty, even though one of them matches
            // exactly.
            Assert.Equal(string.Empty, LocalServer.SingleOpenCompanyMatch("Acme Exports LLP", new[] { "Acme Exports LLP", "Acme Traders Pvt. Ltd." }));
        }

        [Fact]
        public void ParseImportResultReportsTallyErrors()
        {
            // The LINEERROR text becomes the result message.
            ImportResult rejected = TallyXml.ParseImportResult("<RESPONSE><CREATED>0</CREATED><ALTERED>0</ALTERED><ERRORS>1</ERRORS><LINEERROR>Ledger 'Rent' does not exist!</LINEERROR></RESPONSE>");
            Assert.False(rejected.Success);
            Assert.Equal("Ledger 'Rent' does not exist!", rejected.Message);

            // An import that reports errors fails even when some vouchers were created, and the
            // created count is still kept.
            ImportResult partial = TallyXml.ParseImportResult("<RESPONSE><CREATED>2</CREATED><ERRORS>1</ERRORS><EXCEPTIONS>0</EXCEPTIONS></RESPONSE>");
            Assert.False(partial.Success);
            Assert.Equal(2, partial.Created);

            ImportResult nothing = TallyXml.ParseImportResult("<RESPONSE><CREATED>0</CREATED><ALTERED>0</ALTERED><ERRORS>0</ERRORS></RESPONSE>");
            Assert.False(nothing.Success);
            Assert.Contains("did not create or alter", nothing.Message);

            // A response with no counts at all also fails.
            Assert.False(TallyXml.ParseImportResult("<RESPONSE>Unknown Request, cannot be processed</RESPONSE>").Success);
        }

        private string ImportWithFallback(string company, string ledger)
        {
            // The ledger name is XML-escaped for "&" so that "Gupta & Sons" still gives
            // well-formed XML.
            string xml = "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Import</TALLYREQUEST><TYPE>Data</TYPE><ID>All Masters</ID></HEADER>" +
                "<BODY><DESC><STATICVARIABLES><SVCURRENTCOMPANY>" + company + "</SVCURRENTCOMPANY></STATICVARIABLES></DESC>" +
                "<DATA><TALLYMESSAGE><LEDGER NAME=\"" + ledger.Replace("&", "&amp;") + "\" ACTION=\"Create\"><PARENT>Sundry Debtors</PARENT></LEDGER></TALLYMESSAGE></DATA></BODY></ENVELOPE>";
            // The method is private and static, so it is found with NonPublic | Static and invoked
            // with a null target.
            MethodInfo method = typeof(LocalServer).GetMethod("SendGstImportWithCurrentCompanyFallback", BindingFlags.NonPublic | BindingFlags.Static);
            return (string)method.Invoke(null, new object[] { xml, company, _connector.TallyPort, 10000 });
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the OS pick a free port, which is read back and then
            // released with Stop.
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
