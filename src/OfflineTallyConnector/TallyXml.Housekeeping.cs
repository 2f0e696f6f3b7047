/*
 * Builds Tally XML requests and reads their responses for three housekeeping tasks: copying users
 * with their roles into a company, moving a ledger's entries in vouchers to another ledger, and
 * finding and deleting duplicate vouchers. Requests go out through CollectionRequest, and each
 * response is parsed into row objects through the shared Vouchers, LedgerEntries and MasterId
 * helpers. Import requests are then built from those rows through ImportRequest.
 * LedgerReplaceAlterImport needs a response that still holds the voucher whose master id came from
 * ParseLedgerReplaceRows. Delete requests take rows produced by ParseDuplicateVoucherRows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    // User transfer, ledger replacement, duplicates
    internal static partial class TallyXml
    {
        // The company's user roles (security levels) with all their fields.
        public static string UserTransferCompanyRolesRequest(string company)
        {
            return CollectionRequest("JalnolixUserRoles", company, "<TYPE>UserRole</TYPE><NATIVEMETHOD>*</NATIVEMETHOD>", string.Empty);
        }

        // Names only, for releases that export no role with all its fields.
        public static string UserTransferCompanyAllRolesRequest(string company)
        {
            return CollectionRequest("JalnolixAllUserRoles", company, "<TYPE>UserRole</TYPE><FETCH>Name</FETCH>", string.Empty);
        }

        /// <summary>
        /// Keeps one role per name, compared ignoring case, so "Admin" followed by "ADMIN" yields
        /// only the first. Elements with an empty name are skipped, and an unloadable response
        /// gives an empty list.
        /// </summary>
        public static List<UserTransferRole> ParseUserTransferRoles(string response)
        {
            List<UserTransferRole> roles = new List<UserTransferRole>();
            XmlDocument document = Load(response);
            if (document == null) return roles;
            foreach (XmlElement element in document.GetElementsByTagName("USERROLE"))
            {
                string name = NameOf(element);
                if (name.Length > 0 && !roles.Exists(delegate(UserTransferRole role) { return string.Equals(role.name, name, StringComparison.OrdinalIgnoreCase); }))
                    roles.Add(new UserTransferRole { name = name, xml = element.OuterXml });
            }
            return roles;
        }

        public static void ValidateDuplicateVoucherPeriod(string fromDate, string toDate)
        {
            // Both ends must parse, or the error names the end that failed, before the order and
            // length checks run.
            DateTime from = PeriodDate(fromDate, "From"), to = PeriodDate(toDate, "To");
            if (from > to) throw new InvalidDataException("From date cannot be after To date.");
            // The period counts both end days, so equal dates are one day and a difference of 365
            // days is the widest accepted.
            if ((to - from).TotalDays + 1 > 366) throw new InvalidDataException("Select a period of 366 days or less.");
        }

        private static DateTime PeriodDate(string value, string label)
        {
            DateTime parsed;
            // Every non-digit is stripped before parsing, so separators are ignored and the eight
            // remaining digits must read as yyyyMMdd; null becomes empty and fails.
            if (!DateTime.TryParseExact(Regex.Replace(value ?? string.Empty, "[^0-9]", string.Empty), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                throw new InvalidDataException("Select a valid " + label + " date.");
            return parsed;
        }

        // Each user created in the company with the role as the company spells it.
        public static string UserTransferImport(string company, List<UserTransferUser> users, List<UserTransferRole> roles)
        {
            StringBuilder messages = new StringBuilder();
            foreach (UserTransferUser user in users)
            {
                // Matching ignores case so the role goes out as the company spells it; when no
                // role matches, the user's own text is sent unchanged.
                UserTransferRole role = roles.Find(delegate(UserTransferRole item) { return string.Equals(item.name, user.userRole, StringComparison.OrdinalIgnoreCase); });
                messages.Append("<TALLYMESSAGE><USER NAME=\"").Append(Escape(user.userName)).Append("\" ACTION=\"Create\"><NAME>").Append(Escape(user.userName))
                    .Append("</NAME><PASSWORD>").Append(Escape(user.password)).Append("</PASSWORD><USERROLE>").Append(Escape(role == null ? user.userRole : role.name))
                    .Append("</USERROLE><ALLOWBROWSERACCESS>").Append(YesNo(user.allowBrowserAccess)).Append("</ALLOWBROWSERACCESS><ALLOWREMOTEACCESS>")
                    .Append(YesNo(user.allowRemoteAccess)).Append("</ALLOWREMOTEACCESS><ALLOWLOCALTDLS>").Append(YesNo(user.allowLocalTdls))
                    .Append("</ALLOWLOCALTDLS></USER></TALLYMESSAGE>");
            }
            // All users go into one import request, so an empty list yields a request with no
            // messages.
            return ImportRequest("All Masters", company, messages.ToString());
        }

        private static string YesNo(bool value)
        {
            return value ? "Yes" : "No";
        }

        public static string PeriodVoucherRequest(string company, string fromDate, string toDate)
        {
            return CollectionRequest("JalnolixPeriodVouchers", company, "<TYPE>Voucher</TYPE><NATIVEMETHOD>*</NATIVEMETHOD>", string.Empty, fromDate, toDate);
        }

        public static string VoucherByMasterIdRequest(string company, long masterId, string fromDate, string toDate)
        {
            // The master id is written with invariant digits into a filter formula, so only that
            // voucher within the date range comes back.
            return CollectionRequest("JalnolixVoucherByMasterId", company, "<TYPE>Voucher</TYPE><NATIVEMETHOD>*</NATIVEMETHOD><FILTERS>JalnolixIsMasterId</FILTERS>",
                "<SYSTEM TYPE=\"Formulae\" NAME=\"JalnolixIsMasterId\">$MasterId = " + masterId.ToString(CultureInfo.InvariantCulture) + "</SYSTEM>", fromDate, toDate);
        }

        // The vouchers that use the ledger in their own ledger entries; one entry of a clear amount can be moved.
        public static List<LedgerReplaceRow> ParseLedgerReplaceRows(string response, string sourceLedger)
        {
            // Vouchers that never use the ledger yield no row; each other voucher yields one row,
            // marked ineligible with a reason when it cannot be moved.
            List<LedgerReplaceRow> rows = new List<LedgerReplaceRow>();
            foreach (XmlElement voucher in Vouchers(response))
            {
                List<XmlElement> entries = SourceEntries(voucher, sourceLedger);
                if (entries.Count == 0) continue;
                // Only the first matching entry's amount is read. A negative amount is shown as
                // Dr, so -1500 becomes 1500 Dr and +1500 becomes 1500 Cr.
                decimal amount = Amount(ChildText(entries[0], "AMOUNT"));
                // Reasons are checked in order: several matching entries, then cancellation, then
                // a zero amount; the first that holds is kept.
                string reason = entries.Count > 1 ? "The ledger appears in more than one entry of this voucher."
                    : ChildText(voucher, "ISCANCELLED") == "Yes" ? "The voucher is cancelled."
                    : amount == 0 ? "The entry has no amount." : string.Empty;
                rows.Add(new LedgerReplaceRow
                {
                    masterId = MasterId(voucher), alterId = ChildText(voucher, "ALTERID"), guid = ChildText(voucher, "GUID"), date = ChildText(voucher, "DATE"),
                    voucherType = ChildText(voucher, "VOUCHERTYPENAME"), voucherNumber = ChildText(voucher, "VOUCHERNUMBER"), narration = ChildText(voucher, "NARRATION"),
                    sourceLedger = ChildText(entries[0], "LEDGERNAME"), amount = Math.Abs(amount), side = amount < 0 ? "Dr" : "Cr", eligible = reason.Length == 0, reason = reason
                });
            }
            return rows;
        }

        // The voucher as Tally exported it, altered with the source ledger's entry (and party) moved to the target.
        public static string LedgerReplaceAlterImport(string company, string response, long masterId, string sourceLedger, string targetLedger)
        {
            // The voucher is found by master id among the response's vouchers, so the response
            // must be a fresh fetch that still contains it.
            XmlElement voucher = Vouchers(response).Find(delegate(XmlElement item) { return MasterId(item) == masterId; });
            if (voucher == null) throw new InvalidDataException("The voucher is no longer in Tally. Scan again.");
            // The exported element is edited in place and re-sent whole as an Alter, so every
            // field not touched here keeps its exported value.
            voucher.SetAttribute("ACTION", "Alter");
            // Every matching entry is renamed here, not only the first.
            foreach (XmlElement entry in SourceEntries(voucher, sourceLedger)) ((XmlElement)entry.GetElementsByTagName("LEDGERNAME")[0]).InnerText = targetLedger;
            // Only direct PARTYLEDGERNAME children are checked, trimmed and compared ignoring
            // case.
            foreach (XmlElement party in voucher.SelectNodes("PARTYLEDGERNAME"))
                if (string.Equals(party.InnerText.Trim(), sourceLedger, StringComparison.OrdinalIgnoreCase)) party.InnerText = targetLedger;
            return ImportRequest("Vouchers", company, "<TALLYMESSAGE>" + voucher.OuterXml + "</TALLYMESSAGE>");
        }

        // Every voucher of the response with the key of what makes two vouchers the same entry:
        // date, type, bill reference (else voucher number), party, amount and ledger entries.
        public static List<DuplicateVoucherRow> ParseDuplicateVoucherRows(string response)
        {
            List<DuplicateVoucherRow> rows = new List<DuplicateVoucherRow>();
            foreach (XmlElement voucher in Vouchers(response))
            {
                // Each entry becomes a ledger key plus its signed amount, and the list is sorted
                // so that entry order does not change the key.
                List<string> entries = new List<string>();
                decimal amount = 0;
                foreach (XmlElement entry in LedgerEntries(voucher))
                {
                    decimal value = Amount(ChildText(entry, "AMOUNT"));
                    // The voucher amount is the total of the negative entries. Entries of -1000,
                    // -500 and +1500 give 1500.
                    if (value < 0) amount -= value;
                    entries.Add(MasterNameMatchKey(ChildText(entry, "LEDGERNAME")) + ":" + value.ToString("0.00", CultureInfo.InvariantCulture));
                }
                entries.Sort(StringComparer.Ordinal);
                DuplicateVoucherRow row = new DuplicateVoucherRow
                {
                    masterId = MasterId(voucher), alterId = ChildText(voucher, "ALTERID"), guid = ChildText(voucher, "GUID"), date = ChildText(voucher, "DATE"),
                    voucherType = ChildText(voucher, "VOUCHERTYPENAME"), voucherNumber = ChildText(voucher, "VOUCHERNUMBER"), reference = ChildText(voucher, "REFERENCE"),
                    partyLedger = ChildText(voucher, "PARTYLEDGERNAME"), amount = amount, narration = ChildText(voucher, "NARRATION")
                };
                // A bill reference, when present, stands in for the voucher number in the key.
                row.effectiveNumber = row.reference.Length > 0 ? row.reference : row.voucherNumber;
                // The fields are joined by newlines and hashed into a fixed-length key. The date
                // goes in as exported, and names go through MasterNameMatchKey.
                row.duplicateKey = Md5Hex(string.Join("\n", new[] { row.date, MasterNameMatchKey(row.voucherType), MasterNameMatchKey(row.effectiveNumber),
                    MasterNameMatchKey(row.partyLedger), amount.ToString("0.00", CultureInfo.InvariantCulture), string.Join("|", entries.ToArray()) }));
                rows.Add(row);
            }
            // Sorting by master id first makes positions follow master id order within each group.
            rows.Sort(delegate(DuplicateVoucherRow a, DuplicateVoucherRow b) { return a.masterId.CompareTo(b.masterId); });
            Dictionary<string, int> counts = new Dictionary<string, int>();
            // Counts how many vouchers share each key.
            foreach (DuplicateVoucherRow row in rows) counts[row.duplicateKey] = (counts.ContainsKey(row.duplicateKey) ? counts[row.duplicateKey] : 0) + 1;
            Dictionary<string, int> positions = new Dictionary<string, int>();
            foreach (DuplicateVoucherRow row in rows)
            {
                row.duplicateCount = counts[row.duplicateKey];
                // Positions run within each key. Three vouchers sharing a key with master ids 40,
                // 12 and 25 all get count 3, with positions 1 for 12, 2 for 25 and 3 for 40.
                row.duplicatePosition = positions[row.duplicateKey] = (positions.ContainsKey(row.duplicateKey) ? positions[row.duplicateKey] : 0) + 1;
            }
            // Rows are ordered by date string, then grouped by key, then by position. Vouchers
            // with no duplicate (count 1) are still returned.
            rows.Sort(delegate(DuplicateVoucherRow a, DuplicateVoucherRow b)
            {
                int order = string.CompareOrdinal(a.date, b.date);
                if (order == 0) order = string.CompareOrdinal(a.duplicateKey, b.duplicateKey);
                return order != 0 ? order : a.duplicatePosition.CompareTo(b.duplicatePosition);
            });
            return rows;
        }

        public static string VoucherDeleteImport(string company, DuplicateVoucherRow row)
        {
            // One voucher per request, identified by date, type, number, guid and master id taken
            // from the row.
            return ImportRequest("Vouchers", company, "<TALLYMESSAGE><VOUCHER DATE=\"" + Escape(row.date) + "\" VCHTYPE=\"" + Escape(row.voucherType) + "\" ACTION=\"Delete\"><DATE>" +
                Escape(row.date) + "</DATE><VOUCHERTYPENAME>" + Escape(row.voucherType) + "</VOUCHERTYPENAME><VOUCHERNUMBER>" + Escape(row.voucherNumber) + "</VOUCHERNUMBER><GUID>" +
                Escape(row.guid) + "</GUID><MASTERID>" + row.masterId.ToString(CultureInfo.InvariantCulture) + "</MASTERID></VOUCHER></TALLYMESSAGE>");
        }

        /// <summary>
        /// Collects VOUCHER elements at any depth, or none when the response cannot be loaded.
        /// </summary>
        private static List<XmlElement> Vouchers(string response)
        {
            List<XmlElement> vouchers = new List<XmlElement>();
            XmlDocument document = Load(response);
            if (document != null) foreach (XmlElement voucher in document.GetElementsByTagName("VOUCHER")) vouchers.Add(voucher);
            return vouchers;
        }

        /// <summary>
        /// Only direct children under either ledger-entry list name are collected, so nested lists
        /// are not included.
        /// </summary>
        private static List<XmlElement> LedgerEntries(XmlElement voucher)
        {
            List<XmlElement> entries = new List<XmlElement>();
            foreach (XmlNode child in voucher.ChildNodes)
                if (child is XmlElement && (child.Name == "ALLLEDGERENTRIES.LIST" || child.Name == "LEDGERENTRIES.LIST")) entries.Add((XmlElement)child);
            return entries;
        }

        private static List<XmlElement> SourceEntries(XmlElement voucher, string ledger)
        {
            // An entry matches when its ledger name equals the given one, ignoring case.
            return LedgerEntries(voucher).FindAll(delegate(XmlElement entry) { return string.Equals(ChildText(entry, "LEDGERNAME"), ledger, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// Gives 0 when the master id is missing or does not parse as an integer.
        /// </summary>
        private static long MasterId(XmlElement voucher)
        {
            long value;
            return long.TryParse(ChildText(voucher, "MASTERID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// The hash is returned as 32 lowercase hex characters without dashes.
        /// </summary>
        private static string Md5Hex(string value)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
