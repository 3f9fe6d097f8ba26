/*
 * Watches a folder, and optionally its subfolders, for .xrk and .ibt files, and raises
 * SessionArrived once a new one has finished being written. Watcher events are passed to the
 * dispatcher, where each path goes into _pending with the -1 marker and starts a one-second timer.
 * Each tick reads the sizes again. A path is announced only when a nonzero size matches the
 * previous reading and the file opens for reading; it then moves to _announced, so later changes
 * to it are ignored. The timer stops when nothing is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// Tells the app a session file has arrived.
///
/// The directory is watched rather than polled. What still has to be waited on is the copy itself: a file that has
/// just appeared may still be being written. So a file is announced only once its length has been the same on two
/// readings a tick apart and it is actually readable.
/// </summary>
public sealed class NewSessionWatcher : IDisposable
{
    /// <summary>
    /// The gap between the two size readings: an event, then a tick that reads 5 MB and stores it,
    /// then a tick that reads 5 MB again and announces the file.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    private readonly FileSystemWatcher _watcher;

    // The settling, rather than the announcing: a file found at its size on one reading waits in here until the next
    // reading agrees. Keyed on the path so a copy that is still going does not look like three different files.
    private readonly Dictionary<string, long> _pending = new(StringComparer.OrdinalIgnoreCase);

    // Everything that has been announced before, seeded with what was already listed, so a change to a file the
    // library already has is not announced again.
    private readonly HashSet<string> _announced = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _settle;

    public NewSessionWatcher(string directory, bool includeSubfolders, IEnumerable<string> alreadyListed)
    {
        foreach (string path in alreadyListed)
            _announced.Add(path);

        _watcher = new FileSystemWatcher(directory)
        {
            IncludeSubdirectories = includeSubfolders,

            // Size and write time as well as the name, so a file that grows after it first appears is looked at again.
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,

            // Several files can land at once and the buffer has to hold the burst until it is read.
            InternalBufferSize = 64 * 1024
        };

        // Renamed events carry the new path, so a file copied under another name and then renamed
        // to .xrk or .ibt is still caught.
        _watcher.Created += OnChanged;
        _watcher.Changed += OnChanged;
        _watcher.Renamed += OnChanged;

        _watcher.EnableRaisingEvents = true;

        // A DispatcherTimer belongs to the dispatcher of the thread that creates it, and its ticks
        // run there.
        _settle = new DispatcherTimer { Interval = Tick };
        _settle.Tick += OnSettleTick;
    }

    /// <summary>Raised once per file, when it has arrived and is fully written.</summary>
    public event EventHandler<string>? SessionArrived;

    /// <summary>
    /// Watcher events arrive on a thread of their own, and everything this touches - the pending list, the timer,
    /// the window when SessionArrived runs - belongs to the dispatcher. So the event is only ever looked at from the
    /// dispatcher, which is what lets the rest of this class stay lock-free.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        if (!IsSession(e.FullPath))
            return;

        _settle.Dispatcher.BeginInvoke(() =>
        {
            // A file that changes again starts its settling over.
            if (_announced.Contains(e.FullPath))
                return;

            // Every event resets the entry to -1, which no real size matches, so the two agreeing
            // readings must both come after the latest change.
            _pending[e.FullPath] = StillSettling;
            _settle.Start();
        });
    }

    private void OnSettleTick(object? sender, EventArgs e)
    {
        // The keys are copied first, because entries are removed and updated while looping.
        foreach (string path in _pending.Keys.ToList())
        {
            long size;

            try
            {
                var info = new FileInfo(path);

                if (!info.Exists)
                {
                    // A file deleted or renamed away while settling is dropped without being
                    // announced.
                    _pending.Remove(path);
                    continue;
                }

                size = info.Length;
            }
            catch (IOException)
            {
                // A read error keeps the old reading and tries again on the next tick.
                continue;
            }

            // Only a whole, still file is ever shown. A session log is never empty, so zero is always "not there yet".
            if (size <= 0 || size != _pending[path])
            {
                // For example, -1 against 2048 stores 2048; the next tick then passes at 2048, or
                // stores 4096 and waits again.
                _pending[path] = size;
                continue;
            }

            // Same size on two readings a tick apart. Opening it as well tells "finished" apart from a writer that
            // still holds the file.
            if (!CanRead(path))
                continue;

            _pending.Remove(path);
            _announced.Add(path);
            // Handlers run on the dispatcher inside this tick, before the next path is checked.
            SessionArrived?.Invoke(this, path);
        }

        if (_pending.Count == 0)
            _settle.Stop();
    }

    /// <summary>A file that needs more writing before it can be imported.</summary>
    private const long StillSettling = -1;

    private static bool CanRead(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the open succeed beside a writer that allows sharing; a
            // writer holding the file exclusively still makes it throw.
            using var handle = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return handle.Length > 0;
        }
        catch (IOException)
        {
            // Still held by whatever is writing it. Asked again on the next tick.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Only the two session file types are watched for.
    private static bool IsSession(string path)
    {
        string extension = Path.GetExtension(path);
        return string.Equals(extension, ".xrk", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".ibt", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        // Stop raising events before anything else, or a change landing mid-teardown reaches code whose world has
        // already been released.
        _watcher.EnableRaisingEvents = false;
        _watcher.Created -= OnChanged;
        _watcher.Changed -= OnChanged;
        _watcher.Renamed -= OnChanged;
        _watcher.Dispose();

        // Once the timer is stopped, paths still in _pending are never announced.
        _settle.Stop();
        _settle.Tick -= OnSettleTick;
    }
}
