using System;

namespace RepTracker.Core
{
    /// <summary>Mission context evidence gathered from the Game.log stream.</summary>
    public sealed class LogEvent
    {
        public LogEventType Type { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Shared by all party members, so it can link their entries.
        /// </summary>
        public string MissionId { get; set; }               // the shared listing uuid
        /// <summary>
        /// Fields marked "when resolved" stay null until a log line supplies them.
        /// </summary>
        public string MissionName { get; set; }             // display name, when resolved
        public string Faction { get; set; }                 // faction, when resolved
        public string MissionGiver { get; set; }            // publishing author, when resolved
        public string MissionType { get; set; }             // mission type, when resolved
        public string MemberName { get; set; }
        public string RawLine { get; set; } = "";           // raw log line

        public override string ToString()
        {
            // Unresolved fields print empty, which shows what is still missing in logs.
            return $"{Type} id={MissionId} name=\"{MissionName}\" fac={Faction} giver={MissionGiver} type={MissionType}";
        }
    }
}
