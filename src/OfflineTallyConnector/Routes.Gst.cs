/*
 * Posts GST documents to Tally as resumable background jobs, and also serves reads of a period's
 * GST vouchers and GSTR-2B corrections. Each post request is identified by a signature. A
 * signature already in the posting journal is refused with 409 unless duplicates are allowed, and
 * a signature whose job is still live gets that job back instead of a new one. The worker retries
 * on temporary errors, skips documents Tally already holds, prepares masters once, then posts in
 * batches of GstPostingBatchSize, saving nextIndex after each batch so a later pass continues from
 * there. Status and cancel requests share job fields with the worker under GstPostingJobLock, and
 * GstPostingSendLock lets only one import reach Tally at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace OfflineTallyConnector
{
    // GST posting job, Tally GST vouchers of a period and GSTR-2B corrections.
    internal sealed partial class LocalServer
    {
        private void PostGstDocuments(GstPostRequest input, Stream stream)
        {
            ValidateGstPostRequest(input);
            string signature = PostingJournal.GstSignature(input);
            if (!input.allowDuplicates && PostingJournal.Contains(signature))
            {
                WriteJson(stream, 409, new ApiResult(false, "These GST documents were already posted to Tally from this PC. Post them again only if the earlier vouchers were removed."));
                return;
            }
            // An existing job with the same signature is reused unless it has ended. Resubmitting
            // documents that are still posting therefore returns the running job, while an ended
            // job is replaced by a fresh one.
            GstPostingJob job = FindGstPostingJobBySignature(signature);
            if (job == null || GstPostingJobEnded(job))
            {
                // The total is fixed from the document count at queue time, and every index loop
                // in the worker is bounded by it.
                job = new GstPostingJob { id = Guid.NewGuid().ToString("N"), signature = signature, state = "queued", stage = "queued", message = "Posting is queued.", request = input, total = input.documents.Count, createdUtc = DateTime.UtcNow };
                lock (GstPostingJobLock) GstPostingJobs[job.id] = job;
                // SaveGstPostingJob is called before the worker starts, so the queued state is
                // saved even if posting never begins.
                SaveGstPostingJob(job);
                StartGstPostingWorker(job);
            }
            WriteJson(stream, 202, GstPostingJobResponse(job));
        }

        private void ReadGstPostingStatus(GstPostingJobRequest input, Stream stream)
        {
            WriteJson(stream, 200, GstPostingJobResponse(FindGstPostingJob(input == null ? null : input.jobId)));
        }

        private void CancelGstPosting(GstPostingJobRequest input, Stream stream)
        {
            GstPostingJob job = FindGstPostingJob(input == null ? null : input.jobId);
            lock (GstPostingJobLock)
            {
                // Cancelling only sets a flag. The worker notices it at its next
                // CompleteGstPostingCancellation check, which happens between batches or during a
                // retry wait, so a batch that is already being sent still finishes.
                job.cancelRequested = true;
                SaveGstPostingJob(job);
            }
            WriteJson(stream, 200, GstPostingJobResponse(job));
        }

        private void ReadGstVouchers(CompanyRequest input, Stream stream)
        {
            if (input == null) throw new InvalidDataException("Select a Tally company and a period.");
            ValidateGstr2BPeriod(input.fromDate, input.toDate);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // Only the digits of each date are kept, so '2024-04-01' becomes '20240401'.
            string fromDate = Regex.Replace(input.fromDate, "[^0-9]", string.Empty), toDate = Regex.Replace(input.toDate, "[^0-9]", string.Empty);
            // Ledgers are read with a 30-second timeout and the period's vouchers with a 90-second
            // timeout; both responses are needed to build the rows.
            string ledgerXml = TallyClient.Send(TallyXml.Gstr2BLedgerCollectionRequest(company), port, 30000);
            string voucherXml = TallyClient.Send(TallyXml.GstVoucherCollectionRequest(company, fromDate, toDate), port, 90000);
            WriteJson(stream, 200, new { success = true, company, fromDate, toDate, rows = TallyXml.ParseEmbeddedGstVouchers(ledgerXml, voucherXml) });
        }

        private void UpdateGstr2BVouchers(Gstr2BUpdateRequest input, Stream stream)
        {
            ValidateGstr2BUpdate(input);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // The import goes through the same company fallback helper as the other GST imports,
            // with a 120-second timeout.
            ImportResult result = TallyXml.ParseImportResult(SendGstImportWithCurrentCompanyFallback(TallyXml.Gstr2BVoucherUpdateImport(company, input.updates), company, port, 120000));
            WriteJson(stream, 200, new { success = result.Success, message = result.Message, altered = result.Altered, errors = result.Errors });
        }

        // The worker of one posting job: while Tally cannot be reached the job waits and retries; it ends
        // completed, completed_with_errors, failed or cancelled.
        private static void RunGstPostingJob(GstPostingJob job)
        {
            try
            {
                // Each pass calls PostGstPostingJob afresh. Because it starts from job.nextIndex
                // and checks again what Tally holds, a retry continues after the last saved batch
                // instead of starting over.
                while (true)
                {
                    try
                    {
                        PostGstPostingJob(job);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // An error that is not temporary escapes to the outer catch and ends the
                        // job as failed.
                        if (!IsTemporaryGstPostingError(ex)) throw;
                        lock (GstPostingJobLock)
                        {
                            job.retryCount++;
                            job.lastError = CleanError(ex);
                            UpdateGstPostingJob(job, "waiting", "waiting", "Waiting for TallyPrime: " + job.lastError + " Posting resumes automatically.");
                        }
                        // The wait grows with each retry in 250 ms steps, capped at 120 steps: the
                        // 1st retry waits about 2 s, the 5th about 10 s, and the 15th and later
                        // about 30 s. Cancellation is checked at every step.
                        for (int wait = 0; wait < Math.Min(120, 8 * job.retryCount); wait++)
                        {
                            if (CompleteGstPostingCancellation(job)) return;
                            Thread.Sleep(250);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lock (GstPostingJobLock)
                {
                    job.lastError = CleanError(ex);
                    UpdateGstPostingJob(job, "failed", "failed", job.lastError);
                }
            }
            finally
            {
                // This runs on every exit path, including a return after cancellation, so the job
                // never stays listed in GstPostingWorkers.
                lock (GstPostingJobLock) GstPostingWorkers.Remove(job.id);
            }
        }

        // Skips documents Tally already has, prepares ledgers and stock items once, then posts the rest in
        // batches from nextIndex; a batch that may have reached Tally before a restart is checked again first.
        private static void PostGstPostingJob(GstPostingJob job)
        {
            GstPostRequest input = job.request;
            int port = ValidateTallyPort(input.tallyPort);
            if (CompleteGstPostingCancellation(job)) return;
            UpdateGstPostingJob(job, "running", "checking", "Checking the vouchers Tally already has.");
            // The resolved company is written back into the stored request, so later batches and
            // the journal entry use it.
            input.company = ResolveOpenCompany(input.company, port);
            // Existing vouchers are read once per pass. A document from nextIndex onward whose key
            // matches one of them is marked skipped by its index and counted as already posted
            // when its batch is reached.
            HashSet<string> posted = GstPostedVoucherKeys(LoadExistingGstPostingVouchers(input));
            List<GstDocument> pending = new List<GstDocument>();
            HashSet<int> skipped = new HashSet<int>();
            for (int index = job.nextIndex; index < job.total; index++)
            {
                if (posted.Contains(GstDocumentKey(input, input.documents[index]))) skipped.Add(index);
                else pending.Add(input.documents[index]);
            }
            // mastersResolved stops a retry pass from preparing masters again. Resolution may fill
            // in defaultSupplierLedger, and it is copied back so document keys and later batches
            // use it.
            if (!job.mastersResolved && pending.Count > 0)
            {
                UpdateGstPostingJob(job, "running", "masters", "Preparing ledgers and stock items in Tally.");
                GstPostRequest prepared = GstDocumentBatchRequest(input, pending);
                ResolveGstPostingLedgers(prepared, port);
                ResolveGstInventoryMasters(prepared, port);
                lock (GstPostingJobLock)
                {
                    input.defaultSupplierLedger = prepared.defaultSupplierLedger;
                    job.mastersResolved = true;
                }
            }
            while (job.nextIndex < job.total)
            {
                if (CompleteGstPostingCancellation(job)) return;
                // If GstPostingBatchSize were 50 and the total 120, the batches would cover
                // indexes 0–49, 50–99 and 100–119.
                int start = job.nextIndex, end = Math.Min(job.total, start + GstPostingBatchSize), created = 0, altered = 0;
                List<GstDocument> batch = new List<GstDocument>();
                for (int index = start; index < end; index++) if (!skipped.Contains(index)) batch.Add(input.documents[index]);
                lock (GstPostingJobLock)
                {
                    // inFlightIndex marks the batch being sent, and it is reset to -1 once the
                    // batch's outcome has been recorded.
                    job.inFlightIndex = start;
                    UpdateGstPostingJob(job, "running", "posting", "Posting vouchers " + (start + 1) + " to " + end + " of " + job.total + ".");
                }
                // A batch whose documents were all skipped is not sent and counts as a success.
                ImportResult result = batch.Count == 0 ? new ImportResult { Success = true } : PostGstVouchers(GstDocumentBatchRequest(input, batch), port);
                // A batch counts as done only when Tally reports success and at least as many
                // created plus altered vouchers as documents sent. Otherwise the code below works
                // out which ones arrived.
                if (result.Success && result.Created + result.Altered >= batch.Count)
                {
                    created = result.Created;
                    altered = result.Altered;
                }
                else
                {
                    // Tally may have taken part of the batch: post one at a time what it does not have.
                    HashSet<string> taken = GstPostedVoucherKeys(LoadExistingGstPostingVouchers(GstDocumentBatchRequest(input, batch)));
                    List<int> retry = new List<int>();
                    for (int index = start; index < end; index++)
                    {
                        if (skipped.Contains(index)) continue;
                        // A document Tally now holds was absent when the pass started, so it is
                        // counted as created by this batch.
                        if (taken.Contains(GstDocumentKey(input, input.documents[index]))) created++;
                        else retry.Add(index);
                    }
                    foreach (int index in retry)
                    {
                        GstDocument document = input.documents[index];
                        ImportResult single = PostGstVouchers(GstSingleDocumentRequest(input, document), port);
                        if (single.Success) { created += single.Created; altered += single.Altered; continue; }
                        lock (GstPostingJobLock)
                        {
                            job.errors++;
                            job.issues.Add(new GstPostingIssue { index = index, number = document.number, message = single.Message });
                            // With continueOnError, the failure is only recorded and the next
                            // document is tried. Otherwise the counts so far are added, nextIndex
                            // points at the failed document, and the job ends as failed.
                            if (input.continueOnError) continue;
                            job.created += created;
                            job.altered += altered;
                            job.nextIndex = index;
                            job.inFlightIndex = -1;
                            job.lastError = single.Message;
                            UpdateGstPostingJob(job, "failed", "failed", "GST document " + document.number + " was not posted: " + single.Message + " Posting stopped after " + job.created + " voucher(s).");
                        }
                        return;
                    }
                }
                lock (GstPostingJobLock)
                {
                    // Skipped indexes are counted batch by batch, so alreadyPosted covers only the
                    // batches this pass has finished.
                    for (int index = start; index < end; index++) if (skipped.Contains(index)) job.alreadyPosted++;
                    job.created += created;
                    job.altered += altered;
                    job.nextIndex = end;
                    job.inFlightIndex = -1;
                    // Progress is a whole percentage: end 50 of a total of 120 gives 41. Math.Max
                    // keeps a total of 0 from dividing by zero.
                    job.progress = end * 100 / Math.Max(1, job.total);
                    SaveGstPostingJob(job);
                }
            }
            // The journal entry is written only once the loop reaches the total. A cancelled or
            // stopped run never blocks a resubmission as a duplicate.
            PostingJournal.Append(job.signature, input.company, job.total, job.created);
            lock (GstPostingJobLock)
            {
                // Any recorded issue, even under continueOnError, makes the final state
                // completed_with_errors.
                string state = job.issues.Count > 0 ? "completed_with_errors" : "completed";
                UpdateGstPostingJob(job, state, state, "Posted " + job.created + " of " + job.total + " vouchers; " + job.alreadyPosted + " were already in Tally; " + job.issues.Count + " failed.");
            }
        }

        // A document that cannot be written as a voucher fails like one that Tally rejects.
        private static ImportResult PostGstVouchers(GstPostRequest request, int port)
        {
            string xml;
            try { xml = TallyXml.BuildGstVoucherImport(request); }
            catch (InvalidDataException ex) { return new ImportResult { Message = ex.Message }; }
            // The lock is shared by all jobs, so only one GST import is sent at a time; each send
            // has a 300-second timeout.
            lock (GstPostingSendLock) return TallyXml.ParseImportResult(SendGstImportWithCurrentCompanyFallback(xml, request.company, port, 300000));
        }

        // A posted voucher is known by its number or supplier bill number and its party's GSTIN (else the party).
        private static HashSet<string> GstPostedVoucherKeys(List<TallyGstVoucherRow> rows)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (TallyGstVoucherRow row in rows)
            {
                string party = TallyXml.NormalizeGstin(row.gstin);
                if (party.Length == 0) party = TallyXml.MasterNameMatchKey(row.partyName);
                // Both the voucher number and the reference produce a key, so a document matches
                // whichever of the two fields Tally stored its number in. Each key is the match
                // key of the number, then '|', then the party.
                foreach (string number in new[] { row.voucherNumber, row.reference })
                    if (TallyXml.MasterNameMatchKey(number).Length > 0) keys.Add(TallyXml.MasterNameMatchKey(number) + "|" + party);
            }
            return keys;
        }

        private static string GstDocumentKey(GstPostRequest input, GstDocument document)
        {
            string party = TallyXml.NormalizeGstin(document.gstin);
            // When there is no GSTIN, the party falls back to the document's party ledger, then
            // the request's default supplier ledger, then the trade name, each passed through
            // MasterNameMatchKey.
            if (party.Length == 0) party = TallyXml.MasterNameMatchKey(string.IsNullOrWhiteSpace(document.partyLedgerName) ? (string.IsNullOrWhiteSpace(input.defaultSupplierLedger) ? document.tradeName : input.defaultSupplierLedger) : document.partyLedgerName);
            string number = TallyXml.MasterNameMatchKey(document.number);
            // A document with no usable number gets an empty key, which never matches, because
            // GstPostedVoucherKeys only adds keys that have a number.
            return number.Length == 0 ? string.Empty : number + "|" + party;
        }

        private static void UpdateGstPostingJob(GstPostingJob job, string state, string stage, string message)
        {
            // Callers often already hold this lock; Monitor locks are reentrant, so taking it
            // again here does not block.
            lock (GstPostingJobLock)
            {
                job.state = state;
                job.stage = stage;
                job.message = message;
                SaveGstPostingJob(job);
            }
        }

        private static bool GstPostingJobEnded(GstPostingJob job)
        {
            // Any other state, such as queued, running or waiting, counts as live.
            return job.state == "completed" || job.state == "completed_with_errors" || job.state == "failed" || job.state == "cancelled";
        }
    }
}
