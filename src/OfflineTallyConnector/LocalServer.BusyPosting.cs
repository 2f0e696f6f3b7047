/*
 * Drives the hand-off of converted BUSY data into Tally and reports progress for both the
 * conversion job and the posting job. Converter output lines move a conversion job's stage,
 * progress and message forward, and the lookup and response helpers read job state under
 * BusyJobLock or BusyPostingJobLock. RunBusyPosting runs a fixed sequence: it checks the Tally
 * company over ODBC, plans and posts missing masters, and makes sure the fallback unit 'Nos'
 * exists. It then verifies the masters and, for voucher jobs, filters, validates, batches and
 * sends the vouchers, retrying unconfirmed ones one at a time. A case-insensitive unit-mapping
 * dictionary is shared across these steps, and so is the 'existing' master-name dictionary, which
 * the steps update as they run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OfflineTallyConnector {
    internal sealed partial class LocalServer {
        /// <summary>
        /// Maps one converter output line onto the conversion job; only lines with one of the known
        /// prefixes or patterns change the job, and blank or unrecognised lines return early
        /// without taking the lock.
        /// </summary>
        private static void UpdateBusyProgress(BusyConversionJob job, String rawLine) {
            var line = (rawLine ?? String.Empty).Trim();
            if (line.Length == 0)
                return;
            String stage = null;
            var message = line;
            var progress = 10;

            // The year label comes from a database file name in the line; for example
            // "db12023.bds" captures "2023", adds one to get 2024, keeps "24" and yields
            // "2023-24". Without a match the job's own years text is used.
            var dbMatch = Regex.Match(line, @"db1(\d{4})\.bds", RegexOptions.IgnoreCase);
            var yearLabel = !dbMatch.Success ? job.years :
                dbMatch.Groups[1].Value + "-" + (int.Parse(dbMatch.Groups[1].Value, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture).Substring(2);

            if (line.StartsWith("Reading ", StringComparison.OrdinalIgnoreCase)) {
                stage = "reading"; progress = 18;
                message = "Reading BUSY financial database " + yearLabel + " in read-only mode.";
            } else if (line.StartsWith("Using verified extraction cache", StringComparison.OrdinalIgnoreCase)) {
                stage = "reading"; progress = 28;
                message = "Loading verified BUSY data for " + yearLabel + ".";
            } else if (line.IndexOf(" masters, ", StringComparison.OrdinalIgnoreCase) >= 0 &&
                       line.IndexOf(" vouchers", StringComparison.OrdinalIgnoreCase) >= 0) {
                stage = "cataloguing"; progress = 48;
                message = "BUSY data read successfully: " + line.Substring(line.IndexOf(':') + 1).Trim() + ".";
            } else if (line.StartsWith("Target Tally company:", StringComparison.OrdinalIgnoreCase)) {
                stage = "masters"; progress = 56;
                message = "Building Tally masters for " + job.company + ".";
            } else if (line.StartsWith("Created 01_Masters.xml", StringComparison.OrdinalIgnoreCase)) {
                stage = "masters"; progress = 68;
                message = "Masters prepared. Building vouchers for " + yearLabel + ".";
            } else if (line.StartsWith("Created 02_Vouchers_", StringComparison.OrdinalIgnoreCase)) {
                stage = "vouchers"; progress = 84;
                message = line.Replace("Created ", "") + ".";
            } else if (line.StartsWith("Audit summary:", StringComparison.OrdinalIgnoreCase)) {
                stage = "auditing"; progress = 93;
                message = "Running balance, ledger and stock-item audit checks.";
            } else if (line.StartsWith("Audit result:", StringComparison.OrdinalIgnoreCase)) {
                stage = "auditing"; progress = 98;
                message = line;
            } else {
                return;
            }

            // Stage and message are always overwritten, but Math.Max keeps progress from going
            // backwards; a late "Reading" line (18) after the summary (48) sets stage "reading"
            // while progress stays 48.
            lock (BusyJobLock) {
                job.stage = stage;
                job.progress = Math.Max(job.progress, progress);
                job.message = message;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash; for
        /// example a"b becomes "a\"b", and C:\dir\ becomes "C:\dir\\" so its trailing backslash
        /// cannot escape the closing quote. Null is quoted as an empty argument.
        /// </summary>
        private static String QuoteProcessArgument(String value) {
            // Backslashes before a quote, and at the end before the closing quote, are doubled.
            return "\"" + Regex.Replace(Regex.Replace(value ?? String.Empty, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"";
        }

        /// <summary>
        /// Removes carriage returns, splits on line feeds and scans from the end, returning the
        /// last non-blank line trimmed; null, empty or all-blank input gives the fixed fallback
        /// text.
        /// </summary>
        private static String LastUsefulLine(String value) {
            var lines = (value ?? String.Empty).Replace("\r", String.Empty).Split('\n');
            for (var i = lines.Length - 1; i >= 0; i--) {
                if (!String.IsNullOrWhiteSpace(lines[i]))
                    return lines[i].Trim();
            }
            return "Unknown converter error.";
        }

        /// <summary>
        /// The id is trimmed before lookup, so " abc " finds job "abc"; an id with no registered
        /// job throws FileNotFoundException, whose message asks the user to convert again.
        /// </summary>
        private static BusyConversionJob FindBusyJob(String jobId) {
            BusyConversionJob job = null;
            var normalized = (jobId ?? String.Empty).Trim();
            lock (BusyJobLock)
                BusyJobs.TryGetValue(normalized, out job);
            if (job == null)
                throw new FileNotFoundException("BUSY conversion job was not found. Convert the folder again.");
            return job;
        }

        /// <summary>
        /// Builds the reply inside BusyJobLock so all fields come from one consistent moment
        /// relative to UpdateBusyProgress writes; success is false only for state "failed", so
        /// running jobs report true.
        /// </summary>
        private static Object BusyJobResponse(BusyConversionJob job) {
            lock (BusyJobLock) {
                return new {
                    success = job.state != "failed",
                    job_id = job.id,
                    state = job.state,
                    stage = job.stage,
                    progress = job.progress,
                    message = job.message,
                    company = job.company,
                    years = job.years,
                    result = job.result
                };
            }
        }

        /// <summary>
        /// Same trimmed lookup as FindBusyJob, but against the posting job table and its own lock.
        /// </summary>
        private static BusyPostingJob FindBusyPostingJob(String jobId) {
            BusyPostingJob job = null;
            var normalized = (jobId ?? String.Empty).Trim();
            lock (BusyPostingJobLock)
                BusyPostingJobs.TryGetValue(normalized, out job);
            if (job == null)
                throw new FileNotFoundException("BUSY posting job was not found. Start posting again.");
            return job;
        }

        /// <summary>
        /// The error log and unit list are turned into new arrays under the lock, so the returned
        /// object does not hold the lists the posting thread keeps appending to; a null unit list
        /// becomes an empty array.
        /// </summary>
        private static Object BusyPostingJobResponse(BusyPostingJob job) {
            lock (BusyPostingJobLock) {
                return new {
                    success = job.state != "failed",
                    job_id = job.id,
                    state = job.state,
                    stage = job.stage,
                    failed_stage = job.failedStage,
                    progress = job.progress,
                    message = job.message,
                    company = job.company,
                    kind = job.kind,
                    year = job.year,
                    masters = job.totalMasters,
                    existing_masters = job.existingMasters,
                    missing_masters = job.missingMasters,
                    missing_master_details = job.missingMasterDetails,
                    created_masters = job.createdMasters,
                    vouchers = job.totalVouchers,
                    already_posted_vouchers = job.alreadyPostedVouchers,
                    skipped_empty_vouchers = job.skippedEmptyVouchers,
                    posted_vouchers = job.postedVouchers,
                    created = job.created,
                    altered = job.altered,
                    errors = job.errors,
                    error_log = SnapshotBusyPostingErrors(job.errorLog),
                    required_action = job.requiredAction,
                    bad_unit = job.badUnit,
                    available_units = job.availableUnits == null ? new String[0] : job.availableUnits.ToArray()
                };
            }
        }

        /// <summary>
        /// Copies each error into a new instance field by field, keeping null entries as null; a
        /// null or empty list gives an empty array. The caller holds BusyPostingJobLock while this
        /// runs.
        /// </summary>
        private static BusyPostingError[] SnapshotBusyPostingErrors(List<BusyPostingError> errors) {
            if (errors == null || errors.Count == 0)
                return new BusyPostingError[0];
            var snapshot = new BusyPostingError[errors.Count];
            for (var i = 0; i < errors.Count; i++) {
                var error = errors[i];
                snapshot[i] = error == null ? null : new BusyPostingError {
                    time = error.time,
                    stage = error.stage,
                    recordType = error.recordType,
                    recordName = error.recordName,
                    message = error.message,
                    status = error.status
                };
            }
            return snapshot;
        }

        /// <summary>
        /// Runs on the posting job's own thread of work. Every path that finishes normally appends
        /// a PostingJournal entry and calls CompleteBusyPosting, and any exception lands in the
        /// catch below, which marks the job failed.
        /// </summary>
        private static void RunBusyPosting(BusyPostingJob posting, BusyConversionJob conversion, BusyPostRequest input, int port, String outputFile) {
            try {
                UpdateBusyPosting(posting, "checking_company", 5, "Checking Tally ODBC and the selected target company.");
                var companies = TallyOdbcClient.QueryNames(port, "Company");
                // An empty company list from ODBC is treated as ODBC not being available, before
                // any master or voucher work starts.
                if (companies.Count == 0)
                    throw new InvalidDataException("Tally ODBC is not ready. Enable ODBC on this Tally port and keep the target company open.");
                var company = ResolveOpenCompany(input.company, port);
                lock (BusyPostingJobLock) posting.company = company;
                // The signature ties the journal entry written at each completion path to this
                // company and voucher output file.
                var signature = BusyPostingSignature(company, outputFile);

                var mastersFile = Path.Combine(conversion.outputFolder, "01_Masters.xml");
                if (!File.Exists(mastersFile))
                    throw new FileNotFoundException("Converted BUSY masters file was not found.");
                var mastersXml = File.ReadAllText(mastersFile, Encoding.UTF8);

                UpdateBusyPosting(posting, "checking_masters", 12, "Reading required existing masters from " + company + ".");
                var existing = ReadBusyExistingMasters(company, port, posting, mastersXml);
                var masterPlan = BuildBusyMissingMasterPlan(mastersXml, company, existing);
                // Names the plan lists as missing are dropped from the matching existing sets, so
                // 'existing' only lists masters that were already present; types the dictionary
                // lacks are left alone.
                foreach (var identity in masterPlan.missing) {
                    HashSet<String> typeMasters;
                    if (existing.TryGetValue(identity.type, out typeMasters)) typeMasters.Remove(identity.name);
                }
                HashSet<String> availableUnits;
                // Sorted case-insensitively for display as available_units; EnsureBusyNosUnit may
                // add the fallback unit to this list afterwards.
                if (existing.TryGetValue("UNIT", out availableUnits)) {
                    var orderedUnits = new List<String>(availableUnits);
                    orderedUnits.Sort(StringComparer.OrdinalIgnoreCase);
                    lock (BusyPostingJobLock) posting.availableUnits = orderedUnits;
                }
                lock (BusyPostingJobLock) {
                    posting.totalMasters = masterPlan.sourceTotal;
                    posting.existingMasters = masterPlan.existingTotal;
                    posting.missingMasters = masterPlan.missingTotal;
                    posting.missingMasterDetails = BusyMissingMasterSummary(masterPlan);
                }
                // Maps BUSY unit names to the Tally unit to use instead, case-insensitively. It is
                // filled up front by MapBusyMissingUnitsToNos and during voucher retries by
                // ApplyBusyNosFallback, and applied to record XML before each send.
                var unitMappings = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
                // The fallback unit must exist before any master or voucher refers to it; if it
                // cannot be created this throws and the job fails without posting anything.
                var masterNosUnit = EnsureBusyNosUnit(posting, company, port, existing);
                var preMappedUnits = MapBusyMissingUnitsToNos(masterPlan, unitMappings, masterNosUnit);
                if (preMappedUnits > 0)
                    UpdateBusyPosting(posting, "creating_masters", 46, preMappedUnits.ToString(CultureInfo.InvariantCulture) + " missing BUSY unit(s) will use Tally unit '" + masterNosUnit + "'.");
                if (masterPlan.missingTotal > 0)
                    PostBusyMissingMasters(posting, company, port, masterPlan, existing, unitMappings, masterNosUnit);
                else
                    UpdateBusyPosting(posting, "creating_masters", 58, "All required masters already exist. No master was changed.");

                // Masters must all resolve before vouchers are touched; any unresolved count
                // throws, so a voucher never reaches Tally with a missing ledger or item.
                UpdateBusyPosting(posting, "verifying_masters", 68, "Verifying every required master before voucher posting.");
                RefreshBusyMasterTypes(company, port, masterPlan, existing);
                var unresolvedMasters = LogBusyUnresolvedMasters(posting, masterPlan, existing, unitMappings);
                if (unresolvedMasters > 0)
                    throw new InvalidDataException("Tally rejected " + unresolvedMasters.ToString(CultureInfo.InvariantCulture) + " required master(s). Voucher posting was not started; review the master error(s) and retry.");

                // A masters-only job stops here, journalling the source master count against the
                // masters created.
                if (String.Equals(posting.kind, "masters", StringComparison.OrdinalIgnoreCase)) {
                    PostingJournal.Append(signature, company, masterPlan.sourceTotal, posting.createdMasters);
                    CompleteBusyPosting(posting, posting.createdMasters, 0, 0, "Master check complete: " + masterPlan.existingTotal.ToString(CultureInfo.InvariantCulture) +
                        " reused, " + posting.createdMasters.ToString(CultureInfo.InvariantCulture) + " missing master(s) confirmed" +
                        (unresolvedMasters > 0 ? ", and " + unresolvedMasters.ToString(CultureInfo.InvariantCulture) + " rejected master(s) logged without stopping the remaining records." : "."));
                    return;
                }

                // outputFile holds the converted vouchers XML; totalVouchers counts every voucher
                // in it before filtering.
                var vouchersXml = File.ReadAllText(outputFile, Encoding.UTF8);
                var totalVouchers = CountBusyMessages(vouchersXml, "voucher");
                UpdateBusyPosting(posting, "checking_vouchers", 74, "Checking Tally for BUSY vouchers already posted in this financial year.");
                var existingVouchers = ReadBusyExistingVoucherReferences(company, port, posting.year);
                var skippedEmpty = 0;
                var alreadyPosted = 0;
                // Vouchers whose references Tally already holds, and empty headers, are removed
                // here; both counts come back through the out parameters.
                var newVouchersXml = PrepareBusyVoucherXmlForTally(vouchersXml, company, existingVouchers, out alreadyPosted, out skippedEmpty);
                lock (BusyPostingJobLock) {
                    posting.totalVouchers = totalVouchers;
                    posting.alreadyPostedVouchers = alreadyPosted;
                    posting.skippedEmptyVouchers = skippedEmpty;
                }
                var voucherRecords = SplitBusyImportRecords(newVouchersXml, true);
                var total = voucherRecords.Count;
                // With nothing new to send, the job still completes successfully and records zero
                // posted vouchers in the journal.
                if (total == 0) {
                    PostingJournal.Append(signature, company, totalVouchers, 0);
                    CompleteBusyPosting(posting, 0, 0, 0, "Posting complete: " + alreadyPosted.ToString(CultureInfo.InvariantCulture) +
                        " voucher(s) were already present and safely skipped" + (skippedEmpty > 0 ? "; " + skippedEmpty.ToString(CultureInfo.InvariantCulture) + " empty BUSY header(s) were ignored." : "."));
                    return;
                }
                UpdateBusyPosting(posting, "posting_vouchers", 82, "Posting " + total.ToString(CultureInfo.InvariantCulture) + " new voucher(s) in verified batches with isolated retry for rejected records" + (alreadyPosted > 0 ? " after safely skipping " + alreadyPosted.ToString(CultureInfo.InvariantCulture) + " already posted voucher(s)." : "."));
                var postedSoFar = 0;
                var created = 0;
                var altered = 0;
                var handledRecords = 0;
                var acceptedVoucherRecords = new List<BusyPostingRecord>();
                // Each record is checked with its units mapped, but the unmapped record is kept;
                // mapping is applied again when batches or single records are built. Rejected
                // records are logged as skipped and never sent.
                foreach (var record in voucherRecords) {
                    var mappedRecord = ApplyBusyUnitMappings(record.xml, unitMappings);
                    try { ValidateBusyVoucherMasterReferences(mappedRecord, existing); acceptedVoucherRecords.Add(record); }
                    catch (Exception validationEx) { AddBusyPostingError(posting, "posting_vouchers", "Voucher", record.name, CleanError(validationEx), "skipped"); }
                }
                var voucherBatches = BuildBusyPostingBatches(acceptedVoucherRecords, 100, 750000);
                // handledRecords starts at the number of rejected records so that progress
                // reflects them from the first batch.
                handledRecords = voucherRecords.Count - acceptedVoucherRecords.Count;
                for (var batchIndex = 0; batchIndex < voucherBatches.Count; batchIndex++) {
                    var records = voucherBatches[batchIndex];
                    // Voucher progress runs from 82 to 96. For example, with 200 records, 20
                    // rejected and a first batch of 100: (20 + 100) × 14 / 200 = 8.4, rounded to
                    // 8, gives 90.
                    var batchProgress = 82 + (int)Math.Round(((handledRecords + records.Count) * 14.0) / Math.Max(1, voucherRecords.Count));
                    UpdateBusyPosting(posting, "posting_vouchers", batchProgress, "Posting verified voucher batch " + (batchIndex + 1).ToString(CultureInfo.InvariantCulture) + " of " + voucherBatches.Count.ToString(CultureInfo.InvariantCulture) + " (" + records.Count.ToString(CultureInfo.InvariantCulture) + " voucher(s)).");
                    ImportResult batchImport = null;
                    Exception batchError = null;
                    try {
                        var batchXml = CombineBusyPostingRecords(records, unitMappings);
                        var batchResponse = TallyClient.Send(batchXml, port, 600000);
                        batchImport = TallyXml.ParseImportResult(batchResponse);
                    } catch (Exception ex) {
                        batchError = ex;
                    }
                    // A batch is accepted outright only when Tally's created plus altered count
                    // reaches the batch size; an exception, an unparsable reply or any shortfall
                    // goes to the checkpoint path instead.
                    var batchHandled = batchImport == null ? 0 : batchImport.Created + batchImport.Altered;
                    if (batchHandled >= records.Count) {
                        postedSoFar += records.Count;
                        created += batchImport.Created;
                        altered += batchImport.Altered;
                        handledRecords += records.Count;
                        lock (BusyPostingJobLock) posting.postedVouchers = postedSoFar;
                        continue;
                    }
                    // Never resend a whole batch after an uncertain response.  A second
                    // checkpoint distinguishes records Tally confirmed from records that
                    // failed or timed out, so only unconfirmed records are retried.
                    var batchExisting = ReadBusyExistingVoucherReferences(company, port, posting.year);
                    var unconfirmed = new List<BusyPostingRecord>();
                    foreach (var record in records) {
                        // A record counts as confirmed if Tally holds either its reference or its
                        // legacy form; an empty legacy form is never looked up.
                        var legacyReference = BusyLegacyVoucherReference(record.reference);
                        var confirmed = batchExisting.Contains(record.reference) || (legacyReference.Length > 0 && batchExisting.Contains(legacyReference));
                        if (confirmed) postedSoFar++; else unconfirmed.Add(record);
                    }
                    // Counts Tally did report for a partial batch are still added, so created and
                    // altered include records confirmed through the checkpoint.
                    if (batchImport != null) { created += batchImport.Created; altered += batchImport.Altered; }
                    lock (BusyPostingJobLock) posting.postedVouchers = postedSoFar;
                    // Each unconfirmed record is sent on its own; a send exception or a rejection
                    // logs it as skipped and moves on to the next record, without stopping the
                    // job.
                    foreach (var record in unconfirmed) {
                        var singleRecordXml = ApplyBusyUnitMappings(record.xml, unitMappings);
                        if (batchError != null)
                            UpdateBusyPosting(posting, "posting_vouchers", batchProgress, "Batch response was interrupted; safely retrying unconfirmed voucher " + record.name + ".");
                        while (true) {
                            ImportResult voucherImport;
                            try {
                                var voucherResponse = TallyClient.Send(singleRecordXml, port, 600000);
                                voucherImport = TallyXml.ParseImportResult(voucherResponse);
                            } catch (Exception voucherEx) {
                                AddBusyPostingError(posting, "posting_vouchers", "Voucher", record.name, CleanError(voucherEx), "skipped");
                                break;
                            }
                            // A single record counts as posted when Tally reports success or any
                            // created or altered record.
                            if (voucherImport.Success || (voucherImport.Created + voucherImport.Altered) > 0) {
                                postedSoFar++;
                                created += voucherImport.Created;
                                altered += voucherImport.Altered;
                                lock (BusyPostingJobLock) posting.postedVouchers = postedSoFar;
                                break;
                            }
                            String badUnit;
                            // If the rejection names a unit in this record and a new fallback
                            // mapping is recorded, the record is rebuilt with the new mapping and
                            // resent. ApplyBusyNosFallback refuses a unit already mapped to the
                            // fallback, so each bad unit can trigger at most one retry.
                            if (TryBusyBadUnit(voucherImport.Message, singleRecordXml, out badUnit) && ApplyBusyNosFallback(posting, badUnit, "Voucher", record.name, voucherImport.Message, masterNosUnit, unitMappings)) {
                                singleRecordXml = ApplyBusyUnitMappings(record.xml, unitMappings);
                                continue;
                            }
                            AddBusyPostingError(posting, "posting_vouchers", "Voucher", record.name, voucherImport.Message, "skipped");
                            break;
                        }
                    }
                    // The whole batch counts as handled for progress whether its records were
                    // posted or skipped.
                    handledRecords += records.Count;
                }
                UpdateBusyPosting(posting, "verifying_vouchers", 96, "Tally is confirming the posted voucher batch.");
                // The journal records the number of new records sent against the number Tally
                // confirmed.
                PostingJournal.Append(signature, company, total, postedSoFar);
                CompleteBusyPosting(posting, created, altered, postedSoFar, "Posting complete: " +
                    masterPlan.existingTotal.ToString(CultureInfo.InvariantCulture) + " master(s) reused, " +
                    posting.createdMasters.ToString(CultureInfo.InvariantCulture) + " missing master(s) created, " +
                    alreadyPosted.ToString(CultureInfo.InvariantCulture) + " existing voucher(s) safely skipped, " +
                    postedSoFar.ToString(CultureInfo.InvariantCulture) + " new voucher(s) confirmed by Tally" +
                    (posting.errors > 0 ? ", and " + posting.errors.ToString(CultureInfo.InvariantCulture) + " rejected record(s) saved in the error log." : "."));
            } catch (Exception ex) {
                // The error is logged under the stage that was running when it was thrown.
                AddBusyPostingError(posting, posting.stage, "Posting job", posting.company, CleanError(ex), "stopped");
                lock (BusyPostingJobLock) {
                    // failedStage must be copied before stage is overwritten with "failed", or the
                    // response would lose where the job stopped.
                    posting.failedStage = posting.stage;
                    posting.state = "failed";
                    posting.stage = "failed";
                    posting.message = CleanError(ex);
                    posting.completedUtc = DateTime.UtcNow;
                }
            }
        }

        // Makes sure the fallback unit 'Nos' exists in Tally, creating it when it is
        // missing, and returns the unit name as Tally spells it.
        private static String EnsureBusyNosUnit(BusyPostingJob posting, String company, int port, Dictionary<String, HashSet<String>> existing) {
            HashSet<String> units;
            // A UNIT set is created when none was read, so the refresh and lookups below always
            // have a set to work with.
            if (!existing.TryGetValue("UNIT", out units)) {
                units = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
                existing["UNIT"] = units;
            }
            // The match ignores case and returns Tally's own spelling, which is what later
            // mappings will write into the XML.
            var existingName = BusyExistingUnitName(units, "Nos");
            if (existingName.Length > 0) {
                AddBusyAvailableUnit(posting, existingName);
                return existingName;
            }
            UpdateBusyPosting(posting, "creating_masters", 45, "Creating the automatic fallback unit 'Nos' in Tally.");
            ImportResult importResult = null;
            Exception importError = null;
            try {
                var response = TallyClient.Send(TallyXml.BuildBusyNosUnitImport(company), port, 120000);
                importResult = TallyXml.ParseImportResult(response);
                // On a reported success, the name is added to the set so the lookup below finds it
                // even if the refresh fails.
                if (importResult.Success || (importResult.Created + importResult.Altered) > 0) units.Add("Nos");
            } catch (Exception ex) { importError = ex; }
            // Re-read the units from Tally; the unit may have been saved even when
            // the import reported a failure.
            try { RefreshBusyMasterType(company, port, "UNIT", "Unit", existing); } catch { }
            // Refresh errors are swallowed, so the decision rests only on whether the UNIT set now
            // holds a case-insensitive match.
            existingName = BusyExistingUnitName(existing["UNIT"], "Nos");
            if (existingName.Length == 0) {
                // The reason given prefers the send exception, then a missing result, then Tally's
                // own import message.
                var reason = importError != null ? CleanError(importError) :
                    importResult == null ? "Tally returned no import result." : importResult.Message;
                throw new InvalidDataException("Tally could not create fallback unit 'Nos': " + reason);
            }
            AddBusyAvailableUnit(posting, existingName);
            return existingName;
        }

        /// <summary>
        /// Scans the set linearly and returns the stored spelling of a case-insensitive match; for
        /// example, a set holding "NOS" and a request for "Nos" gives "NOS". A null set or no match
        /// gives an empty string, which callers test by length.
        /// </summary>
        private static String BusyExistingUnitName(HashSet<String> units, String requested) {
            foreach (var unit in units ?? new HashSet<String>())
                if (String.Equals(unit, requested, StringComparison.OrdinalIgnoreCase))
                    return unit;
            return String.Empty;
        }

        // Maps every missing BUSY unit to the Tally fallback unit before masters
        // and vouchers are imported.
        internal static int MapBusyMissingUnitsToNos(BusyMasterPlan plan, Dictionary<String, String> unitMappings, String nosUnit) {
            // Returns how many missing entries were mapped; a null plan or dictionary, or a blank
            // fallback name, maps nothing. For example, missing units "Box" and "Pcs" plus a
            // missing ledger give 2, with Box and Pcs both mapped to the fallback. A duplicate
            // unit name overwrites the same key but is counted each time.
            var mapped = 0;
            if (plan == null || unitMappings == null || String.IsNullOrWhiteSpace(nosUnit)) return mapped;
            foreach (var missing in plan.missing) {
                if (!String.Equals(missing.type, "UNIT", StringComparison.OrdinalIgnoreCase)) continue;
                if (String.IsNullOrWhiteSpace(missing.name)) continue;
                unitMappings[missing.name] = nosUnit;
                mapped++;
            }
            return mapped;
        }

        /// <summary>
        /// Returns false without changing anything when the bad unit or fallback name is blank,
        /// when the bad unit already is the fallback, or when it is already mapped to it. The
        /// caller's retry loop depends on this to stop. Otherwise it records the mapping, adds an
        /// error log entry marked as corrected, and returns true.
        /// </summary>
        private static Boolean ApplyBusyNosFallback(BusyPostingJob posting, String badUnit, String recordType, String recordName, String message, String nosUnit, Dictionary<String, String> unitMappings) {
            if (String.IsNullOrWhiteSpace(badUnit) || String.IsNullOrWhiteSpace(nosUnit) || String.Equals(badUnit.Trim(), nosUnit, StringComparison.OrdinalIgnoreCase))
                return false;
            String existingMapping;
            if (unitMappings.TryGetValue(badUnit, out existingMapping) && String.Equals(existingMapping, nosUnit, StringComparison.OrdinalIgnoreCase))
                return false;
            unitMappings[badUnit] = nosUnit;
            lock (BusyPostingJobLock) {
                // The entry's timestamp uses local time in a fixed invariant format, and its
                // message appends the replacement details to Tally's original rejection text.
                posting.errorLog.Add(new BusyPostingError {
                    time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    stage = posting.stage,
                    recordType = recordType,
                    recordName = recordName,
                    message = (message ?? String.Empty) + " Automatic unit fallback applied: '" + badUnit + "' was replaced with '" + nosUnit + "'.",
                    status = "corrected automatically to " + nosUnit
                });
                posting.message = "Unit '" + badUnit + "' was replaced automatically with '" + nosUnit + "'. Retrying " + recordName + ".";
            }
            return true;
        }

    }
}
