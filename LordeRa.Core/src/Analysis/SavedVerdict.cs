namespace LordeRa.Core.Analysis;

/// <summary>
/// One verdict, kept against the session it was written about, so reopening a session doesn't mean
/// paying OpenAI to read the same stints again.
/// </summary>
/// <remarks>
/// <para>Why this is a different thing from what was on the screen: <see cref="AiRaceEngineerReviewResult.Response"/>
/// is a review OF LAPS AND STINTS, and it has its own cache keyed on that analysis. A Pulse can be
/// asked of any two files at all, so its cache has to say which two - otherwise switching "compared
/// to" was answered with the old one as if nothing had changed.</para>
///
/// <para>This is a raw string rather than a parsed <c>PulseResult</c> on purpose: if the parsing
/// changes tomorrow, the answer you paid for is still here rather than trapped in yesterday's shape.
/// The screen re-parses this into exactly the UI it can already render.</para>
/// </remarks>
public sealed record SavedVerdict(
    string SessionFile,
    string AgainstFile,
    DateTime GeneratedAtUtc,
    string Text);
