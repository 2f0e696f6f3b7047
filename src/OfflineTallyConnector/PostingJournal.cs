/*
 * Turns each kind of posting request into a SHA-256 fingerprint and keeps an append-only log of
 * fingerprints already posted. Each signature method joins the request's fields into
 * pipe-separated text, one line per row, after a schema tag, then hashes the text. TryBegin and
 * End use the shared Gate lock and the in-memory InFlight set so that one fingerprint is claimed
 * by only one caller at a time. TryBegin also refuses any fingerprint already in the log, and
 * Append adds a record for it. A caller that gets true from TryBegin must later call End, or that
 * fingerprint stays claimed until the process exits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace OfflineTallyConnector {
  internal static class PostingJournal {
    /// <summary>
    /// Guards both InFlight and the log file, so a check-then-claim in TryBegin and a write in
    /// Append never interleave within this process.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Holds the signatures claimed by TryBegin and not yet released by End. It lives only in
    /// memory, so it coordinates callers inside one process but is empty again after a restart.
    /// </summary>
    private static readonly HashSet<string> InFlight = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Recomputed on every access from the per-user local application data folder, so no path is
    /// cached.
    /// </summary>
    private static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Standalone Offline Tally Connector"); } }
    private static string FileName { get { return Path.Combine(Folder, "posting-journal.log"); } }
    /// <summary>
    /// The schema tag starts the text, so rows fed to another signature method never produce the
    /// same text. Amounts use invariant "0.00", so 12.5 becomes "12.50" whatever the machine
    /// culture. Rows are hashed in list order, so the same rows reordered give a different
    /// fingerprint. transactions must be non-null because it is enumerated directly.
    /// </summary>
    public static string Signature(PostRequest input) {
      StringBuilder value = new StringBuilder();
      value.Append("voucher-schema-1.2|").Append(input.company).Append('|').Append(input.bankLedger).Append('|').Append(input.counterLedger).Append('|').Append(input.cashLedger);
      foreach (TransactionRow row in input.transactions) value.Append('\n').Append(row.date).Append('|').Append(row.narration).Append('|').Append(row.reference).Append('|').Append(row.debit.ToString("0.00", CultureInfo.InvariantCulture)).Append('|').Append(row.credit.ToString("0.00", CultureInfo.InvariantCulture)).Append('|').Append(row.balance.ToString("0.00", CultureInfo.InvariantCulture)).Append('|').Append(row.isContra ? "1" : "0");
      // BitConverter gives uppercase pairs such as "AB-CD-..."; stripping the dashes leaves 64 hex
      // characters, the same form as every other signature method here.
      using(SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString()))).Replace("-", "");
    }
    /// <summary>
    /// Inventory and account lines are appended to their document's line with inner ':' separators.
    /// A null list adds nothing, so a null list and an empty list hash the same. Quantities use
    /// "0.###", so 2.5 gives "2.5" and 3 gives "3".
    /// </summary>
    public static string GstSignature(GstPostRequest input) {
      StringBuilder value = new StringBuilder();
      value.Append("excel-gst-schema-1.2|").Append(input.company).Append('|').Append(input.purchaseVoucherType).Append('|').Append(input.defaultSupplierLedger);
      foreach (GstDocument d in input.documents) {
        value.Append('\n').Append(d.transactionNature).Append('|').Append(d.voucherType).Append('|').Append(d.gstin).Append('|').Append(d.partyLedgerName).Append('|').Append(d.number).Append('|').Append(d.date).Append('|').Append(d.taxable.ToString("0.00", CultureInfo.InvariantCulture)).Append('|').Append(d.igst.ToString("0.00", CultureInfo.InvariantCulture)).Append('|').Append(d.cgst.ToString("0.00", CultureInfo.InvariantCulture)).Append('|').Append(d.sgst.ToString("0.00", CultureInfo.InvariantCulture)).Append('|').Append(d.cess.ToString("0.00", CultureInfo.InvariantCulture));
        if (d.inventoryItems != null) foreach (GstInventoryLine i in d.inventoryItems) value.Append('|').Append(i.stockItemName).Append(':').Append(i.quantity.ToString("0.###", CultureInfo.InvariantCulture)).Append(':').Append(i.amount.ToString("0.00", CultureInfo.InvariantCulture));
        if (d.accountLines != null) foreach (GstAccountLine a in d.accountLines) value.Append('|').Append(a.ledgerName).Append(':').Append(a.debit.ToString("0.00", CultureInfo.InvariantCulture)).Append(':').Append(a.credit.ToString("0.00", CultureInfo.InvariantCulture));
      }
      using(SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString()))).Replace("-", "");
    }
    /// <summary>
    /// Each row includes its own tdsLedger as well as the request-level one, so changing either one
    /// changes the fingerprint.
    /// </summary>
    public static string Form26AsSignature(Form26AsPostRequest input) {
      StringBuilder value = new StringBuilder();
      value.Append("26as-tds-schema-1.1|").Append(input.company).Append('|').Append(input.tdsLedger);
      foreach (Form26AsTransaction t in input.transactions) value.Append('\n').Append(t.date).Append('|').Append(t.partyLedger).Append('|').Append(t.tdsLedger).Append('|').Append(t.tan).Append('|').Append(t.section).Append('|').Append(t.reference).Append('|').Append(t.amount.ToString("0.00", CultureInfo.InvariantCulture));
      using(SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString()))).Replace("-", "");
    }
    /// <summary>
    /// The row layout is like Form26AsSignature but without the per-row tdsLedger. Because the
    /// schema tag differs, the same rows posted as a JV never match a TDS posting.
    /// </summary>
    public static string Form26AsJvSignature(Form26AsJvPostRequest input) {
      StringBuilder value = new StringBuilder();
      value.Append("26as-commission-jv-schema-1.0|").Append(input.company).Append('|').Append(input.commissionLedger);
      foreach (Form26AsTransaction t in input.transactions) value.Append('\n').Append(t.date).Append('|').Append(t.partyLedger).Append('|').Append(t.tan).Append('|').Append(t.section).Append('|').Append(t.reference).Append('|').Append(t.amount.ToString("0.00", CultureInfo.InvariantCulture));
      using(SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString()))).Replace("-", "");
    }
    /// <summary>
    /// Only the companies, the mappings and the voucher ids are hashed, so requests that differ
    /// only in dates or allowDuplicates get the same fingerprint. Ledger lines repeat their
    /// mapping's source voucher type, so identical ledger pairs under different mappings stay
    /// distinct.
    /// </summary>
    public static string IntercompanySignature(IntercompanyTransferRequest input) {
      StringBuilder value = new StringBuilder();
      value.Append("intercompany-schema-1.0|").Append(input.sourceCompany).Append('|').Append(input.targetCompany);
      foreach (IntercompanyVoucherMapping mapping in input.mappings) {
        value.Append('\n').Append("M|").Append(mapping.sourceVoucherType).Append('|').Append(mapping.targetVoucherType);
        // A null ledgerMappings list is treated as empty instead of being enumerated.
        foreach (IntercompanyLedgerMapping ledger in mapping.ledgerMappings ?? new List<IntercompanyLedgerMapping>()) value.Append('\n').Append("L|").Append(mapping.sourceVoucherType).Append('|').Append(ledger.sourceLedger).Append('|').Append(ledger.targetLedger);
      }
      // Sorting a copy makes the fingerprint independent of selection order, for example {7,3} and
      // {3,7} both give "V|3" then "V|7", and it leaves the request's own list unchanged.
      List<long> ids = new List<long>(input.voucherIds);
      ids.Sort();
      foreach (long id in ids) value.Append('\n').Append("V|").Append(id.ToString(CultureInfo.InvariantCulture));
      using(SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString()))).Replace("-", "");
    }

    public static bool Contains(string signature) {
      // Reads the log under Gate so the file is never scanned while Append is writing to it.
      lock (Gate) return ContainsUnsafe(signature);
    }

    /// <summary>
    /// Returns true only when the signature is non-blank, not already claimed and not in the log,
    /// and claims it in the same lock. Two threads offering the same signature therefore cannot
    /// both get true.
    /// </summary>
    public static bool TryBegin(string signature) {
      lock (Gate) {
        if (string.IsNullOrWhiteSpace(signature) || InFlight.Contains(signature) || ContainsUnsafe(signature)) return false;
        InFlight.Add(signature);
        return true;
      }
    }

    public static void End(string signature) {
      // Removing a signature that was never claimed has no effect. End does not touch the log, so
      // a posted fingerprint is still rejected by TryBegin through the log.
      lock (Gate) InFlight.Remove(signature);
    }

    /// <summary>
    /// The caller must already hold Gate. Each call reads the whole log line by line, and a missing
    /// file means nothing has been posted.
    /// </summary>
    private static bool ContainsUnsafe(string signature) {
      if (!File.Exists(FileName)) return false;
      // The signature is the last field of every record, so a suffix match on "|" plus the
      // signature finds it without splitting the line.
      foreach (string line in File.ReadLines(FileName)) if (line.EndsWith("|" + signature, StringComparison.Ordinal)) return true;
      return false;
    }
    /// <summary>
    /// Writes one record per call in the form timestamp|company|rows|created|signature. The
    /// timestamp uses the round-trip "o" format in UTC.
    /// </summary>
    public static void Append(string signature, string company, int rows, int created) {
      lock (Gate) {
        // Has no effect when the folder already exists, and lets the first append succeed on a
        // fresh machine.
        Directory.CreateDirectory(Folder);
        // Pipes in the company name become spaces so a record always has exactly five fields and
        // the signature stays last for ContainsUnsafe.
        File.AppendAllText(FileName, DateTime.UtcNow.ToString("o") + "|" + company.Replace("|", " ") + "|" + rows + "|" + created + "|" + signature + Environment.NewLine, Encoding.UTF8);
      }
    }
  }
}
