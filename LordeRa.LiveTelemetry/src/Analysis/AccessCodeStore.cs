/*
 * Loads, saves and deletes the coach access code through SecretFile under a fixed file name and
 * entropy bytes. Describe shows a blank or missing code as "(not set)" and otherwise returns the
 * code unchanged.
 */
using System.Text;

namespace LordeRa.LiveTelemetry.Analysis;

/// <summary>
/// The coach access code, kept in its own secret file alongside <see cref="ApiKeyStore"/>'s key.
/// </summary>
public static class AccessCodeStore
{
    const string FileName = "coach-code.dat";
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LordeRa.Coach.Code.v1");

    public static string? Load() => SecretFile.Read(FileName, Entropy);

    public static void Save(string code) => SecretFile.Write(FileName, Entropy, code);

    public static void Clear() => SecretFile.Delete(FileName);

    public static string Describe(string? code) =>
        string.IsNullOrWhiteSpace(code) ? "(not set)" : code;
}
