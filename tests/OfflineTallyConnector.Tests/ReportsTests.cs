/*
 * Tests GST filing status, NCE financial statements and CA report export against a Tally server
 * loaded from reports-seed.xml. ReportJobTests works through HTTP endpoints. ReportRuleTests calls
 * private static LocalServer methods by reflection and calls TallyXml and CaReportExports
 * directly. GstLiveCache is static state for the whole process: tests write into it, clear it and
 * reset GstLiveCacheLoaded, so its contents carry from test to test and into whatever
 * SaveGstLiveCache writes. Both classes share one fixture through the "reports" collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    /// <summary>
    /// Built once for the "reports" collection and shared by ReportJobTests and ReportRuleTests.
    /// </summary>
    public sealed class ReportsFixture : ConnectorFixture { public ReportsFixture() : base("reports-seed.xml") { } }

    [CollectionDefinition("reports")]
    public sealed class ReportsCollection : ICollectionFixture<ReportsFixture> { }

    // GST filing status, NCE financial statements and CA report export, through the running connector.
    [Collection("reports")]
    public sealed class ReportJobTests
    {
        private readonly ReportsFixture _connector;

        public ReportJobTests(ReportsFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void ListsFilingStatusAndRefreshesEveryGstinPartyInTheBackground()
        {
            // With no filter, the status list has one party per GSTIN party in the seed, in
            // alphabetical order.
            ArrayList rows = (ArrayList)_connector.Post("/api/gst-filing/status", Body(string.Empty))["rows"];
            Assert.Equal(new object[] { "Gupta & Sons", "Patel Traders", "Sharma Stores", "Verma Agencies" }, rows.Cast<Dictionary<string, object>>().Select(row => row["partyName"]).ToArray());

            // Patel Traders' rows, cached 13 hours ago, stay stale when the new lookup fails.
            ((IDictionary)typeof(LocalServer).GetField("GstLiveCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))["Acme Traders Pvt. Ltd.|24AAGFP3456N1Z1"] = new GstLiveCacheEntry { attemptedAt = DateTime.UtcNow.AddHours(-13),
                rows = new List<GstFilingStatusRow> { new GstFilingStatusRow { partyName = "Patel Traders", gstin = "24AAGFP3456N1Z1", returnType = "GSTR-1", returnPeriod = "032025", status = "Filed", lastUpdatedAt = DateTime.UtcNow.AddHours(-13).ToString("o") } } };
            // Of the 4 parties, 3 lookups succeed and Patel Traders fails; its 13-hour-old entry
            // counts as neither updated nor cached, because it is older than the cache window.
            Dictionary<string, object> first = Refresh();
            Assert.Equal(new object[] { "completed", 4, 3, 0, 1 }, new[] { first["state"], first["total"], first["updated"], first["cached"], first["failed"] });
            Assert.Equal(new object[] { "Patel Traders: The GST portal returned no filing details." }, ((ArrayList)first["failures"]).ToArray());
            // Run again at once, the 3 parties just fetched are counted as cached, with no new
            // lookups.
            Dictionary<string, object> second = Refresh();
            Assert.Equal(new object[] { 0, 3 }, new[] { second["updated"], second["cached"] });

            // Filtering by party and return type leaves one row; live true marks a row taken from
            // the lookup, not from Tally.
            ArrayList live = (ArrayList)_connector.Post("/api/gst-filing/status", Body(",\"partyName\":\"Sharma Stores\",\"returnTypes\":[\"GSTR-1\"]"))["rows"];
            Dictionary<string, object> row1 = (Dictionary<string, object>)Assert.Single(live);
            Assert.Equal(new object[] { "042025", "Filed", true }, new[] { row1["returnPeriod"], row1["status"], row1["live"] });
        }

        [Fact]
        public void ReadsCurrentAndComparativeNceSnapshots()
        {
            Dictionary<string, object> result = _connector.Post("/api/nce/financials", "{\"tallyPort\":" + _connector.TallyPort +
                ",\"currentCompany\":\"Acme Traders Pvt. Ltd.\",\"currentFromDate\":\"2025-04-01\",\"currentToDate\":\"2026-03-31\",\"comparativeFromDate\":\"20250401\",\"comparativeToDate\":\"20250430\"}");
            Dictionary<string, object> current = (Dictionary<string, object>)result["current"], comparative = (Dictionary<string, object>)result["comparative"];
            // The current period uses dashed dates and the comparative period uses compact ones;
            // in both, assets equal equity and liabilities at 38000.
            Assert.Equal(new[] { 38000m, 38000m, 4000m }, Totals(current, "assets", "equityAndLiabilities", "profitBeforeTax"));
            Assert.Equal(new object[] { 3, 1, "Acme Traders Private Limited" }, new[] { current["voucherCount"], current["unmappedLedgerCount"], ((Dictionary<string, object>)current["profile"])["formalName"] });
            // The comparative toDate comes back in the compact yyyyMMdd form, whatever form was
            // sent.
            Assert.Equal(new object[] { "20250430", 2 }, new[] { comparative["toDate"], comparative["voucherCount"] });
            Assert.Equal(new[] { 38000m, 38000m }, Totals(comparative, "assets", "equityAndLiabilities"));
        }

        [Fact]
        public void ExportsATrialBalanceAsExcelAndPdf()
        {
            // download true adds an attachment header whose file name is "company - report.xls".
            HttpResult excel = _connector.Send("POST", "/api/ca-report", Report("Trial Balance", "xls", true));
            Assert.Equal("application/vnd.ms-excel", excel.Headers["Content-Type"]);
            Assert.Equal("attachment; filename=\"Acme Traders Pvt. Ltd. - Trial Balance.xls\"", excel.Headers["Content-Disposition"]);
            Assert.Contains("<tr><td>Sharma Stores</td><td>7000.00</td><td></td></tr>", excel.Body);

            HttpResult pdf = _connector.Send("POST", "/api/ca-report", Report("Trial Balance", "pdf", false));
            // With download false, the response has no Content-Disposition header.
            Assert.Equal(new object[] { 200, "application/pdf", null }, new object[] { pdf.Status, pdf.Headers["Content-Type"], pdf.Headers["Content-Disposition"] });
            Assert.StartsWith("%PDF-1.4", pdf.Body);
            // Each PDF text line is drawn with Tj, and cells are joined with " | "; the empty
            // credit cell leaves a trailing " |".
            Assert.Contains("(Trial Balance    Page 1 of 1) Tj", pdf.Body);
            Assert.Contains("(Sharma Stores | 7000.00 |) Tj", pdf.Body);
        }

        private string Body(string extra)
        {
            return "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"Acme Traders Pvt. Ltd.\"" + extra + "}";
        }

        private string Report(string report, string format, bool download)
        {
            return Body(",\"report\":\"" + report + "\",\"format\":\"" + format + "\",\"download\":" + (download ? "true" : "false"));
        }

        private Dictionary<string, object> Refresh()
        {
            // The refresh starts with 202 and returns the job. The loop polls up to 100 times, 100
            // ms apart (about ten seconds), until the job is completed or failed, and returns the
            // last state either way.
            Dictionary<string, object> job = (Dictionary<string, object>)_connector.Post("/api/gst-filing/refresh", Body(string.Empty), 202)["job"];
            for (int attempt = 0; attempt < 100 && (string)job["state"] != "completed" && (string)job["state"] != "failed"; attempt++)
            {
                Thread.Sleep(100);
                job = (Dictionary<string, object>)_connector.Post("/api/gst-filing/refresh/status", "{}")["job"];
            }
            return job;
        }

        private static decimal[] Totals(Dictionary<string, object> snapshot, params string[] names)
        {
            Dictionary<string, object> totals = (Dictionary<string, object>)snapshot["totals"];
            // Convert.ToDecimal is used because a parsed number may come back as an int or as a
            // decimal.
            return names.Select(name => Convert.ToDecimal(totals[name])).ToArray();
        }
    }

    [Collection("reports")]
    public sealed class ReportRuleTests
    {
        private readonly ReportsFixture _connector;

        public ReportRuleTests(ReportsFixture connector)
        {
            _connector = connector;
        }

        [Fact]
        public void CachedLiveRowsReplaceTallyRowsAndARecentLookupCoolsDown()
        {
            // CompleteGstLiveLookup saves the fetched rows in the cache under the key
            // "company|gstin".
            Call("CompleteGstLiveLookup", "Rule Co|27AAPFS1234K1Z5", new List<GstFilingStatusRow> { Row("Sharma Stores", "27AAPFS1234K1Z5", "GSTR-1", "Filed") });
            Call("CompleteGstLiveLookup", "Rule Co|29AABCV5678L1Z2", new List<GstFilingStatusRow> { Row("Verma Agencies", "29AABCV5678L1Z2", "GSTR-1", "Filed") });
            GstFilingStatusRow placeholder = Row("Sharma Stores", "27AAPFS1234K1Z5", string.Empty, "Not checked");
            placeholder.isPlaceholder = true;
            List<GstFilingStatusRow> rows = new List<GstFilingStatusRow> { placeholder, Row("Verma Agencies", "29AABCV5678L1Z2", "GSTR-3B", "Filed"), Row("Verma Agencies", "29AABCV5678L1Z2", "GSTR-1", "Not Filed") };
            // MergePersistedGstLiveRows replaces rows in the list it is given. Sharma's
            // placeholder and Verma's Tally "Not Filed" GSTR-1 give way to the cached Filed rows,
            // marked live, while Verma's GSTR-3B, which has no cached row, stays as it was with
            // live false.
            Call("MergePersistedGstLiveRows", "Rule Co", rows);
            Assert.Equal(new[] { "Sharma Stores GSTR-1 Filed True", "Verma Agencies GSTR-1 Filed True", "Verma Agencies GSTR-3B Filed False" },
                rows.Select(row => row.partyName + " " + row.returnType + " " + row.status + " " + row.live).ToArray());

            // The array is passed as the argument list itself, so the method's second parameter is
            // written back into reserve[1].
            object[] reserve = { "Rule Co|24AAGFP3456N1Z1", 0 };
            Assert.True((bool)Call("TryReserveGstLiveLookup", reserve));
            // A second reservation for the same key right after the first is refused and writes 15
            // into reserve[1].
            Assert.False((bool)Call("TryReserveGstLiveLookup", reserve));
            Assert.Equal(15, reserve[1]);

            // A saved cache past the serializer's default 2 MB is loaded again, not dropped.
            Call("CompleteGstLiveLookup", "Rule Co|BIG", new List<GstFilingStatusRow> { Row("Big Co", "BIG", "GSTR-1", new string('x', 2200000)) });
            // Clearing the cache and resetting GstLiveCacheLoaded forces the next call to load the
            // saved cache again. The refusal that follows shows the earlier reservation came back
            // with it; if the oversized file had been dropped, the reservation would succeed.
            IDictionary cache = (IDictionary)typeof(LocalServer).GetField("GstLiveCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            cache.Clear();
            typeof(LocalServer).GetField("GstLiveCacheLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Assert.False((bool)Call("TryReserveGstLiveLookup", reserve));
            // Removes the oversized entry and saves again, so later loads do not carry the 2.2
            // million character row.
            cache.Remove("Rule Co|BIG");
            Call("SaveGstLiveCache");
        }

        [Fact]
        public void NceSectionsFollowTheNearestMappedGroupAndUnmappedLedgersShowAsABalanceDifference()
        {
            // Indirect Expenses has the "&#4; Primary" parent, so it is treated as the root group,
            // as the rootGroup assertion shows.
            string groups = "<ENVELOPE><GROUP NAME=\"Salaries\"><PARENT>Indirect Expenses</PARENT></GROUP><GROUP NAME=\"Indirect Expenses\"><PARENT>&#4; Primary</PARENT></GROUP></ENVELOPE>";
            string ledgers = "<ENVELOPE>" + Ledger("Staff Salary", "Salaries", "-1000") + Ledger("Profit &amp; Loss A/c", string.Empty, "2200") +
                Ledger("Branch X", "Branch / Divisions", "-200") + Ledger("Cash", "Cash-in-Hand", "-700") + "</ENVELOPE>";
            string stock = "<ENVELOPE><STOCKITEM NAME=\"Widget\"><OPENINGVALUE>-300.00</OPENINGVALUE><CLOSINGVALUE>-500.00</CLOSINGVALUE></STOCKITEM></ENVELOPE>";
            // Traced: Staff Salary's -1000 is a 1000 expense, and the stock change is opening 300
            // minus closing 500, so -200. Profit before tax is -(1000 - 200) = -800. Assets are
            // stock 500 plus cash 700 = 1200. Reserves are 2200 - 800 = 1400. Branch X's -200 is
            // the one unmapped ledger, and it appears as the difference 1200 - 1400 = -200.
            NceSnapshot snapshot = TallyXml.BuildNceSnapshot("Rule Co", "20250401", "20260331", "<ENVELOPE/>", groups, ledgers, "<ENVELOPE/>", stock);

            NceLedgerRow salary = snapshot.ledgers[0];
            // The group path runs from the root down to the ledger's own group, and the
            // credit-negative closing -1000 becomes a positive expense of 1000.
            Assert.Equal(new object[] { "Indirect Expenses > Salaries", "Indirect Expenses", "otherExpenses", 1000m }, new object[] { salary.groupPath, salary.rootGroup, salary.section, salary.amount });
            Assert.Equal(1, snapshot.unmappedLedgerCount);
            Func<string, NceSectionTotal> section = id => snapshot.sections.Single(total => total.id == id);
            Assert.Equal(new[] { 500m, -200m, 1400m, 700m }, new[] { section("inventories").amount, section("changesInInventories").amount, section("reservesAndSurplus").amount, section("cashAndBankBalances").amount });
            Assert.Equal(new[] { -800m, 1200m, 1400m, -200m }, new[] { snapshot.totals.profitBeforeTax, snapshot.totals.assets, snapshot.totals.equityAndLiabilities, snapshot.totals.balanceDifference });

            string refused = "<ENVELOPE><HEADER><STATUS>0</STATUS></HEADER><BODY><DATA><LINEERROR>Could not set 'SVCurrentCompany' to 'X'.</LINEERROR></DATA></BODY></ENVELOPE>";
            // A Tally reply carrying a LINEERROR makes the build throw InvalidDataException
            // instead of returning an empty snapshot.
            Assert.Throws<System.IO.InvalidDataException>(() => TallyXml.BuildNceSnapshot("X", "20250401", "20260331", refused, refused, refused, refused, refused));
        }

        [Fact]
        public void CaReportRefusesFormatsItCannotMakeAndReportsTallyLacks()
        {
            string body = "{\"tallyPort\":" + _connector.TallyPort + ",\"company\":\"Acme Traders Pvt. Ltd.\",\"report\":";
            // Only Excel and PDF formats are accepted; "json" is refused with 422.
            Assert.Contains("choose Excel or PDF", (string)_connector.Post("/api/ca-report", body + "\"Trial Balance\",\"format\":\"json\"}", 422)["message"]);
            // A report name Tally does not know comes back as exactly this message.
            Assert.Equal("Report 'Cash Flow' does not exist.", _connector.Post("/api/ca-report", body + "\"Cash Flow\",\"format\":\"pdf\"}", 422)["message"]);
        }

        [Fact]
        public void PdfSplitsPagesOf62LinesAndEscapesItsText()
        {
            StringBuilder html = new StringBuilder("<table>");
            // 130 rows at 62 lines a page need 3 pages. Parentheses and backslashes are escaped
            // inside the PDF string, and the rupee sign shows as ? once the bytes are read as
            // ASCII.
            for (int row = 1; row <= 130; row++) html.Append("<tr><td>Row ").Append(row).Append("</td><td>(a\\b) ₹5</td></tr>");
            string pdf = Encoding.ASCII.GetString(CaReportExports.ToPdf(Encoding.UTF8.GetBytes(html + "</table>"), "Trial Balance"));
            Assert.Contains("/Count 3", pdf);
            Assert.Contains("(Trial Balance    Page 3 of 3) Tj", pdf);
            Assert.Contains("(Row 130 | \\(a\\\\b\\) ?5) Tj", pdf);

            // A report id for a title, and a report of its heading line alone: one page that says so.
            pdf = Encoding.ASCII.GetString(CaReportExports.ToPdf(Encoding.UTF8.GetBytes("<h3>Acme - Day Book</h3><table></table>"), "Day_Book"));
            Assert.Contains("/Count 1", pdf);
            Assert.Contains("(Acme - Day Book    Page 1 of 1) Tj", pdf);
            Assert.Contains("(No rows were returned for this report.) Tj", pdf);
        }

        [Fact]
        public void ExcelDeclaresUtf8InPlaceOfUtf16()
        {
            // ToExcel adds a UTF-8 byte order mark and changes both charset declarations from
            // UTF-16 to utf-8, keeping each one's quote style.
            byte[] declared = CaReportExports.ToExcel(Encoding.UTF8.GetBytes("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-16\"><meta charset='utf-16'></head><body>₹</body></html>"));
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, declared.Take(3).ToArray());
            Assert.Equal("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><meta charset='utf-8'></head><body>₹</body></html>", Encoding.UTF8.GetString(declared, 3, declared.Length - 3));
            // When the head has no charset declaration, one is added at the start of the head.
            Assert.Contains("<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">", Encoding.UTF8.GetString(CaReportExports.ToExcel(Encoding.UTF8.GetBytes("<html><head></head></html>"))));
        }

        private static object Call(string name, params object[] arguments)
        {
            // Calls a private static LocalServer method by name; the same arguments array is
            // handed to Invoke, so values written back through ref or out parameters show up in
            // it.
            return typeof(LocalServer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        private static GstFilingStatusRow Row(string party, string gstin, string returnType, string status)
        {
            // An empty returnType also leaves returnPeriod empty, which is how the placeholder row
            // is built.
            return new GstFilingStatusRow { partyName = party, gstin = gstin, returnType = returnType, returnPeriod = returnType.Length == 0 ? string.Empty : "042025", status = status };
        }

        private static string Ledger(string name, string parent, string closing)
        {
            // Name and parent go in without XML escaping, so callers must pass already escaped
            // text such as "&amp;".
            return "<LEDGER NAME=\"" + name + "\"><PARENT>" + parent + "</PARENT><CLOSINGBALANCE>" + closing + "</CLOSINGBALANCE></LEDGER>";
        }
    }
}
