using System;

namespace RepTracker.Models
{
    /// <summary>The mission being viewed in the terminal.</summary>
    public class MissionContext
    {
        /// <summary>
        /// Meant to match mission records across party members who took the same listing.
        /// </summary>
        public string MissionId { get; set; } = "";      // listing uuid shared by all party members
        public string MissionName { get; set; } = "";    // display name

        /// <summary>
        /// Whitespace-only names count as missing.
        /// </summary>
        public bool HasName { get { return !string.IsNullOrWhiteSpace(MissionName); } }
        public string Faction { get; set; } = "";
        public string MissionGiver { get; set; } = "";
        public string MissionType { get; set; } = "";    // e.g. "Dynamic Mining"
        public bool MissionShared { get; set; }
        public DateTime AcceptedAt { get; set; }
    }
}
