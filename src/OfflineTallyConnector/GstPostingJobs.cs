/*
 * Declares the state record of a GST posting job and the issue entries it collects. A job keeps
 * the GstPostRequest it was created from, string state, stage and message fields, integer
 * counters, and flags for master resolution and cancellation, along with UTC timestamps.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Security.Cryptography;

namespace OfflineTallyConnector
{
    internal sealed class GstPostingJob
    {
        public string id { get; set; }
        public string signature { get; set; }
        public string state { get; set; }
        public string stage { get; set; }
        public int progress { get; set; }
        public string message { get; set; }
        public GstPostRequest request { get; set; }
        public int total { get; set; }
        public int nextIndex { get; set; }
        public int created { get; set; }
        public int altered { get; set; }
        public int errors { get; set; }
        public int alreadyPosted { get; set; }
        public int retryCount { get; set; }
        public bool mastersResolved { get; set; }
        public bool cancelRequested { get; set; }
        public string lastError { get; set; }
        /// <summary>
        /// A public field rather than a property, and it starts at -1 rather than 0, so a real
        /// index of 0 can be told apart from no index being set.
        /// </summary>
        public int inFlightIndex = -1;
        public DateTime createdUtc { get; set; }
        public DateTime updatedUtc { get; set; }
        /// <summary>
        /// Starts as an empty list, unlike most list members in these files, so a new job can
        /// record an issue without a null check.
        /// </summary>
        public List<GstPostingIssue> issues = new List<GstPostingIssue>();
    }
    internal sealed class GstPostingIssue
    {
        public int index { get; set; }
        public string number { get; set; }
        public string message { get; set; }
    }
}
