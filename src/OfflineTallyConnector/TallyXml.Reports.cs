/*
 * Builds Tally XML requests and reads their responses for three features: the GST return-filing
 * status of party ledgers, a financial-statement snapshot in the non-corporate entity format, and
 * HTML export of a named report. The filing-status list comes from one ledger collection, while a
 * per-party refresh request is checked with ThrowIfTallyActionFailed and read with
 * ParseGstFilingRefreshCount and ParseGstFilingLiveRows. The snapshot needs five collection
 * responses (profile, groups, ledgers, vouchers, stock), fetched by the request builders here and
 * passed together to BuildNceSnapshot. NceSections and NceSectionOfGroup together decide which
 * section and side each ledger's balance lands on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    // GST filing status of parties, NCE financial statements and the CA/GSTP report export.
    internal static partial class TallyXml
    {
        // Sections of the ICAI format for non-corporate entities, each with its side: A assets,
        // L owners' funds and liabilities, I income, E expenses.
        private static readonly string[] NceSections =
        {
            "ownersCapital L", "reservesAndSurplus L", "longTermBorrowings L", "shortTermBorrowings L", "tradePayables L",
            "otherCurrentLiabilities L", "shortTermProvisions L", "propertyPlantAndEquipment A", "nonCurrentInvestments A",
            "otherNonCurrentAssets A", "inventories A", "tradeReceivables A", "cashAndBankBalances A", "shortTermLoansAndAdvances A",
            "otherCurrentAssets A", "revenueFromOperations I", "otherIncome I", "purchasesOfStockInTrade E", "changesInInventories E",
            "otherExpenses E"
        };

        // Tally's predefined groups by the section their ledgers fall in; the nearest group of a ledger's path decides.
        private static readonly Dictionary<string, string> NceSectionOfGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Capital Account", "ownersCapital" }, { "Reserves & Surplus", "reservesAndSurplus" }, { "Loans (Liability)", "longTermBorrowings" },
            { "Secured Loans", "longTermBorrowings" }, { "Unsecured Loans", "longTermBorrowings" }, { "Bank OD A/c", "shortTermBorrowings" },
            { "Sundry Creditors", "tradePayables" }, { "Current Liabilities", "otherCurrentLiabilities" }, { "Duties & Taxes", "otherCurrentLiabilities" },
            { "Provisions", "shortTermProvisions" }, { "Fixed Assets", "propertyPlantAndEquipment" }, { "Investments", "nonCurrentInvestments" },
            { "Misc. Expenses (ASSET)", "otherNonCurrentAssets" }, { "Stock-in-Hand", "inventories" }, { "Sundry Debtors", "tradeReceivables" },
            { "Cash-in-Hand", "cashAndBankBalances" }, { "Bank Accounts", "cashAndBankBalances" }, { "Deposits (Asset)", "shortTermLoansAndAdvances" },
            { "Loans & Advances (Asset)", "shortTermLoansAndAdvances" }, { "Current Assets", "otherCurrentAssets" },
            { "Sales Accounts", "revenueFromOperations" }, { "Direct Incomes", "revenueFromOperations" }, { "Indirect Incomes", "otherIncome" },
            { "Purchase Accounts", "purchasesOfStockInTrade" }, { "Direct Expenses", "otherExpenses" }, { "Indirect Expenses", "otherExpenses" }
        };

        /// <summary>
        /// Fetches every ledger with its parent, GSTIN and filing-status list in one collection;
        /// ParseGstFilingStatusRows reads the answer.
        /// </summary>
        public static string GstFilingStatusCollectionRequest(string company)
        {
            return CollectionRequest("JalnolixGstFilingStatus", company, "<TYPE>Ledger</TYPE><FETCH>Name, Parent, PartyGSTIN, GSTFilingStatus</FETCH>", string.Empty);
        }

        // Tally asks the GST portal which returns the party's GSTIN has filed.
        public static string GstFilingStatusRefreshRequest(string company, string partyName, string gstin)
        {
            // The party name and GSTIN are spliced into the envelope's static variables just
            // before its closing tag. Both are escaped so that a name holding & or < keeps the
            // request well-formed XML.
            return Envelope("Data", "GST Return Filing Status", company, string.Empty).Replace("</STATICVARIABLES>",
                "<SVLEDGERNAME>" + Escape(partyName) + "</SVLEDGERNAME><SVGSTIN>" + Escape(gstin) + "</SVGSTIN></STATICVARIABLES>");
        }

        // A row per filing Tally holds for each party ledger with a GSTIN; a placeholder row when it holds none.
        public static List<GstFilingStatusRow> ParseGstFilingStatusRows(string response)
        {
            // An unreadable response yields an empty list, the same result as a company with no
            // GST parties.
            List<GstFilingStatusRow> rows = new List<GstFilingStatusRow>();
            XmlDocument document = Load(response);
            if (document == null) return rows;
            foreach (XmlElement ledger in document.GetElementsByTagName("LEDGER"))
            {
                // The GSTIN is upper-cased so rows carry one spelling however Tally stored it.
                GstFilingStatusRow party = new GstFilingStatusRow { partyName = NameOf(ledger), groupName = ChildText(ledger, "PARENT"), gstin = ChildText(ledger, "PARTYGSTIN").ToUpperInvariant() };
                // Ledgers without a name or a GSTIN are skipped entirely, so unregistered parties
                // get no row, not even a placeholder.
                if (party.partyName.Length == 0 || party.gstin.Length == 0) continue;
                List<GstFilingStatusRow> filings = GstFilingRows(ledger, party);
                // A party with no usable filing still gets one row, marked isPlaceholder with
                // status "Not checked". For example, a party whose two filing entries both lack a
                // period yields exactly one placeholder row.
                if (filings.Count == 0)
                    filings.Add(new GstFilingStatusRow { partyName = party.partyName, groupName = party.groupName, gstin = party.gstin, returnType = string.Empty, returnPeriod = string.Empty, filingDate = string.Empty, status = "Not checked", filingMode = string.Empty, isPlaceholder = true });
                rows.AddRange(filings);
            }
            return rows;
        }

        /// <summary>
        /// The load check runs first, so only a readable answer is searched for Tally's error text;
        /// partyName appears only in the unreadable-answer message.
        /// </summary>
        public static void ThrowIfTallyActionFailed(string response, string partyName)
        {
            if (Load(response) == null) throw new InvalidOperationException("Tally returned an unreadable answer for " + partyName + ".");
            string error = ResponseErrorMessage(response);
            if (error.Length > 0) throw new InvalidOperationException(error);
        }

        public static int ParseGstFilingRefreshCount(string response)
        {
            XmlDocument document = Load(response);
            // An unreadable response counts as zero returns refreshed.
            return document == null ? 0 : Count(document, "RETURNCOUNT");
        }

        public static List<GstFilingStatusRow> ParseGstFilingLiveRows(string response, GstFilingStatusRow party)
        {
            XmlDocument document = Load(response);
            // The refresh answer is not grouped by ledger, so filings are read from the whole
            // document and labelled with the given party's name, group and GSTIN.
            return document == null ? new List<GstFilingStatusRow>() : GstFilingRows(document.DocumentElement, party);
        }

        private static List<GstFilingStatusRow> GstFilingRows(XmlElement parent, GstFilingStatusRow party)
        {
            List<GstFilingStatusRow> rows = new List<GstFilingStatusRow>();
            // GetElementsByTagName searches all descendants. Because the caller passes one ledger
            // at a time, each filing stays with the ledger it sits under.
            foreach (XmlElement entry in parent.GetElementsByTagName("GSTFILINGSTATUS.LIST"))
            {
                GstFilingStatusRow row = new GstFilingStatusRow
                {
                    partyName = party.partyName, groupName = party.groupName, gstin = party.gstin, returnType = ChildText(entry, "RETURNTYPE"),
                    returnPeriod = ChildText(entry, "RETURNPERIOD"), filingDate = ChildText(entry, "FILINGDATE"), status = ChildText(entry, "STATUS"), filingMode = ChildText(entry, "FILINGMODE")
                };
                // Entries lacking a return type or period are dropped; the date, status and mode
                // may be empty.
                if (row.returnType.Length > 0 && row.returnPeriod.Length > 0) rows.Add(row);
            }
            return rows;
        }

        public static string NceCompanyProfileRequest(string company)
        {
            // The formula filter keeps only the company whose Name equals the current company
            // variable, so the profile matches the requested company.
            return CollectionRequest("JalnolixNceCompany", company,
                "<TYPE>Company</TYPE><FETCH>Name, BasicCompanyFormalName, Address, StateName, CountryName, Pincode, PhoneNumber, MobileNo, Email, Website, IncomeTaxNumber, GSTRegistrationNumber, BooksFrom, StartingFrom</FETCH><FILTERS>JalnolixIsNceCompany</FILTERS>",
                "<SYSTEM TYPE=\"Formulae\" NAME=\"JalnolixIsNceCompany\">$$IsEqual:$Name:##SVCurrentCompany</SYSTEM>");
        }

        public static string NceGroupCollectionRequest(string company)
        {
            // Name and parent alone are enough to rebuild the group tree that maps ledgers to
            // sections.
            return CollectionRequest("JalnolixNceGroups", company, "<TYPE>Group</TYPE><FETCH>Name, Parent</FETCH>", string.Empty);
        }

        public static string NceLedgerCollectionRequest(string company, string fromDate, string toDate)
        {
            // Opening and closing balances are fetched for the period passed to CollectionRequest;
            // BuildNceSnapshot turns them into side-adjusted section amounts.
            return CollectionRequest("JalnolixNceLedgers", company,
                "<TYPE>Ledger</TYPE><FETCH>Name, Parent, LanguageName, Description, MailingName, PartyGSTIN, IncomeTaxNumber, IsBillWiseOn, OpeningBalance, ClosingBalance</FETCH>",
                string.Empty, fromDate, toDate);
        }

        public static string NceStockCollectionRequest(string company, string fromDate, string toDate)
        {
            return CollectionRequest("JalnolixNceStockItems", company,
                "<TYPE>StockItem</TYPE><FETCH>Name, Parent, BaseUnits, OpeningBalance, OpeningValue, ClosingBalance, ClosingValue</FETCH>", string.Empty, fromDate, toDate);
        }

        public static string NceVoucherCollectionRequest(string company, string fromDate, string toDate)
        {
            // Ledger and inventory entries are fetched so BuildNceSnapshot can total debits,
            // credits and voucher counts per ledger.
            return CollectionRequest("JalnolixNceVouchers", company,
                "<TYPE>Voucher</TYPE><FETCH>Date, VoucherTypeName, VoucherNumber, AllLedgerEntries, AllInventoryEntries</FETCH>", string.Empty, fromDate, toDate);
        }

        // Tally writes debit balances and amounts negative; section amounts are positive on their own side.
        // The profit of the period (closing stock included) is carried to reserves and surplus.
        public static NceSnapshot BuildNceSnapshot(string company, string fromDate, string toDate, string companyProfile, string groupCollection, string ledgerCollection, string voucherCollection, string stockCollection)
        {
            // The array order fixes each document's index below: 0 profile, 1 groups, 2 ledgers, 3
            // vouchers, 4 stock items.
            string[] responses = { companyProfile, groupCollection, ledgerCollection, voucherCollection, stockCollection };
            XmlDocument[] documents = new XmlDocument[responses.Length];
            for (int index = 0; index < responses.Length; index++)
            {
                // An error in any one response aborts the whole snapshot, so a statement built
                // from only some of the data is never returned.
                string error = ResponseErrorMessage(responses[index]);
                if (error.Length > 0) throw new InvalidDataException(error);
                documents[index] = Load(responses[index]) ?? throw new InvalidDataException("Tally returned an unreadable answer for the financial statements.");
            }
            // The profile starts as just the company name, which remains if the profile response
            // holds no COMPANY element.
            NceSnapshot snapshot = new NceSnapshot
            {
                company = company, fromDate = fromDate, toDate = toDate, profile = new NceCompanyProfile { name = company }, sections = new List<NceSectionTotal>(),
                ledgers = new List<NceLedgerRow>(), stockItems = new List<NceStockItem>(), totals = new NceSnapshotTotals()
            };
            foreach (XmlElement element in documents[0].GetElementsByTagName("COMPANY"))
            {
                List<string> address = new List<string>();
                // Every ADDRESS element under the company, at any depth, is trimmed; blank ones
                // are dropped and the rest joined with ", ".
                foreach (XmlElement line in element.GetElementsByTagName("ADDRESS")) if (line.InnerText.Trim().Length > 0) address.Add(line.InnerText.Trim());
                snapshot.profile = new NceCompanyProfile
                {
                    name = NameOf(element), formalName = ChildText(element, "BASICCOMPANYFORMALNAME"), address = string.Join(", ", address.ToArray()),
                    state = ChildText(element, "STATENAME"), country = ChildText(element, "COUNTRYNAME"), pincode = ChildText(element, "PINCODE"),
                    phone = ChildText(element, "PHONENUMBER"), mobile = ChildText(element, "MOBILENO"), email = ChildText(element, "EMAIL"), website = ChildText(element, "WEBSITE"),
                    pan = ChildText(element, "INCOMETAXNUMBER"), gstin = ChildText(element, "GSTREGISTRATIONNUMBER"), booksFrom = ChildText(element, "BOOKSFROM"), financialYearFrom = ChildText(element, "STARTINGFROM")
                };
                // Only the first COMPANY element is read.
                break;
            }

            // Group name to parent, case-insensitive; NceParent turns "Primary" into "", so upward
            // walks end at the top of the tree.
            Dictionary<string, string> parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement group in documents[1].GetElementsByTagName("GROUP"))
                if (NameOf(group).Length > 0) parents[NameOf(group)] = NceParent(group);

            Dictionary<string, string> sides = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, NceSectionTotal> sections = new Dictionary<string, NceSectionTotal>(StringComparer.Ordinal);
            // Each entry splits on its space: "tradePayables L" gives sides["tradePayables"] =
            // "L". The same NceSectionTotal object goes into the dictionary and the snapshot list,
            // so totals added by id show up in the snapshot, in table order.
            foreach (string spec in NceSections)
            {
                string[] parts = spec.Split(' ');
                sides[parts[0]] = parts[1];
                sections[parts[0]] = new NceSectionTotal { id = parts[0] };
                snapshot.sections.Add(sections[parts[0]]);
            }

            Dictionary<string, NceLedgerRow> ledgers = new Dictionary<string, NceLedgerRow>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement ledger in documents[2].GetElementsByTagName("LEDGER"))
            {
                string name = NameOf(ledger);
                // With duplicate ledger names, compared case-insensitively, the first ledger is
                // kept.
                if (name.Length == 0 || ledgers.ContainsKey(name)) continue;
                List<string> path = new List<string>();
                // Walks up from the ledger's parent, inserting each group at the front so the path
                // runs from the top group down. For a ledger under "Local Banks" → "Bank Accounts"
                // → "Current Assets", path is [Current Assets, Bank Accounts, Local Banks]. The
                // walk stops on an unknown group, the top, or a repeated group.
                for (string group = NceParent(ledger); group.Length > 0 && !path.Contains(group); )
                {
                    path.Insert(0, group);
                    string next;
                    group = parents.TryGetValue(group, out next) ? next : string.Empty;
                }
                // The Profit & Loss ledger is placed in reserves and surplus whatever its group.
                string section = string.Equals(name, "Profit & Loss A/c", StringComparison.OrdinalIgnoreCase) ? "reservesAndSurplus" : string.Empty;
                // Scans from the nearest group outward, and the first mapped group wins. A failed
                // TryGetValue sets section to null, so it is reset to "" to keep the loop going.
                // In the example above, "Local Banks" misses and "Bank Accounts" gives
                // cashAndBankBalances before "Current Assets" is reached.
                for (int index = path.Count - 1; index >= 0 && section.Length == 0; index--)
                    if (!NceSectionOfGroup.TryGetValue(path[index], out section)) section = string.Empty;
                string side;
                // Liability and income sections keep Tally's sign (credit positive); asset,
                // expense and unmapped ledgers are negated. A cash ledger closing at -5000 gives
                // amount 5000, while a creditor at 3000 stays 3000.
                decimal sign = sides.TryGetValue(section, out side) && (side == "L" || side == "I") ? 1m : -1m;
                // The alias is the second NAME in the language list; with fewer than two names it
                // is empty.
                XmlNodeList names = ledger.SelectNodes("LANGUAGENAME.LIST/NAME.LIST/NAME");
                NceLedgerRow row = new NceLedgerRow
                {
                    name = name, parent = NceParent(ledger), groupPath = string.Join(" > ", path.ToArray()), rootGroup = path.Count > 0 ? path[0] : string.Empty, section = section,
                    alias = names.Count > 1 ? names[1].InnerText.Trim() : string.Empty, description = NceText(ledger, "DESCRIPTION"), mailingName = ChildText(ledger, "MAILINGNAME"),
                    gstin = ChildText(ledger, "PARTYGSTIN"), pan = ChildText(ledger, "INCOMETAXNUMBER"), billWise = string.Equals(NceText(ledger, "ISBILLWISEON"), "Yes", StringComparison.OrdinalIgnoreCase),
                    openingBalance = Amount(NceText(ledger, "OPENINGBALANCE")), closingBalance = Amount(NceText(ledger, "CLOSINGBALANCE")), lastVoucherDate = string.Empty
                };
                // openingBalance and closingBalance keep Tally's raw sign; openingAmount and
                // amount are the side-adjusted values that feed the sections.
                row.openingAmount = sign * row.openingBalance;
                row.amount = sign * row.closingBalance;
                ledgers[name] = row;
                snapshot.ledgers.Add(row);
            }

            foreach (XmlElement voucher in documents[3].GetElementsByTagName("VOUCHER"))
            {
                // Every voucher is counted, including ones touching no known ledger.
                snapshot.voucherCount++;
                string date = NceText(voucher, "DATE");
                HashSet<NceLedgerRow> touched = new HashSet<NceLedgerRow>();
                // LEDGERNAME is found at any depth, and AMOUNT is read as a direct child of the
                // same parent, so each amount pairs with its own entry.
                foreach (XmlElement ledgerName in voucher.GetElementsByTagName("LEDGERNAME"))
                {
                    NceLedgerRow row;
                    if (!ledgers.TryGetValue(ledgerName.InnerText.Trim(), out row)) continue;
                    decimal amount = Amount(NceText((XmlElement)ledgerName.ParentNode, "AMOUNT"));
                    // A negative amount is a debit. Entries of -1000 and +400 on one ledger give
                    // debits 1000, credits 400 and movement 600, which means a net debit.
                    if (amount < 0) row.debits -= amount;
                    else row.credits += amount;
                    row.movement = row.debits - row.credits;
                    // touched makes a voucher with several entries for one ledger count once
                    // towards that ledger's voucherCount and last date.
                    if (!touched.Add(row)) continue;
                    row.voucherCount++;
                    // Ordinal comparison orders dates correctly only when they share a year-first
                    // digit format; the initial "" makes the first date always win.
                    if (string.CompareOrdinal(date, row.lastVoucherDate) > 0) row.lastVoucherDate = date;
                }
            }

            foreach (XmlElement item in documents[4].GetElementsByTagName("STOCKITEM"))
            {
                // Stock values are negated like asset ledgers, so a debit stock value becomes
                // positive; quantities keep the sign as read.
                snapshot.stockItems.Add(new NceStockItem
                {
                    name = NameOf(item), parent = NceParent(item), unit = NceText(item, "BASEUNITS"), openingQuantity = Amount(NceText(item, "OPENINGBALANCE")),
                    closingQuantity = Amount(NceText(item, "CLOSINGBALANCE")), openingValue = -Amount(NceText(item, "OPENINGVALUE")), closingValue = -Amount(NceText(item, "CLOSINGVALUE"))
                });
            }

            foreach (NceLedgerRow row in snapshot.ledgers)
            {
                if (row.section.Length == 0)
                {
                    // Unmapped ledgers stay in the ledger list but add to no section.
                    snapshot.unmappedLedgerCount++;
                    continue;
                }
                sections[row.section].openingAmount += row.openingAmount;
                sections[row.section].amount += row.amount;
                sections[row.section].ledgerCount++;
            }
            NceSectionTotal inventories = sections["inventories"];
            // Stock values feed inventories only when no ledger maps there, so stock is not
            // counted twice.
            if (inventories.ledgerCount == 0)
            {
                foreach (NceStockItem item in snapshot.stockItems)
                {
                    inventories.openingAmount += item.openingValue;
                    inventories.amount += item.closingValue;
                }
            }
            // No group maps to changesInInventories, so its amount comes only from here. Stock
            // rising from 100 to 150 gives -50, which lowers expenses by 50.
            sections["changesInInventories"].amount = inventories.openingAmount - inventories.amount;

            NceSnapshotTotals totals = snapshot.totals;
            foreach (NceSectionTotal total in snapshot.sections)
            {
                // Only income and expense sections count toward profit.
                if (sides[total.id] == "I") totals.income += total.amount;
                else if (sides[total.id] == "E") totals.expenses += total.amount;
            }
            totals.profitBeforeTax = totals.income - totals.expenses;
            // The profit is added to the closing amount of reserves only. Income 1000 and expenses
            // 700 add 300 there.
            sections["reservesAndSurplus"].amount += totals.profitBeforeTax;
            // Asset and liability totals are summed after the profit is carried, so the difference
            // reflects the whole period.
            foreach (NceSectionTotal total in snapshot.sections)
            {
                if (sides[total.id] == "A") totals.assets += total.amount;
                else if (sides[total.id] == "L") totals.equityAndLiabilities += total.amount;
            }
            // Positive when assets exceed owners' funds and liabilities.
            totals.balanceDifference = totals.assets - totals.equityAndLiabilities;
            snapshot.ledgerCount = snapshot.ledgers.Count;
            snapshot.stockItemCount = snapshot.stockItems.Count;
            return snapshot;
        }

        // A named Tally report (Trial Balance, Day Book, ...) of the company, exported as HTML.
        public static string CaReportHtmlRequest(string company, string report, string fromDate, string toDate)
        {
            // Reuses the data envelope and swaps its export format formula from XML to HTML by
            // plain text replacement.
            return Envelope("Data", report, company, string.Empty, fromDate, toDate).Replace("$$SysName:XML", "$$SysName:HTML");
        }

        // A direct child's text (bill allocations and entries below carry the same tags).
        private static string NceText(XmlElement element, string tag)
        {
            // The indexer returns the first direct child only, so an AMOUNT nested in bill
            // allocations or inventory entries is ignored.
            XmlElement child = element[tag];
            return child == null ? string.Empty : child.InnerText.Trim();
        }

        // The parent group; Tally names the top of the tree "Primary" (after a control character).
        private static string NceParent(XmlElement element)
        {
            // Control characters 0x00–0x1F are stripped before the "Primary" check, which is then
            // mapped to "".
            string parent = Regex.Replace(NceText(element, "PARENT"), "[\\x00-\\x1F]", string.Empty).Trim();
            return string.Equals(parent, "Primary", StringComparison.OrdinalIgnoreCase) ? string.Empty : parent;
        }

    }
}
