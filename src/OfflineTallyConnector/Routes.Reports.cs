/*
 * Serves reports from Tally: GST filing status rows for a company with optional filters, one
 * background job that refreshes live GST filing status, financial statement snapshots for a
 * current and an optional comparative period, and report exports as Excel or PDF. Filing status
 * rows are read from Tally and merged with stored live results before the filters apply. Only one
 * bulk refresh job exists at a time, held in GstBulkJob under GstBulkJobLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace OfflineTallyConnector
{
    // GST filing status of parties, NCE financial statements and the CA/GSTP report export.
    internal sealed partial class LocalServer
    {
        private void GstFilingStatus(GstFilingStatusRefreshRequest input, Stream stream)
        {
            if (input == null) throw new InvalidDataException("Select a Tally company.");
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // The filing status collection is read with a 180-second timeout.
            List<GstFilingStatusRow> rows = TallyXml.ParseGstFilingStatusRows(TallyClient.Send(TallyXml.GstFilingStatusCollectionRequest(company), port, 180000));
            MergePersistedGstLiveRows(company, rows);
            string partyType = (input.partyType ?? string.Empty).Trim();
            string partyName = (input.partyName ?? string.Empty).Trim();
            List<string> returnTypes = input.returnTypes ?? new List<string>();
            // A row is dropped if any filter rejects it. partyType, unless empty or 'All', must
            // equal the group name. partyName must equal the party name. When returnTypes are
            // given, the row's return type must be one of them after trimming, but placeholder
            // rows pass that check.
            rows.RemoveAll(delegate(GstFilingStatusRow row)
            {
                return (partyType.Length > 0 && !string.Equals(partyType, "All", StringComparison.OrdinalIgnoreCase) && !string.Equals(row.groupName, partyType, StringComparison.OrdinalIgnoreCase)) ||
                    (partyName.Length > 0 && !string.Equals(row.partyName, partyName, StringComparison.OrdinalIgnoreCase)) ||
                    (returnTypes.Count > 0 && !row.isPlaceholder && !returnTypes.Exists(delegate(string type) { return string.Equals((type ?? string.Empty).Trim(), row.returnType, StringComparison.OrdinalIgnoreCase); }));
            });
            WriteJson(stream, 200, new { success = true, company, rows });
        }

        private void StartGstFilingRefresh(GstFilingStatusRefreshRequest input, Stream stream)
        {
            if (input == null) throw new InvalidDataException("Select a Tally company.");
            if (!PaidGstLiveLookupEnabled) throw new InvalidDataException("Live GST filing lookup is not enabled for this connector.");
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            GstFilingStatusBulkJob job;
            lock (GstBulkJobLock)
            {
                // A new job starts only when there is none or the last one completed or failed. In
                // any other state the existing job is returned, even if it is for a different
                // company.
                if (GstBulkJob == null || GstBulkJob.state == "completed" || GstBulkJob.state == "failed")
                {
                    GstFilingStatusBulkJob started = new GstFilingStatusBulkJob
                    {
                        id = Guid.NewGuid().ToString("N"), company = company, partyType = string.IsNullOrWhiteSpace(input.partyType) ? "All" : input.partyType.Trim(), tallyPort = port,
                        state = "queued", currentParty = string.Empty, message = "Reading GSTIN parties from Tally...", startedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), failures = new List<string>()
                    };
                    GstBulkJob = started;
                    new Thread(delegate() { ProcessGstFilingBulkJob(started); }) { IsBackground = true }.Start();
                }
                job = GstBulkJob;
            }
            WriteJson(stream, 202, new { success = true, job = CopyGstBulkJob(job) });
        }

        private void GstFilingRefreshStatus(Stream stream)
        {
            WriteJson(stream, 200, new { success = true, job = CopyGstBulkJob(GstBulkJob) });
        }

        private void NceFinancials(NceFinancialsRequest input, Stream stream)
        {
            if (input == null) throw new InvalidDataException("Select a Tally company.");
            int port = ValidateTallyPort(input.tallyPort);
            string fromDate = ValidateGstr2BDate(input.currentFromDate, "current From date", false);
            string toDate = ValidateGstr2BDate(input.currentToDate, "current To date", false);
            // Filling in any comparative field makes the request comparative, and both comparative
            // dates then go through validation.
            bool comparing = !string.IsNullOrWhiteSpace(input.comparativeCompany) || !string.IsNullOrWhiteSpace(input.comparativeFromDate) || !string.IsNullOrWhiteSpace(input.comparativeToDate);
            string comparativeFrom = comparing ? ValidateGstr2BDate(input.comparativeFromDate, "comparative From date", false) : null;
            string comparativeTo = comparing ? ValidateGstr2BDate(input.comparativeToDate, "comparative To date", false) : null;
            NceSnapshot current = ReadNceSnapshot(ResolveOpenCompany(input.currentCompany, port), fromDate, toDate, port);
            // With no comparative company, the current company is read again for the comparative
            // dates.
            NceSnapshot comparative = comparing
                ? ReadNceSnapshot(ResolveOpenCompany(string.IsNullOrWhiteSpace(input.comparativeCompany) ? input.currentCompany : input.comparativeCompany, port), comparativeFrom, comparativeTo, port)
                : null;
            WriteJson(stream, 200, new { success = true, current, comparative });
        }

        private void CaReport(CaReportRequest input, Stream stream)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.report)) throw new InvalidDataException("Select a Tally report.");
            string format = (input.format ?? string.Empty).Trim().ToLowerInvariant();
            // 'xls', 'xlsx' and 'excel' all produce an .xls file and 'pdf' produces a PDF; any
            // other format is refused.
            bool excel = format == "xls" || format == "xlsx" || format == "excel";
            if (!excel && format != "pdf") throw new InvalidDataException("The report cannot be made as '" + input.format + "'; choose Excel or PDF.");
            int port = ValidateTallyPort(input.tallyPort);
            string fromDate = ValidateGstr2BDate(input.fromDate, "From date", true);
            string toDate = ValidateGstr2BDate(input.toDate, "To date", true);
            string company = ResolveOpenCompany(input.company, port);
            string report = input.report.Trim();
            byte[] html = TallyClient.SendBytes(TallyXml.CaReportHtmlRequest(company, report, fromDate, toDate), port, 180000);
            // Tally's HTML is checked for an error message before conversion, so an error comes
            // back as a failure instead of being exported as a report.
            string error = TallyXml.ResponseErrorMessage(Encoding.UTF8.GetString(html));
            if (error.Length > 0) throw new InvalidDataException(error);
            // Every character other than letters, digits, space and . & ( ) _ - becomes an
            // underscore, so 'A/B Ltd - Day Book' gives 'A_B Ltd - Day Book.pdf'.
            string file = Regex.Replace(company + " - " + report, "[^A-Za-z0-9 .&()_-]", "_") + (excel ? ".xls" : ".pdf");
            // Without download the disposition is null, so the response carries no attachment
            // header.
            WriteResponse(stream, 200, excel ? "application/vnd.ms-excel" : "application/pdf", excel ? CaReportExports.ToExcel(html) : CaReportExports.ToPdf(html, report),
                input.download ? "attachment; filename=\"" + file + "\"" : null);
        }
    }
}
