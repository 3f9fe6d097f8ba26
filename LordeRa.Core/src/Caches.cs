/*
 * Clears every session-scoped cache through one call and works out where on-disk data lives.
 * ForgetAll calls each cache's Forget (ForgetAll for VehicleBook) in a fixed sequence.
 * LordeRaStorage holds a single root path, which is computed lazily from the Documents folder
 * unless a caller sets it first. Folder and File both just join a name onto that root.
 */
using System;
using System.IO;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core
{
    /// <summary>
    /// One place to drop every session-scoped cache. Two classes of cache live here:
    /// <list type="number">
    /// <item>
    /// Memoised telemetry results (<see cref="SessionSummaryCache"/>,
    /// <see cref="SessionIndexCache"/>).
    /// </item>
    /// <item>
    /// Side-caches (<c>VehicleBook</c>, <c>VehicleAliases</c>, <c>TrackAliases</c>,
    /// <c>CarSetupValues</c>, <c>IgnoredSessions</c>) that persist small user-curated JSON on
    /// disk.
    /// </item>
    /// </list>
    /// </summary>
    internal static class Caches
    {
        /// <summary>
        /// Invalidates every known cache exactly once.
        /// </summary>
        internal static void ForgetAll()
        {
            // There is no exception handling here, so if one Forget throws, the caches later in
            // this list are not cleared.
            SessionSummaryCache.Forget();
            SessionIndexCache.Forget();
            VehicleBook.ForgetAll();
            VehicleAliases.Forget();
            TrackAliases.Forget();
            IgnoredSessions.Forget();
            CarSetupValues.Forget();
        }
    }

    /// <summary>
    /// Single discovery point for the settings, scans and caches the desktop writes to disk.
    /// By default they all live under <c>Documents/LordeRa/</c>, resolved through
    /// <see cref="Environment.SpecialFolder.MyDocuments"/>. Setting
    /// <see cref="Root"/> once at startup pins everything to <c>D:\LordeRa\</c> (or wherever
    /// the user wants) without touching the call sites.
    /// </summary>
    public static class LordeRaStorage
    {
        /// <summary>
        /// Null until Root is first read or set; once filled, every path helper reuses it.
        /// </summary>
        static string? _root;

        /// <summary>
        /// Master folder. <c>Documents/LordeRa</c> by default; tests / bootstrappers can
        /// override before anything reads it.
        /// </summary>
        public static string Root
        {
            // The assignment inside the getter stores the computed default, so later reads return
            // the same string without querying the environment again.
            get => _root ?? (_root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "LordeRa"));
            // A set affects only paths built afterwards; strings already returned by Folder, File
            // or other callers keep the old root.
            set => _root = value;
        }

        /// <summary>Subfolder under <see cref="Root"/>. <c>Folder("info")</c>, <c>Folder("import")</c>, …</summary>
        public static string Folder(string name) => Path.Combine(Root, name);

        /// <summary>Plain file under <see cref="Root"/>. <c>File("life.json")</c>, etc.</summary>
        public static string File(string name) => Path.Combine(Root, name);
    }
}
