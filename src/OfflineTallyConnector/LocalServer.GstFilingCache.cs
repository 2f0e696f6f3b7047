/*
 * Runs a background GST filing-status check over a company's GSTIN parties and keeps the results
 * in a local JSON cache, alongside a small HTTP request reader, a MIME lookup and a client that
 * posts XML to Tally on the loopback address. ProcessGstFilingBulkJob fetches the collection rows,
 * overlays earlier live results through MergePersistedGstLiveRows, and then works through each
 * distinct party. For each party it tries the 12-hour cache, reserves a 15-minute cooldown slot,
 * sends a refresh request and stores the rows with CompleteGstLiveLookup. Cache access goes
 * through GstLiveCacheLock, and job progress goes through GstBulkJobLock.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Updates job under GstBulkJobLock so that other threads reading it see consistent
        /// counters. While the party loop runs, processed equals updated + cached + failed, because
        /// each party ends up in exactly one of those three and the finally block counts it once.
        /// The outer catch adds one more failure when the collection step itself fails.
        /// </summary>
        private static void ProcessGstFilingBulkJob(GstFilingStatusBulkJob job)
        {
            try
            {
                // The collection request gets 180000 ms (3 minutes), and each per-party refresh
                // below gets 240000 ms (4 minutes).
                string collectionXml = TallyClient.Send(TallyXml.GstFilingStatusCollectionRequest(job.company), job.tallyPort, 180000);
                List<GstFilingStatusRow> collectionRows = TallyXml.ParseGstFilingStatusRows(collectionXml);
                // Cached live rows replace matching collection rows before filtering, so a party's
                // earlier results stay visible in the list.
                MergePersistedGstLiveRows(job.company, collectionRows);
                Dictionary<string, GstFilingStatusRow> parties = new Dictionary<string, GstFilingStatusRow>(StringComparer.OrdinalIgnoreCase);
                foreach (GstFilingStatusRow row in collectionRows)
                {
                    // A partyType of "All", compared without case, keeps every group; any other
                    // value must equal the row's groupName.
                    if (!string.Equals(job.partyType, "All", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(row.groupName, job.partyType, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Only rows whose trimmed GSTIN is exactly 15 characters are looked up; rows
                    // with blank or other lengths are skipped silently.
                    if (string.IsNullOrWhiteSpace(row.gstin) || row.gstin.Trim().Length != 15)
                        continue;
                    // When several rows share a party name and GSTIN, such as one row per return,
                    // they collapse to one lookup, and the first row seen is kept.
                    string key = row.partyName + "|" + row.gstin.Trim();
                    if (!parties.ContainsKey(key))
                        parties[key] = row;
                }

                lock (GstBulkJobLock)
                {
                    job.total = parties.Count;
                    // With no eligible parties the job finishes here, and the loop below does
                    // nothing before the final "completed" block.
                    job.state = parties.Count == 0 ? "completed" : "running";
                    job.message = parties.Count == 0 ? "No GSTIN party ledgers were found." : "Background lookup is running for " + parties.Count + " GSTIN parties.";
                    if (parties.Count == 0)
                        job.completedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                }

                foreach (GstFilingStatusRow party in parties.Values)
                {
                    lock (GstBulkJobLock)
                    {
                        job.currentParty = party.partyName;
                        job.message = "Checking " + party.partyName + "...";
                    }

                    try
                    {
                        // The cache key is company plus GSTIN, without the party name. If two
                        // parties share a GSTIN, the second finds the first's stored rows and
                        // counts as cached.
                        string key = job.company + "|" + party.gstin.Trim();
                        if (TryGetCachedGstLiveRows(key, out List<GstFilingStatusRow> rows))
                        {
                            lock (GstBulkJobLock) { job.cached += 1; }
                            // The continue still runs the finally block, so a cache hit is counted
                            // in processed.
                            continue;
                        }

                        int retryMinutes;
                        // The reservation is saved before the network call, so a lookup that later
                        // throws still blocks that GSTIN for the 15-minute cooldown.
                        if (!TryReserveGstLiveLookup(key, out retryMinutes))
                            throw new InvalidOperationException("Lookup was attempted recently; retry after " + retryMinutes + " minute(s).");

                        string response = TallyClient.Send(TallyXml.GstFilingStatusRefreshRequest(job.company, party.partyName, party.gstin), job.tallyPort, 240000);
                        TallyXml.ThrowIfTallyActionFailed(response, party.partyName);
                        int returnedCount = TallyXml.ParseGstFilingRefreshCount(response);
                        // A zero refresh count and an empty parse both become failures, so empty
                        // results are never cached and CompleteGstLiveLookup is never called with
                        // no rows.
                        if (returnedCount == 0)
                            throw new InvalidOperationException("The GST portal returned no filing details.");
                        rows = TallyXml.ParseGstFilingLiveRows(response, party);
                        if (rows.Count == 0)
                            throw new InvalidOperationException("Tally completed the lookup but did not return readable filing rows.");
                        CompleteGstLiveLookup(key, rows);
                        lock (GstBulkJobLock) { job.updated += 1; }
                    }
                    catch (Exception ex)
                    {
                        lock (GstBulkJobLock)
                        {
                            job.failed += 1;
                            // Failure messages are capped at GstPostingBatchSize entries, but
                            // failed still counts every failure.
                            if (job.failures.Count < GstPostingBatchSize)
                                job.failures.Add(party.partyName + ": " + CleanError(ex));
                        }
                    }
                    finally
                    {
                        lock (GstBulkJobLock)
                        {
                            job.processed += 1;
                            job.currentParty = string.Empty;
                            job.message = job.processed + " of " + job.total + " parties processed.";
                        }
                    }
                }

                lock (GstBulkJobLock)
                {
                    job.state = "completed";
                    job.completedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    job.message = job.total + " parties processed: " + job.updated + " updated, " + job.cached + " reused, " + job.failed + " failed.";
                }
            }
            catch (Exception ex)
            {
                lock (GstBulkJobLock)
                {
                    job.state = "failed";
                    job.failed += 1;
                    job.currentParty = string.Empty;
                    job.completedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    job.message = CleanError(ex);
                    if (job.failures.Count < GstPostingBatchSize)
                        job.failures.Add(job.message);
                }
            }
        }

        private static readonly bool PaidGstLiveLookupEnabled = true;
        private static readonly object GstLiveCacheLock = new object();
        private static readonly Dictionary<string, GstLiveCacheEntry> GstLiveCache = new Dictionary<string, GstLiveCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object GstBulkJobLock = new object();
        private static readonly object BusyJobLock = new object();
        private static readonly Dictionary<string, BusyConversionJob> BusyJobs = new Dictionary<string, BusyConversionJob>(StringComparer.OrdinalIgnoreCase);
        private static readonly object BusyPostingJobLock = new object();
        private static readonly Dictionary<string, BusyPostingJob> BusyPostingJobs = new Dictionary<string, BusyPostingJob>(StringComparer.OrdinalIgnoreCase);
        private static readonly object GstPostingJobLock = new object();
        private static readonly object GstPostingSendLock = new object();
        private static readonly Dictionary<string, GstPostingJob> GstPostingJobs = new Dictionary<string, GstPostingJob>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> GstPostingWorkers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object BusyPickerLock = new object();
        private static readonly object BankPdfPickerLock = new object();
        private static readonly object LedgerReplaceTargetLock = new object();
        private static readonly Dictionary<string, DateTime> LedgerReplaceVerifiedTargets = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly string GstLiveCacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalnolixPdfToTally",
            "gst-filing-status-cache.json");

        /// <summary>
        /// Serves a cached result only if it is under 12 hours old, measured from the first row's
        /// lastUpdatedAt. For example, rows stamped 08:00 UTC are served until just before 20:00
        /// UTC. Returns a new list, but the row objects in it are the same ones held in the cache.
        /// </summary>
        private static bool TryGetCachedGstLiveRows(string key, out List<GstFilingStatusRow> rows)
        {
            lock (GstLiveCacheLock)
            {
                EnsureGstLiveCacheLoaded();
                GstLiveCacheEntry cached;
                DateTime updatedAt;
                // The rows' own update time: a later lookup that fails moves attemptedAt but not the rows.
                if (GstLiveCache.TryGetValue(key, out cached) &&
                    cached.rows != null &&
                    cached.rows.Count > 0 &&
                    DateTime.TryParse(cached.rows[0].lastUpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out updatedAt) &&
                    DateTime.UtcNow - updatedAt.ToUniversalTime() < TimeSpan.FromHours(12))
                {
                    // Copying the list keeps callers from adding to or removing from the cached
                    // list.
                    rows = new List<GstFilingStatusRow>(cached.rows);
                    return true;
                }
            }
            // The out value is null on a miss, an expired entry, an empty row list or an
            // unparsable timestamp.
            rows = null;
            return false;
        }

        /// <summary>
        /// Allows at most one live lookup per key every 15 minutes and records the attempt time in
        /// the persisted cache. It does not require rows, so a key can be reserved even when it has
        /// never had a successful result.
        /// </summary>
        private static bool TryReserveGstLiveLookup(string key, out int retryMinutes)
        {
            lock (GstLiveCacheLock)
            {
                EnsureGstLiveCacheLoaded();
                TimeSpan cooldown = TimeSpan.FromMinutes(15);
                GstLiveCacheEntry entry;
                if (GstLiveCache.TryGetValue(key, out entry) && DateTime.UtcNow - entry.attemptedAt < cooldown)
                {
                    // Reports the remaining cooldown, rounded up, with a minimum of 1. For
                    // example, an attempt 4 min 10 s ago leaves 10 min 50 s, which gives 11.
                    retryMinutes = Math.Max(1, (int)Math.Ceiling((cooldown - (DateTime.UtcNow - entry.attemptedAt)).TotalMinutes));
                    return false;
                }
                // TryGetValue leaves entry null when the key is missing, so a new entry is created
                // with only attemptedAt and null rows. An existing entry keeps its rows.
                if (entry == null)
                    GstLiveCache[key] = new GstLiveCacheEntry { attemptedAt = DateTime.UtcNow };
                else
                    entry.attemptedAt = DateTime.UtcNow;
                SaveGstLiveCache();
            }
            retryMinutes = 0;
            return true;
        }

        /// <summary>
        /// Stamps every row as live with one shared UTC timestamp, and replaces the key's entry.
        /// That timestamp is what TryGetCachedGstLiveRows later checks for the 12-hour freshness
        /// window.
        /// </summary>
        private static void CompleteGstLiveLookup(string key, List<GstFilingStatusRow> rows)
        {
            lock (GstLiveCacheLock)
            {
                EnsureGstLiveCacheLoaded();
                string timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                foreach (GstFilingStatusRow row in rows)
                {
                    row.live = true;
                    row.lastUpdatedAt = timestamp;
                }
                // Replacing the whole entry discards any earlier rows for this key, and
                // attemptedAt restarts the cooldown from the moment of completion.
                GstLiveCache[key] = new GstLiveCacheEntry
                {
                    attemptedAt = DateTime.UtcNow,
                    rows = new List<GstFilingStatusRow>(rows)
                };
                SaveGstLiveCache();
            }
        }

        /// <summary>
        /// Loads the JSON cache file at most once per process. Every caller shown here holds
        /// GstLiveCacheLock while calling it.
        /// </summary>
        private static void EnsureGstLiveCacheLoaded()
        {
            if (GstLiveCacheLoaded) return;
            // The flag is set before reading, so a missing or unreadable file is not retried. The
            // cache then starts empty, and the next save overwrites the file.
            GstLiveCacheLoaded = true;
            try
            {
                if (!File.Exists(GstLiveCacheFile)) return;
                string json = File.ReadAllText(GstLiveCacheFile, Encoding.UTF8);
                // The length limit of 32 MiB matches the one used when saving.
                Dictionary<string, GstLiveCacheEntry> saved = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, GstLiveCacheEntry>>(json);
                if (saved == null) return;
                // Entries with blank keys or null values are dropped, and loaded entries overwrite
                // any in-memory entries that have the same key.
                foreach (var item in saved)
                    if (!string.IsNullOrWhiteSpace(item.Key) && item.Value != null)
                        GstLiveCache[item.Key] = item.Value;
            }
            catch
            {
                // Ignore corrupt local cache.
            }
        }

        /// <summary>
        /// Writes the whole dictionary on every call, so callers hold GstLiveCacheLock to keep it
        /// from changing while it is serialized.
        /// </summary>
        private static void SaveGstLiveCache()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GstLiveCacheFile));
                string temporaryFile = GstLiveCacheFile + ".new";
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                string json = serializer.Serialize(GstLiveCache);
                // Writing to a ".new" file and then swapping it in means a failed write leaves the
                // previous cache file in place.
                File.WriteAllText(temporaryFile, json, Encoding.UTF8);
                if (File.Exists(GstLiveCacheFile))
                    File.Replace(temporaryFile, GstLiveCacheFile, null);
                else
                    File.Move(temporaryFile, GstLiveCacheFile);
            }
            catch
            {
                // The cache is non-critical; failures to save are ignored.
            }
        }

        /// <summary>
        /// Overlays this company's cached live rows onto rows, changing the list in place, and then
        /// sorts it. The cached row objects are added directly, so the live and lastUpdatedAt
        /// values set here also change the cache entries.
        /// </summary>
        private static void MergePersistedGstLiveRows(string company, List<GstFilingStatusRow> rows)
        {
            if (rows == null)
                return;
            lock (GstLiveCacheLock)
            {
                EnsureGstLiveCacheLoaded();
                // Keys are matched by the prefix "company|", without case, so every GSTIN stored
                // for this company is merged.
                string prefix = (company ?? string.Empty).Trim() + "|";
                foreach (var item in GstLiveCache)
                {
                    if (!item.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                        item.Value == null ||
                        item.Value.rows == null)
                        continue;
                    foreach (GstFilingStatusRow cached in item.Value.rows)
                    {
                        if (cached == null) continue;
                        // Removes a current row when the party and GSTIN match and either it is a
                        // placeholder or its return type and period equal the cached row's. This
                        // way a placeholder gives way to any cached row for that party.
                        rows.RemoveAll(current =>
                            string.Equals(current.partyName, cached.partyName, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(current.gstin, cached.gstin, StringComparison.OrdinalIgnoreCase) &&
                            (current.isPlaceholder ||
                             (string.Equals(current.returnType, cached.returnType, StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(current.returnPeriod, cached.returnPeriod, StringComparison.OrdinalIgnoreCase))));
                        cached.live = true;
                        if (string.IsNullOrWhiteSpace(cached.lastUpdatedAt))
                            cached.lastUpdatedAt = item.Value.attemptedAt.ToString("o", CultureInfo.InvariantCulture);
                        rows.Add(cached);
                    }
                }
            }
            // Sorts by party name, then by return type, then by return period in descending order,
            // all as ordinal strings ignoring case. For example, periods "042024" and "032024"
            // come out with "042024" first.
            rows.Sort((left, right) =>
            {
                int byParty = StringComparer.OrdinalIgnoreCase.Compare(left.partyName, right.partyName);
                if (byParty != 0) return byParty;
                int byType = StringComparer.OrdinalIgnoreCase.Compare(left.returnType, right.returnType);
                return byType == 0 ? StringComparer.OrdinalIgnoreCase.Compare(right.returnPeriod, left.returnPeriod) : byType;
            });
        }
    }

    /// <summary>
    /// Holds one cache record. attemptedAt drives the 15-minute cooldown, and rows stays null after
    /// a reservation until a lookup completes.
    /// </summary>
    internal sealed class GstLiveCacheEntry
    {
        public DateTime attemptedAt;
        public List<GstFilingStatusRow> rows;
    }

    /// <summary>
    /// State of one bulk filing-status job. In the code shown, it is read and written under
    /// GstBulkJobLock. Timestamps are round-trip ("o") UTC strings, and state moves from "running"
    /// to "completed" or "failed".
    /// </summary>
    internal sealed class GstFilingStatusBulkJob
    {
        public string id;
        public string company;
        public string partyType;
        public int tallyPort;
        public string state;
        public int total;
        public int processed;
        public int updated;
        public int cached;
        public int failed;
        public string currentParty;
        public string message;
        public string startedAt;
        public string completedAt;
        public List<string> failures;
    }

    internal sealed class HttpRequestData
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;

        /// <summary>
        /// Header names are looked up without case, and a missing header gives an empty string
        /// instead of null.
        /// </summary>
        public string GetHeader(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>
        /// Reads header bytes one at a time until CR LF CR LF, with a limit of 64 KiB, and then
        /// reads a body of Content-Length bytes. It returns null if the stream ends before the
        /// headers are complete, or if the request line is blank.
        /// </summary>
        public static HttpRequestData Read(Stream stream)
        {
            MemoryStream headerBuffer = new MemoryStream();
            int matched = 0;
            byte[] marker = new byte[] { 13, 10, 13, 10 };
            while (headerBuffer.Length < 65536)
            {
                int value = stream.ReadByte();
                if (value < 0)
                    return null;
                headerBuffer.WriteByte((byte)value);
                if (value == marker[matched])
                {
                    matched++;
                    if (matched == marker.Length)
                        break;
                }
                else
                {
                    // On a mismatch, a CR may still start a new terminator. For example, CR LF CR
                    // CR resets to 1 rather than 0.
                    matched = value == marker[0] ? 1 : 0;
                }
            }
            // This only happens when the 65536-byte limit is reached before the terminator.
            if (matched != marker.Length)
                throw new InvalidDataException("HTTP headers are too large.");

            byte[] headerBytes = headerBuffer.ToArray();
            // The four terminator bytes are cut off before the headers are split into lines.
            string headerText = Encoding.ASCII.GetString(headerBytes, 0, headerBytes.Length - marker.Length);
            string[] lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
                return null;
            string[] parts = lines[0].Split(' ');
            if (parts.Length < 2)
                throw new InvalidDataException("Malformed HTTP request.");
            // The request line is split on single spaces, so parts[1] is the path. Only the method
            // is uppercased.
            HttpRequestData request = new HttpRequestData { Method = parts[0].ToUpperInvariant(), Path = parts[1] };
            int length = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                // A repeated header keeps its last value.
                request.Headers[name] = value;
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(value, out length);
            }
            if (length < 0) throw new InvalidDataException("Invalid request length.");
            if (length > 32 * 1024 * 1024) throw new InvalidDataException("Request is too large.");
            byte[] body = new byte[length];
            int offset = 0;
            // If the stream ends early, the loop stops, and only the bytes actually received are
            // decoded.
            while (offset < length)
            {
                int read = stream.Read(body, offset, length - offset);
                if (read <= 0) break;
                offset += read;
            }
            request.Body = Encoding.UTF8.GetString(body, 0, offset);
            return request;
        }
    }

    internal static class MimeTypes
    {
        /// <summary>
        /// Picks a Content-Type from the file extension, ignoring case. Any extension not listed
        /// gets "application/octet-stream".
        /// </summary>
        public static string For(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".mjs": return "application/javascript; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png": return "image/png";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }
    }

    internal static class TallyClient
    {
        /// <summary>
        /// Decodes the reply as UTF-8, but the StreamReader honours a byte order mark if the reply
        /// has one.
        /// </summary>
        public static string Send(string xml, int port, int timeout)
        {
            using (MemoryStream output = new MemoryStream(SendBytes(xml, port, timeout)))
            using (StreamReader reader = new StreamReader(output, Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        public static byte[] SendBytes(string xml, int port, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
            request.Method = "POST";
            request.ContentType = "application/xml; charset=utf-8";
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.Proxy = null;
            request.KeepAlive = false;
            // Uses HTTP/1.0 with no keep-alive, no proxy and no 100-continue, so each call uses
            // one plain connection that is closed afterwards.
            request.ProtocolVersion = HttpVersion.Version10;
            request.ServicePoint.Expect100Continue = false;
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            // GetResponse throws for error status codes, so a caller only gets bytes back from a
            // successful reply.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream())
            {
                stream.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
