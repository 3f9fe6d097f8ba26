/*
 * Starts the stub coach server on a free loopback port for each test instance and points
 * `LORDERA_SERVICE_URL` at it. `ClaudeReportService` then sends its real requests to that server.
 * Each test sets the service's static credential providers itself, and `Dispose` closes the server
 * and clears those providers. The stub builds its replies from each request, so these tests check
 * what the program sends and how it parses the replies: sections, drill lines, sheet values,
 * remembered rules and the error messages it surfaces.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using LordeRa.Core.Analysis;

namespace LordeRa.Core.Tests;

/// <summary>Coach reports go through ClaudeReportService to stubs/coach-server, started here on a free local port.</summary>
public sealed class CoachReportTests : IDisposable
{
    private readonly HttpListener _server;

    public CoachReportTests()
    {
        // Port 0 lets the system pick a free port; the probe is stopped again so that the
        // `HttpListener` can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = CoachServer.CoachServer.Start($"http://localhost:{port}/");
        Environment.SetEnvironmentVariable("LORDERA_SERVICE_URL", $"http://localhost:{port}");
    }

    public void Dispose()
    {
        _server.Close();
        // Both providers are static, so they are cleared here to keep one test's credentials out
        // of the next.
        ClaudeReportService.AccessCodeProvider = null;
        ClaudeReportService.ApiKeyProvider = null;
    }

    [Fact]
    public async Task SessionReportStreamsBackSectionBySection()
    {
        ClaudeReportService.AccessCodeProvider = () => null;
        ClaudeReportService.ApiKeyProvider = () => "test-key";
        var session = Fixtures.Session("coach.ibt");
        var summary = SessionReportBuilder.BuildSummary(session, session.Laps[0], session.Laps);
        var phases = new List<ReportProgress>();

        var report = await ClaudeReportService.GenerateAsync(summary, new Progress(phases));

        Assert.Equal(ReportPhase.Sending, phases[0].Phase);
        // All of the report's text arrives through the deltas, so joining them in order rebuilds
        // the returned report exactly.
        Assert.Equal(report, string.Concat(phases.Select(p => p.TextDelta)));
        // The stub echoes every section the system prompt names, in capitals, so these headings
        // come from the program's own prompt.
        Assert.Contains("OVERVIEW", report);
        Assert.Contains("YOUR DRIVING STYLE", report);
        Assert.Contains("SAME EVERY LAP?", report);

        // The closing drill line is stored under the track and read back, as the program does.
        var key = TrackSegments.KeyFor(session.Stats.TrackName, session.Stats.CarName);
        var drill = Drills.Parse(report, TrackSegments.SegmentsFor(session.Stats.TrackName, session.Laps[0]),
            TrackGeometry.LapLengthMetres(session.Laps[0].Samples), "coach.ibt");
        Drills.Save(key, drill!);
        var back = Drills.Load(key);
        // The stub's drill line names the segment whose best minimum speed rose most above its
        // first lap's value, here S2 at 72.6.
        Assert.Equal((2, DrillMetric.MinSpeed, true, 72.6f), (back!.SegmentNumber, back.Metric, back.AtLeast, back.Target));
    }

    [Fact]
    public void NumberedLinesInCapitalsStayInTheirList()
    {
        var report = CoachReport.Parse("PRIORITIES\n1. S4 BRAKING TOO EARLY\nQUESTIONS FOR YOU\n1. IS S2 LOOSE ON ENTRY?\nSETUP IDEAS\nNone.");

        Assert.Equal(4, report.Priorities.Single().Segment);
        Assert.Equal(["IS S2 LOOSE ON ENTRY?"], report.Questions);
        // Numbered lines written in capitals stay as items of their list instead of opening new
        // sections, so only the three headings count.
        Assert.Equal(3, report.Sections.Count);
    }

    [Fact]
    public async Task InterviewAnswersYieldTheStatedSheetValues()
    {
        ClaudeReportService.AccessCodeProvider = () => "CODE-1";
        ChatMessage[] asked = [new("assistant", "1. What gearing did Race 1 run?")];

        // The answer splits at commas and "and" into parts; "caster up 1 dot" is dropped because
        // the stub ignores any part containing up, down, more or less.
        var stated = await ClaudeReportService.ExtractSheetValuesAsync(ClaudeReportService.WithInterview("summary",
            [.. asked, new("user", "race1.xrk: Rear sprocket 82, cold pressure FL 0.60 and caster up 1 dot")]));
        // With no "name:" prefix, the stub answers NONE, which must yield no values.
        var none = await ClaudeReportService.ExtractSheetValuesAsync(ClaudeReportService.WithInterview("summary",
            [.. asked, new("user", "It felt loose all day.")]));

        Assert.Equal([new("race1.xrk", "Rear sprocket", "82"), new ClaudeReportService.StatedValue("race1.xrk", "cold pressure FL", "0.60")], stated);
        Assert.Empty(none);
    }

    [Fact]
    public async Task ChatRuleWithAFigureComesBackAsAProfileNote()
    {
        ClaudeReportService.AccessCodeProvider = () => "CODE-1";
        var reply = await ClaudeReportService.ContinueChatAsync("summary", "report", [],
            "Thanks. The minimum pressure is 159 kPa in this series.");

        var remembered = Regex.Matches(reply, @"^REMEMBER:\s*(.+)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
        // The sentence is kept because it has a rule word ("minimum") and a digit.
        Assert.Equal(["The minimum pressure is 159 kPa in this series."], remembered);
    }

    [Fact]
    public async Task ChatWithAnAccessCodeAnswersTheLastQuestion()
    {
        ClaudeReportService.AccessCodeProvider = () => "CODE-1";
        var reply = await ClaudeReportService.ContinueChatAsync("summary", "report",
            [new ChatMessage("user", "first"), new ChatMessage("assistant", "answer")], "Why was lap 3 at 1:31.2 slower?");

        Assert.Contains("Why was lap 3 at 1:31.2 slower?", reply);
        Assert.Contains("1:31.2", reply);
        // The message has a figure but no rule word, so no REMEMBER line is added.
        Assert.DoesNotContain("REMEMBER:", reply);
    }

    [Fact]
    public async Task MissingOrRefusedCredentialsGiveTheProgramsOwnMessage()
    {
        ClaudeReportService.AccessCodeProvider = () => null;
        ClaudeReportService.ApiKeyProvider = () => " ";
        Assert.False(ClaudeReportService.IsConfigured);
        // With no access code and only a blank API key, the service is not configured and fails
        // with its own message.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => ClaudeReportService.GenerateAsync("summary"));
        Assert.Equal("No access code on this machine yet.", missing.Message);

        ClaudeReportService.AccessCodeProvider = () => "   ";
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ClaudeReportService.GenerateTeamDayAsync("summary"));
        // A whitespace access code is sent anyway, and the stub's 401 error text surfaces as the
        // exception message.
        Assert.Equal("Missing credential or version header.", refused.Message);
    }

    /// <summary>Records progress as it is reported, on the calling thread.</summary>
    private sealed class Progress(List<ReportProgress> seen) : IProgress<ReportProgress>
    {
        /// <summary>
        /// Unlike `Progress&lt;T&gt;`, this adds each report at once on the calling thread, so the
        /// list is complete as soon as the awaited call returns.
        /// </summary>
        public void Report(ReportProgress value) => seen.Add(value);
    }
}
