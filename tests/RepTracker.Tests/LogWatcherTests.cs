/*
 * Runs LogWatcher on a real temporary Game.log and checks what reaches its callback: only text
 * appended after Start, a line written in two pieces once and whole, and a shorter replacement
 * file read from its start. The ConcurrentQueue lets the test thread poll with WaitFor while the
 * watcher enqueues.
 */
using System.Collections.Concurrent;
using RepTracker.Core;
using RepTracker.Services;
using Xunit;

namespace RepTracker.Tests;

public class LogWatcherTests
{
    private const string Accepted = "<2026-03-01T18:22:31Z> Added notification \"Contract Accepted: {0}\" [1]\n";

    [Fact]
    public void AppendedLines_ReachTheCallback_OldLinesDoNot()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Game.log");
        // Text written before Start must not be reported, so the watcher has to begin at the
        // current end of the file.
        File.WriteAllText(log, string.Format(Accepted, "Old"));
        var events = new ConcurrentQueue<LogEvent>();
        using var watcher = new LogWatcher(log, events.Enqueue);
        watcher.Start();

        File.AppendAllText(log, "noise\n" + string.Format(Accepted, "New"));

        Assert.True(TestAppData.WaitFor(() => !events.IsEmpty));
        var ev = Assert.Single(events);
        Assert.Equal("New", ev.MissionName);
    }

    [Fact]
    public void LineWrittenInTwoParts_IsParsedOnceWhole()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Game.log");
        File.WriteAllText(log, "");
        var events = new ConcurrentQueue<LogEvent>();
        using var watcher = new LogWatcher(log, events.Enqueue);
        watcher.Start();

        var line = string.Format(Accepted, "Split");
        // Cutting inside the line and pausing 500 ms lets the watcher see the fragment; a single
        // Split event means it waited for the newline.
        File.AppendAllText(log, line[..40]);
        Thread.Sleep(500);
        File.AppendAllText(log, line[40..]);

        Assert.True(TestAppData.WaitFor(() => !events.IsEmpty));
        Assert.Equal("Split", Assert.Single(events).MissionName);
    }

    [Fact]
    public void ShorterFile_IsReadFromItsStart()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Game.log");
        File.WriteAllText(log, string.Join("", Enumerable.Repeat("a long line of an earlier session\n", 20)));
        var events = new ConcurrentQueue<LogEvent>();
        using var watcher = new LogWatcher(log, events.Enqueue);
        watcher.Start();

        // The old 680 bytes exceed the new file's length, so the watcher must notice the shrink
        // and reread from offset zero.
        File.WriteAllText(log, string.Format(Accepted, "Fresh"));

        Assert.True(TestAppData.WaitFor(() => !events.IsEmpty));
        Assert.Equal("Fresh", Assert.Single(events).MissionName);
    }
}
