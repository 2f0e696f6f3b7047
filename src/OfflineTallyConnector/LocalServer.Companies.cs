/*
 * Helpers that connect the local HTTP server to a Tally instance on this machine: origin and body
 * handling, finding Tally's port, reading companies and license serials, storing ledger settings
 * for each company, choosing the target company before an import, and checking request payloads.
 * Every Tally call goes through TallyClient.Send with its own timeout in milliseconds, and
 * TallyXml builds each request and parses each reply. Most reads try one request and fall back to
 * another when it throws or returns an empty list. Imports follow one path:
 * SendGstImportWithCurrentCompanyFallback first calls ResolveCurrentCompanyForUnscopedImport,
 * which uses ReadCurrentTallyCompanies, ReadOpenTallyCompaniesForImportGuard and
 * SingleOpenCompanyMatch, and only after that succeeds does it send the XML without company scope.
 * The only state shared between calls is the verified replacement-ledger cache, which
 * LedgerReplaceTargetLock guards.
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

namespace OfflineTallyConnector {
internal sealed partial class LocalServer {
/// <summary>
/// A missing or blank origin returns true. Otherwise the origin must match one of the three
/// configured origins, ignoring case, or be an absolute loopback URI whose port equals this
/// server's _port. For example, a loopback page on another port is refused.
/// </summary>
private bool IsAllowedOrigin(string origin) {
if (string.IsNullOrWhiteSpace(origin)) {
return true;
}
if (origin.Equals(HostedPortalOrigin, StringComparison.OrdinalIgnoreCase)) {
return true;
}
if (origin.Equals(LegacyPortalOrigin, StringComparison.OrdinalIgnoreCase)) {
return true;
}
if (origin.Equals(GalneBexOrigin, StringComparison.OrdinalIgnoreCase)) {
return true;
}
Uri uri;
return Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback && uri.Port == _port;
}

/// <summary>
/// An empty or whitespace body gives default(T), which is null for reference types. Callers must
/// handle that case; the Validate methods below throw on null input.
/// </summary>
private T ReadJson<T>(HttpRequestData request) {
if (string.IsNullOrWhiteSpace(request.Body)) {
return default(T);
}
return _json.Deserialize<T>(request.Body);
}

/// <summary>
/// A port of 0 means unset and becomes 9000, so 0 never reaches the range check. The returned value
/// is the port to use.
/// </summary>
private static int ValidateTallyPort(int port) {
if (port == 0) {
port = 9000;
}
if (port < 1 || port > 65535) {
throw new InvalidDataException("Tally port must be between 1 and 65535.");
}
return port;
}

/// <summary>
/// The HashSet removes duplicates while the list keeps the order of first insertion. Ports out of
/// range and 12121 are never added.
/// </summary>
private static void AddTallyPortCandidate(List<int> candidates, HashSet<int> seen, int port) {
if (port < 1 || port > 65535 || port == 12121 || !seen.Add(port)) {
return;
}
candidates.Add(port);
}

/// <summary>
/// The probe order is the preferred port first, then the fixed common ports, then live local
/// listeners. For example, a preferred port of 9005 gives 9005, 9000 to 9004, 9006 and so on. A
/// preferred port of 0 fails the range check, so the list starts at 9000.
/// </summary>
private static List<int> TallyPortCandidates(int preferredPort) {
List<int> candidates = new List<int>();
HashSet<int> seen = new HashSet<int>();
AddTallyPortCandidate(candidates, seen, preferredPort);
int[] common = {
9000, 9001, 9002, 9003, 9004, 9005, 9006, 9007, 9008, 9009, 9010, 9999, 10000
};
foreach (int port in common) {
AddTallyPortCandidate(candidates, seen, port);
}
try {
// Listing listeners is best effort. Any exception leaves only the preferred and common ports in
// the list.
IPEndPoint[] listeners =
System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
foreach (IPEndPoint listener in listeners) {
IPAddress address = listener.Address;
// Listeners bound to any address count along with loopback ones, because they also accept local
// connections.
bool loopbackListener = IPAddress.IsLoopback(address)
|| address.Equals(IPAddress.Any)
|| address.Equals(IPAddress.IPv6Any);
if (loopbackListener) {
AddTallyPortCandidate(candidates, seen, listener.Port);
}
// The count is checked after each add, so the list never exceeds 80. At 1800 ms per probe,
// detection is bounded at about 144 seconds.
if (candidates.Count >= 80) {
break;
}
}
} catch {
}
return candidates;
}

/// <summary>
/// The reply needs both an ENVELOPE tag and one of the COMPANY, BODY or HEADER tags. The match is a
/// case-insensitive substring search, so an unrelated service on a probed port is skipped.
/// </summary>
private static bool LooksLikeTallyResponse(string response) {
if (string.IsNullOrWhiteSpace(response)) {
return false;
}
bool envelope = response.IndexOf("<ENVELOPE", StringComparison.OrdinalIgnoreCase) >= 0;
bool tallyPayload = response.IndexOf("<COMPANY", StringComparison.OrdinalIgnoreCase) >= 0 ||
response.IndexOf("<BODY", StringComparison.OrdinalIgnoreCase) >= 0 ||
response.IndexOf("<HEADER", StringComparison.OrdinalIgnoreCase) >= 0;
return envelope && tallyPayload;
}

/// <summary>
/// Candidates are probed in order with a short 1800 ms timeout, and the first Tally-like reply
/// wins. checkedPorts counts every attempt, including failed ones. The method returns 0 with an
/// empty company list when no port answers.
/// </summary>
private static int DetectTallyPort(int preferredPort, out List<string> companies, out int checkedPorts) {
companies = new List<string>();
checkedPorts = 0;
foreach (int candidate in TallyPortCandidates(preferredPort)) {
checkedPorts++;
try {
string response = TallyClient.Send(TallyXml.CurrentCompanyRequest(), candidate, 1800);
if (!LooksLikeTallyResponse(response)) {
continue;
}
companies = TallyXml.ParseNames(response, "COMPANY");
// If the current-company reply names no company, a single 5000 ms company-list request is tried.
// Its failure is ignored.
if (companies.Count == 0) {
try {
companies = TallyXml.ParseNames(
TallyClient.Send(TallyXml.CompanyListRequest(), candidate, 5000),
"COMPANY");
} catch {
}
}
// The port is returned even when both company reads came back empty, because the reply already
// looked like Tally.
return candidate;
} catch {
}
}
return 0;
}

/// <summary>
/// The connection label is set before each stage, so after two failures it reads
/// "xml-current-scoped" and the list is empty. This method never throws.
/// </summary>
private static List<string> ReadCurrentTallyCompanies(int port, out string connection) {
List<string> companies = new List<string>();
connection = "xml-current-direct";
try {
companies = TallyXml.ParseNames(TallyClient.Send(TallyXml.CurrentCompanyRequest(), port, 10000), "COMPANY");
} catch {
}
if (companies.Count > 0) {
return companies;
}
connection = "xml-current-scoped";
try {
companies = TallyXml.ParseNames(TallyClient.Send(TallyXml.CurrentCompanyCollectionRequest(), port, 10000), "COMPANY");
} catch {
}
return companies;
}

/// <summary>
/// All four spellings of the method name are tried and their results merged; the loop does not stop
/// at the first hit. Only if that yields nothing does it try the report request, then the serial
/// list. detection names the last stage attempted.
/// </summary>
private static List<string> ReadTallyLicenseSerials(int port, out string detection) {
List<string> serials = new List<string>();
string[] methodNames = {
"SerialNumber",
"Serial Number",
"RemoteSerialNumber",
"Remote Serial Number"
};
Exception lastError = null;
int successfulTransports = 0;
detection = "license-info-function";
foreach (string methodName in methodNames) {
try {
string response = TallyClient.Send(TallyXml.LicenseSerialRequest(methodName), port, 5000);
// The counter goes up right after Send returns. A parse exception that follows still counts as a
// completed transport.
successfulTransports++;
MergeUnique(serials, TallyXml.ParseLicenseSerial(response));
} catch (Exception ex) {
lastError = ex;
}
}
if (serials.Count > 0) {
return serials;
}

detection = "license-info-report";
try {
string response = TallyClient.Send(TallyXml.LicenseSerialReportRequest(), port, 7000);
successfulTransports++;
MergeUnique(serials, TallyXml.ParseSerials(response));
} catch (Exception ex) {
lastError = ex;
}
if (serials.Count > 0) {
return serials;
}

detection = "xml-company-license-fallback";
try {
string response = TallyClient.Send(TallyXml.SerialListRequest(), port, 10000);
successfulTransports++;
MergeUnique(serials, TallyXml.ParseSerials(response));
} catch (Exception ex) {
lastError = ex;
}

// Empty output is a valid negative result only when at least one query
// completed successfully. A transport failure must remain a failure.
if (successfulTransports == 0 && lastError != null) {
// This rethrows only when every send failed. If at least one reply arrived, an empty list is the
// answer.
throw lastError;
}
return serials;
}

/// <summary>
/// A value is added only if no entry matches it ignoring case. The first spelling and the order are
/// kept, and duplicates inside values are also dropped because target grows as it goes.
/// </summary>
private static void MergeUnique(List<string> target, List<string> values) {
foreach (string value in values) {
if (!target.Exists(delegate(string item) { return string.Equals(item, value, StringComparison.OrdinalIgnoreCase); })) {
target.Add(value);
}
}
}

/// <summary>
/// The root sits under the current user's local application data folder.
/// </summary>
private static string CompanyLedgerConfigurationsRoot {
get {
return Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
"JalnolixPdfToTally",
"company-configurations");
}
}

/// <summary>
/// The name is trimmed, and empty names or names over 200 characters are rejected. The trimmed name
/// is what folder naming uses.
/// </summary>
private static string ValidateCompanyConfigName(string company) {
string clean = (company ?? string.Empty).Trim();
if (clean.Length == 0) {
throw new InvalidDataException("Select a Tally company before saving ledger configuration.");
}
if (clean.Length > 200) {
throw new InvalidDataException("The Tally company name is too long.");
}
return clean;
}

/// <summary>
/// The folder name is a readable prefix plus a hash suffix. For example, "A/B Ltd." becomes the
/// prefix "A_B Ltd". The suffix is the first 12 hex characters of a SHA-256 of the upper-cased
/// name. Names that differ only in case share a folder, while different names that clean to the
/// same prefix get different folders.
/// </summary>
private static string CompanyLedgerConfigFolder(string company) {
string name = ValidateCompanyConfigName(company);
string safeName = Regex.Replace(name, "[^A-Za-z0-9._ -]", "_").Trim(' ', '.');
if (safeName.Length == 0) {
safeName = "Company";
}
// The prefix is cut to 60 characters and trimmed again, so it never ends in a space or dot.
if (safeName.Length > 60) {
safeName = safeName.Substring(0, 60).TrimEnd(' ', '.');
}
byte[] hash;
string suffix;
using (SHA256 sha = SHA256.Create()) {
hash = sha.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant()));
suffix = BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 12);
}
return Path.Combine(CompanyLedgerConfigurationsRoot, safeName + "-" + suffix);
}

/// <summary>
/// folder is set even when the file is missing and null is returned. The stored company must equal
/// the argument, ignoring case; otherwise the record is rejected instead of being loaded for the
/// wrong company.
/// </summary>
private static CompanyLedgerConfigRecord LoadCompanyLedgerConfig(string company, out string folder) {
folder = CompanyLedgerConfigFolder(company);
string filePath = Path.Combine(folder, "gstr2a2b-ledgers.json");
if (!File.Exists(filePath)) {
return null;
}
JavaScriptSerializer serializer = new JavaScriptSerializer();
// The 2 MB read limit matches the limit SaveCompanyLedgerConfig writes under.
serializer.MaxJsonLength = 2 * 1024 * 1024;
CompanyLedgerConfigRecord record = serializer.Deserialize<CompanyLedgerConfigRecord>(File.ReadAllText(filePath, Encoding.UTF8));
if (record == null || record.config == null || !string.Equals(record.company, company, StringComparison.OrdinalIgnoreCase)) {
throw new InvalidDataException("The saved company ledger configuration is invalid.");
}
return record;
}

/// <summary>
/// Returns the folder the file was written to. Any existing configuration is overwritten.
/// </summary>
private static string SaveCompanyLedgerConfig(string company, Dictionary<string, object> config) {
string folder = CompanyLedgerConfigFolder(company);
Directory.CreateDirectory(folder);
CompanyLedgerConfigRecord record = new CompanyLedgerConfigRecord { company = company, savedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), config = config };
JavaScriptSerializer serializer = new JavaScriptSerializer();
serializer.MaxJsonLength = 2 * 1024 * 1024;
string json = serializer.Serialize(record);
// The byte count is checked as well as the serializer's character limit, because multi-byte text
// can stay under 2 MB of characters but exceed 2 MB of UTF-8 bytes.
if (Encoding.UTF8.GetByteCount(json) > 2 * 1024 * 1024) {
throw new InvalidDataException("Company ledger configuration is too large.");
}
string filePath = Path.Combine(folder, "gstr2a2b-ledgers.json");
string tempPath = filePath + ".tmp";
// Writing to a temporary file first means a failed write leaves the previous JSON file untouched.
File.WriteAllText(tempPath, json, Encoding.UTF8);
if (File.Exists(filePath)) {
try {
// If File.Replace throws, the code copies over the target and deletes the temporary file instead.
File.Replace(tempPath, filePath, null);
} catch {
File.Copy(tempPath, filePath, true);
File.Delete(tempPath);
}
} else {
File.Move(tempPath, filePath);
}
return folder;
}

/// <summary>
/// The five requests run in order, with timeouts adding up to 690 seconds. Nothing is caught here,
/// so one failed request fails the whole snapshot.
/// </summary>
private static NceSnapshot ReadNceSnapshot(string company, string fromDate, string toDate, int port) {
string companyProfile = TallyClient.Send(TallyXml.NceCompanyProfileRequest(company), port, 30000);
string groupCollection = TallyClient.Send(TallyXml.NceGroupCollectionRequest(company), port, 60000);
string ledgerCollection = TallyClient.Send(TallyXml.NceLedgerCollectionRequest(company, fromDate, toDate), port, 180000);
string voucherCollection = TallyClient.Send(TallyXml.NceVoucherCollectionRequest(company, fromDate, toDate), port, 300000);
string stockCollection = TallyClient.Send(TallyXml.NceStockCollectionRequest(company, fromDate, toDate), port, 120000);
return TallyXml.BuildNceSnapshot(company, fromDate, toDate, companyProfile, groupCollection, ledgerCollection, voucherCollection, stockCollection);
}

/// <summary>
/// Returns Tally's own spelling of an open company, or throws an error that lists the open
/// companies. If the list request fails or is empty, it falls back to the current-company request,
/// whose failures propagate.
/// </summary>
private static string ResolveOpenCompany(string requestedCompany, int port) {
List<string> openCompanies = new List<string>();
try {
openCompanies = TallyXml.ParseNames(TallyClient.Send(TallyXml.CompanyListRequest(), port, 15000), "COMPANY");
} catch {
}
if (openCompanies.Count == 0) {
openCompanies = TallyXml.ParseNames(TallyClient.Send(TallyXml.CurrentCompanyRequest(), port, 10000), "COMPANY");
}

List<string> normalized = new List<string>();
foreach (string item in openCompanies) {
string value = (item ?? string.Empty).Trim();
// Names are trimmed, and blank entries and "0" are dropped before matching.
if (value.Length > 0 && value != "0" && !normalized.Exists(delegate(string existing) {
return string.Equals(existing, value, StringComparison.OrdinalIgnoreCase);
})) {
normalized.Add(value);
}
}
string requested = (requestedCompany ?? string.Empty).Trim();
string exact = normalized.Find(delegate(string item) {
return string.Equals(item, requested, StringComparison.OrdinalIgnoreCase);
});
if (!string.IsNullOrEmpty(exact)) {
return exact;
}
// For example, "ABC Pvt. Ltd." and "abc pvt ltd" both reduce to ABCPVTLTD. An identity match is
// used only when exactly one open company matches, and the length check stops an input with no
// letters or digits from matching names that have none either.
string requestedIdentity = CompanyIdentity(requested);
List<string> identityMatches = normalized.FindAll(delegate(string item) {
return CompanyIdentity(item) == requestedIdentity;
});
if (requestedIdentity.Length > 0 && identityMatches.Count == 1) {
return identityMatches[0];
}
string openList = normalized.Count == 0 ? "none detected" : string.Join(", ", normalized.ToArray());
throw new InvalidDataException(
"Selected Tally company '" + requested + "' is not open. Refresh companies and select the exact open company. Open companies: " +
openList + ".");
}

/// <summary>
/// Keeps only letters and digits, upper-cased with the invariant culture. Null gives an empty
/// string.
/// </summary>
private static string CompanyIdentity(string value) {
StringBuilder builder = new StringBuilder();
foreach (char character in value ?? string.Empty) {
if (char.IsLetterOrDigit(character)) {
builder.Append(char.ToUpperInvariant(character));
}
}
return builder.ToString();
}

// A Tally reject for GUID import failures is too generic to distinguish a
// company-scope problem from a genuinely invalid record. The scope fallback is
// therefore allowed only when Tally has exactly one open company. If that
// company is the UI-selected company, import there; if it is different, the
// user selected a company that is not open. Never import into an unselected
// open company.
public static string SingleOpenCompanyMatch(string requestedCompany, string[] companies) {
// The same cleaning as in ResolveOpenCompany: trim, drop blanks and "0", and remove duplicates
// ignoring case.
List<string> normalized = new List<string>();
foreach (string item in companies ?? new string[0]) {
string value = (item ?? string.Empty).Trim();
if (value.Length > 0 && value != "0" && !normalized.Exists(delegate(string existing) {
return string.Equals(existing, value, StringComparison.OrdinalIgnoreCase);
})) {
normalized.Add(value);
}
}
// An empty string means no safe match. Callers test it with IsNullOrEmpty.
if (normalized.Count != 1) {
return string.Empty;
}
string requested = (requestedCompany ?? string.Empty).Trim();
string openCompany = normalized[0];
if (string.Equals(openCompany, requested, StringComparison.OrdinalIgnoreCase)) {
return openCompany;
}
string requestedIdentity = CompanyIdentity(requested);
return requestedIdentity.Length > 0 && CompanyIdentity(openCompany) == requestedIdentity
? openCompany
: string.Empty;
}

/// <summary>
/// The report request is tried only if the list request gives nothing. Both failures are swallowed,
/// so an empty list makes SingleOpenCompanyMatch refuse.
/// </summary>
private static List<string> ReadOpenTallyCompaniesForImportGuard(int port) {
List<string> companies = new List<string>();
try {
MergeUnique(companies, TallyXml.ParseNames(TallyClient.Send(TallyXml.CompanyListRequest(), port, 15000), "COMPANY"));
} catch {
}
if (companies.Count == 0) {
try {
MergeUnique(companies, TallyXml.ParseNames(TallyClient.Send(TallyXml.CompanyListReportRequest(), port, 15000), "COMPANY"));
} catch {
}
}
return companies;
}

/// <summary>
/// Returns a verified company name or throws. The open-company list is read only when no current
/// company was detected. When current companies exist but none match, it throws and the message
/// shows "none detected" for open companies.
/// </summary>
private static string ResolveCurrentCompanyForUnscopedImport(string requestedCompany, int port) {
string connectionMode;
List<string> raw = ReadCurrentTallyCompanies(port, out connectionMode);
List<string> currentCompanies = new List<string>();
foreach (string item in raw) {
string value = (item ?? string.Empty).Trim();
if (value.Length > 0 && value != "0" &&
!currentCompanies.Exists(delegate(string existing) {
return string.Equals(existing, value, StringComparison.OrdinalIgnoreCase);
})) {
currentCompanies.Add(value);
}
}
string requested = (requestedCompany ?? string.Empty).Trim();
string exact = currentCompanies.Find(delegate(string item) {
return string.Equals(item, requested, StringComparison.OrdinalIgnoreCase);
});
if (!string.IsNullOrEmpty(exact)) {
return exact;
}
string requestedIdentity = CompanyIdentity(requested);
List<string> identityMatches = currentCompanies.FindAll(delegate(string item) {
return CompanyIdentity(item) == requestedIdentity;
});
if (requestedIdentity.Length > 0 && identityMatches.Count == 1) {
return identityMatches[0];
}
List<string> openCompanies = new List<string>();
if (currentCompanies.Count == 0) {
openCompanies = ReadOpenTallyCompaniesForImportGuard(port);
string openMatch = SingleOpenCompanyMatch(requested, openCompanies.ToArray());
if (!string.IsNullOrEmpty(openMatch)) {
return openMatch;
}
}
string currentList = currentCompanies.Count == 0 ? "none detected" : string.Join(", ", currentCompanies.ToArray());
string openList = openCompanies.Count == 0 ? "none detected" : string.Join(", ", openCompanies.ToArray());
throw new InvalidDataException(
"Tally rejected SVCurrentCompany for explicit company selection, and the " +
"connector will not use an unscoped import until '" + requested + "' " +
"is the verified current company or the only open company. Current desktop company: " +
currentList + ". Open companies: " + openList + ".");
}

/// <summary>
/// The response is returned unchanged unless its error is classed as a current-company scope
/// rejection.
/// </summary>
private static string SendGstImportWithCurrentCompanyFallback(string xml,
string company, int port, int timeout) {
string response = TallyClient.Send(xml, port, timeout);
string responseError = TallyXml.ResponseErrorMessage(response);
if (!TallyXml.IsCurrentCompanyScopeRejected(responseError)) {
return response;
}
ImportResult result = TallyXml.ParseImportResult(response);
// If Tally already created, altered or deleted anything, the XML is not sent again, so nothing is
// imported twice.
if (result.Created != 0 || result.Altered != 0 || result.Deleted != 0) {
return response;
}
// Verify the user's requested company before weakening message scope.
ResolveCurrentCompanyForUnscopedImport(company, port);
// If removing the scope changes nothing, the same XML is not resent and the original reply is
// returned.
string fallback = TallyXml.WithoutCurrentCompanyScope(xml);
return string.Equals(fallback, xml, StringComparison.Ordinal)
? response
: TallyClient.Send(fallback, port, timeout);
}

/// <summary>
/// The company-role request comes first, and the all-roles request runs only if it gives no roles.
/// Failures propagate. Owner is always present, added with empty xml if Tally did not list it.
/// </summary>
private static List<UserTransferRole> ReadUserTransferRoles(string company, int port) {
string companyRolesResponse = TallyClient.Send(
TallyXml.UserTransferCompanyRolesRequest(company),
port,
30000);
List<UserTransferRole> roles = TallyXml.ParseUserTransferRoles(companyRolesResponse);
if (roles.Count == 0) {
string allRolesResponse = TallyClient.Send(TallyXml.UserTransferCompanyAllRolesRequest(company), port, 30000);
roles = TallyXml.ParseUserTransferRoles(allRolesResponse);
}
if (!roles.Exists(delegate(UserTransferRole role) { return string.Equals(role.name, "Owner", StringComparison.OrdinalIgnoreCase); })) {
roles.Add(new UserTransferRole { name = "Owner", xml = string.Empty });
}
return roles;
}

/// <summary>
/// Besides checking, this trims sourceCompany, userName and userRole in place and turns a null
/// password into an empty one.
/// </summary>
private static void ValidateUserTransferPost(UserTransferPostRequest input) {
if (input == null) {
throw new InvalidDataException("Invalid user transfer request.");
}
ValidateTallyPort(input.tallyPort);
if (input.transferUserRoles) {
throw new InvalidDataException("User Role transfer is disabled. Transfer users only.");
}
if (input.targetCompanies == null || input.targetCompanies.Count == 0) {
throw new InvalidDataException("Select at least one target company.");
}
if (input.targetCompanies.Count > 25) {
throw new InvalidDataException("A single transfer can contain a maximum of 25 target companies.");
}
// Targets are compared by CompanyIdentity, so "ABC Ltd" and "abc ltd." count as the same company.
HashSet<string> targetCompanies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
foreach (string companyName in input.targetCompanies) {
string clean = (companyName ?? string.Empty).Trim();
if (clean.Length == 0) {
throw new InvalidDataException("A target company name is blank.");
}
if (!targetCompanies.Add(CompanyIdentity(clean))) {
throw new InvalidDataException("Each target company can be selected only once.");
}
}
input.sourceCompany = (input.sourceCompany ?? string.Empty).Trim();
if (input.transferUserRoles) {
if (input.sourceCompany.Length == 0) {
throw new InvalidDataException("Select the source company for User Roles.");
}
if (input.sourceCompany.Length > 200) {
throw new InvalidDataException("The User Role source company name is too long.");
}
if (targetCompanies.Contains(CompanyIdentity(input.sourceCompany))) {
throw new InvalidDataException("The User Role source company cannot also be a target company.");
}
}
if (input.users == null || input.users.Count == 0) {
throw new InvalidDataException("Select at least one user to transfer.");
}
if (input.users.Count > 200) {
throw new InvalidDataException("A single transfer can contain a maximum of 200 users.");
}
// User names are compared after trimming and ignoring case. The limits are 200 users, 100
// characters for a name or role, and 1 to 128 characters for a password.
HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
foreach (UserTransferUser user in input.users) {
if (user == null) {
throw new InvalidDataException("A user row is invalid.");
}
user.userName = (user.userName ?? string.Empty).Trim();
user.userRole = (user.userRole ?? string.Empty).Trim();
if (user.userName.Length == 0 || user.userName.Length > 100) {
throw new InvalidDataException("Every user name must contain 1 to 100 characters.");
}
if (user.userName.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0) {
throw new InvalidDataException("User names cannot contain line breaks.");
}
if (!names.Add(user.userName)) {
throw new InvalidDataException("Each user name can appear only once.");
}
if (user.userRole.Length == 0 || user.userRole.Length > 100) {
throw new InvalidDataException("Every Excel user needs a valid user role.");
}
user.password = user.password ?? string.Empty;
if (user.password.Length == 0 || user.password.Length > 128) {
throw new InvalidDataException("Every Excel user needs a password of 1 to 128 characters.");
}
if (user.password.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0) {
throw new InvalidDataException("Passwords cannot contain line breaks.");
}
}
}

/// <summary>
/// Allows up to 100 rows. Each row is trimmed and its dates are rewritten in place to yyyyMMdd, and
/// error messages number rows from 1. Dates are checked before the voucher fields, so a row that is
/// bad in both ways reports the date.
/// </summary>
private static void ValidateGstr2BUpdate(Gstr2BUpdateRequest input) {
if (input == null) {
throw new InvalidDataException("Invalid GSTR-2B update request.");
}
if (string.IsNullOrWhiteSpace(input.company)) {
throw new InvalidDataException("Select a Tally company.");
}
ValidateTallyPort(input.tallyPort);
if (input.updates == null || input.updates.Count == 0) {
throw new InvalidDataException("Select at least one invoice or date correction.");
}
if (input.updates.Count > 100) {
throw new InvalidDataException("A single update can contain a maximum of 100 vouchers.");
}
for (int index = 0; index < input.updates.Count; index++) {
Gstr2BVoucherUpdate update = input.updates[index];
if (update == null) {
throw new InvalidDataException("Correction row " + (index + 1) + " is invalid.");
}
update.voucherNumber = (update.voucherNumber ?? string.Empty).Trim();
update.voucherType = (update.voucherType ?? string.Empty).Trim();
update.newReference = (update.newReference ?? string.Empty).Trim();
update.oldDate = ValidateGstr2BDate(update.oldDate, "Tally voucher date on row " + (index + 1), false);
update.newDate = ValidateGstr2BDate(update.newDate, "portal supplier invoice date on row " + (index + 1), true);
if (update.voucherNumber.Length == 0 || update.voucherNumber.Length > 100) {
throw new InvalidDataException("Correction row " + (index + 1) + " needs a valid Tally voucher number.");
}
if (update.voucherType.Length == 0 || update.voucherType.Length > 100) {
throw new InvalidDataException("Correction row " + (index + 1) + " needs a valid Tally voucher type.");
}
if (update.newReference.Length > 100) {
throw new InvalidDataException("The portal bill number on row " + (index + 1) + " is too long.");
}
if (update.newReference.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0) {
throw new InvalidDataException("Portal bill numbers cannot contain line breaks.");
}
// A row must change the bill number, the date, or both.
if (update.newReference.Length == 0 && update.newDate.Length == 0) {
throw new InvalidDataException("Correction row " + (index + 1) + " does not change the bill number or date.");
}
}
}

/// <summary>
/// Non-digits are removed, so "2024-04-05" and "2024/04/05" both become 20240405. Day-first input
/// is not reordered and is read as yyyyMMdd, so it is usually rejected. An optional empty value
/// returns an empty string.
/// </summary>
private static string ValidateGstr2BDate(string value, string label, bool optional) {
string digits = Regex.Replace(value ?? string.Empty, "[^0-9]", string.Empty);
if (optional && digits.Length == 0) {
return string.Empty;
}
DateTime parsed;
if (digits.Length != 8 || !DateTime.TryParseExact(digits, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) {
throw new InvalidDataException("Select a valid " + label + ".");
}
return parsed.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
}

/// <summary>
/// This only checks the period and returns nothing. The range counts both ends, so a single day
/// counts as 1, and a period of up to 92 such days passes.
/// </summary>
private static void ValidateGstr2BPeriod(string fromDate, string toDate) {
string from = Regex.Replace(fromDate ?? string.Empty, "[^0-9]", string.Empty);
string to = Regex.Replace(toDate ?? string.Empty, "[^0-9]", string.Empty);
DateTime fromValue;
if (from.Length != 8 || !DateTime.TryParseExact(from, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fromValue)) {
throw new InvalidDataException("Select a valid From date.");
}
DateTime toValue;
if (to.Length != 8 || !DateTime.TryParseExact(to, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out toValue)) {
throw new InvalidDataException("Select a valid To date.");
}
if (fromValue > toValue) {
throw new InvalidDataException("From date cannot be after To date.");
}
if ((toValue - fromValue).TotalDays + 1 > 92) {
throw new InvalidDataException("Select a period of 92 days or less.");
}
}

/// <summary>
/// The raw dates go to TallyXml.ValidateDuplicateVoucherPeriod before the company, ledger and dates
/// are normalized in place. A preview (altering false) stops after normalizing.
/// </summary>
private static void ValidateLedgerReplaceRequest(LedgerReplaceRequest input, bool altering) {
if (input == null || string.IsNullOrWhiteSpace(input.company) || string.IsNullOrWhiteSpace(input.sourceLedger)) {
throw new InvalidDataException("Select a Tally company and the ledger to clear.");
}
ValidateTallyPort(input.tallyPort);
TallyXml.ValidateDuplicateVoucherPeriod(input.fromDate, input.toDate);
input.company = input.company.Trim();
input.sourceLedger = input.sourceLedger.Trim();
input.fromDate = Regex.Replace(input.fromDate ?? string.Empty, "[^0-9]", string.Empty);
input.toDate = Regex.Replace(input.toDate ?? string.Empty, "[^0-9]", string.Empty);
if (!altering) {
return;
}
// An alter must really be a LedgerReplaceAlterRequest. It must be confirmed, with positive
// masterId and amount, and non-blank guid, alterId and target.
LedgerReplaceAlterRequest alter = input as LedgerReplaceAlterRequest;
if (alter == null || !alter.confirmed || alter.masterId <= 0 || alter.amount <= 0 ||
string.IsNullOrWhiteSpace(alter.guid) || string.IsNullOrWhiteSpace(alter.alterId) ||
string.IsNullOrWhiteSpace(alter.targetLedger)) {
throw new InvalidDataException("Review and confirm one current voucher and an existing replacement ledger.");
}
alter.targetLedger = alter.targetLedger.Trim();
// Source and target are compared after trimming and ignoring case.
if (string.Equals(alter.sourceLedger, alter.targetLedger, StringComparison.OrdinalIgnoreCase)) {
throw new InvalidDataException("Choose a different replacement ledger.");
}
}

/// <summary>
/// A target verified in the last 60 seconds for the same port, company and ledger skips the call to
/// Tally. The lock is not held during the network call, so two callers may both query, and both
/// write the same expiry.
/// </summary>
private static void EnsureLedgerReplaceTargetExists(string company, string targetLedger, int port) {
string key = port.ToString(CultureInfo.InvariantCulture) + "\n" + company + "\n" + targetLedger;
lock (LedgerReplaceTargetLock) {
DateTime expiry;
if (LedgerReplaceVerifiedTargets.TryGetValue(key, out expiry) && expiry > DateTime.UtcNow) {
return;
}
}
// Never auto-create Tally masters on alter; the operator must select an
// existing ledger from the refreshed company ledger list.
string response = TallyClient.Send(TallyXml.AutoLedgerListRequest(company), port, 30000);
List<AutoLedgerMaster> masters = TallyXml.ParseAutoLedgers(response);
if (!masters.Exists(delegate(AutoLedgerMaster master) {
return string.Equals(master.name, targetLedger, StringComparison.OrdinalIgnoreCase);
})) {
// A missing ledger throws before anything is cached, so the next call asks Tally again.
throw new InvalidDataException("The replacement ledger is not present in this Tally company. Refresh and select an existing ledger.");
}
lock (LedgerReplaceTargetLock) {
// Above 128 entries the whole cache is cleared instead of being trimmed one by one, which keeps
// its size bounded.
if (LedgerReplaceVerifiedTargets.Count > 128) {
LedgerReplaceVerifiedTargets.Clear();
}
LedgerReplaceVerifiedTargets[key] = DateTime.UtcNow.AddSeconds(60);
}
}
}
}
