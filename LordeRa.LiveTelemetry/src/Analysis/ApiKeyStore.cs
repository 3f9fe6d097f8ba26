/*
 * Loads, saves and deletes the coach API key through SecretFile under its own file name and
 * entropy bytes. HasStoredKey reads the file on each access. Describe shows a key of 8 or more
 * characters as its first 7 and last 4 joined by "...", and anything shorter as "(not set)".
 */
using System.Text;

namespace LordeRa.LiveTelemetry.Analysis;

/// <summary>
/// The analysis coach's X-API-Key as saved through the app's API key box, kept in its own secret
/// file (coach-key.dat).
/// </summary>
public static class ApiKeyStore
{
    const string FileName = "coach-key.dat";
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LordeRa.Coach.Key.v1");

    public static bool HasStoredKey => Load() != null;

    public static string? Load() => SecretFile.Read(FileName, Entropy);

    public static void Save(string key) => SecretFile.Write(FileName, Entropy, key);

    public static void Clear() => SecretFile.Delete(FileName);

    public static string Describe(string? key) =>
        key is { Length: >= 8 } ? key[..7] + "..." + key[^4..] : "(not set)";
}
