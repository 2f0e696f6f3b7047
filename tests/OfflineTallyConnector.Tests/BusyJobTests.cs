using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    // The BUSY converter stand-in as BUSY_CONVERTER, and the Tally ODBC stand-in (MariaDB, which
    // must be running) filled for this fixture's Tally stand-in as DSN TallyODBC_<port> in an
    // odbc.ini of the data folder.
    public sealed class BusyFixture : ConnectorFixture, IDisposable
    {
        /// <summary>
        /// Path of the stubs folder, found by walking up from the test binaries; the sample BUSY
        /// folder lives under it.
        /// </summary>
        public readonly string Stubs;

        public BusyFixture() : base("busy-seed.xml")
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            Stubs = Path.Combine(root, "stubs");
            Environment.SetEnvironmentVariable("BUSY_CONVERTER", Path.Combine(Stubs, "busy_converter.py"));
            Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(DataFolder, "odbc.ini"));
            // Runs after the base constructor, so TallyPort and DataFolder are already set when
            // the ODBC data is written.
            TallyOdbc("");
        }

        /// <summary>
        /// Runs the ODBC stub for this fixture's Tally port and blocks until it exits. The option
        /// is appended to the arguments as is, so it must start with a space, and any non-zero exit
        /// code throws.
        /// </summary>
        private void TallyOdbc(string option)
        {
            string arguments = "\"" + Path.Combine(Stubs, "tally_odbc.py") + "\" --tally-port " + TallyPort + " --odbc-ini \"" + Path.Combine(DataFolder, "odbc.ini") + "\"" + option;
            using (Process fill = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false }))
            {
                fill.WaitForExit();
                if (fill.ExitCode != 0) throw new InvalidOperationException("The Tally ODBC stand-in failed.");
            }
        }

        public new void Dispose()
        {
            TallyOdbc(" --remove");
            base.Dispose();
        }

        /// <summary>
        /// Creates or reuses a folder under the data folder and writes one BUSY file named db1
        /// followed by the year, so year 2023 gives db12023.bds; an existing file is overwritten.
        /// </summary>
        public string Folder(string name, int year, string bds)
        {
            string folder = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "db1" + year + ".bds"), bds);
            return folder;
        }

        public Dictionary<string, object> Convert(string folder, string years)
        {
            // The serializer escapes backslashes and quotes in the folder path. The company goes
            // out in lower case, and the first test expects Tally's spelling back in the job's
            // company.
            string body = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { sourceFolder = folder, company = "sharma textiles", years, tallyPort = TallyPort });
            // Expects 202, then polls the convert status until the job is done; the returned
            // status also carries the job_id that PostBusy and /api/busy/file take.
            return Wait("/api/busy/convert/status", (string)Post("/api/busy/convert", body, 202)["job_id"]);
        }

        /// <summary>
        /// kind is "masters" or "transactions", and the masters test passes year 0. The JSON is
        /// built by hand, so jobId and kind go in unescaped.
        /// </summary>
        public Dictionary<string, object> PostBusy(string jobId, string kind, int year)
        {
            string body = "{\"jobId\":\"" + jobId + "\",\"kind\":\"" + kind + "\",\"year\":" + year + ",\"tallyPort\":" + TallyPort + ",\"company\":\"Sharma Textiles\"}";
            return Wait("/api/busy/post/status", (string)Post("/api/busy/post", body, 202)["job_id"]);
        }

        private Dictionary<string, object> Wait(string statusPath, string jobId)
        {
            for (int attempt = 0; ; attempt++)
            {
                Dictionary<string, object> status = Post(statusPath, "{\"jobId\":\"" + jobId + "\"}");
                // Gives up after 601 polls, about a minute at 100 ms each, and returns the last
                // status even if it still says running.
                if ((string)status["state"] != "running" || attempt > 600) return status;
                Thread.Sleep(100);
            }
        }
    }

    [CollectionDefinition("busy")]
    public sealed class BusyCollection : ICollectionFixture<BusyFixture> { }

    [Collection("busy")]
    public sealed class BusyJobTests
    {
        private readonly BusyFixture _busy;

        public BusyJobTests(BusyFixture busy)
        {
            _busy = busy;
        }

        private string Sample { get { return Path.Combine(_busy.Stubs, "busy-sample"); } }

        [Fact]
        public void ConvertsABusyFolderOfTwoYears()
        {
            // The space after the comma checks that each year in the list is trimmed: one vouchers
            // file per year follows the masters file.
            Dictionary<string, object> job = _busy.Convert(Sample, "2023, 2024");
            Assert.Equal("completed", job["state"]);
            Assert.Equal(100, job["progress"]);
            Assert.Equal("Sharma Textiles", job["company"]);
            Assert.Equal(new object[] { "01_Masters.xml", "02_Vouchers_2023.xml", "02_Vouchers_2024.xml" },
                ((ArrayList)((Dictionary<string, object>)job["result"])["files"]).ToArray());
            // A folder path that ends with a backslash reaches the converter as one argument.
            Assert.Equal("completed", _busy.Convert(_busy.Folder("ends-with-backslash\\", 2023, "LEDGER|Verma Hardware|Sundry Creditors\n"), "2023")["state"]);
        }

        [Fact]
        public void DownloadsTheConvertedMastersForTheCompany()
        {
            // A one-year conversion is enough, since only the masters file is downloaded.
            string jobId = (string)_busy.Convert(Sample, "2023")["job_id"];
            HttpResult file = _busy.Send("POST", "/api/busy/file", "{\"jobId\":\"" + jobId + "\",\"kind\":\"masters\"}");
            Assert.Equal(200, file.Status);
            Assert.Equal("attachment; filename=\"01_Masters.xml\"", file.Headers["Content-Disposition"]);
            Assert.Contains("<SVCURRENTCOMPANY>Sharma Textiles</SVCURRENTCOMPANY>", file.Body);
            // The ledger is created together with its parent group from the sample's masters.
            Assert.Contains("<LEDGER NAME=\"Gupta Cloth House\" ACTION=\"Create\"><PARENT>Local Customers</PARENT></LEDGER>", file.Body);
        }

        [Fact]
        public void PostsMastersThenAYearsVouchersIntoTallyOnce()
        {
            string jobId = (string)_busy.Convert(Sample, "2023,2024")["job_id"];
            // Masters go first with year 0; the vouchers of a year then post against them.
            Dictionary<string, object> masters = _busy.PostBusy(jobId, "masters", 0);
            Assert.True("completed" == (string)masters["state"], (string)masters["message"]);
            Assert.Equal(6, masters["masters"]);
            Dictionary<string, object> vouchers = _busy.PostBusy(jobId, "transactions", 2023);
            Assert.True("completed" == (string)vouchers["state"], (string)vouchers["message"]);
            Assert.Equal(2, vouchers["posted_vouchers"]);

            // Reads Tally back directly rather than trusting the job's counts.
            List<string> ledgers = TallyXml.ParseNames(TallyClient.Send(TallyXml.LedgerListRequest("Sharma Textiles"), _busy.TallyPort, 10000), "LEDGER");
            Assert.Contains("Gupta Cloth House", ledgers);
            Assert.Contains("Rent", ledgers);
            HashSet<string> references = TallyXml.ParseBusyVoucherReferences(TallyClient.Send(TallyXml.BusyVoucherReferenceRequest("Sharma Textiles", 2023), _busy.TallyPort, 10000));
            // Each posted voucher carries a reference made of the BUSY year and its VchCode.
            Assert.Equal(new[] { "BUSY 2023 VchCode 101", "BUSY 2023 VchCode 102" }, references);

            HttpResult again = _busy.Send("POST", "/api/busy/post", "{\"jobId\":\"" + jobId + "\",\"kind\":\"masters\",\"tallyPort\":" + _busy.TallyPort + ",\"company\":\"Sharma Textiles\"}");
            // Posting the same job's masters a second time is refused with 409.
            Assert.Equal(409, again.Status);
        }
    }
}
