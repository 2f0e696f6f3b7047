/*
 * Turns GST posting requests into Tally XML and reads Tally's GST data back. For posting,
 * RequiredGstPrimaryLedgers and RequiredGstTaxLedgers collect the ledgers the documents need,
 * BuildGstPostingLedgerImport and BuildGstInventoryMastersImport create those ledgers and the
 * stock masters, and BuildGstVoucherImport writes one voucher per document through GstVoucher. The
 * requirement scans and the vouchers pick ledgers through the same GstTaxableLedger and
 * GstTaxLedger, so the names agree. In each voucher the party entry takes the negated sum of all
 * other entries. For reading, collection requests fetch ledgers, vouchers, stock items and units;
 * ParseEmbeddedGstVouchers rebuilds invoice values from ledger entries, and GSTR-2B corrections
 * alter vouchers' bill numbers and dates.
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
    // GST posting, Tally GST vouchers of a period and GSTR-2B corrections.
    internal static partial class TallyXml
    {
        /// <summary>
        /// A computed document rate snaps to one of these when it is within 0.1 of it; for example,
        /// 17.95 becomes 18.
        /// </summary>
        private static readonly decimal[] GstStandardRates = { 0m, 0.1m, 0.25m, 1m, 1.5m, 3m, 5m, 6m, 7.5m, 12m, 18m, 28m, 40m };
        /// <summary>
        /// The index order is shared by GstTaxAmounts, the taxes array in ParseEmbeddedGstVouchers
        /// and the head numbers GstTaxLedger takes: 0 CGST, 1 SGST, 2 IGST, 3 cess.
        /// </summary>
        private static readonly string[] GstDutyHeads = { "Central Tax", "State Tax", "Integrated Tax", "Cess" };

        // The ledgers the documents post their taxable value (and round off) to, with the group a missing one is created under.
        public static Dictionary<string, string> RequiredGstPrimaryLedgers(GstPostRequest input)
        {
            // Keys are compared without case, and GstAddLedger keeps the first parent it sees, so
            // a ledger used by both a sale and a purchase goes under whichever group came first.
            Dictionary<string, string> ledgers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (GstDocument document in input.documents ?? new List<GstDocument>())
            {
                // Journal, payment, receipt and contra documents post their own account lines, so
                // they add no taxable ledger here.
                if (document == null || IsDirectAccountingNature(GstNature(document))) continue;
                // Any nature other than sales, including the default purchase, goes under Purchase
                // Accounts.
                string parent = GstNature(document) == "sales" ? "Sales Accounts" : "Purchase Accounts";
                // An inventory document needs one ledger per line, because each line can carry its
                // own ledger or rate.
                if (!GstInventoryMode(document)) GstAddLedger(ledgers, GstTaxableLedger(input, document, null), parent);
                else foreach (GstInventoryLine line in document.inventoryItems) if (line != null) GstAddLedger(ledgers, GstTaxableLedger(input, document, line), parent);
            }
            // The round-off ledger falls back to "Round Off", the same fallback GstVoucher uses.
            if (input.useRoundOff) GstAddLedger(ledgers, GstFirst(input.roundOffLedger, "Round Off"), "Indirect Expenses");
            return ledgers;
        }

        // The CGST, SGST, IGST and cess ledgers the documents post to, with their GST duty head.
        public static Dictionary<string, string> RequiredGstTaxLedgers(GstPostRequest input)
        {
            Dictionary<string, string> ledgers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (GstDocument document in input.documents ?? new List<GstDocument>())
            {
                // GstVoucher posts no tax entries for purchase-base documents, so they need no tax
                // ledgers.
                if (document == null || IsDirectAccountingNature(GstNature(document)) || document.rcmAccountingMode == "purchase-base") continue;
                decimal[] amounts = GstTaxAmounts(document);
                for (int head = 0; head < GstDutyHeads.Length; head++)
                    if (amounts[head] != 0) GstAddLedger(ledgers, GstTaxLedger(input, document, head), GstDutyHeads[head]);
            }
            return ledgers;
        }

        public static string Gstr2BLedgerCollectionRequest(string company)
        {
            // This is the ledger list ParseEmbeddedGstVouchers takes as its first argument; that
            // parser needs each ledger's parent, GSTIN and duty head.
            return CollectionRequest("JalnolixGstr2BLedgers", company, "<TYPE>Ledger</TYPE><FETCH>Name, Parent, PartyGSTIN, TaxType, GSTDutyHead</FETCH>", string.Empty);
        }

        public static string GstVoucherCollectionRequest(string company, string fromDate, string toDate)
        {
            // The computed VoucherTypeParent gives the parent of each voucher's type. The parser
            // combines it with the type name to tell sales, purchases and notes apart.
            return CollectionRequest("JalnolixGstVouchers", company,
                "<TYPE>Voucher</TYPE><FETCH>Date, VoucherNumber, Reference, ReferenceDate, VoucherTypeName, PartyLedgerName, PartyGSTIN, MasterId, AllLedgerEntries.*, AllInventoryEntries.*</FETCH>" +
                "<COMPUTE>VoucherTypeParent : $Parent:VoucherType:$VoucherTypeName</COMPUTE>", string.Empty, fromDate, toDate);
        }

        // One row a GST voucher: its taxable value, taxes and invoice value read from its own ledger entries,
        // taxes told apart by the GST duty head of their ledger; returns and notes count negative in the net values.
        public static List<TallyGstVoucherRow> ParseEmbeddedGstVouchers(string ledgerXml, string voucherXml)
        {
            List<TallyGstVoucherRow> rows = new List<TallyGstVoucherRow>();
            // Ledgers are looked up by name without case; a name listed twice keeps its last
            // entry.
            Dictionary<string, Gstr2BLedgerInfo> ledgers = new Dictionary<string, Gstr2BLedgerInfo>(StringComparer.OrdinalIgnoreCase);
            XmlDocument ledgerDocument = Load(ledgerXml);
            if (ledgerDocument != null)
                foreach (XmlElement element in ledgerDocument.GetElementsByTagName("LEDGER"))
                    ledgers[NameOf(element)] = new Gstr2BLedgerInfo { name = NameOf(element), parent = ChildText(element, "PARENT"), gstin = NormalizeGstin(ChildText(element, "PARTYGSTIN")), taxType = ChildText(element, "TAXTYPE"), gstDutyHead = ChildText(element, "GSTDUTYHEAD") };
            XmlDocument document = Load(voucherXml);
            if (document == null) return rows;
            foreach (XmlElement voucher in document.GetElementsByTagName("VOUCHER"))
            {
                string party = GstChild(voucher, "PARTYLEDGERNAME");
                decimal partyAmount = 0, taxable = 0;
                decimal[] taxes = new decimal[GstDutyHeads.Length];
                bool taxDebited = false;
                // GetElementsByTagName("*") walks all descendants, so ACCOUNTINGALLOCATIONS.LIST
                // entries nested in inventory lines are counted along with the top-level ledger
                // entries.
                foreach (XmlElement entry in voucher.GetElementsByTagName("*"))
                {
                    if (entry.LocalName != "ALLLEDGERENTRIES.LIST" && entry.LocalName != "LEDGERENTRIES.LIST" && entry.LocalName != "ACCOUNTINGALLOCATIONS.LIST") continue;
                    string name = GstChild(entry, "LEDGERNAME");
                    decimal amount = Amount(GstChild(entry, "AMOUNT"));
                    Gstr2BLedgerInfo ledger;
                    ledgers.TryGetValue(name, out ledger);
                    // A ledger missing from the list, or one with no duty head, gets head -1 and
                    // counts toward taxable value unless it is excluded below.
                    string head = ledger == null ? string.Empty : MasterNameMatchKey(ledger.gstDutyHead);
                    // For example, a head whose match key starts with CENTRAL or equals CGST goes
                    // to index 0, and UTGST joins SGST at index 1.
                    int tax = head.StartsWith("CENTRAL") || head == "CGST" ? 0 : head.StartsWith("STATE") || head == "SGST" || head == "UTGST" ? 1 :
                        head.StartsWith("INTEGRATED") || head == "IGST" ? 2 : head.Contains("CESS") ? 3 : -1;
                    // The party's entries give the invoice value. Every amount is taken as
                    // absolute, so the signs matter only through taxDebited.
                    if (string.Equals(name, party, StringComparison.OrdinalIgnoreCase)) partyAmount += Math.Abs(amount);
                    else if (tax >= 0) { taxes[tax] += Math.Abs(amount); taxDebited = amount < 0; }
                    else if (!Regex.IsMatch(name, @"round[\s._-]*off", RegexOptions.IgnoreCase) && (ledger == null || !string.Equals(ledger.parent, "Duties & Taxes", StringComparison.OrdinalIgnoreCase))) taxable += Math.Abs(amount);
                }
                string voucherType = GstChild(voucher, "VOUCHERTYPENAME");
                // The parent is combined with the type name, so a custom voucher type is still
                // classified by its parent.
                string identity = MasterNameMatchKey(GstChild(voucher, "VOUCHERTYPEPARENT") + " " + voucherType);
                decimal totalTax = taxes[0] + taxes[1] + taxes[2] + taxes[3];
                string transactionType;
                // Notes and returns are flagged so their net values turn negative; a debit note
                // counts as a purchase and a credit note as a sale.
                bool isReturn = identity.Contains("RETURN") || identity.Contains("DEBITNOTE") || identity.Contains("CREDITNOTE");
                // The type names decide first. If neither matches, a voucher with tax is classed
                // by whether its tax was debited, and a voucher without tax is skipped.
                if (identity.Contains("DEBITNOTE") || identity.Contains("PURCHASE")) transactionType = "purchase";
                else if (identity.Contains("CREDITNOTE") || identity.Contains("SALE")) transactionType = "sales";
                else if (totalTax > 0) transactionType = taxDebited ? "purchase" : "sales";
                else continue;
                string voucherNumber = GstChild(voucher, "VOUCHERNUMBER"), reference = GstChild(voucher, "REFERENCE");
                // The reference, when present, is the invoice number; otherwise the voucher number
                // is used.
                string invoiceNumber = reference.Length > 0 ? reference : voucherNumber;
                // Without a party entry the invoice value is rebuilt; for example, taxable 1000
                // and taxes 180 give 1180.
                decimal invoiceValue = partyAmount > 0 ? partyAmount : taxable + totalTax;
                // Skips a voucher with no number, and one whose value and tax both round to zero
                // at two places.
                if (invoiceNumber.Length == 0 || (invoiceValue < 0.005m && totalTax < 0.005m)) continue;
                Gstr2BLedgerInfo partyLedger;
                string gstin = NormalizeGstin(GstChild(voucher, "PARTYGSTIN"));
                // When the voucher carries no GSTIN, the party ledger's GSTIN is used.
                if (gstin.Length == 0 && ledgers.TryGetValue(party, out partyLedger)) gstin = partyLedger.gstin;
                string date = TallyOdbcClient.NormalizeTallyDate(GstChild(voucher, "DATE"));
                // Only the net fields carry the sign; the plain values stay positive.
                decimal sign = isReturn ? -1m : 1m;
                rows.Add(new TallyGstVoucherRow
                {
                    transactionType = transactionType, gstin = gstin, partyName = party, invoiceNumber = invoiceNumber, invoiceDate = date,
                    masterId = GstChild(voucher, "MASTERID"), voucherNumber = voucherNumber, reference = reference,
                    referenceDate = TallyOdbcClient.NormalizeTallyDate(GstChild(voucher, "REFERENCEDATE")), date = date, voucherType = voucherType,
                    gstNature = GstChild(voucher, "VOUCHERTYPEPARENT"), invoiceValue = decimal.Round(invoiceValue, 2), taxableValue = decimal.Round(taxable, 2),
                    totalTax = decimal.Round(totalTax, 2), cgst = decimal.Round(taxes[0], 2), sgst = decimal.Round(taxes[1], 2), igst = decimal.Round(taxes[2], 2), cess = decimal.Round(taxes[3], 2),
                    netInvoiceValue = decimal.Round(invoiceValue * sign, 2), netTaxableValue = decimal.Round(taxable * sign, 2), netTotalTax = decimal.Round(totalTax * sign, 2)
                });
            }
            return rows;
        }

        // The period from the earliest to the latest posting date of the documents (yyyymmdd).
        public static void GstPostingPeriod(GstPostRequest input, out string fromDate, out string toDate)
        {
            // Both bounds start at the opposite extremes, so the first document sets both.
            DateTime first = DateTime.MaxValue, last = DateTime.MinValue;
            foreach (GstDocument document in input.documents ?? new List<GstDocument>())
            {
                if (document == null) continue;
                // The effective date is used, so a document moved to the old-entry date bounds the
                // period by that date; a document without a valid date throws.
                DateTime date = EffectiveGstPostingDate(input, document);
                if (date < first) first = date;
                if (date > last) last = date;
            }
            // last can stay at MinValue only when no non-null document was seen, because a
            // document without a valid date throws before reaching this point.
            if (last == DateTime.MinValue) throw new InvalidDataException("No GST documents supplied.");
            fromDate = first.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            toDate = last.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        // A document older than the old-entry posting date is posted on that date; any other on its own date.
        public static DateTime EffectiveGstPostingDate(GstPostRequest input, GstDocument document)
        {
            DateTime date = GstParseDate(document == null ? null : document.date);
            if (date == DateTime.MinValue) throw new InvalidDataException("GST document " + (document == null ? string.Empty : document.number) + " does not have a valid date.");
            DateTime oldEntry = GstParseDate(input == null ? null : input.oldEntryPostingDate);
            // For example, a document dated ten days before the old-entry date is posted on the
            // old-entry date. Without a valid old-entry date, every document keeps its own date.
            return oldEntry != DateTime.MinValue && date < oldEntry ? oldEntry : date;
        }

        public static string LedgerGstinListRequest(string company)
        {
            return CollectionRequest("JalnolixLedgerGstins", company, "<TYPE>Ledger</TYPE><FETCH>Name, Parent, PartyGSTIN, GSTRegistrationType, LedStateName, CountryName</FETCH>", string.Empty);
        }

        public static List<SupplierLedger> ParseSupplierLedgers(string response)
        {
            List<SupplierLedger> ledgers = new List<SupplierLedger>();
            XmlDocument document = Load(response);
            if (document == null) return ledgers;
            foreach (XmlElement element in document.GetElementsByTagName("LEDGER"))
            {
                string name = NameOf(element);
                if (name.Length == 0) continue;
                // isReverseChargeApplicable is true only for a literal Yes in
                // ISREVERSECHARGEAPPLICABLE; a response without that field leaves it false.
                ledgers.Add(new SupplierLedger
                {
                    name = name, gstin = NormalizeGstin(ChildText(element, "PARTYGSTIN")), group = ChildText(element, "PARENT"), state = ChildText(element, "LEDSTATENAME"),
                    country = ChildText(element, "COUNTRYNAME"), gstRegistrationType = ChildText(element, "GSTREGISTRATIONTYPE"),
                    isReverseChargeApplicable = string.Equals(ChildText(element, "ISREVERSECHARGEAPPLICABLE"), "Yes", StringComparison.OrdinalIgnoreCase)
                });
            }
            return ledgers;
        }

        public static string RcmPurchaseLedgerDetailsRequest(string company)
        {
            return CollectionRequest("JalnolixRcmPurchaseLedgers", company, "<TYPE>Ledger</TYPE><FETCH>Name, Parent, IsReverseChargeApplicable</FETCH>", string.Empty);
        }

        // Purchase/sales ledgers (name -> group), GST tax ledgers (name -> duty head) and party ledgers;
        // without 'create' Tally creates or alters each, with it only creates.
        public static string BuildGstPostingLedgerImport(string company, Dictionary<string, string> primary, Dictionary<string, string> tax, List<SupplierLedger> suppliers, bool create)
        {
            StringBuilder messages = new StringBuilder();
            // Primary ledgers get bill-wise off and no stock effect. Tax ledgers go under Duties &
            // Taxes as GST ledgers. Party ledgers are bill-wise, matching the bill allocations
            // GstVoucher puts on party entries.
            foreach (KeyValuePair<string, string> item in primary)
                GstLedgerMessage(messages, item.Key, create, GstElement("PARENT", item.Value) + "<ISBILLWISEON>No</ISBILLWISEON><AFFECTSSTOCK>No</AFFECTSSTOCK>");
            // The escaped ampersand is written literally because this parent does not pass through
            // GstElement.
            foreach (KeyValuePair<string, string> item in tax)
                GstLedgerMessage(messages, item.Key, create, "<PARENT>Duties &amp; Taxes</PARENT><TAXTYPE>GST</TAXTYPE>" + GstElement("GSTDUTYHEAD", item.Value));
            // Blank supplier fields emit no element, since GstElement and GstAddress drop blanks.
            foreach (SupplierLedger supplier in suppliers)
                GstLedgerMessage(messages, supplier.name, create, GstElement("PARENT", supplier.group) + "<ISBILLWISEON>Yes</ISBILLWISEON>" +
                    GstAddress("ADDRESS.LIST", "ADDRESS", supplier.address1, supplier.address2, supplier.address3, supplier.city) + GstElement("LEDSTATENAME", supplier.state) +
                    GstElement("COUNTRYNAME", supplier.country) + GstElement("PINCODE", supplier.pincode) + GstElement("GSTREGISTRATIONTYPE", supplier.gstRegistrationType) + GstElement("PARTYGSTIN", supplier.gstin));
            return ImportRequest("All Masters", company, messages.ToString());
        }

        public static string BuildGstTaxLedgerImport(string company, Dictionary<string, string> ledgers)
        {
            // Passes create as false, so each tax ledger message carries no ACTION attribute.
            return BuildGstPostingLedgerImport(company, new Dictionary<string, string>(), ledgers, new List<SupplierLedger>(), false);
        }

        // Natures posted from their own account lines, not as invoices.
        public static bool IsDirectAccountingNature(string nature)
        {
            // Case and surrounding spaces are ignored; a null nature counts as not direct.
            string value = (nature ?? string.Empty).Trim().ToLowerInvariant();
            return value == "journal" || value == "payment" || value == "receipt" || value == "contra";
        }

        public static string AutoStockListRequest(string company)
        {
            // GSTDetails.* and HSNDetails.* bring back the dated detail lists that GstDetailsOn
            // chooses among.
            return CollectionRequest("JalnolixAutoStockItems", company, "<TYPE>StockItem</TYPE><FETCH>Name, Parent, BaseUnits, GSTApplicable, GSTTypeOfSupply, GSTDetails.*, HSNDetails.*</FETCH>", string.Empty);
        }

        // Stock items with the GST details (HSN/SAC, taxability, IGST rate) that apply on the posting date.
        public static List<AutoStockMaster> ParseAutoStockItems(string response, DateTime postingDate)
        {
            List<AutoStockMaster> items = new List<AutoStockMaster>();
            XmlDocument document = Load(response);
            if (document == null) return items;
            // The day is written as yyyymmdd so it compares as text against APPLICABLEFROM.
            string day = postingDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            foreach (XmlElement element in document.GetElementsByTagName("STOCKITEM"))
            {
                string name = NameOf(element);
                if (name.Length == 0) continue;
                // gstApplicable is trimmed of spaces and U+0004 characters before
                // GstStockMasterNeedsCompletion compares it to Applicable.
                AutoStockMaster item = new AutoStockMaster { name = name, parent = GstChild(element, "PARENT"), unit = GstChild(element, "BASEUNITS"), gstApplicable = GstChild(element, "GSTAPPLICABLE").Trim('\u0004', ' '), gstTypeOfSupply = GstChild(element, "GSTTYPEOFSUPPLY"), hsn = string.Empty, taxability = string.Empty };
                // Each lookup takes the latest list in force on the posting date, so a change
                // dated after that day is ignored.
                XmlElement details = GstDetailsOn(element, "GSTDETAILS.LIST", day), hsnDetails = GstDetailsOn(element, "HSNDETAILS.LIST", day);
                if (details != null)
                {
                    item.taxability = GstChild(details, "TAXABILITY");
                    item.hsn = GstChild(details, "HSNCODE");
                    foreach (XmlElement rate in details.GetElementsByTagName("RATEDETAILS.LIST"))
                    {
                        string head = MasterNameMatchKey(GstChild(rate, "GSTRATEDUTYHEAD"));
                        // Only the IGST rate is kept. It is the full rate, with CGST and SGST at
                        // half each, as BuildGstInventoryMastersImport writes them.
                        if (head == "IGST" || head == "INTEGRATEDTAX") item.gstRate = Amount(GstChild(rate, "GSTRATE"));
                    }
                }
                // A non-empty HSN details list overrides the code read from the GST details.
                if (hsnDetails != null && GstChild(hsnDetails, "HSNCODE").Length > 0) item.hsn = GstChild(hsnDetails, "HSNCODE");
                items.Add(item);
            }
            return items;
        }

        // What of the Tally master differs from the document's line ("" when nothing does).
        public static string GstStockMasterConflict(AutoStockMaster existing, GstInventoryLine line)
        {
            List<string> conflicts = new List<string>();
            GstConflict(conflicts, "HSN/SAC ", existing.hsn, line.hsn);
            // A zero master rate counts as unset rather than as a conflict;
            // GstStockMasterNeedsCompletion handles that case.
            if (existing.gstRate > 0 && existing.gstRate != line.gstRate)
                conflicts.Add("GST rate " + existing.gstRate.ToString("0.###", CultureInfo.InvariantCulture) + "% instead of " + line.gstRate.ToString("0.###", CultureInfo.InvariantCulture) + "%");
            // GstConflict ignores a blank on either side and compares match keys, so only two
            // different values that are both set conflict.
            GstConflict(conflicts, "taxability ", existing.taxability, GstTaxability(line));
            GstConflict(conflicts, "type of supply ", existing.gstTypeOfSupply, line.gstTypeOfSupply);
            GstConflict(conflicts, "unit ", existing.unit, line.unit);
            // For example, the result can read "HSN/SAC 1001 instead of 1002, unit Kg instead of
            // Nos".
            return string.Join(", ", conflicts.ToArray());
        }

        // Whether the Tally master lacks GST details the document's line has.
        public static bool GstStockMasterNeedsCompletion(AutoStockMaster existing, GstInventoryLine line)
        {
            // A master whose GST is not Applicable always needs completion. Every other field
            // counts only when the master's value is blank and the line's is not.
            return !string.Equals(existing.gstApplicable, "Applicable", StringComparison.OrdinalIgnoreCase) ||
                (string.IsNullOrWhiteSpace(existing.hsn) && !string.IsNullOrWhiteSpace(line.hsn)) ||
                (string.IsNullOrWhiteSpace(existing.taxability) && GstTaxability(line).Length > 0) ||
                (existing.gstRate == 0 && line.gstRate > 0) ||
                (string.IsNullOrWhiteSpace(existing.gstTypeOfSupply) && !string.IsNullOrWhiteSpace(line.gstTypeOfSupply));
        }

        public static string IntercompanyUnitRequest(string company)
        {
            return CollectionRequest("JalnolixUnits", company, "<TYPE>Unit</TYPE><FETCH>Name, IsSimpleUnit, DecimalPlaces</FETCH>", string.Empty);
        }

        public static List<IntercompanyUnitMaster> ParseIntercompanyUnits(string response)
        {
            List<IntercompanyUnitMaster> units = new List<IntercompanyUnitMaster>();
            XmlDocument document = Load(response);
            if (document == null) return units;
            foreach (XmlElement element in document.GetElementsByTagName("UNIT"))
            {
                int places;
                // A missing or unparsable DECIMALPLACES leaves places at 0.
                int.TryParse(ChildText(element, "DECIMALPLACES"), NumberStyles.Integer, CultureInfo.InvariantCulture, out places);
                // A unit is simple unless ISSIMPLEUNIT is No, so a missing flag reads as simple;
                // unnamed units are dropped.
                if (NameOf(element).Length > 0) units.Add(new IntercompanyUnitMaster { name = NameOf(element), isSimple = !string.Equals(ChildText(element, "ISSIMPLEUNIT"), "No", StringComparison.OrdinalIgnoreCase), decimalPlaces = places });
            }
            return units;
        }

        public static string IntercompanyStockGroupRequest(string company)
        {
            return CollectionRequest("JalnolixStockGroups", company, "<TYPE>StockGroup</TYPE><FETCH>Name, Parent</FETCH>", string.Empty);
        }

        // Units, stock groups and stock items with their GST details (applicable from 1 July 2017); 'alter' alters existing
        // items; 'compatibility' also writes the HSN/SAC inside the GST details, where releases before the HSN details read it.
        public static string BuildGstInventoryMastersImport(string company, List<IntercompanyUnitMaster> units, List<IntercompanyGroupMaster> groups, List<GstInventoryLine> items, bool alter, bool compatibility)
        {
            StringBuilder xml = new StringBuilder();
            // Units and groups are written before the items that name them.
            foreach (IntercompanyUnitMaster unit in units)
                xml.Append("<TALLYMESSAGE><UNIT NAME=\"").Append(Escape(unit.name)).Append("\" ACTION=\"Create\"><NAME>").Append(Escape(unit.name)).Append("</NAME><ISSIMPLEUNIT>")
                    .Append(unit.isSimple ? "Yes" : "No").Append("</ISSIMPLEUNIT><DECIMALPLACES>").Append(unit.decimalPlaces.ToString(CultureInfo.InvariantCulture)).Append("</DECIMALPLACES></UNIT></TALLYMESSAGE>");
            foreach (IntercompanyGroupMaster group in groups)
                xml.Append("<TALLYMESSAGE><STOCKGROUP NAME=\"").Append(Escape(group.name)).Append("\" ACTION=\"Create\"><NAME>").Append(Escape(group.name)).Append("</NAME>")
                    .Append(GstElement("PARENT", group.parent)).Append("</STOCKGROUP></TALLYMESSAGE>");
            foreach (GstInventoryLine item in items)
            {
                // hsn and parent are trimmed once here because both are tested as well as written.
                string hsn = (item.hsn ?? string.Empty).Trim(), parent = (item.stockGroup ?? string.Empty).Trim();
                xml.Append("<TALLYMESSAGE><STOCKITEM NAME=\"").Append(Escape(item.stockItemName)).Append("\" ACTION=\"").Append(alter ? "Alter" : "Create").Append("\"><NAME>").Append(Escape(item.stockItemName)).Append("</NAME>");
                // An alias is written as a second name in the item's name list, after the item
                // name.
                if (!string.IsNullOrWhiteSpace(item.alias))
                    xml.Append("<LANGUAGENAME.LIST><NAME.LIST TYPE=\"String\"><NAME>").Append(Escape(item.stockItemName)).Append("</NAME><NAME>").Append(Escape(item.alias.Trim())).Append("</NAME></NAME.LIST></LANGUAGENAME.LIST>");
                // A parent of Primary is left out rather than written.
                xml.Append(string.Equals(parent, "Primary", StringComparison.OrdinalIgnoreCase) ? string.Empty : GstElement("PARENT", parent))
                    .Append(GstElement("BASEUNITS", item.unit)).Append(GstElement("DESCRIPTION", item.description)).Append("<GSTAPPLICABLE>Applicable</GSTAPPLICABLE>")
                    .Append(GstElement("GSTTYPEOFSUPPLY", GstFirst(item.gstTypeOfSupply, hsn.StartsWith("99") ? "Services" : "Goods")))
                    .Append("<GSTDETAILS.LIST><APPLICABLEFROM>20170701</APPLICABLEFROM><CALCULATIONTYPE>On Value</CALCULATIONTYPE>")
                    .Append(compatibility ? GstElement("HSNCODE", hsn) : string.Empty).Append(GstElement("TAXABILITY", GstTaxability(item))).Append("<STATEWISEDETAILS.LIST><STATENAME>Any</STATENAME>");
                string[] heads = { "CGST", "SGST/UTGST", "IGST", "Cess" };
                // For example, an 18% item writes CGST 9, SGST/UTGST 9, IGST 18 and cess 0, and a
                // 5% item writes 2.5, 2.5, 5 and 0.
                decimal[] rates = { item.gstRate / 2, item.gstRate / 2, item.gstRate, 0 };
                for (int index = 0; index < heads.Length; index++)
                    xml.Append("<RATEDETAILS.LIST><GSTRATEDUTYHEAD>").Append(heads[index]).Append("</GSTRATEDUTYHEAD><GSTRATEVALUATIONTYPE>Based on Value</GSTRATEVALUATIONTYPE><GSTRATE>")
                        .Append(rates[index].ToString("0.###", CultureInfo.InvariantCulture)).Append("</GSTRATE></RATEDETAILS.LIST>");
                xml.Append("</STATEWISEDETAILS.LIST></GSTDETAILS.LIST>");
                // HSN details are written only when a code is given.
                if (hsn.Length > 0) xml.Append("<HSNDETAILS.LIST><APPLICABLEFROM>20170701</APPLICABLEFROM><SRCOFHSNDETAILS>Specify Details Here</SRCOFHSNDETAILS>").Append(GstElement("HSNCODE", hsn)).Append("</HSNDETAILS.LIST>");
                xml.Append("</STOCKITEM></TALLYMESSAGE>");
            }
            return ImportRequest("All Masters", company, xml.ToString());
        }

        // The documents as Tally vouchers: debits equal credits in every one.
        public static string BuildGstVoucherImport(GstPostRequest input)
        {
            StringBuilder messages = new StringBuilder();
            // Each document becomes one TALLYMESSAGE. A document that GstVoucher rejects throws,
            // and no XML is returned for the batch.
            foreach (GstDocument document in input.documents) messages.Append("<TALLYMESSAGE>").Append(GstVoucher(input, document)).Append("</TALLYMESSAGE>");
            return ImportRequest("Vouchers", input.company, messages.ToString());
        }

        // Alters each voucher (by master ID, else by date, type and number) to the portal's bill number and date.
        public static string Gstr2BVoucherUpdateImport(string company, List<Gstr2BVoucherUpdate> updates)
        {
            StringBuilder messages = new StringBuilder();
            // oldDate, the voucher number and the type in the attributes identify the voucher as
            // it is now; the new date goes into both DATE and REFERENCEDATE.
            foreach (Gstr2BVoucherUpdate update in updates)
                messages.Append("<TALLYMESSAGE><VOUCHER DATE=\"").Append(update.oldDate).Append("\" TAGNAME=\"Voucher Number\" TAGVALUE=\"").Append(Escape(update.voucherNumber))
                    .Append("\" VCHTYPE=\"").Append(Escape(update.voucherType)).Append("\" ACTION=\"Alter\">").Append(GstElement("MASTERID", update.masterId)).Append(GstElement("DATE", update.newDate))
                    .Append(GstElement("REFERENCE", update.newReference)).Append(GstElement("REFERENCEDATE", update.newDate)).Append("</VOUCHER></TALLYMESSAGE>");
            return ImportRequest("Vouchers", company, messages.ToString());
        }

        private static string GstVoucher(GstPostRequest input, GstDocument document)
        {
            string nature = GstNature(document), number = (document.number ?? string.Empty).Trim();
            string label = "GST document " + (number.Length > 0 ? number : "without a number");
            // Inventory mode applies only to invoice natures; a direct document that has items
            // still posts its account lines.
            bool direct = IsDirectAccountingNature(nature), inventory = !direct && GstInventoryMode(document);
            // For any nature, the document's party ledger falls back to the request's default
            // supplier ledger.
            string party = GstFirst(document.partyLedgerName, input.defaultSupplierLedger), type = GstVoucherType(input, document, nature);
            if (type.Length == 0) throw new InvalidDataException("No voucher type is set for " + label + ".");
            // A purchase debits its taxable value and taxes, a sale credits them; a credit note reverses either.
            decimal side = (nature == "sales" ? -1m : 1m) * (GstNoteType(document.noteType) == "C" ? -1m : 1m), total = 0;
            StringBuilder entries = new StringBuilder(), items = new StringBuilder();
            if (direct)
            {
                // Each account line posts debit minus credit, and total keeps the running sum of
                // debits so the party entry can balance it.
                foreach (GstAccountLine line in document.accountLines ?? new List<GstAccountLine>())
                    if (line != null) total += GstEntry(entries, GstRequired(line.ledgerName, "An account line of " + label + " has no ledger."), line.debit - line.credit, false, string.Empty);
            }
            else
            {
                // Invoice natures need a party; direct natures can balance without one.
                if (party.Length == 0) throw new InvalidDataException("No party ledger is set for " + label + ".");
                string noLedger = "No purchase/sales ledger is mapped for the GST rate of " + label + ".";
                if (!inventory)
                {
                    // Rounded to two places first, so the cost-centre amount matches the ledger
                    // entry exactly.
                    decimal taxable = Math.Round(side * document.taxable, 2);
                    // The allocation is deemed positive together with the entry and carries the
                    // negated amount, the same way GstEntry writes debits.
                    string costCentre = string.IsNullOrWhiteSpace(document.costCentre) ? string.Empty :
                        "<CATEGORYALLOCATIONS.LIST><CATEGORY>Primary Cost Category</CATEGORY><ISDEEMEDPOSITIVE>" + (taxable > 0 ? "Yes" : "No") + "</ISDEEMEDPOSITIVE><COSTCENTREALLOCATIONS.LIST>" +
                        GstElement("NAME", document.costCentre) + "<AMOUNT>" + GstAmount(-taxable) + "</AMOUNT></COSTCENTREALLOCATIONS.LIST></CATEGORYALLOCATIONS.LIST>";
                    total += GstEntry(entries, GstRequired(GstTaxableLedger(input, document, null), noLedger), taxable, false, costCentre);
                }
                else foreach (GstInventoryLine line in document.inventoryItems) if (line != null) total += GstInventoryEntry(items, line, GstRequired(GstTaxableLedger(input, document, line), noLedger), side, label);
                decimal[] amounts = GstTaxAmounts(document);
                // For purchase-base documents the loop does not run, so only the taxable value is
                // posted.
                for (int head = 0; head < GstDutyHeads.Length && document.rcmAccountingMode != "purchase-base"; head++)
                    if (amounts[head] != 0) total += GstEntry(entries, GstRequired(GstTaxLedger(input, document, head), "No " + GstDutyHeads[head] + " ledger is mapped for " + label + "."), side * amounts[head], false, string.Empty);
                if (input.useRoundOff)
                {
                    // Round off aims at the document's invoice value when it is within 1 of the
                    // computed total, and otherwise at the nearest whole unit. For example,
                    // entries of 1180.40 with an invoice value of 1180 add a round-off of -0.40 on
                    // the document's side.
                    decimal value = Math.Abs(total), rounded = document.invoiceValue > 0 && document.rcmAccountingMode != "purchase-base" && Math.Abs(document.invoiceValue - value) < 1 ? document.invoiceValue : Math.Round(value, 0, MidpointRounding.AwayFromZero);
                    if (rounded != value) total += GstEntry(entries, GstFirst(input.roundOffLedger, "Round Off"), side * (rounded - value), false, string.Empty);
                }
            }
            string reference = GstFirst(document.referenceNo, document.reference, number), billDate = GstFirst(GstDateText(document.referenceDate), GstDateText(document.date));
            StringBuilder partyEntry = new StringBuilder();
            // Invoice natures already required a party, so this can only refuse a direct document
            // whose lines do not balance.
            if (total != 0 && party.Length == 0) throw new InvalidDataException("The debits and credits of " + label + " do not match.");
            // The party takes the negated sum so the voucher balances; for example, a purchase of
            // 1000 plus 180 tax credits the party 1180. Invoice natures with a reference get a
            // bill allocation, and a zero total writes no party entry.
            if (total != 0) GstEntry(partyEntry, party, -total, true, direct || reference.Length == 0 ? string.Empty : "<BILLALLOCATIONS.LIST>" + GstElement("NAME", reference) +
                GstElement("BILLTYPE", GstFirst(document.billType, "New Ref")) + "<AMOUNT>" + GstAmount(total) + "</AMOUNT></BILLALLOCATIONS.LIST>");
            // Inventory documents use the invoice view and all others the accounting view; the
            // same value goes into OBJVIEW and PERSISTEDVIEW.
            string view = inventory ? "Invoice Voucher View" : "Accounting Voucher View", gstin = NormalizeGstin(document.gstin);
            StringBuilder xml = new StringBuilder();
            // DATE is the effective posting date, while REFERENCEDATE keeps the bill date, so an
            // old entry that was moved keeps its own bill date. STATENAME falls back to the state
            // derived from the GSTIN.
            xml.Append("<VOUCHER VCHTYPE=\"").Append(Escape(type)).Append("\" ACTION=\"Create\" OBJVIEW=\"").Append(view).Append("\"><DATE>")
                .Append(EffectiveGstPostingDate(input, document).ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append("</DATE>").Append(GstElement("VOUCHERTYPENAME", type))
                .Append(GstElement("VOUCHERNUMBER", number)).Append(GstElement("REFERENCE", reference)).Append(reference.Length > 0 ? GstElement("REFERENCEDATE", billDate) : string.Empty)
                .Append(GstElement("PARTYLEDGERNAME", party)).Append(GstElement("PARTYNAME", document.tradeName)).Append(GstElement("PARTYGSTIN", gstin))
                .Append(GstElement("GSTREGISTRATIONTYPE", document.gstRegistrationType)).Append(GstElement("STATENAME", GstFirst(document.partyState, StateFromGstin(gstin))))
                .Append(GstElement("COUNTRYOFRESIDENCE", document.country)).Append(GstElement("PLACEOFSUPPLY", document.placeOfSupply)).Append(GstElement("PARTYPINCODE", document.partyPincode))
                .Append(GstAddress("ADDRESS.LIST", "ADDRESS", document.partyAddress1, document.partyAddress2, document.partyAddress3, document.partyCity))
                .Append(GstElement("CONSIGNEEMAILINGNAME", document.shippedName)).Append(GstAddress("BASICBUYERADDRESS.LIST", "BASICBUYERADDRESS", document.shippedAddress1, document.shippedAddress2, document.shippedAddress3, document.shippedCity))
                .Append(GstElement("CONSIGNEESTATENAME", document.shippedState)).Append(GstElement("CONSIGNEEPINCODE", document.shippedPincode)).Append(GstElement("CONSIGNEEGSTIN", NormalizeGstin(document.shippedGstin)))
                .Append(GstElement("BASICSHIPDOCUMENTNO", document.dispatchDoc)).Append(GstElement("BASICSHIPPEDBY", document.transport)).Append(GstElement("BASICFINALDESTINATION", document.destination))
                .Append(GstElement("BILLOFLADINGNO", document.lrNo)).Append(GstElement("BILLOFLADINGDATE", GstDateText(document.lrDate))).Append(GstElement("BASICSHIPVESSELNO", document.vehicleNo))
                .Append(GstElement("ISREVERSECHARGEAPPLICABLE", (document.rcm ?? string.Empty).Trim().StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? "Yes" : string.Empty))
                .Append(GstElement("NARRATION", document.narration)).Append("<PERSISTEDVIEW>").Append(view).Append("</PERSISTEDVIEW><ISINVOICE>").Append(inventory ? "Yes" : "No").Append("</ISINVOICE>");
            if (!string.IsNullOrWhiteSpace(document.orderNo))
                xml.Append("<INVOICEORDERLIST.LIST>").Append(GstElement("BASICORDERDATE", GstDateText(document.orderDate))).Append(GstElement("BASICPURCHASEORDERNO", document.orderNo)).Append("</INVOICEORDERLIST.LIST>");
            if (!string.IsNullOrWhiteSpace(document.deliveryNoteNo))
                xml.Append("<INVOICEDELNOTES.LIST>").Append(GstElement("BASICSHIPPINGDATE", GstDateText(document.deliveryNoteDate))).Append(GstElement("BASICSHIPDELIVERYNOTE", document.deliveryNoteNo)).Append("</INVOICEDELNOTES.LIST>");
            // The party entry comes first, then the ledger entries, then the item lines.
            return xml.Append(partyEntry).Append(entries).Append(items).Append("</VOUCHER>").ToString();
        }

        // An item line with its godown/batch and the ledger its value is posted to; returns the ledger's debit.
        private static decimal GstInventoryEntry(StringBuilder xml, GstInventoryLine line, string ledger, decimal side, string label)
        {
            // The unit is added as a suffix to the quantities and, as "/unit", to the rate; a
            // blank unit adds nothing.
            string unit = (line.unit ?? string.Empty).Trim(), suffix = unit.Length > 0 ? " " + unit : string.Empty;
            decimal amount = Math.Round(side * line.amount, 2);
            // ACTUALQTY falls back to the billed quantity when no actual quantity is given.
            string quantities = "<ACTUALQTY>" + (line.actualQuantity != 0 ? line.actualQuantity : line.quantity).ToString("0.###", CultureInfo.InvariantCulture) + suffix +
                "</ACTUALQTY><BILLEDQTY>" + line.quantity.ToString("0.###", CultureInfo.InvariantCulture) + suffix + "</BILLEDQTY>";
            xml.Append("<ALLINVENTORYENTRIES.LIST>").Append(GstElement("STOCKITEMNAME", GstRequired(line.stockItemName, "A stock item name is missing in " + label + ".")))
                .Append("<ISDEEMEDPOSITIVE>").Append(amount > 0 ? "Yes" : "No").Append("</ISDEEMEDPOSITIVE>")
                .Append(line.rate != 0 ? "<RATE>" + GstAmount(line.rate) + (unit.Length > 0 ? "/" + unit : string.Empty) + "</RATE>" : string.Empty)
                .Append(line.discount != 0 ? "<DISCOUNT>" + line.discount.ToString("0.###", CultureInfo.InvariantCulture) + "</DISCOUNT>" : string.Empty)
                .Append("<AMOUNT>").Append(GstAmount(-amount)).Append("</AMOUNT>").Append(quantities);
            // A batch allocation is written when either the godown or the batch is set; Main
            // Location and Primary Batch fill in whichever is missing.
            if (!string.IsNullOrWhiteSpace(line.godown) || !string.IsNullOrWhiteSpace(line.batchName))
                xml.Append("<BATCHALLOCATIONS.LIST>").Append(GstElement("GODOWNNAME", GstFirst(line.godown, "Main Location"))).Append(GstElement("BATCHNAME", GstFirst(line.batchName, "Primary Batch")))
                    .Append(GstElement("MFDON", GstDateText(line.manufacturingDate))).Append("<AMOUNT>").Append(GstAmount(-amount)).Append("</AMOUNT>").Append(quantities).Append("</BATCHALLOCATIONS.LIST>");
            // The accounting allocation carries the same signed amount into the line's ledger, and
            // the returned amount joins the voucher total.
            GstEntry(xml, "ACCOUNTINGALLOCATIONS.LIST", ledger, amount, false, string.Empty);
            xml.Append("</ALLINVENTORYENTRIES.LIST>");
            return amount;
        }

        private static decimal GstEntry(StringBuilder xml, string ledger, decimal debit, bool party, string inner)
        {
            return GstEntry(xml, "ALLLEDGERENTRIES.LIST", ledger, debit, party, inner);
        }

        // A ledger entry: Tally writes a debit as a negative amount that is deemed positive.
        private static decimal GstEntry(StringBuilder xml, string list, string ledger, decimal debit, bool party, string inner)
        {
            // Rounded first, so the XML, the deemed-positive flag and the returned total agree. A
            // debit of 100 writes Yes and -100.00; a credit of 100 writes No and 100.00.
            debit = Math.Round(debit, 2);
            xml.Append('<').Append(list).Append(">").Append(GstElement("LEDGERNAME", ledger)).Append("<ISDEEMEDPOSITIVE>").Append(debit > 0 ? "Yes" : "No").Append("</ISDEEMEDPOSITIVE><ISPARTYLEDGER>")
                .Append(party ? "Yes" : "No").Append("</ISPARTYLEDGER><AMOUNT>").Append(GstAmount(-debit)).Append("</AMOUNT>").Append(inner).Append("</").Append(list).Append('>');
            return debit;
        }

        private static string GstVoucherType(GstPostRequest input, GstDocument document, string nature)
        {
            // An explicit voucher type wins. Direct natures default to their title-cased name, so
            // payment becomes Payment.
            if (!string.IsNullOrWhiteSpace(document.voucherType)) return document.voucherType.Trim();
            if (IsDirectAccountingNature(nature)) return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nature);
            string note = GstNoteType(document.noteType);
            // Invoices have no built-in default, so a blank purchaseVoucherType leaves the type
            // empty and GstVoucher throws.
            return note == "C" ? GstFirst(input.creditNoteVoucherType, "Credit Note") : note == "D" ? GstFirst(input.debitNoteVoucherType, "Debit Note") : GstFirst(input.purchaseVoucherType);
        }

        // "C" for a credit note, "D" for a debit note, "" for an invoice.
        private static string GstNoteType(string noteType)
        {
            string key = MasterNameMatchKey(noteType);
            // For example, "Credit Note" and "C" both give C; anything else, blank included, is an
            // invoice.
            return key == "C" || key.StartsWith("CREDIT") ? "C" : key == "D" || key.StartsWith("DEBIT") ? "D" : string.Empty;
        }

        private static string GstNature(GstDocument document)
        {
            string nature = (document.transactionNature ?? string.Empty).Trim().ToLowerInvariant();
            // A blank nature defaults to purchase.
            return nature.Length == 0 ? "purchase" : nature;
        }

        private static bool GstInventoryMode(GstDocument document)
        {
            // Needs both the flag and at least one item; otherwise the taxable value posts as one
            // ledger entry.
            return document.inventoryMode && document.inventoryItems != null && document.inventoryItems.Count > 0;
        }

        private static decimal[] GstTaxAmounts(GstDocument document)
        {
            return new[] { document.cgst, document.sgst, document.igst, document.cess };
        }

        // The document's GST rate from its taxes, snapped to the nearest standard rate.
        private static decimal GstDocumentRate(GstDocument document)
        {
            // A zero taxable value gives rate 0, which sends the document to the exempt ledgers.
            if (document.taxable == 0) return 0;
            // Cess is left out of the rate; for example, CGST 90 and SGST 90 on 1000 give 18.
            decimal rate = Math.Abs((document.igst + document.cgst + document.sgst) * 100m / document.taxable);
            foreach (decimal standard in GstStandardRates) if (Math.Abs(rate - standard) < 0.1m) return standard;
            // A rate close to no standard rate is kept to two places; for example, 13.333 becomes
            // 13.33.
            return Math.Round(rate, 2);
        }

        // The line's (else the document's) purchase/sales ledger, else the one mapped for its rate (IGST purchases first
        // for inter-state supplies), else the exempt ledger for a nil rate.
        private static string GstTaxableLedger(GstPostRequest input, GstDocument document, GstInventoryLine line)
        {
            // A line's own positive rate takes precedence over the document's rate.
            decimal rate = line != null && line.gstRate > 0 ? line.gstRate : GstDocumentRate(document);
            bool interState = GstInterState(document);
            // The lookup order is: line ledger, document ledger, the exempt ledger for a zero rate
            // (the IGST exempt ledger first when inter-state), the IGST rate map when inter-state,
            // then the general rate map. The result is empty when none applies.
            return GstFirst(line == null ? null : line.purchaseLedger, document.purchaseLedger, rate == 0 ? GstFirst(interState ? input.igstExemptLedger : null, input.exemptLedger) : null,
                interState ? GstRateLedger(input.igstPurchaseLedgers, rate) : null, GstRateLedger(input.purchaseLedgers, rate));
        }

        // Rate-wise ledgers first when the request is percent-wise, else the one ledger of the tax.
        private static string GstTaxLedger(GstPostRequest input, GstDocument document, int head)
        {
            // Cess has a single ledger that is not mapped by rate.
            if (head == 3) return GstFirst(input.cessLedger);
            decimal rate = GstDocumentRate(document);
            string byRate = GstRateLedger(head == 0 ? input.cgstLedgers : head == 1 ? input.sgstLedgers : input.igstLedgers, rate);
            string single = head == 0 ? input.cgstLedger : head == 1 ? input.sgstLedger : input.igstLedger;
            // The rate maps are keyed by the full document rate for every head, so the CGST ledger
            // for an 18% document sits under "18", not "9".
            return input.percentWise ? GstFirst(byRate, single) : GstFirst(single, byRate);
        }

        private static string GstRateLedger(Dictionary<string, string> ledgers, decimal rate)
        {
            foreach (KeyValuePair<string, string> item in ledgers ?? new Dictionary<string, string>())
            {
                decimal key;
                // Keys may carry a % sign and spaces. Unparsable keys and blank ledgers are
                // skipped, and the first match in enumeration order wins.
                if (decimal.TryParse((item.Key ?? string.Empty).Replace("%", string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out key) && key == rate && !string.IsNullOrWhiteSpace(item.Value))
                    return item.Value.Trim();
            }
            return string.Empty;
        }

        // IGST makes a supply inter-state; without tax, a supplier state other than the place of supply does.
        private static bool GstInterState(GstDocument document)
        {
            // The taxes decide first; only a document with no GST falls back to comparing states.
            if (document.igst != 0) return true;
            if (document.cgst != 0 || document.sgst != 0) return false;
            string place = (document.placeOfSupply ?? string.Empty).Trim(), supplier = StateFromGstin(document.gstin);
            Match code = Regex.Match(place, "^[0-9]{2}");
            // A place of supply that starts with a two-digit code is replaced by the state name at
            // that index, when the index is in range.
            if (code.Success && int.Parse(code.Value, CultureInfo.InvariantCulture) < GstStateNames.Length) place = GstStateNames[int.Parse(code.Value, CultureInfo.InvariantCulture)];
            // If the state is unknown on either side, the supply reads as intra-state.
            return supplier.Length > 0 && place.Length > 0 && MasterNameMatchKey(supplier) != MasterNameMatchKey(place);
        }

        private static string GstTaxability(GstInventoryLine line)
        {
            // An explicit taxability wins, a positive rate implies Taxable, and otherwise the
            // result is empty.
            return GstFirst(line.gstTaxability, line.gstRate > 0 ? "Taxable" : null);
        }

        private static void GstConflict(List<string> conflicts, string label, string existing, string requested)
        {
            if (!string.IsNullOrWhiteSpace(existing) && !string.IsNullOrWhiteSpace(requested) && MasterNameMatchKey(existing) != MasterNameMatchKey(requested))
                conflicts.Add(label + existing.Trim() + " instead of " + requested.Trim());
        }

        // The latest of an object's dated detail lists that applies on the day (yyyymmdd).
        private static XmlElement GstDetailsOn(XmlElement element, string tag, string day)
        {
            XmlElement latest = null;
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement details = node as XmlElement;
                string from = details == null || details.LocalName != tag ? null : GstChild(details, "APPLICABLEFROM");
                // APPLICABLEFROM values compare as yyyymmdd text. Lists dated after the day are
                // skipped, and among equal dates the one that comes later in the document wins.
                if (from != null && string.CompareOrdinal(from, day) <= 0 && (latest == null || string.CompareOrdinal(from, GstChild(latest, "APPLICABLEFROM")) >= 0)) latest = details;
            }
            return latest;
        }

        private static void GstAddLedger(Dictionary<string, string> ledgers, string name, string parent)
        {
            // Names are trimmed, blanks are skipped, and the first parent given for a name is
            // kept.
            if (!string.IsNullOrWhiteSpace(name) && !ledgers.ContainsKey(name.Trim())) ledgers.Add(name.Trim(), parent);
        }

        private static void GstLedgerMessage(StringBuilder messages, string name, bool create, string body)
        {
            // Without create, no ACTION attribute is written.
            messages.Append("<TALLYMESSAGE><LEDGER NAME=\"").Append(Escape(name)).Append('"').Append(create ? " ACTION=\"Create\"" : string.Empty).Append("><NAME>")
                .Append(Escape(name)).Append("</NAME>").Append(body).Append("</LEDGER></TALLYMESSAGE>");
        }

        private static string GstAddress(string list, string tag, params string[] lines)
        {
            StringBuilder xml = new StringBuilder();
            foreach (string line in lines) xml.Append(GstElement(tag, line));
            // Blank lines are dropped, and when none are left the whole list is omitted.
            return xml.Length == 0 ? string.Empty : "<" + list + " TYPE=\"String\">" + xml + "</" + list + ">";
        }

        // An element, or nothing for a blank value.
        private static string GstElement(string tag, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : "<" + tag + ">" + Escape(value.Trim()) + "</" + tag + ">";
        }

        private static string GstFirst(params string[] values)
        {
            // Returns the first non-blank value, trimmed, or an empty string; null values are
            // skipped.
            foreach (string value in values) if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return string.Empty;
        }

        private static string GstRequired(string value, string message)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException(message);
            return value.Trim();
        }

        private static string GstChild(XmlElement element, string tag)
        {
            // Only direct children are read, so a nested element with the same tag is not picked
            // up.
            foreach (XmlNode node in element.ChildNodes) if (node.LocalName == tag) return node.InnerText.Trim();
            return string.Empty;
        }

        private static string GstAmount(decimal value)
        {
            // Always writes two decimals with a dot, whatever the culture of the machine.
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static DateTime GstParseDate(string value)
        {
            DateTime date;
            // Any value that does not normalize to a yyyy-MM-dd date gives MinValue, which the
            // callers treat as having no date.
            return DateTime.TryParseExact(TallyOdbcClient.NormalizeTallyDate(value), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
        }

        private static string GstDateText(string value)
        {
            DateTime date = GstParseDate(value);
            // An invalid or blank date becomes an empty string, which GstElement then leaves out.
            return date == DateTime.MinValue ? string.Empty : date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }
}
