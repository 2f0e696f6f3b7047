/*
 * Creates the master records an import needs but Tally lacks, and holds the XML and job-state
 * helpers used around that step. ReadBusyExistingMasters lists existing names for each master type
 * into a case-insensitive dictionary. PostBusyMissingMasters splits each planned batch into
 * single-message records with SplitBusyImportRecords and skips names already listed. It sends the
 * remaining records in one combined request; on a failed or short reply it re-lists the type and
 * posts record by record, retrying unit errors. Unit renames from the mapping dictionary apply
 * both to the names compared and to the XML sent, and changes to the shared BusyPostingJob are
 * made under BusyPostingJobLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Walks plan.batches in order and keeps createdKeys as the running total published to
        /// posting.createdMasters. Each batch has up to three stages: drop records whose mapped
        /// name is already in existing, send the rest as one import, and, if that fails or falls
        /// short, re-list the type and post each still-missing record alone. existing is updated in
        /// place, so a later batch sees names created by an earlier one.
        /// </summary>
        private static void PostBusyMissingMasters(BusyPostingJob posting, string company, int port, BusyMasterPlan plan,
            Dictionary<string, HashSet<string>> existing, Dictionary<string, string> unitMappings, string nosUnit)
        {
            // Keys are type, a newline, then the mapped name, compared case-insensitively, so a
            // master met in several stages or batches is counted once.
            HashSet<string> createdKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int bi = 0; bi < plan.batches.Count; bi++)
            {
                BusyMasterBatch batch = plan.batches[bi];
                // Progress runs from 48 to 65 across the batches; with 4 batches, batch 1 gives 48
                // + round(4.25) = 52 and batch 4 gives 65. UpdateBusyPosting never lowers
                // progress.
                int progress = 48 + (int)Math.Round((bi + 1) * 17.0 / Math.Max(1, plan.batches.Count));
                UpdateBusyPosting(posting, "creating_masters", progress,
                    "Creating " + batch.count.ToString(CultureInfo.InvariantCulture) + " missing " + batch.label.ToLowerInvariant() +
                    " (" + (bi + 1).ToString(CultureInfo.InvariantCulture) + " of " + plan.batches.Count.ToString(CultureInfo.InvariantCulture) + ").");
                // Passing false selects the master node of each message rather than a VOUCHER
                // element; each record is a full request envelope holding one TALLYMESSAGE.
                List<BusyPostingRecord> records = SplitBusyImportRecords(batch.xml, false);
                List<BusyPostingRecord> uncertainRecords = new List<BusyPostingRecord>();
                foreach (BusyPostingRecord record in records)
                {
                    // For UNIT records the name is compared after mapping, because the mapped unit
                    // is the one that will exist; other types keep their own name.
                    string finalName = BusyMappedMasterName(record.type, record.name, unitMappings);
                    HashSet<string> existingNames;
                    // A type with no entry gets an empty case-insensitive set, so later Add calls
                    // always have a target.
                    if (!existing.TryGetValue(record.type, out existingNames)) { existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); existing[record.type] = existingNames; }
                    if (existingNames.Contains(finalName))
                    {
                        // An existing master counts toward createdMasters but is not sent again,
                        // and an existing unit is offered in the job's available-unit list.
                        createdKeys.Add(record.type + "\n" + finalName);
                        if (string.Equals(record.type, "UNIT", StringComparison.OrdinalIgnoreCase)) AddBusyAvailableUnit(posting, finalName);
                    }
                    else uncertainRecords.Add(record);
                }
                // When every record of the batch already exists, no request is sent and only the
                // count is published.
                if (uncertainRecords.Count == 0)
                {
                    lock (BusyPostingJobLock) { posting.createdMasters = createdKeys.Count; }
                    continue;
                }
                // All uncertain records go into one request built on the first record's envelope,
                // with unit mappings applied to each message.
                string combined = CombineBusyPostingRecords(uncertainRecords, unitMappings);
                ImportResult combinedResult = null;
                // The ten-minute timeout covers a whole batch in one request; any exception leaves
                // combinedResult null, which sends the batch into verification below.
                try { combinedResult = TallyXml.ParseImportResult(TallyClient.Send(combined, port, 10 * 60 * 1000)); }
                catch (Exception)
                {
                    // Master record creation may have been applied before a transport or
                    // Tally batch-validation failure. Always verify against Tally instead of
                    // guessing, so successfully-created masters are counted and merely-existing
                    // ones are not duplicated. The fallback loop then posts only the missing ones.
                }

                // The batch is accepted only when Created plus Altered reaches the number of
                // records sent; 12 records with 10 created and 2 altered pass, while a total of 11
                // does not. On acceptance every sent record is marked existing without re-listing.
                if (combinedResult != null && combinedResult.Created + combinedResult.Altered >= uncertainRecords.Count)
                {
                    foreach (BusyPostingRecord record in uncertainRecords)
                    {
                        string finalName = BusyMappedMasterName(record.type, record.name, unitMappings);
                        HashSet<string> existingNames;
                        if (!existing.TryGetValue(record.type, out existingNames)) { existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); existing[record.type] = existingNames; }
                        existingNames.Add(finalName);
                        createdKeys.Add(record.type + "\n" + finalName);
                        if (string.Equals(record.type, "UNIT", StringComparison.OrdinalIgnoreCase)) AddBusyAvailableUnit(posting, finalName);
                    }
                    lock (BusyPostingJobLock) { posting.createdMasters = createdKeys.Count; }
                    continue;
                }

                // Verify the whole existing set before falling back one message at a time.
                // Replies to a failed batch are not a dependable inventory of what was rejected.
                RefreshBusyMasterType(company, port, batch.type, batch.tallyType, existing);

                foreach (BusyPostingRecord record in uncertainRecords)
                {
                    string finalName = BusyMappedMasterName(record.type, record.name, unitMappings);
                    HashSet<string> existingNames;
                    if (!existing.TryGetValue(record.type, out existingNames)) { existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); existing[record.type] = existingNames; }
                    string createdKey = record.type + "\n" + finalName;
                    // A record the refresh now lists is counted as created and is not sent on its
                    // own.
                    if (existingNames.Contains(finalName))
                    {
                        createdKeys.Add(createdKey);
                        continue;
                    }

                    // The current mappings are applied at send time, so a mapping added while
                    // retrying an earlier record also affects this one.
                    string recordXml = ApplyBusyUnitMappings(record.xml, unitMappings);
                    // The loop ends on success, a send failure, an error that is not a unit
                    // problem, a failed fallback, or a remapped unit that already exists.
                    // Otherwise it resends the same record with the updated mapping.
                    while (true)
                    {
                        ImportResult result;
                        try
                        {
                            string response = TallyClient.Send(recordXml, port, 10 * 60 * 1000);
                            result = TallyXml.ParseImportResult(response);
                        }
                        catch (Exception ex)
                        {
                            // A transport or parse failure is logged as skipped, and the loop
                            // moves to the next record without retrying this one.
                            AddBusyPostingError(posting, "creating_masters", BusyMasterDisplayType(record.type), finalName, CleanError(ex), "skipped");
                            break;
                        }
                        // For a single record, either the success flag or any created or altered
                        // count is taken as success.
                        if (result.Success || result.Created + result.Altered > 0)
                        {
                            existingNames.Add(finalName);
                            createdKeys.Add(createdKey);
                            if (string.Equals(record.type, "UNIT", StringComparison.OrdinalIgnoreCase))
                                AddBusyAvailableUnit(posting, finalName);
                            break;
                        }

                        // Tally rejected a unit on this record: apply the fallback unit
                        // mapping and retry the same record with the mapped unit.
                        string badUnit = string.Empty;
                        // A UNIT record is always treated as a unit problem, and its own source
                        // name is the rejected unit. For other types, TryBusyBadUnit looks for the
                        // unit in the reply message and then in the record XML.
                        bool isBadUnitError = string.Equals(record.type, "UNIT", StringComparison.OrdinalIgnoreCase)
                            || TryBusyBadUnit(result.Message, recordXml, out badUnit);
                        if (string.Equals(record.type, "UNIT", StringComparison.OrdinalIgnoreCase)) badUnit = record.name;
                        // When no bad unit is found or ApplyBusyNosFallback returns false, the
                        // record is logged as skipped and stays missing.
                        if (!isBadUnitError || !ApplyBusyNosFallback(posting, badUnit,
                            BusyMasterDisplayType(record.type), finalName, result.Message, nosUnit, unitMappings))
                        {
                            AddBusyPostingError(posting, "creating_masters", BusyMasterDisplayType(record.type), finalName, result.Message, "skipped");
                            break;
                        }
                        // The name and key are recomputed from unitMappings as that call left it.
                        // A UNIT record renamed to a unit that already exists is counted and not
                        // sent again.
                        finalName = BusyMappedMasterName(record.type, record.name, unitMappings);
                        createdKey = record.type + "\n" + finalName;
                        if (string.Equals(record.type, "UNIT", StringComparison.OrdinalIgnoreCase) && existing["UNIT"].Contains(finalName))
                        {
                            createdKeys.Add(createdKey);
                            break;
                        }
                        recordXml = ApplyBusyUnitMappings(record.xml, unitMappings);
                    }
                }
                // The count is published once per batch after the per-record pass, under the job
                // lock.
                lock (BusyPostingJobLock) { posting.createdMasters = createdKeys.Count; }
            }
        }

        /// <summary>
        /// Sends a list request for tallyType and merges the names parsed for type into existing.
        /// The two-minute timeout applies to this listing only, and exceptions from sending or
        /// parsing reach the caller.
        /// </summary>
        private static void RefreshBusyMasterType(string company, int port, string type, string tallyType, Dictionary<string, HashSet<string>> existing)
        {
            string listResponse = TallyClient.Send(TallyXml.BusyMasterListRequest(company, tallyType, "JalnolixBusyContinue" + type), port, 2 * 60 * 1000);
            MergeBusyConfirmedMasterNames(existing, type, TallyXml.ParseNames(listResponse, type));
        }

        /// <summary>
        /// Merging only adds names: a name already in the set stays even if the refreshed list
        /// lacks it. A null list just makes sure the type has a set.
        /// </summary>
        internal static void MergeBusyConfirmedMasterNames(Dictionary<string, HashSet<string>> existing, string type, IEnumerable<string> refreshedNames)
        {
            HashSet<string> confirmed;
            if (!existing.TryGetValue(type, out confirmed))
            {
                confirmed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                existing[type] = confirmed;
            }
            // Tally reports all names it currently contains. Merge them into the already
            // confirmed set.
            foreach (string name in refreshedNames ?? new string[0])
            {
                // Blank names are dropped and the others are trimmed before being added, so padded
                // names from the reply match the trimmed names compared elsewhere.
                if (!string.IsNullOrWhiteSpace(name)) confirmed.Add(name.Trim());
            }
        }

        /// <summary>
        /// Types are visited in BusyMasterSpecs order and skipped when missingByType has no entry
        /// for them or holds zero. A failed listing leaves that type's earlier set unchanged,
        /// because the merge runs only after a successful send and parse.
        /// </summary>
        private static void RefreshBusyMasterTypes(string company, int port, BusyMasterPlan plan, Dictionary<string, HashSet<string>> existing)
        {
            int missingCount;
            foreach (string[] spec in BusyMasterSpecs())
            {
                // A failed bulk attempt makes the old existing-master list unreliable.
                // Refresh each type we still intend to create; failures are ignored here.
                if (!plan.missingByType.TryGetValue(spec[0], out missingCount) || missingCount == 0) continue;
                try { RefreshBusyMasterType(company, port, spec[0], spec[1], existing); }
                catch { }
            }
        }

        /// <summary>
        /// Counts the plan.missing entries whose mapped name is still absent from existing and
        /// returns that number. A type with no set counts as absent. Each absent entry is logged at
        /// verifying_masters unless an uncorrected error with the same display type and name is
        /// already present; errors from PostBusyMissingMasters use the same display type, so they
        /// match here.
        /// </summary>
        private static int LogBusyUnresolvedMasters(BusyPostingJob posting, BusyMasterPlan plan,
            Dictionary<string, HashSet<string>> existing, Dictionary<string, string> unitMappings)
        {
            int unresolved = 0;
            foreach (BusyMasterIdentity missing in plan.missing)
            {
                string finalName = BusyMappedMasterName(missing.type, missing.name, unitMappings);
                HashSet<string> existingNames;
                // If the replacement/exception path corrected this record and created it, it is
                // not unresolved. BusyPostingErrorExists keeps an already logged record from
                // being logged twice.
                if (existing.TryGetValue(missing.type, out existingNames) && existingNames.Contains(finalName)) continue;
                unresolved++;
                if (!BusyPostingErrorExists(posting, BusyMasterDisplayType(missing.type), finalName))
                {
                    AddBusyPostingError(posting, "verifying_masters", BusyMasterDisplayType(missing.type), finalName,
                        "Tally rejected this required master after automatic creation and verification. Voucher posting was not started.", "skipped");
                }
            }
            return unresolved;
        }

        /// <summary>
        /// Groups records in input order and closes a batch before a record would exceed maxRecords
        /// entries or push the total XML length over maxCharacters. A batch always takes at least
        /// one record, so an oversized record forms its own batch. With max 3 records and 100
        /// characters, lengths 40, 50, 30, 20 give [40, 50] and [30, 20].
        /// </summary>
        private static List<List<BusyPostingRecord>> BuildBusyPostingBatches(List<BusyPostingRecord> records, int maxRecords, int maxCharacters)
        {
            List<List<BusyPostingRecord>> batches = new List<List<BusyPostingRecord>>();
            List<BusyPostingRecord> current = new List<BusyPostingRecord>();
            int characters = 0;
            foreach (BusyPostingRecord record in records)
            {
                int recordLength = record.xml == null ? 0 : record.xml.Length;
                // The current.Count > 0 test keeps an empty batch from being emitted when the very
                // first record is already too long.
                if (current.Count > 0 && (current.Count >= maxRecords || characters + recordLength > maxCharacters))
                {
                    batches.Add(current);
                    current = new List<BusyPostingRecord>();
                    characters = 0;
                }
                current.Add(record);
                characters += recordLength;
            }
            if (current.Count > 0) batches.Add(current);
            return batches;
        }

        /// <summary>
        /// Builds one request from the first record's envelope after removing all its TALLYMESSAGE
        /// elements. It then appends one message per record, the first included, taken from that
        /// record's XML after unit mapping. Only the first TALLYMESSAGE of each record is copied,
        /// and InvalidDataException is thrown for an empty list or a missing REQUESTDATA or
        /// message.
        /// </summary>
        private static string CombineBusyPostingRecords(List<BusyPostingRecord> records, Dictionary<string, string> unitMappings)
        {
            if (records == null || records.Count == 0) throw new InvalidDataException("No BUSY voucher records were available for this batch.");
            XmlDocument combined = new XmlDocument();
            combined.PreserveWhitespace = false;
            combined.LoadXml(records[0].xml);
            List<XmlNode> firstMessages = new List<XmlNode>();
            // The messages are gathered into a list before any is removed, so the document is not
            // changed while the XPath results are being enumerated.
            foreach (XmlNode message in combined.SelectNodes("//*[local-name()='TALLYMESSAGE']")) firstMessages.Add(message);
            foreach (XmlNode message in firstMessages)
                if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
            XmlNode requestData = combined.SelectSingleNode("//*[local-name()='REQUESTDATA']");
            if (requestData == null) throw new InvalidDataException("Tally voucher REQUESTDATA was not found.");

            foreach (BusyPostingRecord record in records)
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                doc.LoadXml(ApplyBusyUnitMappings(record.xml, unitMappings));
                XmlNode message = doc.SelectSingleNode("//*[local-name()='TALLYMESSAGE']");
                if (message == null) throw new InvalidDataException("A BUSY voucher TALLYMESSAGE was not found.");
                requestData.AppendChild(combined.ImportNode(message, true));
            }

            return combined.OuterXml;
        }

        /// <summary>
        /// Produces one record per TALLYMESSAGE. The document stripped of all messages is kept as
        /// text and reloaded for each record, which then holds only its own message under
        /// REQUESTDATA. Messages without the wanted payload are dropped, so the record count can be
        /// lower than the message count.
        /// </summary>
        private static List<BusyPostingRecord> SplitBusyImportRecords(string xml, bool vouchers)
        {
            XmlDocument root = new XmlDocument();
            root.PreserveWhitespace = false;
            root.LoadXml(xml);
            List<XmlNode> messages = new List<XmlNode>();
            foreach (XmlNode message in root.SelectNodes("//*[local-name()='TALLYMESSAGE']")) messages.Add(message);
            foreach (XmlNode message in messages)
                if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
            string template = root.OuterXml;
            List<BusyPostingRecord> records = new List<BusyPostingRecord>();
            foreach (XmlNode message in messages)
            {
                XmlNode payload = vouchers ? message.SelectSingleNode("./*[local-name()='VOUCHER']") : BusyDirectMasterNode(message);
                if (payload == null) continue;
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                doc.LoadXml(template);
                XmlNode requestData = doc.SelectSingleNode("//*[local-name()='REQUESTDATA']");
                if (requestData == null) throw new InvalidDataException("Tally import REQUESTDATA was not found.");
                XmlDocument payloadDoc = new XmlDocument();
                // The whole TALLYMESSAGE, not just its payload node, is reparsed from its own
                // markup and placed under REQUESTDATA.
                payloadDoc.LoadXml(message.OuterXml);
                requestData.AppendChild(doc.ImportNode(payloadDoc.DocumentElement, true));
                BusyPostingRecord record = new BusyPostingRecord();
                record.xml = doc.OuterXml;
                if (vouchers)
                {
                    record.type = "VOUCHER";
                    record.reference = BusyChildText(payload, "REFERENCE");
                    string number = BusyChildText(payload, "VOUCHERNUMBER");
                    string typeName = BusyChildText(payload, "VOUCHERTYPENAME");
                    // The name is voucher type and number, such as "Sales 12". If both are blank
                    // it falls back to the reference and then to "Unnamed voucher".
                    record.name = (typeName + " " + number).Trim();
                    if (record.name.Length == 0) record.name = record.reference;
                    if (record.name.Length == 0) record.name = "Unnamed voucher";
                }
                else
                {
                    // The master type is the payload element's local name in upper case, such as
                    // LEDGER, and matches the first column of BusyMasterSpecs case-insensitively.
                    record.type = payload.LocalName.ToUpperInvariant();
                    record.name = BusyMasterName(payload);
                }
                records.Add(record);
            }
            return records;
        }

        /// <summary>
        /// Returns the trimmed text of the first direct child with that local name, or an empty
        /// string when the parent or child is missing. The name is placed inside the quoted XPath
        /// literal, so it must be a plain element name.
        /// </summary>
        private static string BusyChildText(XmlNode parent, string localName)
        {
            XmlNode child = parent == null ? null : parent.SelectSingleNode("./*[local-name()='" + localName + "']");
            return child == null ? string.Empty : (child.InnerText ?? string.Empty).Trim();
        }

        /// <summary>
        /// Replaces original unit names with mapped ones. UNIT masters are renamed, unit-valued
        /// elements are replaced on an exact match, and quantity and rate elements have a trailing
        /// unit suffix swapped. At most one mapping is applied per element. When mappings is null
        /// or empty, the input is returned without being parsed.
        /// </summary>
        internal static string ApplyBusyUnitMappings(string xml, Dictionary<string, string> mappings)
        {
            if (mappings == null || mappings.Count == 0) return xml;
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.LoadXml(xml);

            // Rename mapped unit masters.
            foreach (XmlNode unit in doc.SelectNodes("//*[local-name()='UNIT']"))
            {
                string oldUnit = BusyMasterName(unit);
                string newUnit;
                if (!mappings.TryGetValue(oldUnit, out newUnit)) continue;
                // The NAME attribute and the NAME and ORIGINALNAME children are all rewritten, so
                // the master's identity and its displayed names agree after mapping.
                if (unit.Attributes != null && unit.Attributes["NAME"] != null) unit.Attributes["NAME"].Value = newUnit;
                foreach (XmlNode name in unit.SelectNodes("./*[local-name()='NAME' or local-name()='ORIGINALNAME']")) name.InnerText = newUnit;
            }

            // Quantity fields may be either "10 BOX" or "10 / BOX" depending on the data path.
            foreach (XmlNode node in doc.SelectNodes("//*"))
            {
                if (node.NodeType != XmlNodeType.Element) continue;
                string local = node.LocalName.ToUpperInvariant();
                // With the mapping Pcs to Nos, BASEUNITS "pcs" becomes "Nos", BILLEDQTY "10 Pcs"
                // becomes "10 Nos", and RATE "50.00/Pcs" becomes "50.00/Nos". "10 Pcsx" is left
                // alone because the key must follow a space or slash.
                bool exactUnitNode = local == "BASEUNITS" || local == "ADDITIONALUNITS" || local == "GSTREPUOM" || local == "UOM";
                bool amountNode = local == "ACTUALQTY" || local == "BILLEDQTY" || local == "OPENINGBALANCE" ||
                                  local == "CLOSINGBALANCE" || local == "RATE";
                string value = (node.InnerText ?? string.Empty).Trim();
                foreach (KeyValuePair<string, string> pair in mappings)
                {
                    if (exactUnitNode && string.Equals(value, pair.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        node.InnerText = pair.Value;
                        value = pair.Value;
                        break;
                    }
                    if (amountNode && value.EndsWith(" " + pair.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the key's length is cut from the end, so the separating space or
                        // slash stays in place before the new unit.
                        node.InnerText = value.Substring(0, value.Length - pair.Key.Length) + pair.Value;
                        value = node.InnerText;
                        break;
                    }
                    if (amountNode && value.EndsWith("/" + pair.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        node.InnerText = value.Substring(0, value.Length - pair.Key.Length) + pair.Value;
                        value = node.InnerText;
                        break;
                    }
                }
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Only UNIT names are looked up in mappings. A null name is looked up as empty and is
        /// returned as null when it is not mapped.
        /// </summary>
        private static string BusyMappedMasterName(string type, string name, Dictionary<string, string> mappings)
        {
            string mapped;
            return string.Equals(type, "UNIT", StringComparison.OrdinalIgnoreCase) && mappings != null && mappings.TryGetValue(name ?? string.Empty, out mapped)
                ? mapped : name;
        }

        /// <summary>
        /// Treats a reply as a unit error only when it mentions unit, uom, measure or baseunits. It
        /// first takes a quoted name after "unit" or "unit of measure", so "Unit 'Box' does not
        /// exist" yields Box. Otherwise it takes the first BASEUNITS, ADDITIONALUNITS or UOM value
        /// in the record XML, and it returns true only for a non-empty unit.
        /// </summary>
        private static bool TryBusyBadUnit(string message, string xml, out string badUnit)
        {
            badUnit = string.Empty;
            string text = message ?? string.Empty;
            if (text.IndexOf("unit", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("uom", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("measure", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("baseunits", StringComparison.OrdinalIgnoreCase) < 0) return false;
            Match quoted = Regex.Match(text, @"unit(?:\s+of\s+measure)?\s*['""]([^'""]+)['""]", RegexOptions.IgnoreCase);
            if (quoted.Success) badUnit = quoted.Groups[1].Value.Trim();
            if (badUnit.Length == 0)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNode unit = doc.SelectSingleNode("//*[local-name()='BASEUNITS' or local-name()='ADDITIONALUNITS' or local-name()='UOM']");
                if (unit != null) badUnit = (unit.InnerText ?? string.Empty).Trim();
            }
            return badUnit.Length > 0;
        }

        /// <summary>
        /// Pauses the job until a replacement unit is supplied. Under the lock it logs an alert
        /// with status "waiting for correction", sets state needs_input and requiredAction
        /// replace_unit, and clears replacementUnit. After the signal it reads replacementUnit,
        /// marks the alert corrected, clears the request fields, and returns the value, which stays
        /// empty if none was stored.
        /// </summary>
        private static string WaitForBusyUnitReplacement(BusyPostingJob posting, string badUnit, string recordType, string recordName, string message)
        {
            BusyPostingError alert = new BusyPostingError { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), stage = posting.stage, recordType = recordType, recordName = recordName, message = message, status = "waiting for correction" };
            lock (BusyPostingJobLock)
            {
                posting.errorLog.Add(alert);
                posting.requiredAction = "replace_unit";
                posting.badUnit = badUnit;
                posting.replacementUnit = string.Empty;
                posting.state = "needs_input";
                posting.message = "Unit '" + badUnit + "' was rejected for " + recordName + ". Select the correct existing Tally unit; posting will continue from this record.";
            }
            // Blocking happens outside the lock, so the side that sets replacementUnit and raises
            // resumeSignal can take BusyPostingJobLock meanwhile.
            posting.resumeSignal.WaitOne();
            string replacement;
            lock (BusyPostingJobLock)
            {
                replacement = posting.replacementUnit;
                alert.status = "corrected to " + replacement;
                posting.badUnit = string.Empty; posting.replacementUnit = string.Empty; posting.requiredAction = string.Empty;
                posting.state = "running";
                posting.message = "Unit corrected to '" + replacement + "'. Retrying " + recordName + ".";
            }
            return replacement;
        }

        // Always lock before reading or changing shared posting state.
        private static void AddBusyAvailableUnit(BusyPostingJob posting, string unit)
        {
            lock (BusyPostingJobLock)
            {
                // The case-insensitive search keeps out names that differ only in case, and
                // re-sorting after each insert keeps the list in case-insensitive order.
                if (!posting.availableUnits.Exists(value => string.Equals(value, unit, StringComparison.OrdinalIgnoreCase)))
                {
                    posting.availableUnits.Add(unit);
                    posting.availableUnits.Sort(StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Adds a timestamped entry with null fields stored as empty strings and a null status
        /// stored as "skipped". Only a "skipped" or "stopped" status raises posting.errors, and the
        /// test reads the status argument as passed.
        /// </summary>
        private static void AddBusyPostingError(BusyPostingJob posting, string stage, string recordType, string recordName, string message, string status)
        {
            lock (BusyPostingJobLock)
            {
                posting.errorLog.Add(new BusyPostingError
                {
                    time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    stage = stage ?? string.Empty,
                    recordType = recordType ?? string.Empty,
                    recordName = recordName ?? string.Empty,
                    message = message ?? string.Empty,
                    status = status ?? "skipped"
                });
                if (string.Equals(status, "skipped", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "stopped", StringComparison.OrdinalIgnoreCase)) posting.errors++;
            }
        }

        /// <summary>
        /// Matches on display type and name case-insensitively and ignores entries whose status
        /// starts with "corrected". A record whose unit prompt was resolved can therefore still be
        /// logged if it fails later.
        /// </summary>
        private static bool BusyPostingErrorExists(BusyPostingJob posting, string recordType, string recordName)
        {
            lock (BusyPostingJobLock)
            {
                return posting.errorLog.Exists(item => string.Equals(item.recordType, recordType, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.recordName, recordName, StringComparison.OrdinalIgnoreCase) &&
                    !item.status.StartsWith("corrected", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Maps an internal type such as STOCKITEM to its Tally type name, StockItem, from the spec
        /// table. An unknown type passes through unchanged, and null becomes "Master".
        /// </summary>
        private static string BusyMasterDisplayType(string type)
        {
            foreach (string[] spec in BusyMasterSpecs()) if (string.Equals(spec[0], type, StringComparison.OrdinalIgnoreCase)) return spec[1];
            return type ?? "Master";
        }

        /// <summary>
        /// Marks the job running and keeps progress from going back: a report of 50 after 60 leaves
        /// 60, while stage and message always take the new values.
        /// </summary>
        private static void UpdateBusyPosting(BusyPostingJob job, string stage, int progress, string message)
        {
            lock (BusyPostingJobLock)
            {
                job.state = "running";
                job.stage = stage;
                job.progress = Math.Max(job.progress, progress);
                job.message = message;
            }
        }

        /// <summary>
        /// The final state, totals, progress of 100 and UTC completion time are set together in one
        /// locked step.
        /// </summary>
        private static void CompleteBusyPosting(BusyPostingJob job, int created, int altered, int postedVouchers, string message)
        {
            lock (BusyPostingJobLock)
            {
                job.state = "completed";
                job.stage = "completed";
                job.progress = 100;
                job.created = created;
                job.altered = altered;
                job.postedVouchers = postedVouchers;
                job.message = message;
                job.completedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Each row holds the internal type, the Tally type name used in list requests and error
        /// display, and the plural label for progress text. Row order sets the order in which types
        /// are checked and refreshed, and each call builds a new array.
        /// </summary>
        private static string[][] BusyMasterSpecs()
        {
            return new[]
            {
                new[] {"CURRENCY", "Currency", "Currencies"},
                new[] {"UNIT", "Unit", "Units"},
                new[] {"STOCKCATEGORY", "StockCategory", "Stock Categories"},
                new[] {"COSTCATEGORY", "CostCategory", "Cost Categories"},
                new[] {"GROUP", "Group", "Groups"},
                new[] {"STOCKGROUP", "StockGroup", "Stock Groups"},
                new[] {"COSTCENTRE", "CostCentre", "Cost Centres"},
                new[] {"GODOWN", "Godown", "Godowns"},
                new[] {"VOUCHERTYPE", "VoucherType", "Voucher Types"},
                new[] {"LEDGER", "Ledger", "Ledgers"},
                new[] {"STOCKITEM", "StockItem", "Stock Items"}
            };
        }

        /// <summary>
        /// Lists existing names only for the types present in masterXml, in spec order, and moves
        /// progress from 14 to 44 across them; three types give 24, 34 and 44. A type absent from
        /// the upload gets no entry, which code in this file treats as no names. A listing failure
        /// reaches the caller.
        /// </summary>
        private static Dictionary<string, HashSet<string>> ReadBusyExistingMasters(string company, int port, BusyPostingJob posting, string masterXml)
        {
            Dictionary<string, HashSet<string>> existing = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            string[][] specs = BusyMasterSpecs();
            HashSet<string> requiredTypes = BusyRequiredMasterTypes(masterXml);
            List<string[]> requiredSpecs = new List<string[]>();
            foreach (string[] spec in specs)
            {
                // Inspect only the master types this upload contains.
                if (requiredTypes.Contains(spec[0])) requiredSpecs.Add(spec);
            }

            for (int si = 0; si < requiredSpecs.Count; si++)
            {
                string[] spec = requiredSpecs[si];
                UpdateBusyPosting(posting, "checking_masters", 14 + (int)Math.Round((si + 1) * 30.0 / Math.Max(1, requiredSpecs.Count)),
                    "Checking existing " + spec[2] + " (" + (si + 1).ToString(CultureInfo.InvariantCulture) + " of " + requiredSpecs.Count.ToString(CultureInfo.InvariantCulture) + ").");
                string listResponse = TallyClient.Send(TallyXml.BusyMasterListRequest(company, spec[1], "JalnolixBusy" + spec[0]), port, 2 * 60 * 1000);
                existing[spec[0]] = new HashSet<string>(TallyXml.ParseNames(listResponse, spec[0]), StringComparer.OrdinalIgnoreCase);
            }
            return existing;
        }

        /// <summary>
        /// Collects the upper-cased element name of each message's master node, skipping messages
        /// for which BusyDirectMasterNode returns null. The set compares case-insensitively against
        /// the first column of BusyMasterSpecs.
        /// </summary>
        private static HashSet<string> BusyRequiredMasterTypes(string masterXml)
        {
            HashSet<string> required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(masterXml);
            foreach (XmlNode message in doc.SelectNodes("//*[local-name()='TALLYMESSAGE']"))
            {
                XmlNode node = BusyDirectMasterNode(message);
                if (node != null) required.Add(node.LocalName.ToUpperInvariant());
            }
            return required;
        }
    }
}
