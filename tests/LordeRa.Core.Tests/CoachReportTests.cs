using System.Net;
using System.Net.Sockets;
using LordeRa.Core.Analysis;

namespace LordeRa.Core.Tests;

/// <summary>Coach reports go through ClaudeReportService to stubs/coach-server, started here on a free local port.</summary>
public sealed class CoachReportTests : IDisposable
{
    private readonly HttpListener _server;

    public CoachReportTests()
    {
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
        Assert.Equal(report, string.Concat(phases.Select(p => p.TextDelta)));
        Assert.Contains("OVERVIEW", report);
        Assert.Contains("YOUR DRIVING STYLE", report);
    }

    [Fact]
    public async Task ChatWithAnAccessCodeAnswersTheLastQuestion()
    {
        ClaudeReportService.AccessCodeProvider = () => "CODE-1";
        var reply = await ClaudeReportService.ContinueChatAsync("summary", "report",
            [new ChatMessage("user", "first"), new ChatMessage("assistant", "answer")], "Why was lap 3 at 1:31.2 slower?");

        Assert.Contains("Why was lap 3 at 1:31.2 slower?", reply);
        Assert.Contains("1:31.2", reply);
    }

    [Fact]
    public async Task MissingOrRefusedCredentialsGiveTheProgramsOwnMessage()
    {
        ClaudeReportService.AccessCodeProvider = () => null;
        ClaudeReportService.ApiKeyProvider = () => " ";
        Assert.False(ClaudeReportService.IsConfigured);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => ClaudeReportService.GenerateAsync("summary"));
        Assert.Equal("No access code on this machine yet.", missing.Message);

        ClaudeReportService.AccessCodeProvider = () => "   ";
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ClaudeReportService.GenerateTeamDayAsync("summary"));
        Assert.Equal("Missing credential or version header.", refused.Message);
    }

    /// <summary>Records progress as it is reported, on the calling thread.</summary>
    private sealed class Progress(List<ReportProgress> seen) : IProgress<ReportProgress>
    {
        public void Report(ReportProgress value) => seen.Add(value);
    }
}
