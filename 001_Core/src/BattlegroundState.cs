using System;

namespace Core
{
    /// <summary>
    /// Receiver for the client's battleground queue/match state ("B ...").
    /// Each report is freshness-gated: once the client stops reporting, the
    /// state reads as Unknown after the relevant lifetime.
    /// Wire: "B &lt;status&gt;|&lt;inPvp 0/1&gt;|&lt;prep 0/1&gt;".
    /// </summary>
    public static class BattlegroundState
    {
        public const string PREFIX = "B ";
        /// <summary>
        /// Shortest lifetime, used by Current. All lifetimes count from the same timestamp: an
        /// Active, in-pvp report 70 s old reads Unknown from Current and Recent but still Active
        /// from Held.
        /// </summary>
        public const int STALE_MS = 10000;
        // Lifetime of an idle ("none", not in pvp) report.
        public const int IDLE_STALE_MS = 300000;
        // Lifetime of the last report for result/state consumers.
        public const int RECENT_STALE_MS = 60000;
        // Lifetime of a steady Active, in-pvp report.
        public const int ACTIVE_HOLD_MS = 90000;

        /// <summary>
        /// Unknown is only the initial value; Receive never stores it.
        /// </summary>
        public enum Status { Unknown, None, Queued, Confirm, Active, Ended }

        private static Status status = Status.Unknown;
        private static bool inPvp;
        private static bool preparation; // client-reported gates-closed window
        /// <summary>
        /// MinValue puts the first report infinitely far in the past, so every getter reads Unknown
        /// or false until a message parses.
        /// </summary>
        private static DateTime updated = DateTime.MinValue;

        /// <summary>Gates-closed preparation window, from a recent report.</summary>
        public static bool Preparation => Recent != Status.Unknown && preparation;

        /// <summary>Last report while it's fresh — Unknown if the client stopped reporting.</summary>
        public static Status Current => (DateTime.UtcNow - updated).TotalMilliseconds < STALE_MS ? status : Status.Unknown;

        /// <summary>
        /// Last report while it survives the longer lifetime (RECENT_STALE_MS).
        /// </summary>
        public static Status Recent => (DateTime.UtcNow - updated).TotalMilliseconds < RECENT_STALE_MS ? status : Status.Unknown;

        /// <summary>
        /// Like Recent, but a steady Active while in pvp holds longer (ACTIVE_HOLD_MS).
        /// </summary>
        public static Status Held => (status == Status.Active && inPvp && (DateTime.UtcNow - updated).TotalMilliseconds < ACTIVE_HOLD_MS)
            || (DateTime.UtcNow - updated).TotalMilliseconds < RECENT_STALE_MS ? status : Status.Unknown;

        /// <summary>
        /// The client reports it's in no pvp state at all, within the long
        /// idle lifetime (IDLE_STALE_MS).
        /// </summary>
        public static bool Idle => (DateTime.UtcNow - updated).TotalMilliseconds < IDLE_STALE_MS && status == Status.None && !inPvp;

        /// <summary>
        /// Client's verdict: is the character in pvp, from a recent report?
        /// </summary>
        public static bool InPvp => Recent != Status.Unknown && inPvp;

        /// <summary>
        /// Parses "B ..." (or bare payload); returns false for anything else.
        /// </summary>
        public static bool Receive(string text)
        {
            string payload = text.StartsWith(PREFIX, StringComparison.Ordinal) ? text.Substring(PREFIX.Length) : text;
            string[] f = payload.Split('|');
            // Status and inPvp are required; the preparation field is optional.
            if (f.Length < 2) return false;

            Status parsed;
            switch (f[0])
            {
                case "none": parsed = Status.None; break;
                case "queued": parsed = Status.Queued; break;
                case "confirm": parsed = Status.Confirm; break;
                case "active": parsed = Status.Active; break;
                case "ended": parsed = Status.Ended; break;
                default: parsed = Status.Unknown; break;
            }
            // An unrecognised status changes nothing and keeps the old timestamp, so earlier state
            // keeps ageing toward Unknown.
            if (parsed == Status.Unknown) return false;

            status = parsed;
            // Only an exact "1" counts as in pvp.
            inPvp = f[1] == "1";
            // A report without the third field clears preparation.
            preparation = f.Length > 2 && f[2] == "1";
            updated = DateTime.UtcNow;
            return true;
        }

    }
}
