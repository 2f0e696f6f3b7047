/*
 * Prepares converted accounting XML for import into the server reached through TallyClient, and
 * checks what that server reports back. For masters, BuildBusyMissingMasterPlan compares the XML
 * against caller-supplied name sets per master type, drops the masters already known, orders the
 * rest parent-first and cuts them into per-type batches. VerifyBusyMasterBatch and
 * VerifyBusyMissingMasters then re-read names from the server and merge them into that same shared
 * dictionary, which ValidateBusyVoucherMasterReferences later checks voucher references against.
 * For vouchers, PrepareBusyVoucherXmlForTally drops vouchers already posted or empty and reshapes
 * invoices. Smaller helpers find output files, retarget the company, sign postings, count messages
 * and write raw HTTP responses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Returns a plan holding the counts, one XML with every missing master, and size-limited
        /// batches per type. Every TALLYMESSAGE is removed from the parsed document except those
        /// whose master has a blank name, so the document ends as a skeleton that
        /// BusyMasterImportXml refills. The caller's existing dictionary is changed in place: a
        /// missing type gets a new set, and each missing name is added to its set.
        /// </summary>
        private static BusyMasterPlan BuildBusyMissingMasterPlan(string masterXml, string company, Dictionary<string, HashSet<string>> existing)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.LoadXml(masterXml);
            foreach (XmlNode current in document.SelectNodes("//*[local-name()='SVCURRENTCOMPANY']"))
            {
                current.InnerText = company;
            }
            BusyMasterPlan plan = new BusyMasterPlan();
            List<XmlNode> messagesToInspect = new List<XmlNode>();
            // The messages are collected into a list first because the loop below removes nodes
            // from the document while walking them.
            foreach (XmlNode message in document.SelectNodes("//*[local-name()='TALLYMESSAGE']")) messagesToInspect.Add(message);
            List<BusyMasterXmlMessage> missingMessages = new List<BusyMasterXmlMessage>();
            int sourceOrder = 0;
            foreach (XmlNode message in messagesToInspect)
            {
                XmlNode master = BusyDirectMasterNode(message);
                // A message with no recognised master element is removed and left out of every
                // count.
                if (master == null) { if (message.ParentNode != null) message.ParentNode.RemoveChild(message); continue; }
                string type = master.LocalName.ToUpperInvariant();
                string name = BusyMasterName(master);
                // A master with a blank name is skipped but stays in the document, so it is
                // carried into every XML later built from that document.
                if (name.Length == 0) continue;
                sourceOrder++;
                plan.sourceTotal++;
                // A type with no set yet gets an empty case-insensitive set, stored back into the
                // caller's dictionary.
                if (!existing.TryGetValue(type, out HashSet<string> names))
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    existing[type] = names;
                }
                // A name that is already known, including one seen earlier in this same XML,
                // counts as existing, so each master reaches the plan at most once.
                if (names.Contains(name))
                {
                    plan.existingTotal++;
                    if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
                    continue;
                }
                // The name is recorded before the server confirms it, so a second message with the
                // same name is treated as existing.
                names.Add(name);
                plan.missingTotal++;
                plan.missing.Add(new BusyMasterIdentity { type = type, name = name });
                int currentMissing;
                plan.missingByType.TryGetValue(type, out currentMissing);
                plan.missingByType[type] = currentMissing + 1;
                // The parent is kept for ordering, and sourceOrder keeps the position the master
                // had among the named masters.
                missingMessages.Add(new BusyMasterXmlMessage { type = type, name = name, parent = BusyMasterParent(master), xml = message.OuterXml, sourceOrder = sourceOrder });
                if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
            }
            List<BusyMasterXmlMessage> ordered = OrderBusyMasterMessages(missingMessages);
            // The combined XML stays empty when nothing is missing, instead of being a skeleton
            // with no messages.
            plan.xml = plan.missingTotal == 0 ? string.Empty : BusyMasterImportXml(document, ordered);
            // Batches follow the type order of BusyMasterSpecs. spec[0] is matched against the
            // master type, spec[1] is passed on as the server-side type, and spec[2] is a display
            // label. Missing masters of a type not listed there get no batch.
            foreach (string[] spec in BusyMasterSpecs())
            {
                List<BusyMasterXmlMessage> typedMessages = new List<BusyMasterXmlMessage>();
                foreach (BusyMasterXmlMessage message in ordered) if (string.Equals(message.type, spec[0], StringComparison.OrdinalIgnoreCase)) typedMessages.Add(message);
                if (typedMessages.Count == 0) continue;
                int index = 0;
                while (index < typedMessages.Count)
                {
                    List<BusyMasterXmlMessage> batchMessages = new List<BusyMasterXmlMessage>();
                    int size = 0;
                    while (index < typedMessages.Count)
                    {
                        BusyMasterXmlMessage message = typedMessages[index];
                        // The size check only applies once a batch holds at least one message, so
                        // a single message longer than 250000 characters still forms its own
                        // batch. With messages of 100000 characters each, two fit (200000) and the
                        // third would make 300000, so it starts the next batch.
                        if (batchMessages.Count > 0 && size + message.xml.Length > 250000) break;
                        batchMessages.Add(message);
                        size += message.xml.Length;
                        index++;
                        // The count cap is checked after the add, so a batch never holds more than
                        // 250 messages.
                        if (batchMessages.Count >= 250) break;
                    }
                    // Each batch gets its own copy of the skeleton, filled with only its messages
                    // in parent-first order.
                    BusyMasterBatch batch = new BusyMasterBatch { type = spec[0], tallyType = spec[1], label = spec[2], count = batchMessages.Count, xml = BusyMasterImportXml(document, batchMessages) };
                    foreach (BusyMasterXmlMessage message in batchMessages) batch.missing.Add(new BusyMasterIdentity { type = message.type, name = message.name });
                    plan.batches.Add(batch);
                }
            }
            return plan;
        }

        /// <summary>
        /// Returns the first element child whose upper-cased local name is one of the eleven master
        /// types. Any other element type makes the message count as having no master.
        /// </summary>
        private static XmlNode BusyDirectMasterNode(XmlNode message)
        {
            foreach (XmlNode child in message.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                string type = child.LocalName.ToUpperInvariant();
                if (type == "CURRENCY" || type == "UNIT" || type == "STOCKCATEGORY" || type == "COSTCATEGORY" || type == "GROUP" || type == "STOCKGROUP" || type == "COSTCENTRE" || type == "GODOWN" || type == "VOUCHERTYPE" || type == "LEDGER" || type == "STOCKITEM") return child;
            }
            return null;
        }

        /// <summary>
        /// Uses the NAME attribute when it is present and not blank, otherwise falls back to a NAME
        /// child element. The result is trimmed, and it is empty when neither holds text.
        /// </summary>
        private static string BusyMasterName(XmlNode master)
        {
            string name = master.Attributes != null && master.Attributes["NAME"] != null ? master.Attributes["NAME"].Value : string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                XmlNode child = master.SelectSingleNode("./*[local-name()='NAME']");
                if (child != null) name = child.InnerText;
            }
            return (name ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the trimmed text of the direct PARENT child, or an empty string if there is
        /// none.
        /// </summary>
        private static string BusyMasterParent(XmlNode master)
        {
            XmlNode parentNode = master.SelectSingleNode("./*[local-name()='PARENT']");
            return parentNode == null ? string.Empty : (parentNode.InnerText ?? string.Empty).Trim();
        }

        /// <summary>
        /// Orders messages by type in BusyMasterSpecs order and, within a type, so that a parent
        /// missing from that same type comes before its children. For example, ledger A with parent
        /// B and ledger B with no parent come out as B, then A. Messages whose type is not in the
        /// specs are dropped from the result.
        /// </summary>
        private static List<BusyMasterXmlMessage> OrderBusyMasterMessages(List<BusyMasterXmlMessage> messages)
        {
            List<BusyMasterXmlMessage> ordered = new List<BusyMasterXmlMessage>();
            foreach (string[] spec in BusyMasterSpecs())
            {
                List<BusyMasterXmlMessage> remaining = new List<BusyMasterXmlMessage>();
                foreach (BusyMasterXmlMessage message in messages) if (string.Equals(message.type, spec[0], StringComparison.OrdinalIgnoreCase)) remaining.Add(message);
                HashSet<string> typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BusyMasterXmlMessage message in remaining) typeNames.Add(message.name);
                HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (remaining.Count > 0)
                {
                    bool progressed = false;
                    for (int index = 0; index < remaining.Count; index++)
                    {
                        BusyMasterXmlMessage message = remaining[index];
                        // A message is placed once its parent is blank, is not among this type's
                        // missing names (so it is an existing master or another type), has already
                        // been placed, or is the message itself.
                        bool ready = message.parent.Length == 0 || !typeNames.Contains(message.parent) || added.Contains(message.parent) || string.Equals(message.parent, message.name, StringComparison.OrdinalIgnoreCase);
                        if (!ready) continue;
                        ordered.Add(message);
                        added.Add(message.name);
                        remaining.RemoveAt(index);
                        // Stepping back after RemoveAt keeps the next message from being skipped
                        // in the same pass.
                        index--;
                        progressed = true;
                    }
                    // A pass that places nothing means a parent cycle or an unresolved chain, so
                    // the rest are appended in their current order rather than looping forever.
                    if (!progressed)
                    {
                        foreach (BusyMasterXmlMessage message in remaining) ordered.Add(message);
                        remaining.Clear();
                    }
                }
            }
            return ordered;
        }

        /// <summary>
        /// Re-parses the skeleton's text so the source document is never changed, then appends each
        /// message, in list order, under the first REQUESTDATA element. Each message string is
        /// parsed on its own and imported into the copy.
        /// </summary>
        private static string BusyMasterImportXml(XmlDocument skeleton, List<BusyMasterXmlMessage> messages)
        {
            XmlDocument copy = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
            copy.LoadXml(skeleton.OuterXml);
            XmlNode requestData = copy.SelectSingleNode("//*[local-name()='REQUESTDATA']");
            // Without REQUESTDATA there is nowhere to put the messages, so this throws instead of
            // returning XML that would import nothing.
            if (requestData == null) throw new InvalidDataException("Tally master REQUESTDATA was not found.");
            foreach (BusyMasterXmlMessage message in messages)
            {
                XmlDocument itemDocument = new XmlDocument { XmlResolver = null };
                itemDocument.LoadXml(message.xml);
                requestData.AppendChild(copy.ImportNode(itemDocument.DocumentElement, true));
            }
            return copy.OuterXml;
        }

        /// <summary>
        /// Builds text such as "3 ledgers, 2 stock items" from missingByType, in spec order and
        /// using each spec's label lower-cased; it returns "none" when no type has a positive
        /// count.
        /// </summary>
        private static string BusyMissingMasterSummary(BusyMasterPlan plan)
        {
            List<string> categories = new List<string>();
            foreach (string[] spec in BusyMasterSpecs())
            {
                int count;
                if (plan.missingByType.TryGetValue(spec[0], out count) && count > 0) categories.Add(count.ToString(CultureInfo.InvariantCulture) + " " + spec[2].ToLowerInvariant());
            }
            return categories.Count == 0 ? "none" : string.Join(", ", categories.ToArray());
        }

        /// <summary>
        /// Does nothing when nothing is missing. Otherwise it fetches the current name list for
        /// each type that had missing masters, merges those names into existing, and then requires
        /// every planned missing identity to be present in existing.
        /// </summary>
        private static void VerifyBusyMissingMasters(string company, int port, BusyMasterPlan plan, Dictionary<string, HashSet<string>> existing)
        {
            if (plan.missingTotal == 0) return;
            foreach (string[] spec in BusyMasterSpecs())
            {
                int count;
                if (!plan.missingByType.TryGetValue(spec[0], out count) || count == 0) continue;
                string refreshed = TallyClient.Send(TallyXml.BusyMasterListRequest(company, spec[1], "JalnolixBusyVerify" + spec[0]), port, 120000);
                MergeBusyConfirmedMasterNames(existing, spec[0], TallyXml.ParseNames(refreshed, spec[0]));
            }
            List<string> unresolved = new List<string>();
            foreach (BusyMasterIdentity item in plan.missing)
            {
                HashSet<string> names;
                if (!existing.TryGetValue(item.type, out names) || !names.Contains(item.name)) unresolved.Add(item.type + ": " + item.name);
            }
            // The message gives the full count of unresolved masters but lists at most the first
            // ten.
            if (unresolved.Count > 0) throw new InvalidOperationException("Tally did not confirm " + unresolved.Count.ToString(CultureInfo.InvariantCulture) + " required master(s): " + string.Join(", ", unresolved.GetRange(0, Math.Min(10, unresolved.Count)).ToArray()) + ".");
        }

        /// <summary>
        /// Fetches the batch type's name list and merges it into existing. Unlike
        /// VerifyBusyMissingMasters, the batch is judged only against this fresh list, so a name
        /// held in existing but not returned by the server still fails.
        /// </summary>
        private static void VerifyBusyMasterBatch(string company, int port, BusyMasterBatch batch, Dictionary<string, HashSet<string>> existing)
        {
            string refreshed = TallyClient.Send(TallyXml.BusyMasterListRequest(company, batch.tallyType, "JalnolixBusyBatchVerify" + batch.type), port, 120000);
            HashSet<string> confirmed = new HashSet<string>(TallyXml.ParseNames(refreshed, batch.type), StringComparer.OrdinalIgnoreCase);
            MergeBusyConfirmedMasterNames(existing, batch.type, confirmed);
            List<string> unresolved = new List<string>();
            foreach (BusyMasterIdentity item in batch.missing) if (!confirmed.Contains(item.name)) unresolved.Add(item.name);
            if (unresolved.Count > 0) throw new InvalidOperationException("Tally did not confirm " + unresolved.Count.ToString(CultureInfo.InvariantCulture) + " " + batch.label.ToLowerInvariant() + ": " + string.Join(", ", unresolved.GetRange(0, Math.Min(10, unresolved.Count)).ToArray()) + ".");
        }

        /// <summary>
        /// Scans every element in the voucher for the five reference tags, matched
        /// case-insensitively, and maps each to the master type whose set in existing must hold its
        /// trimmed text. Blank references are ignored.
        /// </summary>
        private static void ValidateBusyVoucherMasterReferences(string voucherXml, Dictionary<string, HashSet<string>> existing)
        {
            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.LoadXml(voucherXml);
            Dictionary<string, string> references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "LEDGERNAME", "LEDGER" },
                { "PARTYLEDGERNAME", "LEDGER" },
                { "STOCKITEMNAME", "STOCKITEM" },
                { "GODOWNNAME", "GODOWN" },
                { "DESTINATIONGODOWNNAME", "GODOWN" }
            };
            // The set collects text such as "LEDGER: name", so the same missing reference repeated
            // across vouchers is reported once.
            HashSet<string> missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode node in document.SelectNodes("//*"))
            {
                string type;
                if (!references.TryGetValue(node.LocalName, out type)) continue;
                string name = (node.InnerText ?? string.Empty).Trim();
                if (name.Length == 0) continue;
                HashSet<string> names;
                if (!existing.TryGetValue(type, out names) || !names.Contains(name)) missing.Add(type + ": " + name);
            }
            if (missing.Count > 0)
            {
                List<string> values = new List<string>(missing);
                throw new InvalidOperationException("Voucher posting stopped because " + values.Count.ToString(CultureInfo.InvariantCulture) + " required master reference(s) are still unavailable in Tally: " + string.Join(", ", values.GetRange(0, Math.Min(10, values.Count)).ToArray()) + ".");
            }
        }

        /// <summary>
        /// Asks the server for the voucher references already stored for the given year, for use as
        /// the already-posted set of PrepareBusyVoucherXmlForTally.
        /// </summary>
        private static HashSet<string> ReadBusyExistingVoucherReferences(string company, int port, int year)
        {
            string source = TallyClient.Send(TallyXml.BusyVoucherReferenceRequest(company, year), port, 120000);
            return TallyXml.ParseBusyVoucherReferences(source);
        }

        /// <summary>
        /// Retargets the company, then walks each message that has a direct VOUCHER child, removing
        /// vouchers already posted and vouchers with no entry rows and counting each kind in its
        /// out value. A null reference set turns the already-posted check off. Messages without a
        /// VOUCHER child are left as they are.
        /// </summary>
        private static string PrepareBusyVoucherXmlForTally(string voucherXml, string company, HashSet<string> existingReferences, out int alreadyPosted, out int skippedEmpty)
        {
            alreadyPosted = 0;
            skippedEmpty = 0;
            XmlDocument document = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
            document.LoadXml(voucherXml);
            foreach (XmlNode companyNode in document.SelectNodes("//*[local-name()='SVCURRENTCOMPANY']")) companyNode.InnerText = company;
            List<XmlNode> messages = new List<XmlNode>();
            foreach (XmlNode node in document.SelectNodes("//*[local-name()='TALLYMESSAGE']")) messages.Add(node);
            foreach (XmlNode message in messages)
            {
                XmlNode voucher = message.SelectSingleNode("./*[local-name()='VOUCHER']");
                if (voucher == null) continue;
                XmlNode referenceNode = voucher.SelectSingleNode("./*[local-name()='REFERENCE']");
                string reference = referenceNode == null ? string.Empty : (referenceNode.InnerText ?? string.Empty).Trim();
                string legacyReference = BusyLegacyVoucherReference(reference);
                // A voucher counts as posted when its trimmed REFERENCE, or the shorter form from
                // BusyLegacyVoucherReference, is already in the set. The check runs before any
                // reshaping, so a posted voucher is never also counted as empty.
                if (existingReferences != null && (existingReferences.Contains(reference) || (legacyReference.Length > 0 && existingReferences.Contains(legacyReference))))
                {
                    if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
                    alreadyPosted++;
                    continue;
                }
                // Quantity signs are normalised only for vouchers that are going to be sent.
                NormalizeBusySalesInventoryQuantities(voucher);
                XmlNode isInvoiceNode = voucher.SelectSingleNode("./*[local-name()='ISINVOICE']");
                XmlNode persistedViewNode = voucher.SelectSingleNode("./*[local-name()='PERSISTEDVIEW']");
                bool isInvoice = isInvoiceNode != null && string.Equals((isInvoiceNode.InnerText ?? string.Empty).Trim(), "Yes", StringComparison.OrdinalIgnoreCase);
                if (isInvoice)
                {
                    // VCHENTRYMODE is added only when missing, placed right after PERSISTEDVIEW if
                    // there is one, otherwise as the first child.
                    if (voucher.SelectSingleNode("./*[local-name()='VCHENTRYMODE']") == null)
                    {
                        XmlElement entryMode = document.CreateElement("VCHENTRYMODE");
                        entryMode.InnerText = "Item Invoice";
                        if (persistedViewNode == null) voucher.PrependChild(entryMode);
                        else voucher.InsertAfter(entryMode, persistedViewNode);
                    }
                    List<XmlNode> ledgerEntries = new List<XmlNode>();
                    foreach (XmlNode node in voucher.SelectNodes("./*[local-name()='ALLLEDGERENTRIES.LIST']")) ledgerEntries.Add(node);
                    // For invoices, ledger rows are renamed from ALLLEDGERENTRIES.LIST to
                    // LEDGERENTRIES.LIST; their content and position stay the same.
                    foreach (XmlNode node in ledgerEntries) RenameBusyVoucherElement(document, node, "LEDGERENTRIES.LIST");
                }
                bool hasInventoryRows = voucher.SelectSingleNode("./*[local-name()='ALLINVENTORYENTRIES.LIST']") != null;
                bool hasAccountingRows = voucher.SelectSingleNode("./*[local-name()='LEDGERENTRIES.LIST']") != null || voucher.SelectSingleNode("./*[local-name()='ALLLEDGERENTRIES.LIST']") != null;
                // Both row names are accepted as accounting rows because invoices have just been
                // renamed while other vouchers keep the ALL form.
                if (!hasInventoryRows && !hasAccountingRows)
                {
                    if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
                    skippedEmpty++;
                }
            }
            return document.OuterXml;
        }

        /// <summary>
        /// Only acts on a voucher whose VOUCHERTYPENAME is Sales and only on its inventory entries
        /// whose ISDEEMEDPOSITIVE is No. In those entries the ACTUALQTY and BILLEDQTY values, both
        /// direct and inside BATCHALLOCATIONS.LIST, have a leading minus removed.
        /// </summary>
        internal static void NormalizeBusySalesInventoryQuantities(XmlNode voucher)
        {
            if (voucher == null || !string.Equals(BusyChildText(voucher, "VOUCHERTYPENAME"), "Sales", StringComparison.OrdinalIgnoreCase)) return;
            foreach (XmlNode item in voucher.SelectNodes("./*[local-name()='ALLINVENTORYENTRIES.LIST']"))
            {
                if (!string.Equals(BusyChildText(item, "ISDEEMEDPOSITIVE"), "No", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (XmlNode quantity in item.SelectNodes("./*[local-name()='ACTUALQTY' or local-name()='BILLEDQTY'] | ./*[local-name()='BATCHALLOCATIONS.LIST']/*[local-name()='ACTUALQTY' or local-name()='BILLEDQTY']"))
                {
                    string value = (quantity.InnerText ?? string.Empty).Trim();
                    // The minus is stripped only when a digit follows it, with optional spaces
                    // between. "- 5 Nos" becomes "5 Nos", while "-abc" or "5" stays as it is.
                    if (Regex.IsMatch(value, @"^-\s*\d")) quantity.InnerText = Regex.Replace(value, @"^-\s*", string.Empty);
                }
            }
        }

        /// <summary>
        /// Builds an element with the new name, copies the attributes by name and deep clones of
        /// the children, and swaps it in at the same position. A node without a parent is left
        /// alone.
        /// </summary>
        private static void RenameBusyVoucherElement(XmlDocument document, XmlNode source, string newName)
        {
            if (source == null || source.ParentNode == null) return;
            XmlElement replacement = document.CreateElement(newName);
            if (source.Attributes != null) foreach (XmlAttribute attribute in source.Attributes) replacement.SetAttribute(attribute.Name, attribute.Value);
            foreach (XmlNode child in source.ChildNodes) replacement.AppendChild(child.CloneNode(true));
            source.ParentNode.ReplaceChild(replacement, source);
        }

        /// <summary>
        /// Turns a reference made of BUSY, four digits, VchCode and a number into "BUSY VchCode"
        /// plus that number, dropping the four-digit part. Any other text gives an empty string.
        /// </summary>
        private static string BusyLegacyVoucherReference(string reference)
        {
            Match match = Regex.Match(reference ?? string.Empty, @"^BUSY\s+\d{4}\s+VchCode\s+(\d+)$", RegexOptions.IgnoreCase);
            return match.Success ? "BUSY VchCode " + match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Needs a completed job. The trimmed, lower-cased kind picks the fixed masters file or the
        /// voucher file for a year. A null input or any other kind throws, and so does a path that
        /// does not exist on disk.
        /// </summary>
        private static string ResolveBusyOutputFile(BusyConversionJob job, BusyFileRequest input)
        {
            if (job.state != "completed") throw new InvalidDataException("BUSY conversion is not complete.");
            string kind = (input == null ? "" : input.kind ?? "").Trim().ToLowerInvariant();
            string path;
            if (kind == "masters") path = Path.Combine(job.outputFolder, "01_Masters.xml");
            else if (kind == "transactions")
            {
                // The year range is inclusive. For example, 2100 resolves to 02_Vouchers_2100.xml
                // in the output folder.
                if (input.year < 2000 || input.year > 2200) throw new InvalidDataException("Select a valid BUSY financial year.");
                path = Path.Combine(job.outputFolder, "02_Vouchers_" + input.year.ToString(CultureInfo.InvariantCulture) + ".xml");
            }
            else throw new InvalidDataException("Select Masters or Transactions.");
            if (!File.Exists(path)) throw new FileNotFoundException("Converted BUSY XML file was not found.");
            return path;
        }

        /// <summary>
        /// Replaces the text of every SVCURRENTCOMPANY element. Whitespace is preserved, so the
        /// rest of the XML keeps its layout.
        /// </summary>
        private static string RetargetBusyXml(string xml, string company)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.LoadXml(xml);
            foreach (XmlNode node in document.SelectNodes("//*[local-name()='SVCURRENTCOMPANY']")) node.InnerText = company;
            return document.OuterXml;
        }

        /// <summary>
        /// Hashes the file's bytes with SHA-256, joins a fixed prefix, the company and that hash as
        /// upper-case hex with "|", and hashes the UTF-8 bytes of that text again. The result is 64
        /// upper-case hex characters that change if the prefix, the company or any byte of the file
        /// changes.
        /// </summary>
        private static string BusyPostingSignature(string company, string file)
        {
            byte[] fileHash;
            using (SHA256 sha = SHA256.Create())
            {
                using (FileStream input = File.OpenRead(file)) fileHash = sha.ComputeHash(input);
            }
            string material = "busy-to-tally-1.0|" + company + "|" + BitConverter.ToString(fileHash).Replace("-", "");
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "");
        }

        /// <summary>
        /// For kind "voucher" it counts VOUCHER elements at any depth. Any other kind counts
        /// elements at any depth named after one of the same eleven master types. The XPath union
        /// returns each node once, and these names match case-sensitively.
        /// </summary>
        private static int CountBusyMessages(string xml, string kind)
        {
            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.LoadXml(xml);
            if (kind == "voucher") return document.SelectNodes("//*[local-name()='VOUCHER']").Count;
            return document.SelectNodes("//*[local-name()='CURRENCY']|//*[local-name()='UNIT']|//*[local-name()='STOCKCATEGORY']|//*[local-name()='COSTCATEGORY']|//*[local-name()='GROUP']|//*[local-name()='STOCKGROUP']|//*[local-name()='COSTCENTRE']|//*[local-name()='GODOWN']|//*[local-name()='VOUCHERTYPE']|//*[local-name()='LEDGER']|//*[local-name()='STOCKITEM']").Count;
        }
        /// <summary>
        /// Serialises the value with _json and sends it as UTF-8 JSON with no download disposition.
        /// </summary>
        private void WriteJson(Stream stream, int status, object value)
        {
            WriteResponse(stream, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(_json.Serialize(value)), null);
        }
        private static void WriteResponse(Stream stream, int status, string contentType, byte[] body, string disposition)
        {
            // Only the listed codes get their standard reason phrase; any other code, such as 500,
            // is sent as "Error".
            string reason = status == 200 ? "OK" : status == 202 ? "Accepted" : status == 204 ? "No Content" : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : status == 409 ? "Conflict" : status == 422 ? "Unprocessable Entity" : status == 503 ? "Service Unavailable" : "Error";
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n");
            // CORS echoes _responseOrigin when it is set and otherwise falls back to
            // HostedPortalOrigin. Vary: Origin marks that the header depends on the request.
            sb.Append("Access-Control-Allow-Origin: ").Append(string.IsNullOrWhiteSpace(_responseOrigin) ? HostedPortalOrigin : _responseOrigin).Append("\r\n");
            sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
            sb.Append("Access-Control-Allow-Private-Network: true\r\n");
            sb.Append("Vary: Origin\r\n");
            sb.Append("Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; connect-src 'self'\r\n");
            if (!string.IsNullOrWhiteSpace(disposition)) sb.Append("Content-Disposition: ").Append(disposition).Append("\r\n");
            // Every response closes the connection, so Content-Length only has to describe this
            // one body.
            sb.Append("Connection: close\r\n\r\n");
            // The header block is encoded as ASCII, so any non-ASCII character in the content type
            // or disposition is replaced with '?'.
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
        private static string CleanError(Exception ex)
        {
            // Connection failures of either exception type are replaced by one fixed setup hint;
            // every other error passes its own message through.
            if (ex is WebException || ex is SocketException) return "Could not connect to TallyPrime XML on this PC at the selected port. Open TallyPrime, load the company, and enable the HTTP/XML port (normally 9000). ODBC is not required.";
            return ex.Message;
        }

        /// <summary>
        /// Returns null for null input. Otherwise it reads every field under GstBulkJobLock, so the
        /// copy is consistent with code that changes the job under the same lock, and it gives the
        /// copy its own failures list, which is empty when the source has none.
        /// </summary>
        private static GstFilingStatusBulkJob CopyGstBulkJob(GstFilingStatusBulkJob source)
        {
            if (source == null) return null;
            lock (GstBulkJobLock)
            {
                return new GstFilingStatusBulkJob { id = source.id, company = source.company, partyType = source.partyType, tallyPort = source.tallyPort, state = source.state, total = source.total, processed = source.processed, updated = source.updated, cached = source.cached, failed = source.failed, currentParty = source.currentParty, message = source.message, startedAt = source.startedAt, completedAt = source.completedAt, failures = source.failures == null ? new List<string>() : new List<string>(source.failures) };
            }
        }

    }
}
