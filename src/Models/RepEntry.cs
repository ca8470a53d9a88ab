using System;

namespace RepTracker.Models
{
    /// <summary>A reputation delta recorded as a specific mission's reward.</summary>
    public class RepEntry
    {
        public DateTime Timestamp { get; set; }

        // Which mission and its facts.
        public string MissionId { get; set; } = "";
        public string MissionName { get; set; } = "";
        public string Faction { get; set; } = "";
        public string MissionGiver { get; set; } = "";
        public string MissionType { get; set; } = "";
        public bool MissionShared { get; set; }

        public float RepPercentBefore { get; set; }   // rank progress % before

        public float RepPercentAfter { get; set; }    // rank progress % after

        /// <summary>
        /// Expected to equal After minus Before, for example 78.5 - 70.0 gives 8.5.
        /// </summary>
        public float RepPercentDelta { get; set; }    // gained

        public bool OcrSuccess { get; set; }

        public string Rank { get; set; } = "";        // which rank's bar this was

        /// <summary>
        /// Share of the rank bar one mission fills on its own, for comparing across party sizes.
        /// </summary>
        public float MissionRepFull { get; set; }     // % of this rank's bar the mission fills alone

        /// <summary>
        /// Zero means the published value is unknown, not that the mission gave no reputation.
        /// </summary>
        public int ExpectedRepPoints { get; set; }    // published mission rep (0 = unknown)

        /// <summary>
        /// Defaults to 1 so a solo run never divides by zero.
        /// </summary>
        public int PartySize { get; set; } = 1;

        public string CompletionType { get; set; } = "Complete";

        public bool InParty { get; set; }

        // character context
        public string Company { get; set; } = "";
        public string Department { get; set; } = "";
        public string Category { get; set; } = "";    // rep type: Mercenary / Cargo / Exploration
    }
}
