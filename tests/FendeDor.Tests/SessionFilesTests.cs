/*
 * Checks that session logging keeps each line whole when two threads write at once. Each line must
 * stay whole and appear once in the log file, in getLogText and in the LogLineAdded events. A log
 * call made after Dispose must not throw and must add nothing to the file or the events.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using FendeDor.Services;

namespace FendeDor.Tests;

public class SessionFilesTests
{
    [Fact]
    public void LinesFromTwoThreadsReachTheFileTheTextAndTheEventWhole()
    {
        var marker = Guid.NewGuid().ToString("N");
        var raised = new ConcurrentQueue<string>();
        var session = new SessionFiles();
        session.LogLineAdded += raised.Enqueue;
        Parallel.For(0, 2, thread => { for (var line = 0; line < 300; line++) session.log($"{marker} / {thread} / {line}"); });
        var text = session.getLogText();
        session.Dispose();
        // Because all three sources must hold exactly 600 lines, this line must be dropped, not
        // written.
        session.log("닫힌 뒤");

        // The random marker picks this run's file out of logs left by earlier runs.
        var file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Logs")).Single(path => File.ReadAllText(path).Contains(marker));
        var whole = new Regex($@"^\[\d\d:\d\d:\d\d\.\d{{3}}\] {marker} / [01] / \d+$");
        foreach (var lines in new[] { File.ReadAllLines(file), text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries), raised.ToArray() })
        {
            Assert.Equal(600, lines.Length);
            Assert.All(lines, line => Assert.Matches(whole, line));
            // Stripping the timestamp up to the first ']' leaves only the message; 2 threads × 300
            // = 600 distinct messages proves none was lost or repeated.
            Assert.Equal(600, lines.Distinct().Select(line => line[(line.IndexOf(']') + 1)..]).Distinct().Count());
        }
    }
}
