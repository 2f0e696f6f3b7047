/*
 * Copies vouchers from a source Tally company into a target company, and posts bank statement rows
 * as vouchers. Group and voucher-type collections become parent maps, and each voucher type is
 * resolved to its predefined nature. Mappings pair each source voucher type with a target type and
 * ledger mappings. Preview rows come from ParseIntercompanyVouchers or ParseBankTransferVouchers,
 * and BuildTransferVoucherImport turns the selected rows back into vouchers: ledgers are renamed
 * and sides flipped for opposite natures. Rows are matched to vouchers by MasterId, so import
 * needs the same source response as the preview. Names are compared trimmed and case-insensitively
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    // Intercompany and bank transfer, bank posting.
    internal static partial class TallyXml
    {
        private static readonly string[] BankGroups = { "Bank Accounts", "Bank OD A/c" };

        // Voucher natures whose entries change sides between the two companies (a sale is the other's purchase).
        private static readonly string[][] OppositeNatures = { new[] { "Sales", "Purchase" }, new[] { "Payment", "Receipt" }, new[] { "Credit Note", "Debit Note" } };

        public static string TransferGroupCollectionRequest(string company)
        {
            // The parent map built from these groups decides which ledgers sit under a bank group.
            return CollectionRequest("JalnolixFifoGroups", company, "<TYPE>Group</TYPE><FETCH>Name, Parent</FETCH>", string.Empty);
        }

        // Ledgers under Bank Accounts or Bank OD A/c, directly or through sub-groups.
        public static List<AutoLedgerMaster> FilterBankLedgers(List<AutoLedgerMaster> ledgers, List<IntercompanyGroupMaster> groups)
        {
            Dictionary<string, string> parents = TransferParents(groups);
            // A ledger is kept when its group chain reaches a bank group; a ledger under "Branch
            // Banks", itself under "Bank Accounts", is kept.
            return ledgers.FindAll(delegate(AutoLedgerMaster ledger) { return BankGroupOf(ledger.parent, parents).Length > 0; });
        }

        public static string IntercompanyVoucherTypeRequest(string company, string collectionName)
        {
            return CollectionRequest(collectionName, company, "<TYPE>VoucherType</TYPE><FETCH>Name, Parent</FETCH>", string.Empty);
        }

        // A voucher type's nature is the predefined type its PARENT chain ends in (Payment is its own parent).
        public static List<IntercompanyVoucherType> ParseIntercompanyVoucherTypes(string response)
        {
            // Voucher types are name/parent pairs like groups, so the group parser reads them from
            // VOUCHERTYPE elements.
            List<IntercompanyGroupMaster> masters = ParseIntercompanyGroups(response, "VOUCHERTYPE");
            Dictionary<string, string> parents = TransferParents(masters);
            List<IntercompanyVoucherType> types = new List<IntercompanyVoucherType>();
            foreach (IntercompanyGroupMaster master in masters)
            {
                string nature = master.name, parent;
                // Climbs parents until a type has no entry, an empty parent, or itself as parent;
                // 20 steps cap the walk on cycles. "Sales GST" → "Sales" (its own parent) gives
                // nature "Sales".
                for (int depth = 0; depth < 20 && parents.TryGetValue(nature, out parent) && parent.Length > 0 && !string.Equals(parent, nature, StringComparison.OrdinalIgnoreCase); depth++) nature = parent;
                types.Add(new IntercompanyVoucherType { name = master.name, parent = master.parent, nature = nature });
            }
            return types;
        }

        // One mapping for each source voucher type used by a selected bank ledger's vouchers: the target type of that
        // name, else the target's type of the same nature; the bank ledger mappings go with it.
        public static List<IntercompanyVoucherMapping> BuildBankTransferVoucherMappings(string sourceXml, List<IntercompanyVoucherType> sourceTypes, List<IntercompanyVoucherType> targetTypes, HashSet<string> selectedBankLedgers, List<IntercompanyLedgerMapping> ledgerMappings)
        {
            List<IntercompanyVoucherMapping> mappings = new List<IntercompanyVoucherMapping>();
            foreach (XmlElement voucher in TransferVouchers(sourceXml))
            {
                string typeName = ChildText(voucher, "VOUCHERTYPENAME");
                // Only the first voucher of each type adds a mapping. A type is mapped only if one
                // of its vouchers has an entry for a selected bank ledger, matched with the set's
                // own comparer.
                if (TransferMapping(mappings, typeName) != null || !TransferEntries(voucher).Exists(delegate(KeyValuePair<string, decimal> entry) { return selectedBankLedgers.Contains(entry.Key); })) continue;
                IntercompanyVoucherType source = sourceTypes.Find(delegate(IntercompanyVoucherType item) { return SameTransferName(item.name, typeName); });
                // An unknown source type is treated as being its own nature.
                string nature = source == null ? typeName : source.nature;
                // A target type of the same name is preferred; otherwise the first target type of
                // the same nature.
                IntercompanyVoucherType target = targetTypes.Find(delegate(IntercompanyVoucherType item) { return SameTransferName(item.name, typeName); }) ??
                    targetTypes.Find(delegate(IntercompanyVoucherType item) { return SameTransferName(item.nature, nature); });
                // One unmatched type aborts the whole mapping build.
                if (target == null) throw new InvalidDataException("The target company has no " + nature + " voucher type for the source voucher type '" + typeName + "'.");
                // Every mapping shares the same ledgerMappings list.
                mappings.Add(new IntercompanyVoucherMapping { sourceVoucherType = typeName, targetVoucherType = target.name, sourceNature = nature, targetNature = target.nature, ledgerMappings = ledgerMappings });
            }
            return mappings;
        }

        public static void ValidateIntercompanyPeriod(string fromDate, string toDate)
        {
            // Equal dates pass; only a From date later than the To date is rejected.
            if (PeriodDate(fromDate, "From") > PeriodDate(toDate, "To")) throw new InvalidDataException("From date cannot be after To date.");
        }

        public static string TransferVoucherRequest(string company, string fromDate, string toDate)
        {
            // MasterId is fetched because import finds vouchers by it; the period dates are
            // reduced to digits.
            return CollectionRequest("JalnolixTransferVouchers", company, "<TYPE>Voucher</TYPE><FETCH>MasterId, Date, VoucherTypeName, VoucherNumber, Reference, Narration, PartyLedgerName, " +
                "AllLedgerEntries.LedgerName, AllLedgerEntries.IsDeemedPositive, AllLedgerEntries.Amount</FETCH>", string.Empty, TransferPeriodDate(fromDate), TransferPeriodDate(toDate));
        }

        // The source vouchers of the mapped voucher types, with their target voucher type.
        public static List<IntercompanyVoucherRow> ParseIntercompanyVouchers(string sourceXml, List<IntercompanyVoucherMapping> mappings)
        {
            List<IntercompanyVoucherRow> rows = new List<IntercompanyVoucherRow>();
            foreach (XmlElement voucher in TransferVouchers(sourceXml))
            {
                IntercompanyVoucherMapping mapping = TransferMapping(mappings, ChildText(voucher, "VOUCHERTYPENAME"));
                if (mapping == null) continue;
                IntercompanyVoucherRow row = TransferRow(voucher, mapping);
                // The row amount is the sum of debit entries: entries -500, -200 and +700 give
                // 700.
                foreach (KeyValuePair<string, decimal> entry in TransferEntries(voucher)) if (entry.Value < 0) row.amount -= entry.Value;
                rows.Add(row);
            }
            return rows;
        }

        // The selected bank ledgers' transactions, with the target bank ledger and the counter ledger.
        public static List<IntercompanyVoucherRow> ParseBankTransferVouchers(string sourceXml, BankTransferContext context)
        {
            List<IntercompanyVoucherRow> rows = new List<IntercompanyVoucherRow>();
            foreach (XmlElement voucher in TransferVouchers(sourceXml))
            {
                IntercompanyVoucherMapping mapping = TransferMapping(context.voucherMappings, ChildText(voucher, "VOUCHERTYPENAME"));
                List<KeyValuePair<string, decimal>> entries = TransferEntries(voucher);
                int bankIndex = entries.FindIndex(delegate(KeyValuePair<string, decimal> entry) { return context.selectedBankLedgers.Contains(entry.Key); });
                // A voucher needs both a mapped type and an entry for a selected bank ledger; with
                // several bank entries, the first one is used.
                if (mapping == null || bankIndex < 0) continue;
                IntercompanyVoucherRow row = TransferRow(voucher, mapping);
                row.sourceBankLedger = entries[bankIndex].Key;
                // Without a ledger mapping, the target bank ledger keeps the source name.
                row.targetBankLedger = TransferLedger(mapping, entries[bankIndex].Key);
                // The counter ledger is the first entry not naming the bank ledger. With none,
                // Find returns a default pair whose null Key becomes "".
                row.counterLedger = entries.Find(delegate(KeyValuePair<string, decimal> entry) { return !SameTransferName(entry.Key, row.sourceBankLedger); }).Key ?? string.Empty;
                // Only the size is kept; the direction stays in the voucher entries.
                row.amount = Math.Abs(entries[bankIndex].Value);
                rows.Add(row);
            }
            return rows;
        }

        // The selected preview rows' vouchers for the target: mapped voucher type and ledgers, sides swapped for an opposite nature.
        public static string BuildTransferVoucherImport(string company, string sourceXml, List<IntercompanyVoucherRow> rows, List<long> voucherIds, List<IntercompanyVoucherMapping> mappings)
        {
            Dictionary<long, XmlElement> vouchers = new Dictionary<long, XmlElement>();
            // Vouchers are indexed by MasterId; with duplicate ids the last one wins, and a
            // missing or unparsable id is stored as 0.
            foreach (XmlElement voucher in TransferVouchers(sourceXml)) vouchers[TransferMasterId(voucher)] = voucher;
            StringBuilder messages = new StringBuilder();
            foreach (long id in voucherIds)
            {
                IntercompanyVoucherRow row = rows.Find(delegate(IntercompanyVoucherRow item) { return item.id == id; });
                // One selected id missing from the preview rows aborts the whole import.
                if (row == null) throw new InvalidDataException("Voucher " + id.ToString(CultureInfo.InvariantCulture) + " is not in the preview of this period. Preview again.");
                IntercompanyVoucherMapping mapping = TransferMapping(mappings, row.sourceVoucherType);
                List<KeyValuePair<string, decimal>> entries = new List<KeyValuePair<string, decimal>>();
                // Each ledger is renamed through the mapping and negated when natures are
                // opposite. A sale debiting a customer -1000 and crediting sales +1000 becomes, in
                // a purchase, the mapped customer +1000 credit and mapped sales ledger -1000
                // debit. An id in the rows but absent from sourceXml makes the dictionary lookup
                // throw.
                foreach (KeyValuePair<string, decimal> entry in TransferEntries(vouchers[id]))
                    entries.Add(new KeyValuePair<string, decimal>(TransferLedger(mapping, entry.Key), row.opposite ? -entry.Value : entry.Value));
                // An empty party stays empty rather than being mapped.
                string party = row.partyLedger.Length == 0 ? string.Empty : TransferLedger(mapping, row.partyLedger);
                messages.Append(TransferVoucherMessage(mapping.targetVoucherType, row.date, row.voucherNumber, row.reference, row.narration, party, entries));
            }
            // All vouchers go in one import request.
            return ImportRequest("Vouchers", company, messages.ToString());
        }

        // The target bank ledgers to create, under the source ledger's group where the target has it, else its bank group.
        public static string BuildBankLedgerImport(string company, BankTransferContext context)
        {
            StringBuilder messages = new StringBuilder();
            foreach (string name in context.createdBankLedgerNames)
            {
                AutoLedgerMaster source = context.sourceBankLedgers.Find(delegate(AutoLedgerMaster item) { return SameTransferName(item.name, name); });
                // The source ledger's group is used when the target has a group of that name.
                // Otherwise it is the bank group reached from the source chain, or "" if none is
                // reached.
                string parent = context.targetGroups.Exists(delegate(IntercompanyGroupMaster item) { return SameTransferName(item.name, source.parent); }) ? source.parent : BankGroupOf(source.parent, TransferParents(context.sourceGroups));
                // Each ledger is created with only its name and parent.
                messages.Append("<TALLYMESSAGE><LEDGER NAME=\"").Append(Escape(name)).Append("\" ACTION=\"Create\"><NAME>").Append(Escape(name))
                    .Append("</NAME><PARENT>").Append(Escape(parent)).Append("</PARENT></LEDGER></TALLYMESSAGE>");
            }
            return ImportRequest("All Masters", company, messages.ToString());
        }

        // Bank statement rows: a debit as a payment to the counter ledger, a credit as a receipt from it, a contra row
        // against the cash ledger; the bank ledger on the other side.
        public static string BuildBankStatementImport(PostRequest input)
        {
            string bank = input.bankLedger.Trim();
            // A blank cash ledger defaults to "Cash".
            string cash = string.IsNullOrWhiteSpace(input.cashLedger) ? "Cash" : input.cashLedger.Trim();
            StringBuilder messages = new StringBuilder();
            for (int index = 0; index < input.transactions.Count; index++)
            {
                TransactionRow row = input.transactions[index];
                // Hyphens are removed so the date becomes digits only; an empty result stops the
                // import, naming the 1-based row.
                string date = TallyOdbcClient.NormalizeTallyDate(row.date).Replace("-", string.Empty);
                if (date.Length == 0) throw new InvalidDataException("Transaction " + (index + 1) + " has no valid date.");
                // A row with a positive debit is a payment; any other row is a receipt of its
                // credit, including a row with both at zero, which posts 0.
                bool payment = row.debit > 0;
                decimal amount = payment ? row.debit : row.credit;
                // A contra row uses the cash ledger in place of the counter ledger.
                string other = row.isContra ? cash : input.counterLedger.Trim();
                // The first entry is the debit. A debit of 250 gives the other ledger -250 and the
                // bank +250, and a credit of 250 gives the bank -250 and the other ledger +250.
                List<KeyValuePair<string, decimal>> entries = new List<KeyValuePair<string, decimal>>
                {
                    new KeyValuePair<string, decimal>(payment ? other : bank, -amount),
                    new KeyValuePair<string, decimal>(payment ? bank : other, amount)
                };
                // Contra takes precedence over payment or receipt. The number is left out, and the
                // other ledger becomes the party.
                messages.Append(TransferVoucherMessage(row.isContra ? "Contra" : payment ? "Payment" : "Receipt", date, null, row.reference, row.narration, other, entries));
            }
            return ImportRequest("Vouchers", input.company, messages.ToString());
        }

        public static bool IsOppositeNature(string sourceNature, string targetNature)
        {
            // True when the two natures form a listed pair in either order; identical natures
            // never count as opposite.
            return Array.Exists(OppositeNatures, delegate(string[] pair)
            {
                return (SameTransferName(pair[0], sourceNature) && SameTransferName(pair[1], targetNature)) || (SameTransferName(pair[1], sourceNature) && SameTransferName(pair[0], targetNature));
            });
        }

        private static string TransferPeriodDate(string value)
        {
            // Null becomes "" and every non-digit is dropped.
            return Regex.Replace(value ?? string.Empty, "[^0-9]", string.Empty);
        }

        // The bank group (Bank Accounts or Bank OD A/c) a group is, or is under; else "".
        private static string BankGroupOf(string group, Dictionary<string, string> parents)
        {
            string current = (group ?? string.Empty).Trim();
            // Climbs at most 50 levels and returns the BankGroups spelling of the match. A group
            // missing from the map, or an empty parent, ends the walk with "".
            for (int depth = 0; depth < 50 && current.Length > 0; depth++)
            {
                string bank = Array.Find(BankGroups, delegate(string name) { return SameTransferName(name, current); });
                if (bank != null) return bank;
                if (!parents.TryGetValue(current, out current)) break;
            }
            return string.Empty;
        }

        private static Dictionary<string, string> TransferParents(List<IntercompanyGroupMaster> masters)
        {
            Dictionary<string, string> parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A duplicate name keeps its last parent; a null parent becomes "".
            foreach (IntercompanyGroupMaster master in masters) parents[master.name] = (master.parent ?? string.Empty).Trim();
            return parents;
        }

        private static List<XmlElement> TransferVouchers(string xml)
        {
            List<XmlElement> vouchers = new List<XmlElement>();
            XmlDocument document = Load(xml);
            // Vouchers at any depth are collected; an unreadable response gives an empty list.
            if (document != null) foreach (XmlElement voucher in document.GetElementsByTagName("VOUCHER")) vouchers.Add(voucher);
            return vouchers;
        }

        // A voucher's ledger entries: ledger name and Tally's signed amount (negative = debit).
        private static List<KeyValuePair<string, decimal>> TransferEntries(XmlElement voucher)
        {
            List<KeyValuePair<string, decimal>> entries = new List<KeyValuePair<string, decimal>>();
            // Only direct children with either tag count, so entries nested deeper are ignored.
            foreach (XmlNode node in voucher.ChildNodes)
            {
                XmlElement entry = node as XmlElement;
                if (entry == null || (entry.Name != "ALLLEDGERENTRIES.LIST" && entry.Name != "LEDGERENTRIES.LIST")) continue;
                entries.Add(new KeyValuePair<string, decimal>(ChildText(entry, "LEDGERNAME"), Amount(ChildText(entry, "AMOUNT"))));
            }
            return entries;
        }

        private static long TransferMasterId(XmlElement voucher)
        {
            long id;
            // A missing or unparsable MasterId gives 0, so such vouchers share the key 0 in the
            // import index.
            return long.TryParse(ChildText(voucher, "MASTERID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0;
        }

        private static IntercompanyVoucherRow TransferRow(XmlElement voucher, IntercompanyVoucherMapping mapping)
        {
            // nature is the target's nature; opposite records whether entry sides must be flipped
            // on import.
            return new IntercompanyVoucherRow
            {
                id = TransferMasterId(voucher), date = ChildText(voucher, "DATE"), voucherNumber = ChildText(voucher, "VOUCHERNUMBER"),
                reference = ChildText(voucher, "REFERENCE"), narration = ChildText(voucher, "NARRATION"), partyLedger = ChildText(voucher, "PARTYLEDGERNAME"),
                sourceVoucherType = mapping.sourceVoucherType, targetVoucherType = mapping.targetVoucherType, nature = mapping.targetNature,
                opposite = IsOppositeNature(mapping.sourceNature, mapping.targetNature)
            };
        }

        private static IntercompanyVoucherMapping TransferMapping(List<IntercompanyVoucherMapping> mappings, string sourceVoucherType)
        {
            // The first mapping whose source type matches is used.
            return mappings.Find(delegate(IntercompanyVoucherMapping item) { return SameTransferName(item.sourceVoucherType, sourceVoucherType); });
        }

        private static string TransferLedger(IntercompanyVoucherMapping mapping, string ledger)
        {
            // A null mapping list counts as empty; an unmapped ledger keeps its own name.
            IntercompanyLedgerMapping found = (mapping.ledgerMappings ?? new List<IntercompanyLedgerMapping>()).Find(delegate(IntercompanyLedgerMapping item) { return SameTransferName(item.sourceLedger, ledger); });
            return found == null ? ledger : found.targetLedger;
        }

        private static string TransferVoucherMessage(string type, string date, string number, string reference, string narration, string party, List<KeyValuePair<string, decimal>> entries)
        {
            // The type goes in both VCHTYPE and VOUCHERTYPENAME, and every value is escaped.
            StringBuilder xml = new StringBuilder("<TALLYMESSAGE><VOUCHER VCHTYPE=\"").Append(Escape(type)).Append("\" ACTION=\"Create\"><DATE>").Append(Escape(date))
                .Append("</DATE><VOUCHERTYPENAME>").Append(Escape(type)).Append("</VOUCHERTYPENAME>");
            // Blank number, reference, narration or party elements are left out altogether.
            if (!string.IsNullOrWhiteSpace(number)) xml.Append("<VOUCHERNUMBER>").Append(Escape(number.Trim())).Append("</VOUCHERNUMBER>");
            if (!string.IsNullOrWhiteSpace(reference)) xml.Append("<REFERENCE>").Append(Escape(reference.Trim())).Append("</REFERENCE>");
            if (!string.IsNullOrWhiteSpace(narration)) xml.Append("<NARRATION>").Append(Escape(narration.Trim())).Append("</NARRATION>");
            if (!string.IsNullOrWhiteSpace(party)) xml.Append("<PARTYLEDGERNAME>").Append(Escape(party)).Append("</PARTYLEDGERNAME>");
            // Negative amounts are debits and get ISDEEMEDPOSITIVE Yes. Amounts use two decimals
            // in invariant culture, so -250 is written "-250.00".
            foreach (KeyValuePair<string, decimal> entry in entries)
                xml.Append("<ALLLEDGERENTRIES.LIST><LEDGERNAME>").Append(Escape(entry.Key)).Append("</LEDGERNAME><ISDEEMEDPOSITIVE>").Append(entry.Value < 0 ? "Yes" : "No")
                    .Append("</ISDEEMEDPOSITIVE><AMOUNT>").Append(entry.Value.ToString("0.00", CultureInfo.InvariantCulture)).Append("</AMOUNT></ALLLEDGERENTRIES.LIST>");
            return xml.Append("</VOUCHER></TALLYMESSAGE>").ToString();
        }

        private static bool SameTransferName(string left, string right)
        {
            // Null and whitespace-only names both equal "".
            return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
