/*
 * Handles three maintenance tasks on open Tally companies: copying users into several companies,
 * replacing one ledger with another in a single voucher, and finding and deleting duplicate
 * vouchers. Each request validates its input, checks the port and resolves the open company before
 * anything is sent. The alter and delete steps read the voucher from Tally again and compare it
 * with what the scan returned, so they act only on data that still matches what the user reviewed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OfflineTallyConnector
{
    // User transfer, ledger replacement, duplicate vouchers.
    internal sealed partial class LocalServer
    {
        // Every target is checked for every user's role before any user is created.
        private void TransferUsers(UserTransferPostRequest input, Stream stream)
        {
            ValidateUserTransferPost(input);
            int port = ValidateTallyPort(input.tallyPort);
            List<string> companies = new List<string>();
            List<List<UserTransferRole>> companyRoles = new List<List<UserTransferRole>>();
            // Companies are resolved and roles checked in a first loop over all targets, so a role
            // missing in the last company stops the request before any import.
            foreach (string target in input.targetCompanies)
            {
                string company = ResolveOpenCompany(target, port);
                List<UserTransferRole> roles = ReadUserTransferRoles(company, port);
                foreach (UserTransferUser user in input.users)
                {
                    if (!roles.Exists(delegate(UserTransferRole role) { return string.Equals(role.name, user.userRole, StringComparison.OrdinalIgnoreCase); }))
                        throw new InvalidDataException("User '" + user.userName + "' has the role '" + user.userRole + "', which '" + company + "' does not have. Create the role there first.");
                }
                companies.Add(company);
                // companies and companyRoles stay parallel by index, and the second loop relies on
                // that pairing.
                companyRoles.Add(roles);
            }
            List<object> results = new List<object>();
            bool success = true;
            for (int index = 0; index < companies.Count; index++)
            {
                // Each company is imported separately with a 60-second timeout. One failing
                // company does not stop the rest, and success stays true only if every import
                // succeeded.
                ImportResult result = TallyXml.ParseImportResult(TallyClient.Send(TallyXml.UserTransferImport(companies[index], input.users, companyRoles[index]), port, 60000));
                success &= result.Success;
                results.Add(new { company = companies[index], success = result.Success, message = result.Message, created = result.Created, errors = result.Errors });
            }
            WriteJson(stream, 200, new { success, results });
        }

        private void ScanLedgerReplace(LedgerReplaceRequest input, Stream stream)
        {
            ValidateLedgerReplaceRequest(input, false);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // All vouchers of the period are read with a 120-second timeout, and
            // ParseLedgerReplaceRows then picks the rows for the source ledger.
            List<LedgerReplaceRow> rows = TallyXml.ParseLedgerReplaceRows(TallyClient.Send(TallyXml.PeriodVoucherRequest(company, input.fromDate, input.toDate), port, 120000), input.sourceLedger);
            WriteJson(stream, 200, new { success = true, company, sourceLedger = input.sourceLedger, rows });
        }

        // The voucher is read again and altered only as it was reviewed.
        private void AlterLedgerReplace(LedgerReplaceAlterRequest input, Stream stream)
        {
            ValidateLedgerReplaceRequest(input, true);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // The target ledger is checked before the voucher is fetched, so a missing target
            // stops the request before any read of the voucher.
            EnsureLedgerReplaceTargetExists(company, input.targetLedger, port);
            string response = TallyClient.Send(TallyXml.VoucherByMasterIdRequest(company, input.masterId, input.fromDate, input.toDate), port, 60000);
            LedgerReplaceRow current = TallyXml.ParseLedgerReplaceRows(response, input.sourceLedger).Find(delegate(LedgerReplaceRow row) { return row.masterId == input.masterId; });
            // The fresh row must still be eligible and still have the reviewed amount, alterId and
            // guid. The request's alterId and guid are trimmed, and the guid is compared
            // case-insensitively. A voucher no longer found by masterId, or any difference,
            // refuses the change.
            if (current == null || !current.eligible || current.amount != input.amount || current.alterId != input.alterId.Trim() ||
                !string.Equals(current.guid, input.guid.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The voucher changed in Tally after it was reviewed. Scan again.");
            // The import is built from the response just read, so the voucher that is altered is
            // the exact version that passed the checks.
            ImportResult result = TallyXml.ParseImportResult(TallyClient.Send(TallyXml.LedgerReplaceAlterImport(company, response, input.masterId, input.sourceLedger, input.targetLedger), port, 60000));
            WriteJson(stream, 200, new { success = result.Success, message = result.Message, altered = result.Altered, errors = result.Errors, company, masterId = input.masterId, targetLedger = input.targetLedger });
        }

        private void ScanDuplicateVouchers(DuplicateVoucherScanRequest input, Stream stream)
        {
            ValidateDuplicateVoucherRequest(input, false);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // Only rows whose group holds more than one voucher are returned.
            List<DuplicateVoucherRow> rows = TallyXml.ParseDuplicateVoucherRows(TallyClient.Send(TallyXml.PeriodVoucherRequest(company, input.fromDate, input.toDate), port, 120000))
                .FindAll(delegate(DuplicateVoucherRow row) { return row.duplicateCount > 1; });
            WriteJson(stream, 200, new { success = true, company, rows });
        }

        // Deletes a copy only while it is in its group and the group keeps another voucher.
        private void RemoveDuplicateVoucher(DuplicateVoucherRemoveRequest input, Stream stream)
        {
            ValidateDuplicateVoucherRequest(input, true);
            int port = ValidateTallyPort(input.tallyPort);
            string company = ResolveOpenCompany(input.company, port);
            // The whole period is read again, and the row must match both masterId and
            // duplicateKey, with the key compared case-insensitively.
            DuplicateVoucherRow voucher = TallyXml.ParseDuplicateVoucherRows(TallyClient.Send(TallyXml.PeriodVoucherRequest(company, input.fromDate, input.toDate), port, 120000))
                .Find(delegate(DuplicateVoucherRow row) { return row.masterId == input.masterId && string.Equals(row.duplicateKey, input.duplicateKey, StringComparison.OrdinalIgnoreCase); });
            if (voucher == null) throw new InvalidDataException("The voucher is no longer in this duplicate group. Scan again.");
            // Earlier removals can shrink a group to a single voucher, and that last voucher is
            // kept.
            if (voucher.duplicateCount < 2) throw new InvalidDataException("This is the only remaining voucher of its group; it is not a duplicate.");
            ImportResult result = TallyXml.ParseImportResult(TallyClient.Send(TallyXml.VoucherDeleteImport(company, voucher), port, 60000));
            WriteJson(stream, 200, new { success = result.Success, message = result.Message, deleted = result.Deleted, errors = result.Errors, company, masterId = voucher.masterId });
        }
    }
}
