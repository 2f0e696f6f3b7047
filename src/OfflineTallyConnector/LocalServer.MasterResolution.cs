/*
 * Before GST or 26AS vouchers are posted, these methods make sure every stock item and party
 * ledger the vouchers name exists in the Tally company. ResolveGstInventoryMasters keeps one
 * inventory line per item name across all documents. It matches each name to a Tally stock master,
 * first exactly and then by a key that ignores punctuation and spacing, and renames voucher lines
 * to the matched master. It then creates missing units, groups and items, updates incomplete or
 * explicitly overwritten masters, and re-reads Tally to confirm the result.
 * Resolve26AsPartyLedgers maps each 26AS transaction to a ledger by TAN or by name and creates the
 * rest in one import. Every failure throws InvalidDataException before any voucher import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OfflineTallyConnector {
    internal sealed partial class LocalServer {
        /// <summary>
        /// Returns the number of stock items newly created; updated masters are not counted.
        /// Returns 0 without contacting Tally when creation is off or there are no documents. It
        /// mutates the request's lines in place (trimmed names, Tally names, units, groups), so the
        /// caller's vouchers see those changes.
        /// </summary>
        private static int ResolveGstInventoryMasters(GstPostRequest input, int port) {
            if (input == null || !input.createMissingStockItems || input.documents == null) {
                return 0;
            }

            var requestedItems = new Dictionary<string, GstInventoryLine>(StringComparer.OrdinalIgnoreCase);
            var latestDateByName = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // Names in this set may have their existing master's GST details replaced instead of
            // causing a conflict error.
            var overwriteNames = new HashSet<string>(input.overwriteStockItems ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var explicitGstByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (GstDocument document in input.documents) {
                if (document == null || document.inventoryItems == null) continue;
                // If any overwrite name is present, one non-ZOHO_BOOKS document with inventory
                // lines fails the whole request, even when it holds none of the overwrite items.
                if (overwriteNames.Count > 0 && !string.Equals(document.source, "ZOHO_BOOKS", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Only Zoho Books vouchers can explicitly overwrite stock master GST details. No voucher was posted.");
                }
                DateTime docDate = TallyXml.EffectiveGstPostingDate(input, document);
                foreach (GstInventoryLine line in document.inventoryItems) {
                    if (line == null || string.IsNullOrWhiteSpace(line.stockItemName)) {
                        throw new InvalidDataException("A stock item name is missing. Every Zoho item line must have its own Tally item name.");
                    }
                    string name = line.stockItemName.Trim();
                    // The trimmed name is written back so later lookups by stockItemName hit the
                    // same dictionary keys.
                    line.stockItemName = name;
                    if (overwriteNames.Contains(name)) {
                        // The rate is formatted with "0.###" so that 18 and 18.000 give the same
                        // key, while 12.5 stays "12.5". Two lines for the same overwrite item must
                        // agree on all five parts.
                        string gstKey = TallyXml.MasterNameMatchKey(line.hsn) + "|" + TallyXml.MasterNameMatchKey(line.gstTypeOfSupply) + "|" + TallyXml.MasterNameMatchKey(line.gstTaxability) + "|" +
                            line.gstRate.ToString("0.###", CultureInfo.InvariantCulture) + "|" + TallyXml.MasterNameMatchKey(line.unit);
                        string previousGstKey;
                        if (explicitGstByName.TryGetValue(name, out previousGstKey) && previousGstKey != gstKey) {
                            throw new InvalidDataException("Zoho item '" + name + "' has conflicting GST/SAC details within the selected batch. Correct the source before overwriting its Tally master. No voucher was posted.");
                        }
                        explicitGstByName[name] = gstKey;
                    }
                    DateTime latest;
                    // The line from the latest document date wins, and `>=` lets a later line win
                    // a tie. For example, if item A appears on 1 April and again on 5 April, the 5
                    // April line is kept.
                    if (!latestDateByName.TryGetValue(name, out latest) || docDate >= latest) {
                        requestedItems[name] = line;
                        latestDateByName[name] = docDate;
                    }
                }
            }
            if (requestedItems.Count == 0) return 0;
            // The limit counts distinct names after deduplication, not raw lines.
            if (requestedItems.Count > 5000) {
                throw new InvalidDataException("A posting request cannot create more than 5,000 stock items.");
            }
            DateTime latestPostingDate = DateTime.MinValue;
            // The latest date over all kept items is the date passed to ParseAutoStockItems for
            // both the first read and every re-read.
            foreach (DateTime date in latestDateByName.Values) if (date > latestPostingDate) latestPostingDate = date;

            string stocksXml = TallyClient.Send(TallyXml.AutoStockListRequest(input.company), port, 60000);
            List<AutoStockMaster> stocks = TallyXml.ParseAutoStockItems(stocksXml, latestPostingDate);
            var existingByName = new Dictionary<string, AutoStockMaster>(StringComparer.OrdinalIgnoreCase);
            foreach (AutoStockMaster stock in stocks) {
                // If names collide after trimming, the later master replaces the earlier one.
                if (stock != null && !string.IsNullOrWhiteSpace(stock.name)) existingByName[stock.name.Trim()] = stock;
            }
            // Lookup that ignores punctuation and spacing; keys shared by
            // more than one master are treated as ambiguous.
            var existingByMatchKey = new Dictionary<string, AutoStockMaster>(StringComparer.OrdinalIgnoreCase);
            var ambiguousKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AutoStockMaster stock in stocks) {
                if (stock == null || string.IsNullOrWhiteSpace(stock.name)) continue;
                string key = TallyXml.MasterNameMatchKey(stock.name);
                // Once a key is marked ambiguous, further masters with it are skipped. For
                // example, with "A-1", "A 1" and "A.1", the second one removes the key and the
                // third cannot add it back.
                if (key.Length == 0 || ambiguousKeys.Contains(key)) continue;
                if (existingByMatchKey.ContainsKey(key)) {
                    existingByMatchKey.Remove(key);
                    ambiguousKeys.Add(key);
                } else {
                    existingByMatchKey[key] = stock;
                }
            }
            var missing = new List<GstInventoryLine>();
            var mastersToUpdate = new List<GstInventoryLine>();
            foreach (KeyValuePair<string, GstInventoryLine> pair in requestedItems) {
                AutoStockMaster existing;
                // An exact name match takes priority, so the ambiguity check below runs only when
                // no master has exactly this name.
                if (!existingByName.TryGetValue(pair.Key, out existing)) {
                    string requestedMatchKey = TallyXml.MasterNameMatchKey(pair.Key);
                    if (ambiguousKeys.Contains(requestedMatchKey)) {
                        throw new InvalidDataException("More than one Tally stock item matches Zoho item '" + pair.Key + "' after punctuation and spacing are ignored. Map the exact Tally item before posting. No voucher was posted.");
                    }
                    if (!existingByMatchKey.TryGetValue(requestedMatchKey, out existing)) {
                        missing.Add(pair.Value);
                        continue;
                    }
                    // Use the Tally master's exact name on every voucher line of this item.
                    foreach (GstDocument document in input.documents) {
                        if (document == null || document.inventoryItems == null) continue;
                        foreach (GstInventoryLine line in document.inventoryItems) {
                            if (string.Equals(line.stockItemName, pair.Key, StringComparison.OrdinalIgnoreCase)) line.stockItemName = existing.name.Trim();
                        }
                    }
                }
                // An empty string means no conflict between the master's GST details and the
                // requested line.
                string conflict = TallyXml.GstStockMasterConflict(existing, pair.Value);
                if (conflict.Length > 0) {
                    bool explicitOverwrite = overwriteNames.Contains(pair.Key) || overwriteNames.Contains(existing.name);
                    string existingUnit = TallyXml.MasterNameMatchKey(existing.unit);
                    string requestedUnit = TallyXml.MasterNameMatchKey(pair.Value.unit);
                    // A Zoho/Tally unit mismatch is a Tally master safety block,
                    // not an explicit request to alter that master's unit.
                    if (!explicitOverwrite || (existingUnit.Length > 0 && requestedUnit.Length > 0 && existingUnit != requestedUnit)) {
                        throw new InvalidDataException("Stock item '" + pair.Key + "' has " + conflict + " in Tally. Select the correct stock item or correct its GST details, then retry. No voucher was posted.");
                    }
                }
                // A master needs an update either because its details conflict (which can only
                // reach here as an allowed overwrite) or because GstStockMasterNeedsCompletion
                // reports fields left to fill.
                if (conflict.Length > 0 || TallyXml.GstStockMasterNeedsCompletion(existing, pair.Value)) {
                    // Completion and explicit corrections update one existing
                    // master only. Its Tally group and unit are preserved.
                    pair.Value.stockGroup = existing.parent;
                    if (!string.IsNullOrWhiteSpace(existing.unit)) pair.Value.unit = existing.unit;
                    mastersToUpdate.Add(pair.Value);
                }
            }
            // When nothing is missing and nothing needs updating, units and groups are not
            // queried.
            if (missing.Count == 0 && mastersToUpdate.Count == 0) return 0;

            // A Zoho unit can be valid while absent from this Tally company.
            // Missing units are created in the same import as the new items.
            string unitsXml = TallyClient.Send(TallyXml.IntercompanyUnitRequest(input.company), port, 60000);
            List<IntercompanyUnitMaster> existingUnits = TallyXml.ParseIntercompanyUnits(unitsXml);
            var unitNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IntercompanyUnitMaster existing in existingUnits) {
                if (existing != null && !string.IsNullOrWhiteSpace(existing.name)) unitNames.Add(existing.name.Trim());
            }
            var unitsToCreate = new List<IntercompanyUnitMaster>();
            string groupsXml = TallyClient.Send(TallyXml.IntercompanyStockGroupRequest(input.company), port, 60000);
            List<IntercompanyGroupMaster> existingGroups = TallyXml.ParseIntercompanyGroups(groupsXml, "STOCKGROUP");
            var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IntercompanyGroupMaster existingGroup in existingGroups) {
                if (existingGroup != null && !string.IsNullOrWhiteSpace(existingGroup.name)) {
                    groupNames.Add(existingGroup.name.Trim());
                }
            }
            var groupsToCreate = new List<IntercompanyGroupMaster>();
            foreach (GstInventoryLine line in missing) {
                // New units get three decimal places only when the item has a
                // fractional quantity.
                string unitName = string.IsNullOrWhiteSpace(line.unit) ? "Nos" : line.unit.Trim();
                line.unit = unitName;
                if (!unitNames.Contains(unitName)) {
                    // actualQuantity is used when it is nonzero, otherwise quantity. For example,
                    // 2.5 is fractional and gives 3 decimal places, while -4 becomes 4 and gives
                    // 0. Only the first missing item that uses a new unit decides its decimal
                    // places, because the name is then added to unitNames.
                    decimal requestedQuantity = Math.Abs(line.actualQuantity != 0 ? line.actualQuantity : line.quantity);
                    bool fractional = requestedQuantity != Decimal.Truncate(requestedQuantity);
                    unitsToCreate.Add(new IntercompanyUnitMaster {
                        name = unitName,
                        isSimple = true,
                        decimalPlaces = fractional ? 3 : 0
                    });
                    unitNames.Add(unitName);
                }

                // Primary is Tally's reserved group; only named groups that
                // Tally does not have yet are created, at the top level.
                string groupName = string.IsNullOrWhiteSpace(line.stockGroup) ? "Primary" : line.stockGroup.Trim();
                line.stockGroup = groupName;
                // Adding the group to groupNames right away makes sure several items in the same
                // new group create it only once.
                if (!groupName.Equals("Primary", StringComparison.OrdinalIgnoreCase) && !groupNames.Contains(groupName)) {
                    groupsToCreate.Add(new IntercompanyGroupMaster {
                        name = groupName,
                        // An empty parent marks a top-level group.
                        parent = String.Empty
                    });
                    groupNames.Add(groupName);
                }
            }
            // Create the missing items together with their units and groups.
            if (missing.Count > 0) {
                // New units and groups go in the same import as the missing items. The two boolean
                // arguments differ between this import, the update import and the completion
                // import below.
                string importXml = SendGstImportWithCurrentCompanyFallback(
                    TallyXml.BuildGstInventoryMastersImport(input.company, unitsToCreate, groupsToCreate, missing, false, false), input.company, port, 180000);
                ImportResult result = TallyXml.ParseImportResult(importXml);
                if (!result.Success) {
                    // Any failed import throws here, so later imports and voucher posting do not
                    // run.
                    throw new InvalidDataException("Stock item creation failed before voucher posting: " + result.Message);
                }
            }
            if (mastersToUpdate.Count > 0) {
                // Existing masters are updated in place; their group is not moved.
                string importXml = SendGstImportWithCurrentCompanyFallback(
                    TallyXml.BuildGstInventoryMastersImport(input.company, new List<IntercompanyUnitMaster>(), new List<IntercompanyGroupMaster>(), mastersToUpdate, true, false), input.company, port, 180000);
                ImportResult result = TallyXml.ParseImportResult(importXml);
                if (!result.Success) {
                    throw new InvalidDataException("Stock item GST setup failed before voucher posting: " + result.Message);
                }
            }

            // Confirm the required items exist before any voucher import.
            stocksXml = TallyClient.Send(TallyXml.AutoStockListRequest(input.company), port, 60000);
            stocks = TallyXml.ParseAutoStockItems(stocksXml, latestPostingDate);
            existingByName.Clear();
            foreach (AutoStockMaster stock in stocks) {
                if (stock != null && !string.IsNullOrWhiteSpace(stock.name)) existingByName[stock.name.Trim()] = stock;
            }
            foreach (GstInventoryLine line in missing) {
                if (!existingByName.ContainsKey(line.stockItemName)) {
                    throw new InvalidDataException("Stock item '" + line.stockItemName + "' was not confirmed in Tally. No voucher was posted.");
                }
            }
            // The completion pass takes every requested item that is still absent by exact name or
            // that Tally still reports as needing completion, including masters that were updated
            // before.
            var completionPass = new List<GstInventoryLine>();
            foreach (GstInventoryLine line in requestedItems.Values) {
                AutoStockMaster master;
                if (!existingByName.TryGetValue(line.stockItemName, out master) || TallyXml.GstStockMasterNeedsCompletion(master, line)) {
                    completionPass.Add(line);
                }
            }
            if (completionPass.Count > 0) {
                string importXml = SendGstImportWithCurrentCompanyFallback(
                    TallyXml.BuildGstInventoryMastersImport(input.company, new List<IntercompanyUnitMaster>(), new List<IntercompanyGroupMaster>(), completionPass, true, true), input.company, port, 180000);
                ImportResult result = TallyXml.ParseImportResult(importXml);
                if (!result.Success) {
                    throw new InvalidDataException("Stock item GST compatibility setup failed before voucher posting: " + result.Message);
                }
                // The stock list is re-read only when a completion import actually ran. Otherwise
                // the confirmation read above is reused.
                stocksXml = TallyClient.Send(TallyXml.AutoStockListRequest(input.company), port, 60000);
                stocks = TallyXml.ParseAutoStockItems(stocksXml, latestPostingDate);
                existingByName.Clear();
                foreach (AutoStockMaster stock in stocks) {
                    if (stock != null && !string.IsNullOrWhiteSpace(stock.name)) existingByName[stock.name.Trim()] = stock;
                }
            }
            // Each item must exist, be complete and have no GST conflict. The error message gives
            // the expected HSN/SAC and rate next to what Tally returned, or "item missing".
            foreach (GstInventoryLine line in requestedItems.Values) {
                AutoStockMaster master;
                if (!existingByName.TryGetValue(line.stockItemName, out master) ||
                    TallyXml.GstStockMasterNeedsCompletion(master, line) ||
                    TallyXml.GstStockMasterConflict(master, line).Length > 0) {
                    throw new InvalidDataException("Tally did not return complete GST details for stock item '" + line.stockItemName + "' after import (expected HSN/SAC " + (line.hsn ?? String.Empty) + ", rate " + line.gstRate.ToString("0.###", CultureInfo.InvariantCulture) + "%; observed " + (master != null ? ("HSN/SAC " + master.hsn + ", rate " + master.gstRate.ToString("0.###", CultureInfo.InvariantCulture) + "%, taxability " + master.taxability + ", GST applicability " + master.gstApplicable) : "item missing") + "). No voucher was posted.");
                }
            }
            // Only newly created items are counted, though updates and completion imports may also
            // have run.
            return missing.Count;
        }


        /// <summary>
        /// Sets partyLedger on each transaction to an existing Tally ledger name or to a ledger it
        /// creates. The request's transaction list must not be null.
        /// </summary>
        private static void Resolve26AsPartyLedgers(Form26AsPostRequest input, int port) {
            string xml = TallyClient.Send(TallyXml.TdsDeductorLedgerRequest(input.company), port, 30000);
            List<TdsDeductorLedger> ledgers = TallyXml.ParseTdsDeductorLedgers(xml);
            var ledgerNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var byTan = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (TdsDeductorLedger ledger in ledgers) {
                // The first spelling of a name is kept as both key and value, so a
                // case-insensitive lookup returns Tally's exact spelling.
                if (!String.IsNullOrWhiteSpace(ledger.name) && !ledgerNames.ContainsKey(ledger.name.Trim())) {
                    ledgerNames.Add(ledger.name.Trim(), ledger.name.Trim());
                }
                // The TAN is read from the ledger's description field. Only values that normalize
                // to exactly 10 characters are indexed.
                string tan = TallyXml.NormalizeTan(ledger.description);
                if (tan.Length != 10) continue;
                List<string> names;
                if (!byTan.TryGetValue(tan, out names)) {
                    names = new List<string>();
                    byTan.Add(tan, names);
                }
                // One ledger name is listed once per TAN, so a TAN repeated on the same ledger
                // does not look ambiguous.
                if (!names.Exists(name => String.Equals(name, ledger.name.Trim(), StringComparison.OrdinalIgnoreCase))) {
                    names.Add(ledger.name.Trim());
                }
            }

            var toCreate = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            foreach (Form26AsTransaction transaction in input.transactions) {
                string requested = !String.IsNullOrWhiteSpace(transaction.partyLedger) ? transaction.partyLedger.Trim() :
                                   (transaction.partyName ?? String.Empty).Trim();
                if (requested.Length == 0) throw new InvalidDataException("26AS party name is missing.");
                string tan = TallyXml.NormalizeTan(transaction.tan);
                List<string> tanMatches;
                // A valid TAN match takes priority over name matching. Among the ledgers with that
                // TAN, the one named like the request is chosen, otherwise the only one, otherwise
                // an error is thrown. For example, a request for "ABC Ltd" whose TAN is on the
                // single ledger "ABC Limited" posts to "ABC Limited".
                if (tan.Length == 10 && byTan.TryGetValue(tan, out tanMatches)) {
                    string actual = tanMatches.Find(name => String.Equals(name, requested, StringComparison.OrdinalIgnoreCase));
                    if (!String.IsNullOrWhiteSpace(actual)) transaction.partyLedger = actual;
                    else if (tanMatches.Count == 1) transaction.partyLedger = tanMatches[0];
                    else throw new InvalidDataException("More than one Tally ledger has TAN " + tan + ". Keep the TAN on only the correct ledger before posting.");
                    continue;
                }
                string actualName;
                // Without a TAN match, an existing ledger with the same name, ignoring case, is
                // used with Tally's spelling.
                if (ledgerNames.TryGetValue(requested, out actualName)) {
                    transaction.partyLedger = actualName;
                    continue;
                }
                SupplierLedger newLedger;
                // New ledgers are deduplicated by requested name. The first transaction sets the
                // stored TAN, and that normalized TAN is saved even if it is not 10 characters.
                if (!toCreate.TryGetValue(requested, out newLedger)) {
                    newLedger = new SupplierLedger {
                        name = requested,
                        group = "Sundry Debtors",
                        country = "India",
                        gstRegistrationType = "Unregistered",
                        description = TallyXml.NormalizeTan(transaction.tan),
                        isTdsDeductable = true
                    };
                    toCreate.Add(requested, newLedger);
                }
                transaction.partyLedger = newLedger.name;
            }
            // When every transaction matched an existing ledger, nothing is sent to Tally.
            if (toCreate.Count == 0) return;

            // All new ledgers are created in one import. A failure throws, and transactions keep
            // the partyLedger names already assigned.
            string importXml = TallyClient.Send(TallyXml.BuildSupplierLedgerImport(input.company, new List<SupplierLedger>(toCreate.Values)), port, 120000);
            ImportResult result = TallyXml.ParseImportResult(importXml);
            if (!result.Success) {
                throw new InvalidDataException("26AS party ledger creation failed: " + result.Message);
            }
        }
    }
}
