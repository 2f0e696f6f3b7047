/*
 * Validates and normalizes requests for duplicate-voucher scans, intercompany and bank-transfer
 * previews and posts, bank posting and GST posting, and runs background GST posting jobs.
 * Validators throw InvalidDataException with user-facing text and rewrite fields in place, such as
 * trimmed names, digit-only dates or Tally's own spelling of names, so later steps can rely on
 * that form. BuildBankTransferContext and ValidateIntercompanyMappings then query Tally to check
 * the mappings against the companies' real ledgers, groups and voucher types. GST posting jobs are
 * kept in the shared GstPostingJobs dictionary under GstPostingJobLock and saved as one JSON file
 * each under local application data. On startup, unfinished jobs are reloaded and handed to one
 * background thread per job id. IsTemporaryGstPostingError sorts failures into ones worth retrying
 * and final ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Checks the request and normalizes it in place. The period is validated on the raw
        /// strings before non-digits are stripped, so a value such as '12/34' is checked as given
        /// and stored as '1234'. With removing set, the input must also be a
        /// DuplicateVoucherRemoveRequest with a positive masterId and a well-formed duplicateKey.
        /// </summary>
        private static void ValidateDuplicateVoucherRequest(DuplicateVoucherScanRequest input, bool removing)
        {
            if (input == null) throw new InvalidDataException("Invalid duplicate voucher request.");
            if (String.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select an open Tally company.");
            ValidateTallyPort(input.tallyPort);
            TallyXml.ValidateDuplicateVoucherPeriod(input.fromDate, input.toDate);
            input.company = input.company.Trim();
            input.fromDate = Regex.Replace(input.fromDate ?? String.Empty, "[^0-9]", String.Empty);
            input.toDate = Regex.Replace(input.toDate ?? String.Empty, "[^0-9]", String.Empty);
            // Scans stop here; only removal needs the voucher selection checks below.
            if (!removing) return;
            // A plain scan request passed with removing set fails the cast and gets the same
            // message as a missing masterId.
            var remove = input as DuplicateVoucherRemoveRequest;
            if (remove == null || remove.masterId <= 0)
                throw new InvalidDataException("Select one duplicate voucher to remove.");
            remove.duplicateKey = (remove.duplicateKey ?? String.Empty).Trim();
            // After trimming, the key must be exactly 32 hex characters in either case; 31
            // characters, or a 'g' anywhere, is rejected and the user is asked to scan again.
            if (!Regex.IsMatch(remove.duplicateKey, "^[a-f0-9]{32}$", RegexOptions.IgnoreCase))
                throw new InvalidDataException("The duplicate voucher selection is invalid. Scan again.");
        }

        /// <summary>
        /// Checks only that both company names are present and the port is valid; it neither trims
        /// nor compares the names.
        /// </summary>
        private static void ValidateIntercompanyCompanies(IntercompanyMasterRequest input)
        {
            if (input == null) throw new InvalidDataException("Invalid intercompany request.");
            if (String.IsNullOrWhiteSpace(input.sourceCompany)) throw new InvalidDataException("Select the primary company.");
            if (String.IsNullOrWhiteSpace(input.targetCompany)) throw new InvalidDataException("Select the target company.");
            ValidateTallyPort(input.tallyPort);
        }

        /// <summary>
        /// Compares the CompanyIdentity forms rather than the raw strings, so two spellings that
        /// this helper maps to the same identity count as the same company.
        /// </summary>
        private static void EnsureDifferentCompanies(string sourceCompany, string targetCompany)
        {
            if (CompanyIdentity(sourceCompany) == CompanyIdentity(targetCompany))
                throw new InvalidDataException("Primary company and target company must be different.");
        }

        /// <summary>
        /// Shared by preview and posting: companies, period and bank mappings are always checked,
        /// and posting adds the voucher ID checks. Mapping names are trimmed in place here, and
        /// BuildBankTransferContext relies on that.
        /// </summary>
        private static void ValidateBankTransfer(BankTransferRequest input, bool posting)
        {
            if (input == null) throw new InvalidDataException("Invalid bank transaction transfer request.");
            ValidateIntercompanyCompanies(input);
            EnsureDifferentCompanies(input.sourceCompany, input.targetCompany);
            TallyXml.ValidateIntercompanyPeriod(input.fromDate, input.toDate);
            // Between 1 and 100 mappings are accepted.
            if (input.bankMappings == null || input.bankMappings.Count == 0)
                throw new InvalidDataException("Map at least one source bank ledger.");
            if (input.bankMappings.Count > 100)
                throw new InvalidDataException("A transfer cannot contain more than 100 bank ledger mappings.");
            // Names are trimmed before Add, and the set ignores case, so 'Bank A' and ' bank a '
            // count as the same source ledger and are rejected.
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int selectedCount = 0;
            foreach (var mapping in input.bankMappings)
            {
                if (mapping == null || String.IsNullOrWhiteSpace(mapping.sourceLedger) ||
                    String.IsNullOrWhiteSpace(mapping.targetLedger))
                    throw new InvalidDataException("Every bank mapping needs a source and target ledger.");
                mapping.sourceLedger = mapping.sourceLedger.Trim();
                mapping.targetLedger = mapping.targetLedger.Trim();
                if (!sources.Add(mapping.sourceLedger))
                    throw new InvalidDataException("Each source bank ledger can be mapped only once.");
                // Unselected mappings are still checked for completeness and uniqueness; they only
                // do not count toward the one selection required.
                if (mapping.selected) selectedCount++;
            }
            if (selectedCount == 0)
                throw new InvalidDataException("Select at least one source bank ledger to transfer.");
            if (!posting) return;
            // Posting needs 1 to 100 chosen vouchers; every ID must be positive and appear once.
            if (input.voucherIds == null || input.voucherIds.Count == 0)
                throw new InvalidDataException("Select at least one bank transaction from the preview.");
            if (input.voucherIds.Count > 100)
                throw new InvalidDataException("Post a maximum of 100 bank transactions in one batch.");
            var ids = new HashSet<long>();
            foreach (long id in input.voucherIds)
            {
                if (id <= 0) throw new InvalidDataException("The selected transaction list contains an invalid voucher ID.");
                if (!ids.Add(id)) throw new InvalidDataException("The selected transaction list contains duplicate voucher IDs.");
            }
        }

        /// <summary>
        /// Fetches ledgers and groups for both companies with 60-second timeouts, narrows each side
        /// to bank ledgers, resolves every mapping's target, then fetches voucher types and builds
        /// the voucher mappings from sourceXml. It expects ValidateBankTransfer to have run first,
        /// so mapping names are trimmed and unique. Any unusable mapping throws before the voucher
        /// type requests are sent.
        /// </summary>
        private static BankTransferContext BuildBankTransferContext(
            BankTransferRequest input,
            string sourceXml,
            int port)
        {
            var context = new BankTransferContext();
            context.sourceLedgers = TallyXml.ParseAutoLedgers(TallyClient.Send(
                TallyXml.AutoLedgerListRequest(input.sourceCompany), port, 60000));
            context.targetLedgers = TallyXml.ParseAutoLedgers(TallyClient.Send(
                TallyXml.AutoLedgerListRequest(input.targetCompany), port, 60000));
            context.sourceGroups = TallyXml.ParseIntercompanyGroups(TallyClient.Send(
                TallyXml.TransferGroupCollectionRequest(input.sourceCompany), port, 60000), "GROUP");
            context.targetGroups = TallyXml.ParseIntercompanyGroups(TallyClient.Send(
                TallyXml.TransferGroupCollectionRequest(input.targetCompany), port, 60000), "GROUP");
            // Bank ledgers are found by checking each ledger against the fetched groups; the
            // target side is kept local because only name lookups need it.
            context.sourceBankLedgers = TallyXml.FilterBankLedgers(context.sourceLedgers, context.sourceGroups);
            var targetBankLedgers = TallyXml.FilterBankLedgers(context.targetLedgers, context.targetGroups);
            // All three lookups are keyed by trimmed name and ignore case; if two ledgers share a
            // trimmed name, the later one wins.
            var sourceBanksByName = new Dictionary<string, AutoLedgerMaster>(StringComparer.OrdinalIgnoreCase);
            var targetBanksByName = new Dictionary<string, AutoLedgerMaster>(StringComparer.OrdinalIgnoreCase);
            var allTargetLedgers = new Dictionary<string, AutoLedgerMaster>(StringComparer.OrdinalIgnoreCase);
            foreach (var ledger in context.sourceBankLedgers) sourceBanksByName[ledger.name.Trim()] = ledger;
            foreach (var ledger in targetBankLedgers) targetBanksByName[ledger.name.Trim()] = ledger;
            foreach (var ledger in context.targetLedgers) allTargetLedgers[ledger.name.Trim()] = ledger;

            var ledgerMappings = new List<IntercompanyLedgerMapping>();
            foreach (var mapping in input.bankMappings)
            {
                AutoLedgerMaster sourceBank;
                // The source must be a bank ledger in the primary company; a ledger under any
                // other group is reported as unavailable.
                if (!sourceBanksByName.TryGetValue(mapping.sourceLedger, out sourceBank))
                    throw new InvalidDataException("Source bank ledger '" + mapping.sourceLedger +
                        "' is not available under Bank Accounts or Bank OD in " + input.sourceCompany + ".");
                string targetName = mapping.targetLedger;
                AutoLedgerMaster existingTarget;
                // There are four outcomes. An existing target must be a bank ledger. A missing
                // target needs createIfMissing and must have the same name as the source ledger.
                // Only that last case adds the name to the ledgers to create.
                if (allTargetLedgers.TryGetValue(targetName, out existingTarget))
                {
                    if (!targetBanksByName.ContainsKey(existingTarget.name))
                        throw new InvalidDataException("Target ledger '" + existingTarget.name +
                            "' already exists but is not a bank ledger. Choose another target bank ledger.");
                    // Uses Tally's stored spelling, so a request for 'bank a' maps to an existing
                    // 'Bank A'.
                    targetName = existingTarget.name;
                }
                else if (!mapping.createIfMissing)
                    throw new InvalidDataException("Target bank ledger '" + targetName +
                        "' does not exist. Choose Create from source or an existing bank ledger.");
                else if (!String.Equals(sourceBank.name.Trim(), targetName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A new target bank ledger must retain the source ledger name. Choose Create '" +
                        sourceBank.name + "'.");
                else
                {
                    // A ledger that will be created takes the source ledger's trimmed name. That
                    // name is recorded in createdBankLedgerNames so it can be created before
                    // vouchers refer to it.
                    targetName = sourceBank.name.Trim();
                    context.createdBankLedgerNames.Add(targetName);
                }
                // Every mapping, selected or not, is passed on as a ledger mapping, while only
                // selected source ledgers decide which vouchers are moved.
                ledgerMappings.Add(new IntercompanyLedgerMapping { sourceLedger = sourceBank.name.Trim(), targetLedger = targetName });
                if (mapping.selected) context.selectedBankLedgers.Add(sourceBank.name.Trim());
            }

            // Each voucher type request uses its own collection name and a 30-second timeout.
            var sourceTypes = TallyXml.ParseIntercompanyVoucherTypes(TallyClient.Send(
                TallyXml.IntercompanyVoucherTypeRequest(input.sourceCompany, "JalnolixBankTransferSourceTypes"), port, 30000));
            var targetTypes = TallyXml.ParseIntercompanyVoucherTypes(TallyClient.Send(
                TallyXml.IntercompanyVoucherTypeRequest(input.targetCompany, "JalnolixBankTransferTargetTypes"), port, 30000));
            context.voucherMappings = TallyXml.BuildBankTransferVoucherMappings(
                sourceXml, sourceTypes, targetTypes, context.selectedBankLedgers, ledgerMappings);
            return context;
        }

        /// <summary>
        /// Checks mapping structure and the period without contacting Tally;
        /// ValidateIntercompanyMappings does the live checks afterward. Ledger names are trimmed in
        /// place, but voucher type names are only trimmed for the duplicate check and left as sent.
        /// </summary>
        private static void ValidateIntercompanyTransfer(IntercompanyTransferRequest input, bool posting)
        {
            if (input == null) throw new InvalidDataException("Invalid intercompany transfer request.");
            ValidateIntercompanyCompanies(input);
            EnsureDifferentCompanies(input.sourceCompany, input.targetCompany);
            if (input.mappings == null || input.mappings.Count == 0)
                throw new InvalidDataException("Add at least one voucher type mapping.");
            // The number of voucher type mappings is capped at GstPostingBatchSize.
            if (input.mappings.Count > GstPostingBatchSize)
                throw new InvalidDataException("A transfer cannot contain more than 50 voucher type mappings.");
            var sourceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mapping in input.mappings)
            {
                if (mapping == null || String.IsNullOrWhiteSpace(mapping.sourceVoucherType) ||
                    String.IsNullOrWhiteSpace(mapping.targetVoucherType))
                    throw new InvalidDataException("Every mapping needs a primary and target voucher type.");
                string source = mapping.sourceVoucherType.Trim();
                if (!sourceNames.Add(source))
                    throw new InvalidDataException("Each primary voucher type can be mapped only once.");
                // A missing ledger list becomes empty so later loops can iterate without null
                // checks.
                if (mapping.ledgerMappings == null)
                    mapping.ledgerMappings = new List<IntercompanyLedgerMapping>();
                if (mapping.ledgerMappings.Count > 100)
                    throw new InvalidDataException("A voucher type cannot contain more than 100 ledger mappings.");
                var sourceLedgers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ledgerMapping in mapping.ledgerMappings)
                {
                    if (ledgerMapping == null || String.IsNullOrWhiteSpace(ledgerMapping.sourceLedger) ||
                        String.IsNullOrWhiteSpace(ledgerMapping.targetLedger))
                        throw new InvalidDataException("Every ledger mapping needs a primary and target ledger.");
                    // The duplicate check uses the trimmed name, so ' Sales ' and 'sales' within
                    // one voucher type collide.
                    if (!sourceLedgers.Add(ledgerMapping.sourceLedger.Trim()))
                        throw new InvalidDataException("Each primary ledger can be mapped only once inside a voucher type.");
                    ledgerMapping.sourceLedger = ledgerMapping.sourceLedger.Trim();
                    ledgerMapping.targetLedger = ledgerMapping.targetLedger.Trim();
                }
            }
            // The period is checked after the mappings, so mapping errors are reported first.
            TallyXml.ValidateIntercompanyPeriod(input.fromDate, input.toDate);
            if (!posting) return;
            // Posting needs 1 to 100 chosen vouchers, each with a positive, unique ID.
            if (input.voucherIds == null || input.voucherIds.Count == 0)
                throw new InvalidDataException("Select at least one voucher from the preview.");
            if (input.voucherIds.Count > 100)
                throw new InvalidDataException("Post a maximum of 100 vouchers in one batch.");
            var ids = new HashSet<long>();
            foreach (long id in input.voucherIds)
            {
                if (id <= 0) throw new InvalidDataException("The selected voucher list contains an invalid voucher ID.");
                if (!ids.Add(id)) throw new InvalidDataException("The selected voucher list contains duplicate voucher IDs.");
            }
        }

        /// <summary>
        /// Checks each mapping against the voucher types and ledgers that Tally reports for both
        /// companies. On success it rewrites the voucher type names to Tally's spelling and fills
        /// in their natures. It relies on ValidateIntercompanyTransfer having already rejected null
        /// or blank mapping names.
        /// </summary>
        private static void ValidateIntercompanyMappings(IntercompanyTransferRequest input, int port)
        {
            var sourceTypes = TallyXml.ParseIntercompanyVoucherTypes(TallyClient.Send(
                TallyXml.IntercompanyVoucherTypeRequest(input.sourceCompany, "JalnolixIntercompanySourceTypes"),
                port, 30000));
            var targetTypes = TallyXml.ParseIntercompanyVoucherTypes(TallyClient.Send(
                TallyXml.IntercompanyVoucherTypeRequest(input.targetCompany, "JalnolixIntercompanyTargetTypes"),
                port, 30000));
            var sourceByName = new Dictionary<string, IntercompanyVoucherType>(StringComparer.OrdinalIgnoreCase);
            var targetByName = new Dictionary<string, IntercompanyVoucherType>(StringComparer.OrdinalIgnoreCase);
            // Voucher types are keyed by the names exactly as parsed, and lookups trim only the
            // requested name.
            foreach (var item in sourceTypes) sourceByName[item.name] = item;
            foreach (var item in targetTypes) targetByName[item.name] = item;

            foreach (var mapping in input.mappings)
            {
                IntercompanyVoucherType sourceType;
                if (!sourceByName.TryGetValue(mapping.sourceVoucherType.Trim(), out sourceType))
                    throw new InvalidDataException("Primary voucher type '" + mapping.sourceVoucherType.Trim() +
                        "' is not available in " + input.sourceCompany + ".");
                IntercompanyVoucherType targetType;
                if (!targetByName.TryGetValue(mapping.targetVoucherType.Trim(), out targetType))
                    throw new InvalidDataException("Target voucher type '" + mapping.targetVoucherType.Trim() +
                        "' is not available in " + input.targetCompany + ".");
                // Tally's spelling and each type's nature replace what the user sent, for use by
                // later steps.
                mapping.sourceVoucherType = sourceType.name;
                mapping.targetVoucherType = targetType.name;
                mapping.sourceNature = sourceType.nature;
                mapping.targetNature = targetType.nature;
            }

            // The two 60-second ledger requests are sent only when at least one voucher type has
            // ledger mappings.
            if (input.mappings.Exists(item => item.ledgerMappings != null && item.ledgerMappings.Count > 0))
            {
                var sourceLedgers = TallyXml.ParseAutoLedgers(TallyClient.Send(
                    TallyXml.AutoLedgerListRequest(input.sourceCompany), port, 60000));
                var targetLedgers = TallyXml.ParseAutoLedgers(TallyClient.Send(
                    TallyXml.AutoLedgerListRequest(input.targetCompany), port, 60000));
                var sourceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ledger in sourceLedgers) sourceNames.Add(ledger.name.Trim());
                foreach (var ledger in targetLedgers) targetNames.Add(ledger.name.Trim());
                foreach (var mapping in input.mappings)
                {
                    foreach (var ledgerMapping in mapping.ledgerMappings ?? new List<IntercompanyLedgerMapping>())
                    {
                        // Only existence is checked here; a ledger of any group is accepted. Names
                        // were trimmed during validation, and the sets hold trimmed Tally names,
                        // so ' Cash' matches 'Cash'.
                        if (!sourceNames.Contains(ledgerMapping.sourceLedger))
                            throw new InvalidDataException("Primary ledger '" + ledgerMapping.sourceLedger +
                                "' is not available in " + input.sourceCompany + ".");
                        if (!targetNames.Contains(ledgerMapping.targetLedger))
                            throw new InvalidDataException("Target ledger '" + ledgerMapping.targetLedger +
                                "' is not available in " + input.targetCompany + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Requires company, bank and counter ledgers, and 1 to 500 transactions. Unlike the GST
        /// check, it does not validate the Tally port.
        /// </summary>
        private static void ValidatePostRequest(PostRequest input)
        {
            if (input == null) throw new InvalidDataException("Invalid posting request.");
            if (String.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select a Tally company.");
            if (String.IsNullOrWhiteSpace(input.bankLedger)) throw new InvalidDataException("Bank ledger is required.");
            if (String.IsNullOrWhiteSpace(input.counterLedger)) throw new InvalidDataException("Counter ledger is required.");
            if (input.transactions == null || input.transactions.Count == 0) throw new InvalidDataException("No transactions supplied.");
            if (input.transactions.Count > 500) throw new InvalidDataException("A posting batch cannot exceed 500 transactions.");
        }

        /// <summary>
        /// Callers may pass a lower document cap than the default of 500, and the error message
        /// reports whichever cap applied. The port is checked last, after all field checks have
        /// passed.
        /// </summary>
        private static void ValidateGstPostRequest(GstPostRequest input, int maximumDocuments = 500)
        {
            if (input == null) throw new InvalidDataException("Invalid GST voucher posting request.");
            if (String.IsNullOrWhiteSpace(input.company))
                throw new InvalidDataException("Select a Tally company in Configuration.");
            if (String.IsNullOrWhiteSpace(input.purchaseVoucherType))
                throw new InvalidDataException("Sales/Purchase voucher type is required.");
            if (input.documents == null || input.documents.Count == 0)
                throw new InvalidDataException("No GST documents supplied.");
            if (input.documents.Count > maximumDocuments)
                throw new InvalidDataException("A GST posting request cannot exceed " + maximumDocuments + " documents.");
            ValidateTallyPort(input.tallyPort);
        }

        /// <summary>
        /// Job files live in a per-user folder under local application data.
        /// </summary>
        private static string GstPostingJobsFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JalnolixPdfToTally",
                    "gst-post-jobs");
            }
        }

        /// <summary>
        /// Runs at startup. Every readable job file with an id and a request is registered,
        /// finished jobs included, so their status can still be read. Only jobs outside the four
        /// final states get a worker thread. A bad file is skipped without affecting the rest, and
        /// folder errors are swallowed, so startup never fails here.
        /// </summary>
        private static void ResumePersistedGstPostingJobs()
        {
            try
            {
                Directory.CreateDirectory(GstPostingJobsFolder);
                // The 32 × 1024 × 1024 = 33,554,432-character limit matches SaveGstPostingJob, so
                // any job that was saved can be read back.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                foreach (var file in Directory.GetFiles(GstPostingJobsFolder, "*.json"))
                {
                    try
                    {
                        var job = serializer.Deserialize<GstPostingJob>(File.ReadAllText(file, Encoding.UTF8));
                        if (job == null || String.IsNullOrWhiteSpace(job.id) || job.request == null) continue;
                        // A loaded job replaces any in-memory entry with the same id.
                        lock (GstPostingJobLock) GstPostingJobs[job.id] = job;
                        // Any state other than completed, failed, cancelled or
                        // completed_with_errors, such as waiting, is treated as unfinished and
                        // resumed.
                        if (!String.Equals(job.state, "completed", StringComparison.OrdinalIgnoreCase) &&
                            !String.Equals(job.state, "failed", StringComparison.OrdinalIgnoreCase) &&
                            !String.Equals(job.state, "cancelled", StringComparison.OrdinalIgnoreCase) &&
                            !String.Equals(job.state, "completed_with_errors", StringComparison.OrdinalIgnoreCase))
                        {
                            StartGstPostingWorker(job);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stamps updatedUtc, serializes the job and writes it to a .tmp file before moving it over
        /// the real file, so a failed write leaves the previous file as it was. The lock serializes
        /// saves of all jobs and keeps the job from changing while it is serialized.
        /// </summary>
        private static void SaveGstPostingJob(GstPostingJob job)
        {
            if (job == null || String.IsNullOrWhiteSpace(job.id)) return;
            lock (GstPostingJobLock)
            {
                Directory.CreateDirectory(GstPostingJobsFolder);
                job.updatedUtc = DateTime.UtcNow;
                var serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                string path = Path.Combine(GstPostingJobsFolder, job.id + ".json");
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, serializer.Serialize(job), Encoding.UTF8);
                if (File.Exists(path))
                {
                    // File.Replace needs an existing destination. If it fails, the code copies
                    // over the file and deletes the temporary one, which is not a single atomic
                    // step.
                    try { File.Replace(temporary, path, null); }
                    catch { File.Copy(temporary, path, true); File.Delete(temporary); }
                }
                else File.Move(temporary, path);
            }
        }

        /// <summary>
        /// Looks the id up only in memory, never on disk. A blank id throws InvalidDataException
        /// and an unknown id throws FileNotFoundException, so callers can tell the two cases apart.
        /// </summary>
        private static GstPostingJob FindGstPostingJob(string jobId)
        {
            string id = (jobId ?? String.Empty).Trim();
            if (id.Length == 0) throw new InvalidDataException("Posting job reference is missing.");
            lock (GstPostingJobLock)
            {
                GstPostingJob job;
                if (GstPostingJobs.TryGetValue(id, out job)) return job;
            }
            throw new FileNotFoundException("Posting job was not found on this PC.");
        }

        /// <summary>
        /// Scans every job and returns the first whose signature matches ignoring case, or null if
        /// none does.
        /// </summary>
        private static GstPostingJob FindGstPostingJobBySignature(string signature)
        {
            lock (GstPostingJobLock)
            {
                foreach (var job in GstPostingJobs.Values)
                    if (String.Equals(job.signature, signature, StringComparison.OrdinalIgnoreCase))
                        return job;
            }
            return null;
        }

        /// <summary>
        /// Builds the status object under the lock so all counters come from one consistent moment.
        /// </summary>
        private static object GstPostingJobResponse(GstPostingJob job)
        {
            lock (GstPostingJobLock)
            {
                // Taking a batch size of 50 for the numbers: 120 documents give Ceiling(2.4) = 3
                // batches. A job with no documents still reports 1 batch, and batch 0.
                int batchTotal = Math.Max(1, (int)Math.Ceiling(job.total / (double)GstPostingBatchSize));
                // With nextIndex 100, the batch is 100 / 50 + 1 = 3. With nextIndex 120 the
                // formula gives 3 as well, and the Min stops a finished job from showing a batch
                // past the last one.
                int batchNumber = job.total == 0 ? 0 : Math.Min(batchTotal, job.nextIndex / GstPostingBatchSize + 1);
                // completed subtracts issues only when continueOnError is on: nextIndex 30 with 4
                // issues gives 26 completed and 4 failed. In completed_with_errors, failed and
                // cancelled, every issue is returned; in other states only the last 20, so 35
                // issues give GetRange(15, 20). waitingReason repeats the message only for
                // waiting, failed and completed_with_errors, and inProgress is false in the four
                // final states.
                return new
                {
                    ok = true,
                    jobId = job.id,
                    state = job.state,
                    stage = job.stage,
                    progress = job.progress,
                    message = job.message,
                    total = job.total,
                    completed = Math.Max(0, job.nextIndex - (job.request != null && job.request.continueOnError ? (job.issues == null ? 0 : job.issues.Count) : 0)),
                    processed = job.nextIndex,
                    failed = job.issues == null ? 0 : job.issues.Count,
                    issues = job.issues == null ? new GstPostingIssue[0] :
                        String.Equals(job.state, "completed_with_errors", StringComparison.OrdinalIgnoreCase) || String.Equals(job.state, "failed", StringComparison.OrdinalIgnoreCase) || String.Equals(job.state, "cancelled", StringComparison.OrdinalIgnoreCase) ? job.issues.ToArray() :
                        job.issues.GetRange(Math.Max(0, job.issues.Count - 20), Math.Min(20, job.issues.Count)).ToArray(),
                    created = job.created,
                    altered = job.altered,
                    alreadyPosted = job.alreadyPosted,
                    batchSize = GstPostingBatchSize,
                    batch = batchNumber,
                    batchTotal,
                    preparation = job.mastersResolved ? "ready" : "checking",
                    retryCount = job.retryCount,
                    lastError = job.lastError,
                    waitingReason = String.Equals(job.state, "waiting", StringComparison.OrdinalIgnoreCase) || String.Equals(job.state, "failed", StringComparison.OrdinalIgnoreCase) || String.Equals(job.state, "completed_with_errors", StringComparison.OrdinalIgnoreCase) ? job.message : String.Empty,
                    inProgress = !String.Equals(job.state, "completed", StringComparison.OrdinalIgnoreCase) && !String.Equals(job.state, "failed", StringComparison.OrdinalIgnoreCase) && !String.Equals(job.state, "cancelled", StringComparison.OrdinalIgnoreCase) && !String.Equals(job.state, "completed_with_errors", StringComparison.OrdinalIgnoreCase),
                    cancelRequested = job.cancelRequested
                };
            }
        }

        /// <summary>
        /// Final states and null jobs are ignored. The worker is a background thread, so it does
        /// not keep the process alive when the application exits.
        /// </summary>
        private static void StartGstPostingWorker(GstPostingJob job)
        {
            if (job == null || String.Equals(job.state, "completed", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(job.state, "failed", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(job.state, "cancelled", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(job.state, "completed_with_errors", StringComparison.OrdinalIgnoreCase)) return;
            lock (GstPostingJobLock)
            {
                // The check and the add share one lock, so concurrent calls for the same job id
                // start at most one thread.
                if (GstPostingWorkers.Contains(job.id)) return;
                GstPostingWorkers.Add(job.id);
            }
            var worker = new Thread(() => RunGstPostingJob(job));
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Returns false, with nothing changed, when no cancellation was requested. Otherwise it
        /// marks the job cancelled, records how far it got and saves it. A caller that gets true
        /// should stop before starting another batch.
        /// </summary>
        private static bool CompleteGstPostingCancellation(GstPostingJob job)
        {
            lock (GstPostingJobLock)
            {
                if (!job.cancelRequested) return false;
                job.state = "cancelled";
                job.stage = "cancelled";
                job.message = "Posting cancelled after " + job.nextIndex + " of " + job.total +
                    " vouchers. No further voucher batch was started.";
                // Progress is rounded down: 37 of 120 gives 3700 / 120 = 30.83, stored as 30.
                // Max(1, total) avoids dividing by zero on an empty job.
                job.progress = (int)Math.Floor((job.nextIndex * 100.0) / Math.Max(1, job.total));
                // SaveGstPostingJob takes the same lock again; C# lock statements are re-entrant
                // on the same thread, so this does not deadlock.
                SaveGstPostingJob(job);
                return true;
            }
        }

        /// <summary>
        /// Copies every posting setting from the job's request onto a request for a subset of
        /// documents. allowDuplicates is always false here, whatever the original request said.
        /// </summary>
        private static GstPostRequest GstDocumentBatchRequest(GstPostRequest source, List<GstDocument> documents)
        {
            return new GstPostRequest
            {
                tallyPort = source.tallyPort,
                company = source.company,
                purchaseVoucherType = source.purchaseVoucherType,
                debitNoteVoucherType = source.debitNoteVoucherType,
                creditNoteVoucherType = source.creditNoteVoucherType,
                defaultSupplierLedger = source.defaultSupplierLedger,
                percentWise = source.percentWise,
                useRoundOff = source.useRoundOff,
                oldEntryPostingDate = source.oldEntryPostingDate,
                exemptLedger = source.exemptLedger,
                igstExemptLedger = source.igstExemptLedger,
                cessLedger = source.cessLedger,
                roundOffLedger = source.roundOffLedger,
                purchaseLedgers = source.purchaseLedgers,
                igstPurchaseLedgers = source.igstPurchaseLedgers,
                cgstLedgers = source.cgstLedgers,
                sgstLedgers = source.sgstLedgers,
                igstLedgers = source.igstLedgers,
                cgstLedger = source.cgstLedger,
                sgstLedger = source.sgstLedger,
                igstLedger = source.igstLedger,
                createMissingStockItems = source.createMissingStockItems,
                overwriteStockItems = source.overwriteStockItems,
                continueOnError = source.continueOnError,
                allowDuplicates = false,
                documents = documents
            };
        }

        /// <summary>
        /// Wraps a single document in a one-item batch, so it goes through the same settings copy.
        /// </summary>
        private static GstPostRequest GstSingleDocumentRequest(GstPostRequest source, GstDocument document)
        {
            return GstDocumentBatchRequest(source, new List<GstDocument> { document });
        }

        /// <summary>
        /// Derives the posting period from the request, resolves the name to an open company and
        /// fetches its ledgers first, then its GST vouchers with a 90-second timeout. Both
        /// responses are parsed together into the existing voucher rows.
        /// </summary>
        private static List<TallyGstVoucherRow> LoadExistingGstPostingVouchers(GstPostRequest input)
        {
            string fromDate, toDate;
            TallyXml.GstPostingPeriod(input, out fromDate, out toDate);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            string ledgerXml = TallyClient.Send(TallyXml.Gstr2BLedgerCollectionRequest(company), port, 30000);
            string voucherXml = TallyClient.Send(TallyXml.GstVoucherCollectionRequest(company, fromDate, toDate), port, 90000);
            return TallyXml.ParseEmbeddedGstVouchers(ledgerXml, voucherXml);
        }

        /// <summary>
        /// Walks the exception and all its inner exceptions; any WebException, SocketException or
        /// TimeoutException makes the error temporary. Otherwise the decision comes from the
        /// cleaned message text.
        /// </summary>
        private static bool IsTemporaryGstPostingError(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is WebException || current is SocketException || current is TimeoutException)
                    return true;
            }
            // CleanError may return null, so an empty string stands in and the checks below then
            // treat the error as permanent.
            string message = CleanError(error) ?? String.Empty;
            // A rejected selected-company request is a definitive business
            // condition, even though the same text contains words normally
            // associated with a temporary network or Tally response problem.
            bool definitiveCompanyError =
                message.IndexOf("Selected Tally company", StringComparison.OrdinalIgnoreCase) >= 0 &&
                message.IndexOf("Open companies:", StringComparison.OrdinalIgnoreCase) >= 0 &&
                message.IndexOf("Open companies: none detected", StringComparison.OrdinalIgnoreCase) < 0;
            // If the message says 'Open companies: none detected', this check does not apply, and
            // the text checks below decide.
            if (definitiveCompanyError) return false;
            // Temporary means any of these phrases appears or the message is recognised as a
            // current-company scope rejection; any other message is treated as a final failure.
            return message.IndexOf("not open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("could not connect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   TallyXml.IsCurrentCompanyScopeRejected(message) ||
                   message.IndexOf("current company", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
