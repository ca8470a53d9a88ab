using System.Globalization;
using System.Text.RegularExpressions;

namespace RepTracker.Core;

public enum LogEventType
{
    None,
    MissionAccepted,
    MissionCompleted,
    MissionWithdrawn,
    CommsInfo,
    MissionShared,
    PartyJoined,
    PartyLeft,
}

/// <summary>
/// A structured event derived from a single Game.log line. Anything that
/// doesn't match a known shape comes back as <c>null</c> so the consumer can
/// skip it without probing.
/// </summary>
public static class LogParser
{
    private static readonly Regex TimestampRx = new(
        @"^<(?<ts>\d{4}-\d{2}-\d{2}T[\d:.]+Z)>",
        RegexOptions.Compiled);

    // MissionEnded takes priority over the per-mission notification lines
    // because it carries the terminal mission_state. Only the COMPLETED and
    // WITHDRAWN states produce an event; other states fall through.
    private static readonly Regex MissionEndedRx = new(
        @"MissionEnded.*?mission_id\s+(?<id>[a-fA-F0-9-]{6,}).*?mission_state\s+(?<state>MISSION_STATE_\w+)",
        RegexOptions.Compiled);

    private static readonly Regex NotificationRx = new(
        @"Added notification\s+""(?<content>[^""]*)""",
        RegexOptions.Compiled);

    // Bare `MissionId: [uuid]` form, used to attach an id to notification
    // events when the line carries one.
    private static readonly Regex MissionIdBracketRx = new(
        @"MissionId:\s*\[(?<id>[a-fA-F0-9-]{6,})\]",
        RegexOptions.Compiled);
    private static readonly Regex FactionRx = new(
        @"AI\.Faction\.(?<faction>[^,\s\]]+)",
        RegexOptions.Compiled);
    private static readonly Regex MissionGiverRx = new(
        @"MissionGiver\.(?<giver>[^,\s\]]+)",
        RegexOptions.Compiled);
    private static readonly Regex MissionTypeRx = new(
        @"Missions\.MissionType\.(?<type>[^,\s\]]+)",
        RegexOptions.Compiled);
    private static readonly Regex CommsMissionRx = new(
        @"Mission:\s*\[(?<id>[a-fA-F0-9-]{6,})\]",
        RegexOptions.Compiled);

    // Party join/leave signals.
    private const string PartyLeftDe = "Gruppe verlassen";
    private const string PartyLeftEn = "left the party";
    private static readonly Regex PartyJoinRx = new(
        "accept invitation",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex EmBlockRx = new(
        @"<EM\d*>.*?</EM\d*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex AnyTagRx = new(
        @"<[^>]*>", RegexOptions.Compiled);

    // Known completion/acceptance prefixes; multiple prefixes accommodate DE/EN.
    private static readonly string[] CompletedPrefixes =
    {
        "Auftrag abgeschlossen:",
        "Contract Complete:", "Contract Completed:",
        "Mission Complete:", "Mission Completed:",
    };

    private static readonly string[] AcceptedPrefixes =
    {
        "Auftrag angenommen:",
        "Contract Accepted:", "Mission Accepted:",
    };

    public static LogEvent? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var ts = ParseTimestamp(line);

        // 1) MissionEnded — terminal signal. We bucket by state-token so
        //    withdrawal and completion map to their respective event types
        //    and other exits (Failed/Expired) fall through.
        var me = MissionEndedRx.Match(line);
        // A MissionEnded line whose state is neither COMPLETED nor WITHDRAWN does not return here;
        // it is tested against the notification, details and party checks below.
        if (me.Success)
        {
            var state = me.Groups["state"].Value;
            // State is matched by substring, so any MISSION_STATE_ token containing COMPLETED or
            // WITHDRAWN maps to that type.
            var type = state.Contains("COMPLETED") ? LogEventType.MissionCompleted
                     : state.Contains("WITHDRAWN") ? LogEventType.MissionWithdrawn
                     : LogEventType.None;
            if (type != LogEventType.None)
            {
                return new LogEvent
                {
                    Type = type,
                    Timestamp = ts,
                    MissionId = me.Groups["id"].Value,
                    RawLine = line,
                };
            }
        }

        // 2) Added-notification with an explicit completion/acceptance verb.
        //    This carries the localised display name, which the bare
        //    MissionEnded line never does.
        var m = NotificationRx.Match(line);
        // Completed prefixes are tried before accepted ones; a notification matching neither falls
        // through to the later checks rather than returning null.
        if (m.Success)
        {
            var content = m.Groups["content"].Value;
            if (TryStripPrefix(content, CompletedPrefixes, out var completedName))
                return new LogEvent
                {
                    Type = LogEventType.MissionCompleted,
                    Timestamp = ts,
                    MissionName = completedName,
                    MissionId = ExtractBracketMissionId(line),
                    RawLine = line,
                };
            if (TryStripPrefix(content, AcceptedPrefixes, out var acceptedName))
                return new LogEvent
                {
                    Type = LogEventType.MissionAccepted,
                    Timestamp = ts,
                    MissionName = acceptedName,
                    MissionId = ExtractBracketMissionId(line),
                    RawLine = line,
                };
        }

        // 3) Mission details: faction, giver and mission type.
        if (line.Contains("AI.Faction.") || line.Contains("MissionGiver.")
                                        || line.Contains("Missions.MissionType."))
        {
            var fm  = FactionRx.Match(line);
            var gm  = MissionGiverRx.Match(line);
            var tm  = MissionTypeRx.Match(line);
            if (fm.Success || gm.Success || tm.Success)
            {
                // The id here comes from the `Mission: [..]` form, not `MissionId: [..]`, so
                // MissionId is null when only the latter is present.
                var midm = CommsMissionRx.Match(line);
                return new LogEvent
                {
                    Type        = LogEventType.CommsInfo,
                    Timestamp   = ts,
                    MissionId   = midm.Success ? midm.Groups["id"].Value : null,
                    Faction     = fm.Success  ? fm.Groups["faction"].Value : null,
                    MissionGiver= gm.Success  ? gm.Groups["giver"].Value   : null,
                    MissionType = tm.Success  ? tm.Groups["type"].Value    : null,
                    RawLine     = line,
                };
            }
        }

        // 4) Party membership signals, in English and German.
        if (line.Contains("New Member Joined", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Party Launch",      StringComparison.OrdinalIgnoreCase) ||
            PartyJoinRx.IsMatch(line) ||
            line.Contains("Partyeinladung akzeptiert", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Partyeinladung erhalten"))
        {
            return new LogEvent
            {
                Type = LogEventType.PartyJoined,
                Timestamp = ts,
                RawLine = line,
            };
        }
        if (line.Contains("Party Disbanded", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Member Left",      StringComparison.OrdinalIgnoreCase) ||
            line.Contains(PartyLeftDe,        StringComparison.OrdinalIgnoreCase) ||
            line.Contains(PartyLeftEn,        StringComparison.OrdinalIgnoreCase))
        {
            return new LogEvent
            {
                Type = LogEventType.PartyLeft,
                Timestamp = ts,
                RawLine = line,
            };
        }

        // Lines matching no known shape yield null so callers can skip them.
        return null;
    }

    /// <summary>
    /// Localised mission names carry embedded markup tags
    /// (<c>&lt;EM4&gt;…&lt;/EM4&gt;</c>, <c>&lt;/C&gt;</c>). We drop EM blocks,
    /// strip the remaining tags, trim a trailing colon and collapse repeated
    /// whitespace.
    /// </summary>
    public static string CleanMissionName(string raw)
    {
        // Null and empty input both yield an empty string, never null.
        if (string.IsNullOrEmpty(raw)) return "";
        // EM blocks are removed with their inner text before generic tags are stripped; reversing
        // the order would keep the EM content.
        var s = EmBlockRx.Replace(raw, "");
        s = AnyTagRx.Replace(s, "");
        s = s.Trim();
        // Trims whitespace, then a trailing colon, then whitespace again, e.g. "Cargo Run :"
        // becomes "Cargo Run".
        s = s.TrimEnd(':').Trim();
        // Collapses gaps left where tags were removed, e.g. "A  B" becomes "A B".
        s = Regex.Replace(s, @"\s{2,}", " ");
        return s;
    }

    /// <summary>
    /// The first prefix found anywhere in content wins, in array order, and only the text after it
    /// is kept, so anything before the prefix is dropped.
    /// </summary>
    private static bool TryStripPrefix(string content, string[] prefixes, out string cleanedName)
    {
        // Set before the loop because an out parameter must be assigned on the false path too.
        cleanedName = "";
        foreach (var prefix in prefixes)
        {
            var idx = content.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;
            cleanedName = CleanMissionName(content[(idx + prefix.Length)..]);
            return true;
        }
        return false;
    }


    private static string? ExtractBracketMissionId(string line)
    {
        var m = MissionIdBracketRx.Match(line);
        return m.Success ? m.Groups["id"].Value : null;
    }

    /// <summary>
    /// Returns local time; a line without a parseable timestamp gets the current time instead, so
    /// such events are stamped when read rather than when logged.
    /// </summary>
    private static DateTime ParseTimestamp(string line)
    {
        var m = TimestampRx.Match(line);
        // AssumeUniversal with AdjustToUniversal reads the trailing Z as UTC and yields a Utc-kind
        // value, which ToLocalTime then converts.
        if (m.Success && DateTime.TryParse(
                m.Groups["ts"].Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var ts))
        {
            return ts.ToLocalTime();
        }
        return DateTime.Now;
    }
}
