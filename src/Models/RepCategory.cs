using System;

namespace RepTracker.Models
{
    /// <summary>
    /// One reputation bucket — Exploration, Cargo, Mercenary, or UEE — with its own
    /// independent rank progress bar in the Legal Status panel.
    /// </summary>
    public class RepCategory
    {
        /// <summary>
        /// Each category's bar is tracked independently of the others.
        /// </summary>
        public string Name { get; set; } = "";            // "Exploration", "Cargo", "Mercenary", "UEE"

        /// <summary>Latest progress percentage observed for this category's bar.</summary>
        public float CurrentPercent { get; set; }

        /// <summary>When the latest percentage was captured.</summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>How many reading sessions contributed to this category over time.</summary>
        public int Measurements { get; set; }

        /// <summary>Best-known rank for this category.</summary>
        public string Rank { get; set; } = "";
    }
}
