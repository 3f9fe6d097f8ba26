/*
 * Keeps small text secrets as files in the storage root. Each file is encrypted with Windows DPAPI
 * in the current user's scope plus entropy supplied by the caller, so Read must get the same
 * entropy that Write used. Write trims the value and encrypts it, or deletes the file when nothing
 * is left after trimming. Read decrypts and trims, and turns a missing file, a failure or a blank
 * result into null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LordeRa.Core;

namespace LordeRa.LiveTelemetry.Analysis;

/// <summary>
/// Stores DPAPI-protected secrets as files under the shared user-profile store
/// (<see cref="LordeRaStorage"/>).
/// </summary>
internal static class SecretFile
{
    /// <summary>Full path of a storage-owned file.</summary>
    internal static string PathFor(string fileName) => Path.Combine(LordeRaStorage.Root, fileName);

    /// <summary>Reads a DPAPI-protected UTF-8 secret by name. Returns <c>null</c> when it is missing, empty or unreadable.</summary>
    internal static string? Read(string fileName, byte[] entropy)
    {
        try
        {
            string path = PathFor(fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            // Unprotect throws for data written by another Windows user or with different entropy,
            // and the catch below turns that into null.
            byte[] plainBytes = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            string secret = Encoding.UTF8.GetString(plainBytes).Trim();
            return secret.Length == 0 ? null : secret;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Writes a trimmed secret as DPAPI-protected UTF-8; an empty / null value deletes it.</summary>
    internal static void Write(string fileName, byte[] entropy, string? value)
    {
        // Surrounding whitespace is trimmed here and again in Read, so it never survives a round
        // trip.
        string secret = (value ?? string.Empty).Trim();
        if (secret.Length == 0)
        {
            Delete(fileName);
            return;
        }

        string path = PathFor(fileName);

        // Ensure the storage root exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Unlike Read and Delete, Write has no catch, so an IO or encryption failure reaches the
        // caller.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>Deletes a storage-owned file if present.</summary>
    internal static void Delete(string fileName)
    {
        // Every failure is ignored, so clearing a secret with a blank value never throws from the
        // delete.
        try
        {
            string path = PathFor(fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }
}
