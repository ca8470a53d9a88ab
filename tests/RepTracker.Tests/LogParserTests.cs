/*
 * Feeds single timestamped game-log lines to LogParser.Parse and checks the LogEvent it returns:
 * the event type, the cleaned mission name and id, the faction, giver and type from comms lines,
 * and null for lines matching nothing. Every line reuses the shared timestamp prefix, so only the
 * pattern text varies between cases.
 */
using RepTracker.Core;
using Xunit;

namespace RepTracker.Tests;

public class LogParserTests
{
    /// <summary>
    /// UTC timestamp with milliseconds, which the Timestamp check expects back as 18:22:31.500.
    /// </summary>
    private const string Ts = "<2026-03-01T18:22:31.500Z> ";
    private const string Id = "5f2c9d1e-0a1b-4c2d-8e3f-112233445566";

    /// <summary>
    /// The first case expects the parser to drop the whole EM4-tagged word, keep the text inside
    /// the C tags, collapse the double space and strip the trailing colon, giving "Frachtlieferung
    /// nach Area18".
    /// </summary>
    [Theory]
    [InlineData("Auftrag angenommen: <EM4>Neu</EM4> Frachtlieferung  nach <C>Area18</C>:", LogEventType.MissionAccepted, "Frachtlieferung nach Area18")]
    [InlineData("Auftrag abgeschlossen: Frachtlieferung", LogEventType.MissionCompleted, "Frachtlieferung")]
    [InlineData("Contract Accepted: Bounty Target", LogEventType.MissionAccepted, "Bounty Target")]
    [InlineData("Mission Completed: Bounty Target", LogEventType.MissionCompleted, "Bounty Target")]
    public void Notification_GivesTypeCleanNameAndId(string content, LogEventType type, string name)
    {
        var ev = LogParser.Parse($"{Ts}[Notice] <SHUDEvent_OnNotification> Added notification \"{content}\" [7] MissionId: [{Id}]");

        Assert.NotNull(ev);
        Assert.Equal(type, ev!.Type);
        Assert.Equal(name, ev.MissionName);
        Assert.Equal(Id, ev.MissionId);
        // Converting to UTC before comparing keeps the check true whether the parser returns a UTC
        // or a local DateTime.
        Assert.Equal(new DateTime(2026, 3, 1, 18, 22, 31, 500, DateTimeKind.Utc), ev.Timestamp.ToUniversalTime());
    }

    [Fact]
    public void Notification_WithoutKnownPrefix_IsNotAMission()
    {
        // A notification whose text starts with none of the accepted or completed prefixes yields
        // no event.
        Assert.Null(LogParser.Parse($"{Ts}Added notification \"Quantum travel ready\" [3]"));
    }

    [Theory]
    [InlineData("MISSION_STATE_COMPLETED", LogEventType.MissionCompleted)]
    [InlineData("MISSION_STATE_WITHDRAWN", LogEventType.MissionWithdrawn)]
    public void MissionEnded_MapsItsState(string state, LogEventType type)
    {
        var ev = LogParser.Parse($"{Ts}<MissionEnded> Received MissionEnded push message for: mission_id {Id} - mission_state {state}");

        Assert.Equal(type, ev!.Type);
        Assert.Equal(Id, ev.MissionId);
        Assert.Null(ev.MissionName);
    }

    [Fact]
    public void MissionEnded_OtherState_FallsThroughToTheLaterChecks()
    {
        var line = $"{Ts}<MissionEnded> mission_id {Id} - mission_state MISSION_STATE_FAILED";
        // An unmapped state alone gives null, yet appending Party Disbanded gives PartyLeft, so
        // the MissionEnded check does not end parsing.
        Assert.Null(LogParser.Parse(line));
        Assert.Equal(LogEventType.PartyLeft, LogParser.Parse(line + " Party Disbanded")!.Type);
    }

    [Fact]
    public void CommsLine_GivesFactionGiverTypeAndMissionId()
    {
        // The giver comes from the bracketed MissionGiver. tag, the faction from AI.Faction. and
        // the type from Missions.MissionType., each with that prefix removed.
        var ev = LogParser.Parse($"{Ts}<CommLink> Mission: [{Id}] Author [MissionGiver.Covalex_Dispatch], AI.Faction.Covalex, Missions.MissionType.Hauling");

        Assert.Equal(LogEventType.CommsInfo, ev!.Type);
        Assert.Equal(Id, ev.MissionId);
        Assert.Equal("Covalex", ev.Faction);
        Assert.Equal("Covalex_Dispatch", ev.MissionGiver);
        Assert.Equal("Hauling", ev.MissionType);
    }

    [Theory]
    [InlineData("<Party> New Member Joined: Pilot", LogEventType.PartyJoined)]
    [InlineData("Partyeinladung akzeptiert", LogEventType.PartyJoined)]
    [InlineData("Du hast die Gruppe verlassen", LogEventType.PartyLeft)]
    [InlineData("You left the party", LogEventType.PartyLeft)]
    public void PartyLines_GiveJoinedOrLeft(string text, LogEventType type)
    {
        Assert.Equal(type, LogParser.Parse(Ts + text)!.Type);
    }

    [Fact]
    public void UnknownOrEmptyLine_GivesNull()
    {
        Assert.Null(LogParser.Parse($"{Ts}[Notice] <Vehicle> Spawned ship"));
        Assert.Null(LogParser.Parse("   "));
    }
}
