/*
 * VehicleKind pairs a machine type with where it was driven. VehicleBook holds a case-insensitive
 * map from canonical vehicle name to kind. The map is loaded from vehicles.json on first use and
 * rewritten whole after each change. Names pass through VehicleAliases.CanonicalName first, so a
 * renamed machine keeps its answer. KindFor returns the stored kind or falls back to Guess from
 * the session source. Describe gives screen labels, and every simulator kind shows as sim racing
 * whatever its machine.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// What sort of machine this is, and where it was driven — two separate axes, since the
/// same sort of machine can be driven for real or in a simulator.
/// </summary>
public readonly record struct VehicleKind(MachineKind Machine, Arena Arena)
{
    /// <summary>True for a kart.</summary>
    [JsonIgnore] public bool IsKart => Machine == MachineKind.Kart;

    /// <summary>True when driven in a simulator.</summary>
    [JsonIgnore] public bool IsSim => Arena == Arena.Simulator;
}

/// <summary>
/// Remembers the kind of each vehicle already asked about, so the question isn't asked
/// again next time the same vehicle turns up.
/// </summary>
public static class VehicleBook
{
    /// <summary>
    /// The path is re-resolved through LordeRaStorage on each access.
    /// </summary>
    static string BookPath => LordeRaStorage.File("vehicles.json");

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Guards _kinds for loading, reading, changing and saving, so concurrent callers never load
    /// twice or save mid-change.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Null means not yet loaded; ForgetAll sets it back to null to force a fresh read.
    /// </summary>
    static Dictionary<string, VehicleKind>? _kinds;

    /// <summary>
    /// The kind of vehicle driven, by the name it is listed under, or a guess from the
    /// source when this vehicle hasn't been asked about before.
    /// </summary>
    public static VehicleKind KindFor(string? vehicleName, SessionSource source)
    {
        var name = VehicleAliases.CanonicalName(vehicleName);
        // A null or blank canonical name skips the book and goes straight to the guess.
        if (name is { Length: > 0 })
        {
            lock (Gate)
            {
                LoadIfNeeded();
                // A stored answer always beats the guess. The lock is released before Guess runs.
                if (_kinds!.TryGetValue(name, out var stored)) return stored;
            }
        }
        return Guess(source);
    }

    /// <summary>What a vehicle is likely to be, before anyone has been asked.</summary>
    public static VehicleKind Guess(SessionSource source) => source == SessionSource.MyChron
        ? new VehicleKind(MachineKind.Kart, Arena.Real)   // a data logger on a kart recorded it
        : new VehicleKind(MachineKind.Other, Arena.Simulator); // iRacing: a simulator

    /// <summary>True when this vehicle has been confirmed already, so there's no need to ask again.</summary>
    public static bool IsKnown(string? vehicleName)
    {
        var name = VehicleAliases.CanonicalName(vehicleName);
        // Blank names are never known, so callers keep asking about them.
        if (name is not { Length: > 0 }) return false;
        lock (Gate) { LoadIfNeeded(); return _kinds!.ContainsKey(name); }
    }

    /// <summary>Records that a vehicle has been asked about, and what was answered.</summary>
    public static void Set(string? vehicleName, VehicleKind kind)
    {
        var name = VehicleAliases.CanonicalName(vehicleName);
        // Blank names are ignored and nothing is saved.
        if (name is not { Length: > 0 }) return;
        lock (Gate)
        {
            LoadIfNeeded();
            // Replaces any earlier answer, then the whole map is written out.
            _kinds![name] = kind;
            Save();
        }
    }

    /// <summary>Removes a vehicle already answered for, so the next outing asks all over again.</summary>
    public static void Forget(string? vehicleName)
    {
        var name = VehicleAliases.CanonicalName(vehicleName);
        if (name is not { Length: > 0 }) return;
        lock (Gate)
        {
            LoadIfNeeded();
            // The file is only rewritten when an entry was actually removed.
            if (_kinds!.Remove(name)) Save();
        }
    }

    /// <summary>A copy of every learned kind.</summary>
    public static IReadOnlyDictionary<string, VehicleKind> All()
    {
        // Returns a copy with the same comparer, so callers can't change the cached map.
        lock (Gate) { LoadIfNeeded(); return new Dictionary<string, VehicleKind>(_kinds!, StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>Every machine kind a driver can pick, in declaration order.</summary>
    public static IReadOnlyList<MachineKind> Machines { get; } = Enum.GetValues<MachineKind>().ToList();

    /// <summary>What they're called on screen.</summary>
    public static string Describe(MachineKind machine) => machine switch
    {
        MachineKind.Kart         => "Kart",
        MachineKind.RaceCar      => "Race car",
        MachineKind.FormulaCar   => "Formula car",
        MachineKind.TouringCar   => "Touring car",
        MachineKind.RallyCar     => "Rally car",
        MachineKind.BuggyOffRoad => "Buggy / off-road",
        _                        => "Other",
    };

    /// <summary>What they're called on screen; anything driven in a simulator shows as sim racing.</summary>
    public static string Describe(VehicleKind kind) => kind.Arena == Arena.Simulator
        ? "Sim racing"
        : Describe(kind.Machine);

    /// <summary>
    /// Callers must hold Gate; each caller in this class does.
    /// </summary>
    static void LoadIfNeeded()
    {
        if (_kinds is not null) return;
        // Assigned before the file is read, so a missing file leaves an empty map and later calls
        // don't retry the read.
        _kinds = new Dictionary<string, VehicleKind>(StringComparer.OrdinalIgnoreCase);
        // Any failure resets to an empty map, discarding entries read before the error.
        try
        {
            if (!File.Exists(BookPath)) return;
            // Values are read as raw JSON so that both legacy strings and object entries can be
            // handled; entries Read rejects are dropped.
            var stored = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(BookPath));
            foreach (var (name, value) in stored ?? [])
                if (Read(value) is { } kind) _kinds[name] = kind;
        }
        catch (Exception) { _kinds = new Dictionary<string, VehicleKind>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Accepts both the record shape every new book writes and the old flat
    /// <c>"Sim" | "Kart" | "Car"</c> strings an existing book may have been saved with.
    /// </summary>
    static VehicleKind? Read(JsonElement value)
    {
        // Legacy "Sim" maps to the same kind Guess gives non-MyChron sources. An unknown string
        // returns null, and that entry is dropped.
        if (value.ValueKind == JsonValueKind.String)
            return value.GetString() switch
            {
                "Sim"  => new VehicleKind(MachineKind.Other, Arena.Simulator),
                "Kart" => new VehicleKind(MachineKind.Kart, Arena.Real),
                "Car"  => new VehicleKind(MachineKind.RaceCar, Arena.Real),
                _      => null,
            };
        // Numbers, arrays and other JSON values are rejected.
        if (value.ValueKind != JsonValueKind.Object) return null;
        // Machine names match case-insensitively; a missing or unknown Machine becomes Other.
        var machine = value.TryGetProperty("Machine", out var m) && Enum.TryParse<MachineKind>(m.GetString(), ignoreCase: true, out var parsed)
            ? parsed
            : MachineKind.Other;
        // A missing Arena means Real, so {"Machine":"Kart"} reads as Kart, Real.
        var arena = value.TryGetProperty("Arena", out var a) && Enum.TryParse<Arena>(a.GetString(), ignoreCase: true, out var parsedA)
            ? parsedA
            : Arena.Real;
        return new VehicleKind(machine, arena);
    }

    /// <summary>
    /// Callers must hold Gate. Write failures are swallowed, so the in-memory answer still holds
    /// for this run.
    /// </summary>
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BookPath)!);
            File.WriteAllText(BookPath, JsonSerializer.Serialize(_kinds, Options));
        }
        catch (Exception) { }
    }

    /// <summary>Drops the loaded book so it is read again on next use.</summary>
    internal static void ForgetAll() { lock (Gate) _kinds = null; }
}
