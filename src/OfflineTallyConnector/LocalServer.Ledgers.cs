/*
 * Prepares the ledgers that Tally must already hold before GST and 26AS vouchers are posted, by
 * querying the running Tally instance on its local port and importing what is missing. 26AS
 * batches are checked for duplicate rows and for a commission ledger Tally already has, and
 * Tally's own spelling of that ledger is written back into the request. For GST posting,
 * ResolveGstPostingLedgers reads the existing ledgers, applies the RCM and exempt-ledger rules,
 * works out which purchase/sales, tax and party ledgers are missing, and assigns a party ledger
 * name to the documents. It then imports all of them in one call and hands off to
 * RepairUnconfirmedGstPostingLedgers, which re-reads Tally and retries each absent ledger on its
 * own. ResolveGstTaxLedgers and ResolveGstSupplierLedgers are smaller variants of the same read,
 * compare and import pattern, and failures surface as InvalidDataException before any voucher is
 * posted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace OfflineTallyConnector {
    internal sealed partial class LocalServer {
        /// <summary>
        /// Rejects a batch in which two rows share the same identity, compared case-insensitively,
        /// so "abc" and "ABC" as references count as the same row.
        /// </summary>
        private static void ValidateUnique26AsTransactions(List<Form26AsTransaction> transactions) {
            HashSet<string> identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < transactions.Count; index++) {
                Form26AsTransaction transaction = transactions[index];
                // index + 1 reports the position the way a user counts rows, so the first entry is
                // "26AS transaction 1".
                if (transaction == null) throw new InvalidDataException("26AS transaction " + (index + 1) + " is invalid.");
                // The identity joins the trimmed text fields with "|" and adds the amount fixed to
                // two decimals with invariant culture, so amounts of 1500 and 1500.001 both become
                // "1500.00" and collide.
                string identity = string.Join("|",
                    (transaction.date ?? string.Empty).Trim(),
                    (transaction.partyLedger ?? string.Empty).Trim(),
                    (transaction.tdsLedger ?? string.Empty).Trim(),
                    (transaction.tan ?? string.Empty).Trim(),
                    (transaction.section ?? string.Empty).Trim(),
                    (transaction.reference ?? string.Empty).Trim(),
                    transaction.amount.ToString("0.00", CultureInfo.InvariantCulture));
                if (!identities.Add(identity)) throw new InvalidDataException("The 26AS posting batch contains the same transaction more than once. Duplicate voucher generation was blocked.");
            }
        }

        /// <summary>
        /// Looks up the requested commission ledger in the company's ledger list by
        /// case-insensitive name and replaces the request value with the name exactly as Tally
        /// returned it. commissionLedger must be non-null, because it is trimmed without a check.
        /// </summary>
        private static void Validate26AsCommissionLedger(Form26AsJvPostRequest input, int port) {
            string requested = input.commissionLedger.Trim();
            string collectionResponse = TallyClient.Send(TallyXml.LedgerListRequest(input.company), port, 30000);
            List<string> ledgers = TallyXml.ParseNames(collectionResponse, "LEDGER");
            // Find returns null when no name matches, and the IsNullOrWhiteSpace test below turns
            // that into an error naming the company.
            string actual = ledgers.Find(delegate(string name) { return string.Equals(name, requested, StringComparison.OrdinalIgnoreCase); });
            if (string.IsNullOrWhiteSpace(actual)) throw new InvalidDataException("Commission ledger '" + requested + "' is not available in " + input.company + ".");
            input.commissionLedger = actual.Trim();
        }

        /// <summary>
        /// Checks only the request's shape, without contacting Tally: a company, at least one TDS
        /// ledger given either as tdsLedger or in tdsLedgers, between 1 and 10,000 transactions,
        /// and a port accepted by ValidateTallyPort.
        /// </summary>
        private static void Validate26AsCompareRequest(Form26AsCompareRequest input) {
            if (input == null) throw new InvalidDataException("Invalid 26AS comparison request.");
            if (string.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select a Tally company.");
            if (string.IsNullOrWhiteSpace(input.tdsLedger) && (input.tdsLedgers == null || input.tdsLedgers.Count == 0)) throw new InvalidDataException("Select at least one TDS ledger from Tally.");
            if (input.transactions == null || input.transactions.Count == 0) throw new InvalidDataException("Select at least one 26AS TDS transaction.");
            if (input.transactions.Count > 10000) throw new InvalidDataException("A 26AS comparison cannot exceed 10,000 transactions.");
            ValidateTallyPort(input.tallyPort);
        }

        /// <summary>
        /// Sets the document's party ledger to a ledger registered under the same normalized GSTIN,
        /// and reports whether it did. Ledgers already in Tally are checked before ledgers queued
        /// for creation in this run. A null document, or a GSTIN that normalizes to empty, returns
        /// false, so unregistered parties fall through to name matching in the callers.
        /// </summary>
        internal static bool UseExistingGstLedgerByGstin(GstDocument document, IDictionary<string, SupplierLedger> existingByGstin, IDictionary<string, SupplierLedger> pendingByGstin) {
            if (document == null) return false;
            string gstin = TallyXml.NormalizeGstin(document.gstin);
            if (gstin.Length == 0) return false;
            SupplierLedger supplier;
            if (existingByGstin != null && existingByGstin.TryGetValue(gstin, out supplier)) { document.partyLedgerName = supplier.name; return true; }
            if (pendingByGstin != null && pendingByGstin.TryGetValue(gstin, out supplier)) { document.partyLedgerName = supplier.name; return true; }
            return false;
        }

        /// <summary>
        /// Ensures every tax ledger from RequiredGstTaxLedgers exists. It reads Tally's ledger
        /// list, imports only the absent names with their paired values, then reads the list again
        /// and throws if an imported name still does not appear. Success therefore depends on that
        /// re-read as well as on the import reply.
        /// </summary>
        private static void ResolveGstTaxLedgers(GstPostRequest input, int port) {
            Dictionary<string, string> required = TallyXml.RequiredGstTaxLedgers(input);
            // When the request needs no tax ledgers, the method returns without any round trip to
            // Tally.
            if (required.Count == 0) return;
            string response = TallyClient.Send(TallyXml.Gstr2BLedgerCollectionRequest(input.company), port, 30000);
            HashSet<string> existing = new HashSet<string>(TallyXml.ParseNames(response, "LEDGER"), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> missing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> item in required) {
                if (!existing.Contains(item.Key)) missing.Add(item.Key, item.Value);
            }
            if (missing.Count == 0) return;
            // Imports get a 120-second timeout, while ledger reads use 30 seconds.
            string importResponse = SendGstImportWithCurrentCompanyFallback(TallyXml.BuildGstTaxLedgerImport(input.company, missing), input.company, port, 120000);
            ImportResult importResult = TallyXml.ParseImportResult(importResponse);
            if (!importResult.Success) throw new InvalidDataException("GST tax ledger creation failed: " + importResult.Message);
            string verifyResponse = TallyClient.Send(TallyXml.Gstr2BLedgerCollectionRequest(input.company), port, 30000);
            HashSet<string> verified = new HashSet<string>(TallyXml.ParseNames(verifyResponse, "LEDGER"), StringComparer.OrdinalIgnoreCase);
            foreach (string name in missing.Keys) {
                if (!verified.Contains(name)) throw new InvalidDataException("GST tax ledger '" + name + "' was not confirmed in Tally. No voucher was posted.");
            }
        }

        /// <summary>
        /// When no default supplier ledger is set, this gives documents without a party a ledger
        /// name. It reuses a Tally ledger matched by GSTIN or by name, otherwise queues a new
        /// ledger, and finally imports all queued ledgers in one call. It checks the import reply
        /// but does not read Tally again afterwards.
        /// </summary>
        private static void ResolveGstSupplierLedgers(GstPostRequest input, int port) {
            if (!string.IsNullOrWhiteSpace(input.defaultSupplierLedger)) return;
            string response = TallyClient.Send(TallyXml.LedgerGstinListRequest(input.company), port, 30000);
            List<SupplierLedger> ledgers = TallyXml.ParseSupplierLedgers(response);
            Dictionary<string, SupplierLedger> byGstin = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SupplierLedger> byName = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tally's ledgers are indexed by trimmed name and by normalized GSTIN, and the first
            // ledger read wins when several share a key; every name goes into used so that new
            // names avoid it.
            foreach (SupplierLedger ledger in ledgers) {
                if (!string.IsNullOrWhiteSpace(ledger.name)) {
                    string name = ledger.name.Trim();
                    used.Add(name);
                    if (!byName.ContainsKey(name)) byName.Add(name, ledger);
                }
                string gstin = TallyXml.NormalizeGstin(ledger.gstin);
                if (gstin.Length > 0 && !byGstin.ContainsKey(gstin)) byGstin.Add(gstin, ledger);
            }
            Dictionary<string, SupplierLedger> pendingByGstin = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SupplierLedger> pendingByName = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            List<SupplierLedger> pending = new List<SupplierLedger>();
            foreach (GstDocument document in input.documents) {
                string gstin = TallyXml.NormalizeGstin(document.gstin);
                string nature = (document.transactionNature ?? string.Empty).Trim().ToLowerInvariant();
                // Only the "sales" nature counts as a customer here, which decides below whether
                // the GSTIN becomes the ledger name.
                bool customer = nature == "sales";
                SupplierLedger existing = null;
                // A GSTIN match, or a partyLedgerName the document already carries, leaves the
                // document unchanged.
                if (UseExistingGstLedgerByGstin(document, byGstin, pendingByGstin)) continue;
                if (!string.IsNullOrWhiteSpace(document.partyLedgerName)) continue;
                // Sales parties that have a GSTIN are named after the GSTIN itself; other parties
                // use the trade name, falling back to the GSTIN and then to "GST Supplier".
                string baseName = customer && gstin.Length > 0 ? gstin : (document.tradeName ?? string.Empty).Trim();
                if (baseName.Length == 0) baseName = gstin.Length > 0 ? gstin : "GST Supplier";
                // A ledger with the same base name, whether in Tally or queued earlier in this
                // loop, is reused without comparing GSTINs.
                if (byName.TryGetValue(baseName, out existing) || pendingByName.TryGetValue(baseName, out existing)) { document.partyLedgerName = existing.name; continue; }
                string name = baseName;
                // For example, if "Acme" is taken and the GSTIN is G, the name becomes "Acme - G";
                // with no GSTIN it becomes "Acme - Sundry Creditor".
                if (used.Contains(name)) name = baseName + (gstin.Length > 0 ? " - " + gstin : " - Sundry Creditor");
                // If that name is also taken, the loop tries "Acme - G 2", then "Acme - G 3" and
                // so on, until it finds a name not in used.
                int suffix = 2; string candidate = name; while (used.Contains(candidate)) candidate = name + " " + suffix++;
                // Sales and receipt documents default to Sundry Debtors and all other natures to
                // Sundry Creditors; a non-blank partyGroup on the document overrides this.
                string group = nature == "sales" || nature == "receipt" ? "Sundry Debtors" : "Sundry Creditors";
                // A blank partyState is derived from the GSTIN, a blank country becomes India, and
                // a blank registration type becomes Regular with a GSTIN or Unregistered/Consumer
                // without one.
                existing = new SupplierLedger { name = candidate, gstin = gstin, group = string.IsNullOrWhiteSpace(document.partyGroup) ? group : document.partyGroup.Trim(), state = string.IsNullOrWhiteSpace(document.partyState) ? TallyXml.StateFromGstin(gstin) : document.partyState.Trim(), country = string.IsNullOrWhiteSpace(document.country) ? "India" : document.country.Trim(), gstRegistrationType = string.IsNullOrWhiteSpace(document.gstRegistrationType) ? (gstin.Length > 0 ? "Regular" : "Unregistered/Consumer") : document.gstRegistrationType.Trim() };
                pending.Add(existing); used.Add(candidate);
                if (gstin.Length > 0) pendingByGstin[gstin] = existing;
                // pendingByName is keyed by the base name rather than the final candidate, so
                // later documents with the same base name reuse this queued ledger.
                pendingByName[baseName] = existing; document.partyLedgerName = candidate;
            }
            if (pending.Count == 0) return;
            string importResponse = SendGstImportWithCurrentCompanyFallback(TallyXml.BuildSupplierLedgerImport(input.company, pending), input.company, port, 120000);
            ImportResult result = TallyXml.ParseImportResult(importResponse);
            if (!result.Success) throw new InvalidDataException("Supplier ledger creation failed: " + result.Message);
        }

        /// <summary>
        /// Builds the definition of a new party ledger from the document, and a null document gets
        /// defaults throughout. The group is Sundry Debtors for sales or receipt and Sundry
        /// Creditors otherwise, the state is taken from the GSTIN, the country is India, and the
        /// registration type depends on whether a GSTIN exists. Address and city fields are copied
        /// as given, without trimming.
        /// </summary>
        private static SupplierLedger GstPartyLedgerFromDocument(GstDocument document, string name) {
            string gstin = TallyXml.NormalizeGstin(document == null ? string.Empty : document.gstin);
            string nature = document == null ? string.Empty : (document.transactionNature ?? string.Empty).Trim().ToLowerInvariant();
            string defaultGroup = nature == "sales" || nature == "receipt" ? "Sundry Debtors" : "Sundry Creditors";
            return new SupplierLedger {
                name = name,
                gstin = gstin,
                group = document == null || string.IsNullOrWhiteSpace(document.partyGroup) ? defaultGroup : document.partyGroup.Trim(),
                state = document == null || string.IsNullOrWhiteSpace(document.partyState) ? TallyXml.StateFromGstin(gstin) : document.partyState.Trim(),
                country = document == null || string.IsNullOrWhiteSpace(document.country) ? "India" : document.country.Trim(),
                gstRegistrationType = document == null || string.IsNullOrWhiteSpace(document.gstRegistrationType) ? (gstin.Length > 0 ? "Regular" : "Unregistered/Consumer") : document.gstRegistrationType.Trim(),
                address1 = document == null ? string.Empty : document.partyAddress1,
                address2 = document == null ? string.Empty : document.partyAddress2,
                address3 = document == null ? string.Empty : document.partyAddress3,
                city = document == null ? string.Empty : document.partyCity,
                pincode = document == null ? string.Empty : document.partyPincode
            };
        }

        /// <summary>
        /// Returns a name not found in usedNames but does not add it, so the caller must add it to
        /// keep later names distinct. gstin must be non-null because its Length is read. For
        /// example, with "Acme" taken and no GSTIN, it tries "Acme - Sundry Creditor" and then
        /// "Acme - Sundry Creditor 2".
        /// </summary>
        private static string UniqueGstPartyLedgerName(string baseName, string gstin, HashSet<string> usedNames) {
            string name = string.IsNullOrWhiteSpace(baseName) ? (gstin.Length > 0 ? gstin : "GST Supplier") : baseName.Trim();
            if (!usedNames.Contains(name)) return name;
            string baseCandidate = name + (gstin.Length > 0 ? " - " + gstin : " - Sundry Creditor");
            string candidate = baseCandidate;
            int suffix = 2;
            while (usedNames.Contains(candidate)) candidate = baseCandidate + " " + suffix++;
            return candidate;
        }

        /// <summary>
        /// This is the main preparation step before GST vouchers are posted. It validates RCM
        /// purchase ledgers, reads all ledgers with their GSTIN and group, checks the exempt
        /// ledger, merges in the plain ledger list, and works out which primary and tax ledgers are
        /// missing. It then sets the documents' party ledger names, either all to one default
        /// supplier or one by one, and queues new parties. Everything missing is imported in a
        /// single call, after which RepairUnconfirmedGstPostingLedgers confirms each ledger in
        /// Tally.
        /// </summary>
        private static void ResolveGstPostingLedgers(GstPostRequest input, int port) {
            Dictionary<string, string> primaryRequired = TallyXml.RequiredGstPrimaryLedgers(input);
            Dictionary<string, string> taxRequired = TallyXml.RequiredGstTaxLedgers(input);
            ValidateRcmPurchaseLedgers(input, port);
            string response = TallyClient.Send(TallyXml.LedgerGstinListRequest(input.company), port, 30000);
            // An error reply is checked before the ledgers are parsed.
            string error = TallyXml.ResponseErrorMessage(response);
            if (!string.IsNullOrWhiteSpace(error)) {
                // A rejection about the current company scope becomes a message asking the user to
                // open that exact company in the TallyPrime window; any other error is reported as
                // it came.
                if (TallyXml.IsCurrentCompanyScopeRejected(error) || error.IndexOf("current company", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidDataException("Selected Tally company '" + input.company + "' is not open in this desktop session. Open that exact company in this TallyPrime window.");
                throw new InvalidDataException("Tally could not read ledgers for '" + input.company + "': " + error);
            }
            List<SupplierLedger> ledgers = TallyXml.ParseSupplierLedgers(response);
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SupplierLedger> existingByName = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SupplierLedger> existingByGstin = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            foreach (SupplierLedger ledger in ledgers) {
                if (ledger == null || string.IsNullOrWhiteSpace(ledger.name)) continue;
                string name = ledger.name.Trim();
                existing.Add(name);
                usedNames.Add(name);
                if (!existingByName.ContainsKey(name)) existingByName.Add(name, ledger);
                string gstin = TallyXml.NormalizeGstin(ledger.gstin);
                if (gstin.Length > 0 && !existingByGstin.ContainsKey(gstin)) existingByGstin.Add(gstin, ledger);
            }
            if (!string.IsNullOrWhiteSpace(input.exemptLedger)) {
                string exemptLedger = input.exemptLedger.Trim();
                // The pattern is case-insensitive and unanchored, so it matches "Round Off",
                // "round-off", "Round_Off" or "RoundOff" anywhere in the name.
                if (Regex.IsMatch(exemptLedger, @"round[\s._-]*off", RegexOptions.IgnoreCase)) throw new InvalidDataException("Exempt purchase ledger cannot be Round Off. Select a Purchase Accounts ledger.");
                SupplierLedger exemptSourceLedger;
                // The group rule applies only when the exempt ledger appears in the GSTIN listing
                // read above; a name not found there is not rejected at this point.
                if (existingByName.TryGetValue(exemptLedger, out exemptSourceLedger) && (string.Equals(exemptSourceLedger.group, "Indirect Expenses", StringComparison.OrdinalIgnoreCase) || string.Equals(exemptSourceLedger.group, "Duties & Taxes", StringComparison.OrdinalIgnoreCase))) {
                    throw new InvalidDataException("Exempt ledger '" + exemptLedger + "' is under " + exemptSourceLedger.group + " in Tally. Select a purchase ledger under Purchase Accounts.");
                }
            }
            // Names from the plain ledger list are merged in, so that ledgers absent from the
            // GSTIN listing still count as existing and as reserved names.
            HashSet<string> actualPostingLedgers = ReadGstPostingLedgerNames(input.company, port);
            existing.UnionWith(actualPostingLedgers);
            // Such ledgers get a stub with only a name. A stub has no GSTIN, so the matching below
            // reuses it only for documents without a GSTIN.
            foreach (string name in actualPostingLedgers) { usedNames.Add(name); if (!existingByName.ContainsKey(name)) existingByName.Add(name, new SupplierLedger { name = name }); }
            Dictionary<string, string> primaryMissing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> item in primaryRequired) if (!existing.Contains(item.Key)) primaryMissing.Add(item.Key, item.Value);
            Dictionary<string, string> taxMissing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> item in taxRequired) {
                // A name is refused as both a Purchase/Sales ledger and a tax ledger only when it
                // is missing from Tally; a name that already exists is not checked for this clash.
                if (primaryMissing.ContainsKey(item.Key)) throw new InvalidDataException("Ledger '" + item.Key + "' cannot be both a Purchase/Sales ledger and a GST tax ledger.");
                if (!existing.Contains(item.Key)) taxMissing.Add(item.Key, item.Value);
            }
            List<SupplierLedger> suppliers = new List<SupplierLedger>();
            Dictionary<string, SupplierLedger> pendingByName = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SupplierLedger> pendingByGstin = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            // A null documents list is treated as empty.
            List<GstDocument> documents = input.documents ?? new List<GstDocument>();
            if (!string.IsNullOrWhiteSpace(input.defaultSupplierLedger)) {
                string defaultLedger = input.defaultSupplierLedger.Trim();
                SupplierLedger defaultPendingLedger = null;
                // The default ledger takes its GSTIN and details from the first non-null document.
                // If a Tally ledger already has that GSTIN, it is used whatever name was
                // requested.
                GstDocument firstDocument = documents.Find(delegate(GstDocument item) { return item != null; });
                string expectedDefaultGstin = TallyXml.NormalizeGstin(firstDocument == null ? string.Empty : firstDocument.gstin);
                bool usedExistingDefault = expectedDefaultGstin.Length > 0 && existingByGstin.TryGetValue(expectedDefaultGstin, out defaultPendingLedger);
                // Failing that, a Tally ledger with the requested name is reused only when the
                // first document has no GSTIN or both GSTINs match. A same-named ledger with no
                // GSTIN or a different one forces a new, suffixed name.
                if (!usedExistingDefault && existingByName.TryGetValue(defaultLedger, out defaultPendingLedger)) {
                    string existingGstin = TallyXml.NormalizeGstin(defaultPendingLedger.gstin);
                    usedExistingDefault = expectedDefaultGstin.Length == 0 || (existingGstin.Length > 0 && string.Equals(expectedDefaultGstin, existingGstin, StringComparison.OrdinalIgnoreCase));
                }
                if (usedExistingDefault) {
                    input.defaultSupplierLedger = defaultPendingLedger.name;
                } else {
                    // For example, a requested "Acme" that is already taken, with GSTIN G, becomes
                    // "Acme - G".
                    defaultLedger = UniqueGstPartyLedgerName(defaultLedger, expectedDefaultGstin, usedNames);
                    // Missing primary and tax ledgers are not in usedNames, so this check keeps a
                    // new party from taking a name that one of those ledgers is about to be
                    // created under.
                    if (primaryMissing.ContainsKey(defaultLedger) || taxMissing.ContainsKey(defaultLedger)) throw new InvalidDataException("Supplier ledger '" + defaultLedger + "' conflicts with another required ledger.");
                    defaultPendingLedger = GstPartyLedgerFromDocument(firstDocument, defaultLedger);
                    suppliers.Add(defaultPendingLedger);
                    pendingByName[defaultLedger] = defaultPendingLedger;
                    if (expectedDefaultGstin.Length > 0) pendingByGstin[expectedDefaultGstin] = defaultPendingLedger;
                    usedNames.Add(defaultLedger);
                    input.defaultSupplierLedger = defaultLedger;
                }
                // Every non-null document is pointed at the default ledger, which overrides any
                // partyLedgerName it already had.
                foreach (GstDocument document in documents) if (document != null) document.partyLedgerName = input.defaultSupplierLedger;
            } else {
                foreach (GstDocument document in documents) {
                    if (document == null) continue;
                    string gstin = TallyXml.NormalizeGstin(document.gstin);
                    if (UseExistingGstLedgerByGstin(document, existingByGstin, pendingByGstin)) continue;
                    // A partyLedgerName already on the document serves only as the desired base
                    // name; a GSTIN match above or a suffixed name below can still replace it.
                    string baseName = !string.IsNullOrWhiteSpace(document.partyLedgerName) ? document.partyLedgerName.Trim() : (document.tradeName ?? string.Empty).Trim();
                    string nature = (document.transactionNature ?? string.Empty).Trim().ToLowerInvariant();
                    // Direct accounting natures other than receipt and payment need no party
                    // ledger, so they keep whatever partyLedgerName they had.
                    if (TallyXml.IsDirectAccountingNature(nature) && nature != "receipt" && nature != "payment") continue;
                    if (nature == "sales" && gstin.Length > 0 && baseName.Length == 0) baseName = gstin;
                    if (baseName.Length == 0) baseName = gstin.Length > 0 ? gstin : "GST Supplier";
                    SupplierLedger pendingLedger;
                    // A same-named ledger, in Tally or queued, is reused only when the document
                    // has no GSTIN or both GSTINs match. Otherwise a new suffixed ledger is
                    // created even though the name already exists.
                    if (existingByName.TryGetValue(baseName, out pendingLedger) || pendingByName.TryGetValue(baseName, out pendingLedger)) {
                        string existingGstin = TallyXml.NormalizeGstin(pendingLedger.gstin);
                        if (gstin.Length == 0 || (existingGstin.Length > 0 && string.Equals(gstin, existingGstin, StringComparison.OrdinalIgnoreCase))) {
                            document.partyLedgerName = pendingLedger.name;
                            continue;
                        }
                    }
                    string name = UniqueGstPartyLedgerName(baseName, gstin, usedNames);
                    if (primaryMissing.ContainsKey(name) || taxMissing.ContainsKey(name)) throw new InvalidDataException("Supplier ledger '" + name + "' conflicts with another required ledger.");
                    pendingLedger = GstPartyLedgerFromDocument(document, name);
                    suppliers.Add(pendingLedger);
                    // The queued ledger is registered under both the base name and the final name,
                    // so later documents that use either name find it.
                    pendingByName[baseName] = pendingLedger;
                    pendingByName[name] = pendingLedger;
                    if (gstin.Length > 0) pendingByGstin[gstin] = pendingLedger;
                    usedNames.Add(name);
                    document.partyLedgerName = name;
                }
            }
            // When nothing is missing and no party ledgers are queued, no import is sent.
            if (primaryMissing.Count == 0 && taxMissing.Count == 0 && suppliers.Count == 0) return;
            string importResponse = SendGstImportWithCurrentCompanyFallback(TallyXml.BuildGstPostingLedgerImport(input.company, primaryMissing, taxMissing, suppliers, false), input.company, port, 120000);
            // The parsed reply is not acted on here; the repair step below reads Tally again and
            // decides ledger by ledger.
            TallyXml.ParseImportResult(importResponse);
            RepairUnconfirmedGstPostingLedgers(input, port, primaryMissing, taxMissing, suppliers);
        }

        /// <summary>
        /// Applies only to documents whose rcmAccountingMode is exactly "purchase-base", compared
        /// case-sensitively. Each such document's purchaseLedger must exist in Tally, sit under
        /// Purchase Accounts and be marked applicable for reverse charge. The first document that
        /// fails stops the whole request with a message naming it. Nothing is created here.
        /// </summary>
        private static void ValidateRcmPurchaseLedgers(GstPostRequest input, int port) {
            List<GstDocument> rcm = (input.documents ?? new List<GstDocument>()).FindAll(delegate(GstDocument item) { return item != null && item.rcmAccountingMode == "purchase-base"; });
            if (rcm.Count == 0) return;
            string response = TallyClient.Send(TallyXml.RcmPurchaseLedgerDetailsRequest(input.company), port, 30000);
            string error = TallyXml.ResponseErrorMessage(response);
            if (!string.IsNullOrWhiteSpace(error)) throw new InvalidDataException("Could not check RCM purchase ledgers: " + error);
            Dictionary<string, SupplierLedger> byName = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            // When several entries share a trimmed name, the later one overwrites the earlier.
            foreach (SupplierLedger ledger in TallyXml.ParseSupplierLedgers(response)) if (ledger != null && !string.IsNullOrWhiteSpace(ledger.name)) byName[ledger.name.Trim()] = ledger;
            foreach (GstDocument document in rcm) {
                string ledgerName = (document.purchaseLedger ?? string.Empty).Trim();
                SupplierLedger configured;
                if (ledgerName.Length == 0 || !byName.TryGetValue(ledgerName, out configured)) throw new InvalidDataException("RCM purchase ledger '" + ledgerName + "' does not exist in Tally. Create/configure it in Tally before posting " + document.number + ".");
                if (!string.Equals(configured.group, "Purchase Accounts", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("RCM ledger '" + ledgerName + "' must be under Purchase Accounts in Tally.");
                if (!configured.isReverseChargeApplicable) throw new InvalidDataException("RCM ledger '" + ledgerName + "' is not marked Applicable for Reverse Charge in Tally GST details. Configure it in Tally, then retry " + document.number + ".");
            }
        }

        /// <summary>
        /// Returns the plain ledger list as a case-insensitive set of names. An error reply throws
        /// instead of yielding an empty set, so callers never mistake a Tally error for a company
        /// with no ledgers.
        /// </summary>
        private static HashSet<string> ReadGstPostingLedgerNames(string company, int port) {
            string response = TallyClient.Send(TallyXml.LedgerListRequest(company), port, 30000);
            string error = TallyXml.ResponseErrorMessage(response);
            if (!string.IsNullOrWhiteSpace(error)) throw new InvalidDataException("Tally could not verify required ledgers for '" + company + "': " + error);
            return new HashSet<string>(TallyXml.ParseNames(response, "LEDGER"), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries to make one ledger exist, and returns an empty string on success or an error
        /// message otherwise. The arguments choose the kind of ledger: a supplier object takes
        /// priority, then a non-empty dutyHead makes a tax ledger, and otherwise it is a primary
        /// ledger under parent. The import is sent first with the last flag false and then with it
        /// true, and a reported success from either attempt is accepted.
        /// </summary>
        private static string RepairSingleGstPostingLedger(GstPostRequest input, int port, string name, string parent, string dutyHead, SupplierLedger supplier) {
            Dictionary<string, string> primary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> tax = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<SupplierLedger> suppliers = new List<SupplierLedger>();
            if (supplier != null) suppliers.Add(supplier);
            else if (!string.IsNullOrWhiteSpace(dutyHead)) tax[name] = dutyHead;
            else primary[name] = parent;
            string firstResponse = SendGstImportWithCurrentCompanyFallback(TallyXml.BuildGstPostingLedgerImport(input.company, primary, tax, suppliers, false), input.company, port, 120000);
            ImportResult first = TallyXml.ParseImportResult(firstResponse);
            if (GstLedgerImportConfirmed(first)) return string.Empty;
            string createResponse = SendGstImportWithCurrentCompanyFallback(TallyXml.BuildGstPostingLedgerImport(input.company, primary, tax, suppliers, true), input.company, port, 120000);
            ImportResult create = TallyXml.ParseImportResult(createResponse);
            if (GstLedgerImportConfirmed(create)) return string.Empty;
            // Prefer re-reading Tally over either import message.
            for (int attempt = 0; attempt < 3; attempt++) {
                if (ReadGstPostingLedgerNames(input.company, port).Contains(name)) return string.Empty;
                if (attempt < 2) Thread.Sleep(250);
            }
            string createMessage = create == null ? string.Empty : (create.Message ?? string.Empty).Trim();
            string firstMessage = first == null ? string.Empty : (first.Message ?? string.Empty).Trim();
            // A message containing the generic "did not create or alter" text is passed over for a
            // more specific one. The second attempt's message is preferred to the first, and the
            // fixed text is used when neither is specific.
            if (createMessage.Length > 0 && createMessage.IndexOf("did not create or alter", StringComparison.OrdinalIgnoreCase) < 0) return createMessage;
            if (firstMessage.Length > 0 && firstMessage.IndexOf("did not create or alter", StringComparison.OrdinalIgnoreCase) < 0) return firstMessage;
            else return "Tally did not create or alter this ledger with either supported XML action.";
        }

        /// <summary>
        /// A null result counts as unconfirmed.
        /// </summary>
        internal static bool GstLedgerImportConfirmed(ImportResult result) {
            return result != null && result.Success;
        }

        /// <summary>
        /// Re-reads Tally after the batch import and retries each primary, tax and supplier ledger
        /// that is still absent, one at a time and in that order. Each success is added to the
        /// local set, so a supplier whose name matches a ledger repaired earlier is skipped. All
        /// failures are collected and thrown together, so one bad ledger does not hide the others.
        /// </summary>
        private static void RepairUnconfirmedGstPostingLedgers(GstPostRequest input, int port, Dictionary<string, string> primary, Dictionary<string, string> tax, List<SupplierLedger> suppliers) {
            HashSet<string> existing = ReadGstPostingLedgerNames(input.company, port);
            List<string> failures = new List<string>();
            foreach (KeyValuePair<string, string> item in primary) {
                if (existing.Contains(item.Key)) continue;
                string error = RepairSingleGstPostingLedger(input, port, item.Key, item.Value, string.Empty, null);
                if (error.Length == 0) existing.Add(item.Key); else failures.Add("Purchase/Sales ledger '" + item.Key + "' under " + item.Value + ": " + error);
            }
            foreach (KeyValuePair<string, string> item in tax) {
                if (existing.Contains(item.Key)) continue;
                string error = RepairSingleGstPostingLedger(input, port, item.Key, string.Empty, item.Value, null);
                if (error.Length == 0) existing.Add(item.Key); else failures.Add("GST tax ledger '" + item.Key + "' for " + item.Value + ": " + error);
            }
            foreach (SupplierLedger supplier in suppliers) {
                if (supplier == null || string.IsNullOrWhiteSpace(supplier.name) || existing.Contains(supplier.name)) continue;
                string error = RepairSingleGstPostingLedger(input, port, supplier.name, string.Empty, string.Empty, supplier);
                if (error.Length == 0) existing.Add(supplier.name); else failures.Add("Supplier ledger '" + supplier.name + "': " + error);
            }
            if (failures.Count > 0) throw new InvalidDataException("Tally could not prepare all required ledgers. " + string.Join(" | ", failures.ToArray()) + " No voucher was posted. Correct only the listed ledger(s), then retry.");
        }
    }
}
