namespace RepTracker.Models
{
    /// <summary>A Legal Status panel reading.</summary>
    public class OcrResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// A reading of 78.5 means the bar is 78.5% full within the current rank.
        /// </summary>
        public float ProgressPercent { get; set; }     // 0..100, e.g. 78.5

        public string Faction { get; set; } = "";      // "Nova Tanaris", "UEE"

        public string Status { get; set; } = "";       // "Neutral", "Friendly", "Hostile", etc.

        public string ActiveRank { get; set; } = "";   // current rank (Novice / Corporal / ...)

        public string Category { get; set; } = "";     // detected pool: "Exploration", "Cargo", "Mercenary", "UEE"

        /// <summary>
        /// Set when Success is false, to tell why the reading failed.
        /// </summary>
        public string Reason { get; set; } = "";       // short code when unsuccessful
    }
}
