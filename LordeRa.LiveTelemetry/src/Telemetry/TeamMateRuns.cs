/*
 * Lists recent sessions by other drivers on the same track as a loaded session. Find scans the
 * configured session folders and skips the session's own file. It drops files whose driver is
 * empty or equals the current driver, and keeps those whose track matches, ignoring case and
 * surrounding spaces. Read supplies track, car, driver and time for each file, either from a file
 * header or from the session index cache, which it fills on a miss. Find saves that cache once
 * after the scan.
 */
using LordeRa.Core.Telemetry;
using LordeRa.Core.Telemetry.Xrk;
using System.IO;

namespace LordeRa.LiveTelemetry.Telemetry;

public sealed record TeamMateRun(string Path, string Driver, string Car, DateTime When);

public static class TeamMateRuns
{
    
    /// <summary>
    /// Returns empty when the session has no track name. Otherwise it returns at most `most` runs,
    /// newest first.
    /// </summary>
    public static IReadOnlyList<TeamMateRun> Find(LoadedSession session, string sessionPath, int most = 12)
    {
        var track = session.Stats.TrackName;
        if (string.IsNullOrEmpty(track))
        {
            return [];
        }

        
        var me = SessionFiles.DriverName(session);

        
        var runs = new List<TeamMateRun>();
        var folders = AppSettings.Load().FoldersOrDefault;
        foreach (var file in SessionFiles.Enumerate(folders))
        {
            if (string.Equals(file.FullName, sessionPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var (track2, car, driver, when) = Read(file);
            // A file that throws while being read comes back with a null driver and is dropped
            // here.
            if (string.IsNullOrEmpty(driver) || string.Equals(driver.Trim(), me, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(track2?.Trim(), track.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                runs.Add(new TeamMateRun(file.FullName, driver.Trim(), car, when));
            }
        }

        
        
        SessionIndexCache.Save();

        return runs.OrderByDescending(r => r.When).Take(most).ToList();
    }

    
    
    private static (string Track, string Car, string Driver, DateTime When) Read(FileInfo file)
    {
        try
        {
            if (SessionFiles.IsMyChron(file.FullName))
            {
                var x = XrkFile.ReadHeader(file.FullName);
                // With no racer in the header, the name up to the first underscore is used:
                // "Driver_Kart_01.xrk" gives "Driver".
                var racer = string.IsNullOrWhiteSpace(x.Racer) ? Path.GetFileNameWithoutExtension(file.Name).Split('_')[0] : x.Racer;
                return (x.Track, x.Vehicle, racer, x.StartedAt ?? file.LastWriteTime);
            }

            // Falls back to the file's last write time when no date can be read from its name.
            var when = SessionFiles.DateFromIRacingName(file.Name) ?? file.LastWriteTime;

            
            // The file is read only if cached details or a cached driver are missing, and the
            // fresh result is then cached.
            var cached = SessionIndexCache.Get(file.FullName, file.Length);
            if (cached is not null)
            {
                
                var driverOnly = SessionIndexCache.GetDriver(file.FullName, file.Length);
                if (driverOnly.Known)
                {
                    return (cached.Value.Track, cached.Value.Car, driverOnly.Driver, when);
                }
            }

            
            var (car, track, driver) = IbtLapLoader.ReadDetails(file.FullName);
            SessionIndexCache.Put(file.FullName, file.Length, track, car, driver);
            return (track, car, driver, when);
        }
        catch (Exception)
        {
            return (null!, null!, null!, file.LastWriteTime);
        }
    }
}
