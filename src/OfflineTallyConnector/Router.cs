/*
 * Dispatches each request of the local HTTP server and writes one response to its stream. Route
 * checks the Origin header first and answers OPTIONS preflights with an empty 204. It then serves
 * files from _webRoot for GET and hands each known POST path to a handler, which receives the JSON
 * body already parsed into its request type. Handlers report failure by throwing, and Route turns
 * the exception types it catches into status codes. _responseOrigin is instance state, written at
 * the start of every request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// The origin check and preflight come before path matching, so a disallowed origin gets
        /// 403 on every path, static files included.
        /// </summary>
        private void Route(HttpRequestData request, Stream stream)
        {
            _responseOrigin = request.GetHeader("Origin");
            if (!IsAllowedOrigin(_responseOrigin))
            {
                // Cleared before the 403 is written, so the rejected value does not stay in the
                // field shared by the instance.
                _responseOrigin = null;
                WriteJson(stream, 403, new ApiResult(false, "This origin may not use the local connector."));
                return;
            }
            // OPTIONS is answered without looking at the path, so any preflight from an allowed
            // origin succeeds with an empty body.
            if (request.Method == "OPTIONS")
            {
                WriteResponse(stream, 204, "text/plain; charset=utf-8", new byte[0], null);
                return;
            }
            // Drops the query string, so /api/gst/vouchers?x=1 becomes /api/gst/vouchers. Split
            // always yields at least one element, so [0] exists even without a '?'.
            string path = request.Path.Split('?')[0];
            // Only four exception types are mapped: InvalidDataException to 422,
            // FileNotFoundException to 404, and WebException or SocketException to 503 with the
            // message passed through CleanError. Any other exception leaves Route uncaught.
            try
            {
                // Every GET is a file request, so the API is reachable only by POST. Any other
                // method, and any unknown POST path, becomes a 404 through FileNotFoundException.
                // The detect and license routes replace a missing body with a default PortRequest;
                // the config and 26AS posting handlers check for a null body themselves.
                if (request.Method == "GET") ServeFile(path, stream);
                else if (request.Method != "POST") throw new FileNotFoundException("Route not found.");
                else if (path == "/api/tally/detect") DetectTally(ReadJson<PortRequest>(request) ?? new PortRequest(), stream);
                else if (path == "/api/tally/license") ReadTallyLicense(ReadJson<PortRequest>(request) ?? new PortRequest(), stream);
                else if (path == "/api/company-config/save") SaveCompanyConfig(ReadJson<CompanyLedgerConfigRequest>(request), stream);
                else if (path == "/api/company-config/load") LoadCompanyConfig(ReadJson<CompanyLedgerConfigRequest>(request), stream);
                else if (path == "/api/26as/post") Post26AsCredits(ReadJson<Form26AsPostRequest>(request), stream);
                else if (path == "/api/26as/jv") Post26AsCommissionJournals(ReadJson<Form26AsJvPostRequest>(request), stream);
                else if (path == "/api/26as/compare") Compare26As(ReadJson<Form26AsCompareRequest>(request), stream);
                else if (path == "/api/users/transfer") TransferUsers(ReadJson<UserTransferPostRequest>(request), stream);
                else if (path == "/api/ledger-replace/scan") ScanLedgerReplace(ReadJson<LedgerReplaceRequest>(request), stream);
                else if (path == "/api/ledger-replace/alter") AlterLedgerReplace(ReadJson<LedgerReplaceAlterRequest>(request), stream);
                else if (path == "/api/duplicates/scan") ScanDuplicateVouchers(ReadJson<DuplicateVoucherScanRequest>(request), stream);
                else if (path == "/api/duplicates/remove") RemoveDuplicateVoucher(ReadJson<DuplicateVoucherRemoveRequest>(request), stream);
                else if (path == "/api/intercompany/preview") PreviewIntercompanyTransfer(ReadJson<IntercompanyTransferRequest>(request), stream);
                else if (path == "/api/intercompany/post") PostIntercompanyTransfer(ReadJson<IntercompanyTransferRequest>(request), stream);
                else if (path == "/api/bank-transfer/preview") PreviewBankTransfer(ReadJson<BankTransferRequest>(request), stream);
                else if (path == "/api/bank-transfer/post") PostBankTransfer(ReadJson<BankTransferRequest>(request), stream);
                else if (path == "/api/bank/post") PostBankStatement(ReadJson<PostRequest>(request), stream);
                else if (path == "/api/busy/convert") StartBusyConversion(ReadJson<BusyConversionRequest>(request), stream);
                else if (path == "/api/busy/convert/status") BusyConversionStatus(ReadJson<BusyJobRequest>(request), stream);
                else if (path == "/api/busy/file") DownloadBusyFile(ReadJson<BusyFileRequest>(request), stream);
                else if (path == "/api/busy/post") StartBusyPosting(ReadJson<BusyPostRequest>(request), stream);
                else if (path == "/api/busy/post/status") BusyPostingStatus(ReadJson<BusyJobRequest>(request), stream);
                else if (path == "/api/gst-filing/status") GstFilingStatus(ReadJson<GstFilingStatusRefreshRequest>(request), stream);
                else if (path == "/api/gst-filing/refresh") StartGstFilingRefresh(ReadJson<GstFilingStatusRefreshRequest>(request), stream);
                else if (path == "/api/gst-filing/refresh/status") GstFilingRefreshStatus(stream);
                else if (path == "/api/nce/financials") NceFinancials(ReadJson<NceFinancialsRequest>(request), stream);
                else if (path == "/api/ca-report") CaReport(ReadJson<CaReportRequest>(request), stream);
                else if (path == "/api/gst/post") PostGstDocuments(ReadJson<GstPostRequest>(request), stream);
                else if (path == "/api/gst/post/status") ReadGstPostingStatus(ReadJson<GstPostingJobRequest>(request), stream);
                else if (path == "/api/gst/post/cancel") CancelGstPosting(ReadJson<GstPostingJobRequest>(request), stream);
                else if (path == "/api/gst/vouchers") ReadGstVouchers(ReadJson<CompanyRequest>(request), stream);
                else if (path == "/api/gstr2b/update") UpdateGstr2BVouchers(ReadJson<Gstr2BUpdateRequest>(request), stream);
                else throw new FileNotFoundException("Route not found.");
            }
            catch (InvalidDataException ex) { WriteJson(stream, 422, new ApiResult(false, ex.Message)); }
            catch (FileNotFoundException ex) { WriteJson(stream, 404, new ApiResult(false, ex.Message)); }
            catch (WebException ex) { WriteJson(stream, 503, new ApiResult(false, CleanError(ex))); }
            catch (SocketException ex) { WriteJson(stream, 503, new ApiResult(false, CleanError(ex))); }
        }

        /// <summary>
        /// Maps a URL path to a file under _webRoot and sends its whole contents with a MIME type
        /// chosen from the file name.
        /// </summary>
        private void ServeFile(string path, Stream stream)
        {
            // Percent-escapes are decoded before the containment check below, so an encoded ..
            // segment is resolved like a plain one. The bare path / becomes index.html.
            string relative = Uri.UnescapeDataString(path).TrimStart('/');
            if (relative.Length == 0) relative = "index.html";
            // GetFullPath collapses . and .. segments, so /../x resolves to a file beside the web
            // root rather than inside it.
            string file = Path.GetFullPath(Path.Combine(_webRoot, relative));
            // The resolved path must start with the web root plus one separator, compared
            // case-sensitively. Anything outside it, and any missing file, gets the same 404 as an
            // unknown route.
            if (!file.StartsWith(_webRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                throw new FileNotFoundException("Route not found.");
            // File.ReadAllBytes loads the entire file into memory before anything is written.
            WriteResponse(stream, 200, MimeTypes.For(file), File.ReadAllBytes(file), null);
        }

        /// <summary>
        /// Finds the port Tally answers on and lists its companies. A port of 0 means nothing
        /// answered, which becomes a 503 through the WebException catch in Route. Companies
        /// reported as current replace the detected list when there is at least one.
        /// includeAllOpenCompanies then appends the other open companies without duplicates.
        /// </summary>
        private void DetectTally(PortRequest input, Stream stream)
        {
            List<string> companies;
            int checkedPorts;
            int port = DetectTallyPort(ValidateTallyPort(input.tallyPort), out companies, out checkedPorts);
            if (port == 0) throw new WebException("TallyPrime was not found on " + checkedPorts + " checked port(s).");
            string connection;
            List<string> current = ReadCurrentTallyCompanies(port, out connection);
            if (current.Count > 0) companies = current;
            if (input.includeAllOpenCompanies) MergeUnique(companies, ReadOpenTallyCompaniesForImportGuard(port));
            // The anonymous object's member names become the JSON field names, so renaming a local
            // here changes the response.
            WriteJson(stream, 200, new { success = true, port, checkedPorts, companies, connection });
        }

        /// <summary>
        /// Uses the given port as validated, without detection, and returns the serials found
        /// together with the detection text.
        /// </summary>
        private void ReadTallyLicense(PortRequest input, Stream stream)
        {
            int port = ValidateTallyPort(input.tallyPort);
            string detection;
            List<string> serials = ReadTallyLicenseSerials(port, out detection);
            WriteJson(stream, 200, new { success = true, port, serials, detection });
        }

        /// <summary>
        /// The null check comes first, so a missing body or missing config gives a 422 instead of a
        /// NullReferenceException. The reply includes the folder the save wrote to.
        /// </summary>
        private void SaveCompanyConfig(CompanyLedgerConfigRequest input, Stream stream)
        {
            if (input == null || input.config == null) throw new InvalidDataException("Company ledger configuration is missing.");
            string company = ValidateCompanyConfigName(input.company);
            WriteJson(stream, 200, new { success = true, company, folder = SaveCompanyLedgerConfig(company, input.config) });
        }

        /// <summary>
        /// A null body still reaches ValidateCompanyConfigName, with a null name. When nothing was
        /// saved for the company, found is false and record is null, and the reply is still a 200.
        /// </summary>
        private void LoadCompanyConfig(CompanyLedgerConfigRequest input, Stream stream)
        {
            string company = ValidateCompanyConfigName(input == null ? null : input.company);
            string folder;
            CompanyLedgerConfigRecord record = LoadCompanyLedgerConfig(company, out folder);
            WriteJson(stream, 200, new { success = true, found = record != null, folder, record });
        }
    }
}
