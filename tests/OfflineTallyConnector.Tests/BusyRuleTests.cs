/*
 * Checks the BUSY rules of LocalServer, two directly and two through jobs of the shared "busy"
 * fixture. Missing units are mapped to Nos and rewritten wherever a unit name appears. Voucher XML
 * for Tally leaves out vouchers already in Tally and vouchers with no ledger entries, and it takes
 * the target company name. A posting skips a voucher that names a missing master and corrects a
 * rejected unit, while a broken .bds file fails the conversion and bad requests get 404 or 422.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    [Collection("busy")]
    public sealed class BusyRuleTests
    {
        private readonly BusyFixture _busy;

        public BusyRuleTests(BusyFixture busy)
        {
            _busy = busy;
        }

        [Fact]
        public void UnitsMissingInTallyAreMappedToNosInMastersAndVouchers()
        {
            BusyMasterPlan plan = new BusyMasterPlan();
            // Only the UNIT entry counts: the LEDGER of the same name is not a unit and is left
            // alone, so the call returns 1.
            plan.missing.Add(new BusyMasterIdentity { type = "UNIT", name = "Box" });
            plan.missing.Add(new BusyMasterIdentity { type = "LEDGER", name = "Box" });
            // Case-insensitive, so the mapping also catches the lower-case "box" in BASEUNITS.
            Dictionary<string, string> mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Assert.Equal(1, LocalServer.MapBusyMissingUnitsToNos(plan, mappings, "Nos"));
            string xml = "<E><UNIT NAME=\"Box\"><NAME>Box</NAME></UNIT><STOCKITEM NAME=\"Tile\"><BASEUNITS>box</BASEUNITS></STOCKITEM>" +
                "<ACTUALQTY>5 Box</ACTUALQTY><RATE>10.00/Box</RATE><LEDGERNAME>Box</LEDGERNAME></E>";
            // The unit is replaced in the UNIT master, in BASEUNITS, in the quantity "5 Box" and
            // in the rate "10.00/Box". LEDGERNAME keeps "Box" because it names a ledger.
            Assert.Equal("<E><UNIT NAME=\"Nos\"><NAME>Nos</NAME></UNIT><STOCKITEM NAME=\"Tile\"><BASEUNITS>Nos</BASEUNITS></STOCKITEM>" +
                "<ACTUALQTY>5 Nos</ACTUALQTY><RATE>10.00/Nos</RATE><LEDGERNAME>Box</LEDGERNAME></E>", LocalServer.ApplyBusyUnitMappings(xml, mappings));
        }

        [Fact]
        public void VouchersAlreadyInTallyAndEmptyHeadersAreLeftOut()
        {
            string xml = "<ENVELOPE><BODY><IMPORTDATA><REQUESTDESC><STATICVARIABLES><SVCURRENTCOMPANY>BUSY Co</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA>" +
                Voucher(7, true) + Voucher(8, true) + Voucher(9, false) + "</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
            // The last two elements take the method's by-reference counters. Invoke writes their
            // new values back into this array, which is why the asserts read arguments[3] and
            // arguments[4].
            object[] arguments = { xml, "Sharma Textiles", new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "busy vchcode 7" }, 0, 0 };
            // The method is private, so it is found and called through reflection.
            string prepared = (string)typeof(LocalServer).GetMethod("PrepareBusyVoucherXmlForTally", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
            Assert.Equal(1, arguments[3]);
            Assert.Equal(1, arguments[4]);
            Assert.Contains("<SVCURRENTCOMPANY>Sharma Textiles</SVCURRENTCOMPANY>", prepared);
            // Voucher 8 has entries and no known reference, so it is the only one kept.
            Assert.Contains("BUSY 2023 VchCode 8", prepared);
            // Voucher 7 is left out as already in Tally, and voucher 9 because it has no ledger
            // entries.
            Assert.DoesNotContain("VchCode 7", prepared);
            Assert.DoesNotContain("VchCode 9", prepared);
        }

        /// <summary>
        /// Builds one TALLYMESSAGE with a BUSY reference; passing entries as false gives a voucher
        /// header with no ledger lines.
        /// </summary>
        private static string Voucher(int code, bool entries)
        {
            return "<TALLYMESSAGE><VOUCHER><REFERENCE>BUSY 2023 VchCode " + code + "</REFERENCE>" +
                (entries ? "<ALLLEDGERENTRIES.LIST><LEDGERNAME>Cash</LEDGERNAME><AMOUNT>-1.00</AMOUNT></ALLLEDGERENTRIES.LIST>" : "") + "</VOUCHER></TALLYMESSAGE>";
        }

        [Fact]
        public void PostingSkipsAVoucherWithAMissingMasterAndRetriesRejectedBatchRecordsSingly()
        {
            // Each line is a pipe-separated record: the masters come first, then each VCH header
            // followed by its CR, DR and IN lines. Voucher 301 is valid, 302 uses the unknown unit
            // Dozen, and 303 debits a ledger that has no master.
            string folder = _busy.Folder("busy-rules", 2024, "LEDGER|Verma Hardware|Sundry Creditors\nUNIT|Pcs\nITEM|Door Handle|Pcs\n" +
                "VCH|301|Purchase|2024-05-10|B-1\nCR|Verma Hardware|600\nIN|Door Handle|10|Pcs|60\n" +
                "VCH|302|Purchase|2024-05-11|B-2\nCR|Verma Hardware|240\nIN|Door Handle|2|Dozen|120\n" +
                "VCH|303|Journal|2024-05-12|J-1\nDR|Unknown Ledger|100\nCR|Verma Hardware|100\n");
            Dictionary<string, object> posting = _busy.PostBusy((string)_busy.Convert(folder, "2024")["job_id"], "transactions", 2024);
            Assert.True("completed" == (string)posting["state"], (string)posting["message"]);
            // Both 301 and 302, with its unit corrected, are posted; only 303 counts as an error.
            Assert.Equal(2, posting["posted_vouchers"]);
            Assert.Equal(1, posting["errors"]);
            Dictionary<string, string> log = new Dictionary<string, string>();
            foreach (object entry in (ArrayList)posting["error_log"])
            {
                Dictionary<string, object> error = (Dictionary<string, object>)entry;
                // Keys the log by record name, which joins the voucher type and number, as in
                // "Journal J-1".
                log[(string)error["recordName"]] = error["status"] + ": " + error["message"];
            }
            Assert.StartsWith("skipped: ", log["Journal J-1"]);
            Assert.Contains("LEDGER: Unknown Ledger", log["Journal J-1"]);
            Assert.StartsWith("corrected automatically to Nos: Unit 'Dozen' does not exist!", log["Purchase B-2"]);
        }

        [Fact]
        public void ABrokenBusyFileFailsTheConversionWithTheConvertersLastLine()
        {
            string folder = _busy.Folder("busy-broken", 2023, "LEDGER|Verma Hardware|Sundry Creditors\nTAX|18\n");
            Dictionary<string, object> job = _busy.Convert(folder, "2023");
            Assert.Equal("failed", job["state"]);
            Assert.Equal(false, job["success"]);
            Assert.Equal("Conversion failed: db12023.bds line 2: unknown record 'TAX'.", job["message"]);

            // A failed conversion has no masters file to give, so the download gets 422.
            HttpResult file = _busy.Send("POST", "/api/busy/file", "{\"jobId\":\"" + job["job_id"] + "\",\"kind\":\"masters\"}");
            Assert.Equal(422, file.Status);
            // An unknown job id gets 404.
            Assert.Equal(404, _busy.Send("POST", "/api/busy/post/status", "{\"jobId\":\"nope\"}").Status);
            // Years must be numbers, so "FY24" gets 422 instead of a started job. Backslashes are
            // doubled because this JSON is built by hand.
            Assert.Equal(422, _busy.Send("POST", "/api/busy/convert", "{\"sourceFolder\":\"" + folder.Replace("\\", "\\\\") + "\",\"company\":\"Sharma Textiles\",\"years\":\"FY24\"}").Status);
        }
    }
}
