namespace LordeRa.Core.Analysis;

/// <summary>The sheet for one session, and what it changed</summary>
public sealed record SessionSetupSheet(
    IReadOnlyList<SetupItem> Items,
    IReadOnlyList<SetupChange> Changes)
{
    /// <summary>No setup anywhere: no file to read, nothing entered, nothing carried</summary>
    public static readonly SessionSetupSheet Empty = new([], []);

    /// <summary>The sheet as a name/value map, for lookup rather than reading</summary>
    public IReadOnlyDictionary<string, string> Values =>
        Items.ToDictionary(i => i.Name, i => i.Value, StringComparer.OrdinalIgnoreCase);
}
