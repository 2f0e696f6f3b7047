/*
 * Serves the transfer and statement-posting routes. Each handler validates its request and the
 * Tally port, reads what it needs from Tally over that port, builds import XML through TallyXml
 * and writes a JSON answer to the stream. Intercompany transfers and bank statements post through
 * PostOnce, which keys each batch on a posting-journal signature and answers 409 for a repeat
 * unless duplicates are allowed. Bank transfers post directly, importing any bank ledgers the
 * target lacks before the vouchers. Previews run the same read and parse steps as the posts but
 * send no import.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OfflineTallyConnector
{
    // Intercompany voucher transfer, bank transaction transfer, bank statement posting.
    internal sealed partial class LocalServer
    {
        private void PreviewIntercompanyTransfer(IntercompanyTransferRequest input, Stream stream)
        {
            // The false flag is what sets this apart from the post, which validates the same
            // request with true.
            ValidateIntercompanyTransfer(input, false);
            int port = ValidateTallyPort(input.tallyPort);
            ValidateIntercompanyMappings(input, port);
            // Reads the source company's vouchers for the period and maps them through
            // input.mappings into rows; nothing is sent to the target company.
            List<IntercompanyVoucherRow> rows = TallyXml.ParseIntercompanyVouchers(ReadTransferVouchers(input.sourceCompany, input.fromDate, input.toDate, port), input.mappings);
            WriteJson(stream, 200, new { success = true, count = rows.Count, rows });
        }

        private void PostIntercompanyTransfer(IntercompanyTransferRequest input, Stream stream)
        {
            ValidateIntercompanyTransfer(input, true);
            int port = ValidateTallyPort(input.tallyPort);
            ValidateIntercompanyMappings(input, port);
            // The signature comes from the request, so the same transfer request counts as the
            // same batch, and voucherIds.Count is the row count the journal records. The delegate
            // runs only when PostOnce lets the batch through, so a rejected duplicate never reads
            // the source company.
            PostOnce(PostingJournal.IntercompanySignature(input), input.allowDuplicates, input.targetCompany, input.voucherIds.Count, stream, delegate
            {
                // The source is read again here rather than taken from a preview. The raw XML goes
                // to the import builder together with the parsed rows and the voucher ids the
                // caller picked.
                string sourceXml = ReadTransferVouchers(input.sourceCompany, input.fromDate, input.toDate, port);
                List<IntercompanyVoucherRow> rows = TallyXml.ParseIntercompanyVouchers(sourceXml, input.mappings);
                return TallyClient.Send(TallyXml.BuildTransferVoucherImport(input.targetCompany, sourceXml, rows, input.voucherIds, input.mappings), port, 120000);
            });
        }

        private void PreviewBankTransfer(BankTransferRequest input, Stream stream)
        {
            ValidateBankTransfer(input, false);
            int port = ValidateTallyPort(input.tallyPort);
            string sourceXml = ReadTransferVouchers(input.sourceCompany, input.fromDate, input.toDate, port);
            // The context holds the bank ledgers a post would create (createdBankLedgerNames) and
            // the voucher mappings the parse uses, so it is built before parsing. The preview
            // returns the names so the caller sees them before posting.
            BankTransferContext context = BuildBankTransferContext(input, sourceXml, port);
            List<IntercompanyVoucherRow> rows = TallyXml.ParseBankTransferVouchers(sourceXml, context);
            WriteJson(stream, 200, new { success = true, count = rows.Count, rows, createdBankLedgerNames = context.createdBankLedgerNames });
        }

        private void PostBankTransfer(BankTransferRequest input, Stream stream)
        {
            ValidateBankTransfer(input, true);
            int port = ValidateTallyPort(input.tallyPort);
            string sourceXml = ReadTransferVouchers(input.sourceCompany, input.fromDate, input.toDate, port);
            BankTransferContext context = BuildBankTransferContext(input, sourceXml, port);
            List<IntercompanyVoucherRow> rows = TallyXml.ParseBankTransferVouchers(sourceXml, context);
            // The voucher import is built before any ledger is created, so an error while building
            // it throws before Tally is changed.
            string vouchers = TallyXml.BuildTransferVoucherImport(input.targetCompany, sourceXml, rows, input.voucherIds, context.voucherMappings);
            // Missing bank ledgers are imported first because the vouchers post to them; a failed
            // ledger import throws, and the vouchers are then never sent.
            if (context.createdBankLedgerNames.Count > 0)
            {
                ImportResult ledgers = TallyXml.ParseImportResult(TallyClient.Send(TallyXml.BuildBankLedgerImport(input.targetCompany, context), port, 120000));
                if (!ledgers.Success) throw new InvalidDataException("Target bank ledger creation failed: " + ledgers.Message);
            }
            // The answer has the same keys as a PostOnce answer plus the created ledger names;
            // this route does not consult the posting journal.
            Dictionary<string, object> answer = ImportAnswer(TallyXml.ParseImportResult(TallyClient.Send(vouchers, port, 120000)));
            answer["createdBankLedgerNames"] = context.createdBankLedgerNames;
            WriteJson(stream, 200, answer);
        }

        private void PostBankStatement(PostRequest input, Stream stream)
        {
            ValidatePostRequest(input);
            int port = ValidateTallyPort(input.tallyPort);
            // Uses the same duplicate guard as the intercompany post, keyed on the statement's
            // PostingJournal.Signature and counting its transactions.
            PostOnce(PostingJournal.Signature(input), input.allowDuplicates, input.company, input.transactions.Count, stream, delegate
            {
                return TallyClient.Send(TallyXml.BuildBankStatementImport(input), port, 120000);
            });
        }

        // One import per journal signature: 409 for a batch the journal holds or one being posted, unless allowDuplicates.
        private void PostOnce(string signature, bool allowDuplicates, string company, int rows, Stream stream, Func<string> import)
        {
            // Checked before TryBegin, so a batch the journal already holds answers 409 without
            // taking the in-progress mark.
            if (!allowDuplicates && PostingJournal.Contains(signature))
            {
                WriteJson(stream, 409, new ApiResult(false, "This batch was already posted to '" + company + "'. Allow duplicates to post it again."));
                return;
            }
            // TryBegin fails while the signature is in progress. With allowDuplicates the import
            // still runs, but this call did not take the mark and so must not End it.
            bool begun = PostingJournal.TryBegin(signature);
            if (!begun && !allowDuplicates)
            {
                WriteJson(stream, 409, new ApiResult(false, "This batch is being posted to '" + company + "' already."));
                return;
            }
            ImportResult result;
            // Only an import that created at least one voucher is journaled, so an import that
            // fails outright or only alters can be retried without allowDuplicates. An import that
            // throws skips the journal and writes no JSON here.
            try { result = TallyXml.ParseImportResult(import()); if (result.Created > 0) PostingJournal.Append(signature, company, rows, result.Created); }
            finally { if (begun) PostingJournal.End(signature); }
            WriteJson(stream, 200, ImportAnswer(result));
        }

        /// <summary>
        /// Flattens an ImportResult into the JSON fields that both posting paths return.
        /// </summary>
        private static Dictionary<string, object> ImportAnswer(ImportResult result)
        {
            return new Dictionary<string, object> { { "success", result.Success }, { "message", result.Message }, { "created", result.Created }, { "altered", result.Altered }, { "errors", result.Errors }, { "exceptions", result.Exceptions } };
        }

        private static string ReadTransferVouchers(string company, string fromDate, string toDate, int port)
        {
            // A response can carry an error message in its body. It is turned into an exception
            // here so no caller parses it as vouchers.
            string response = TallyClient.Send(TallyXml.TransferVoucherRequest(company, fromDate, toDate), port, 120000);
            string error = TallyXml.ResponseErrorMessage(response);
            if (error.Length > 0) throw new InvalidDataException("Tally could not read the vouchers of '" + company + "': " + error);
            return response;
        }
    }
}
