/*
 * Parses a logger session file by walking its tagged records, including those nested inside CNF
 * payloads, to collect header text, channel names, lap marks and GPS fixes. Channel samples are
 * found separately by scanning the raw bytes for sample markers. Read cross-checks the parsed GPS
 * and LAP counts against a plain byte scan for headers of the same tag and length, rejects any
 * mismatch or fewer than 50 fixes, and then sorts the fixes by stamp. ReadHeader runs the same
 * record walk over at most the first 96 KB and stops as soon as it has every identifying field.
 * Both share Records, Text and ParseStart.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace LordeRa.Core.Telemetry.Xrk;

/// <summary>A session read directly from the <c>.XRK</c> file it was saved in.</summary>
/// <remarks>
/// <para>A file is a sequence of tagged records, each of which is a 12-byte header (<c>&lt;h</c>,
/// the three-letter tag, and the payload length at offset 6), its own payload, and then an 8-byte
/// footer that starts with <c>&lt;</c> and the same tag and ends with <c>&gt;</c>. The records
/// that matter are <c>RCR</c>, <c>VEH</c> and <c>TRK</c> (who the session belongs to),
/// <c>TMD</c> and <c>TMT</c> (the date and time it started), <c>CHS</c> (names one of the
/// recording's channels), <c>LAP</c> (one lap mark) and <c>GPS</c> (one position fix). A
/// <c>CNF</c> record's payload holds more records of the same kind, which are read as well.
/// Everything else is skipped over untouched.</para>
/// <para>Channel samples are not tagged records: each one is a <c>(S</c> marker, a 4-byte time,
/// a 2-byte channel number and a value of 2, 4 or 8 bytes closed by <c>)</c>.</para>
/// </remarks>
public sealed class XrkFile
{
    /// <summary>
    /// The payload begins right after these 12 bytes, and the length field is read at offset 6 from
    /// the record start.
    /// </summary>
    private const int HeaderLength = 12;
    /// <summary>
    /// Only the '&lt;', the three tag bytes and the '&gt;' at offset 7 are checked; the bytes
    /// between them are not.
    /// </summary>
    private const int FooterLength = 8;

    private XrkFile(
        XrkHeader header,
        IReadOnlyList<XrkLapMark> lapMarks,
        IReadOnlyList<XrkGpsFix> gps,
        IReadOnlyList<XrkChannel> allChannels)
    {
        Header = header;
        LapMarks = lapMarks;
        Gps = gps;
        AllChannels = allChannels;

        // AllChannels is ordered by channel number, so when two decoded channels share a name, the
        // one with the lowest number wins.
        Channels = allChannels
            .Where(c => c.Decoded)
            .GroupBy(c => c.Name)
            .ToDictionary(g => g.Key, g => g.First().Samples);
    }

    public XrkHeader Header { get; }
    public IReadOnlyList<XrkLapMark> LapMarks { get; }
    public IReadOnlyList<XrkGpsFix> Gps { get; }
    /// <summary>Same value as <see cref="XrkHeader.StartedAtUtc"/>.</summary>
    public DateTime? StartedAtUtc => Header.StartedAtUtc;

    /// <summary>Every channel whose conversion is known, by name, already converted into its own
    /// units. Where two channels share a name, the first one wins.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<(int TimeMs, float Value)>> Channels { get; }

    /// <summary>Every named channel that had samples in the file, in channel order, whether or not
    /// its conversion is known (<see cref="XrkChannel.Decoded"/>). <see cref="Channels"/> is the
    /// same data filtered to the ones that are.</summary>
    public IReadOnlyList<XrkChannel> AllChannels { get; }

    /// <summary>Reads a whole session file. Throws <see cref="XrkFormatException"/> when not every
    /// GPS fix or lap mark in it could be read, or when it holds fewer than 50 GPS fixes.</summary>
    public static XrkFile Read(string path) => Read(File.ReadAllBytes(path));

    public static XrkFile Read(byte[] data)
    {
        // The `is null` guards keep the first occurrence of each text record; later duplicates
        // fall through the switch unread.
        string? racer = null, vehicle = null, track = null, tmd = null, tmt = null;
        var laps = new List<XrkLapMark>();
        var gps = new List<XrkGpsFix>();
        var channelNames = new Dictionary<int, string>();

        // Records yields a CNF record first and then each record inside it, so nested records come
        // after their container.
        foreach (var (tag, payload) in Records(data, 0, data.Length))
        {
            switch (tag)
            {
                case "RCR" when racer is null:
                    racer = Text(payload);
                    break;
                case "VEH" when vehicle is null:
                    vehicle = Text(payload);
                    break;
                case "TRK" when track is null:
                    track = Text(payload);
                    break;
                case "TMD" when tmd is null:
                    tmd = Text(payload);
                    break;
                case "TMT" when tmt is null:
                    tmt = Text(payload);
                    break;
                // The channel number is the UInt16 at offset 0 and the name is the 24 bytes at
                // offset 32, so a CHS record needs at least 56 bytes. TryAdd keeps the first name
                // for a repeated number.
                case "CHS" when payload.Length >= 32 + 24:
                    channelNames.TryAdd(
                        BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(0)),
                        Text(payload.AsSpan(32, 24)));
                    break;
                // LAP records of any other length are ignored. CountTag counts only 20-byte LAP
                // headers, so those ignored records do not cause the mismatch error.
                case "LAP" when payload.Length == 20:
                    laps.Add(new XrkLapMark(
                        payload[1],
                        BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(16))));
                    break;
                // Only the eight Int32 values at offsets 0, 4, 16, 20, 24, 32, 36 and 40 are read;
                // the rest of the 56 bytes is not.
                case "GPS" when payload.Length == 56:
                    gps.Add(new XrkGpsFix(
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(16)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(20)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(24)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(32)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(36)),
                        BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(40))));
                    break;
            }
        }

        // The raw scan also counts headers that Records never yields: ones with a bad footer, or
        // ones inside a payload that is not CNF. For example, 120 matching GPS headers with only
        // 118 parsed gives "118 of 120" and an exception.
        var knownGps = CountTag(data, "GPS", 56);
        var knownLaps = CountTag(data, "LAP", 20);
        if (gps.Count != knownGps || laps.Count != knownLaps)
            throw new XrkFormatException(
                $"Only part of this file could be read ({gps.Count} of {knownGps} GPS fixes, {laps.Count} "
                + $"of {knownLaps} lap marks). It may be from a logger or firmware this version does not "
                + "understand yet.");
        // This check comes after the count check, so a file whose 30 fixes were all read still
        // throws here.
        if (gps.Count < 50)
            throw new XrkFormatException(
                "This recording has almost no GPS in it, so there is no track to rebuild laps from.");

        // Sorting puts the earliest fix first for the UTC start below; List.Sort is unstable, so
        // fixes with equal stamps may change order.
        gps.Sort((a, b) => a.StampMs.CompareTo(b.StampMs));
        var started = ParseStart(tmd, tmt);

        return new XrkFile(
            new XrkHeader(racer, vehicle, track, started,
                gps.Count > 0 ? GpsTime.ToUtc(gps[0].TimeOfWeekMs, started) : null),
            laps,
            gps,
            ReadChannels(data, channelNames));
    }

    /// <summary>Reads only the identifying fields of a session, without its GPS or channel data,
    /// from at most the first 96 KB of the file. <see cref="XrkHeader.StartedAtUtc"/> comes from
    /// the first GPS record found there, and is null when there is none.</summary>
    public static XrkHeader ReadHeader(string path)
    {
        byte[] data;
        using (var stream = File.OpenRead(path))
        {
            // A file shorter than 98304 bytes is read whole. A record cut off at the limit fails
            // the footer bounds check in Records and is skipped.
            data = new byte[(int)Math.Min(98304, stream.Length)];
            stream.ReadExactly(data);
        }

        string? racer = null, vehicle = null, track = null, tmd = null, tmt = null;
        // This is the first 56-byte GPS record in walk order, without the sorting Read does, so it
        // can differ from the fix Read uses when the fixes are out of order.
        int? timeOfWeekMs = null;

        foreach (var (tag, payload) in Records(data, 0, data.Length))
        {
            switch (tag)
            {
                case "RCR" when racer is null:
                    racer = Text(payload);
                    break;
                case "VEH" when vehicle is null:
                    vehicle = Text(payload);
                    break;
                case "TRK" when track is null:
                    track = Text(payload);
                    break;
                case "TMD" when tmd is null:
                    tmd = Text(payload);
                    break;
                case "TMT" when tmt is null:
                    tmt = Text(payload);
                    break;
                case "GPS" when payload.Length == 56 && timeOfWeekMs is null:
                    timeOfWeekMs = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
                    break;
            }
            // Breaking out here stops the Records iterator, so the rest of the buffer is never
            // walked.
            if (racer is not null && vehicle is not null && track is not null && tmd is not null
                && tmt is not null && timeOfWeekMs is not null)
                break;
        }

        var started = ParseStart(tmd, tmt);
        return new XrkHeader(racer, vehicle, track, started,
            timeOfWeekMs is { } timeOfWeek ? GpsTime.ToUtc(timeOfWeek, started) : null);
    }

    private static IEnumerable<(string Tag, byte[] Payload)> Records(byte[] data, int start, int end)
    {
        int i = start;
        // The bound keeps header reads up to offset 9 inside the range. For a CNF's inner walk,
        // `end` is the CNF footer, so nested headers must lie within its payload.
        while (i < end - HeaderLength)
        {
            if (data[i] == (byte)'<' && data[i + 1] == (byte)'h')
            {
                var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(i + 6));
                int foot = i + HeaderLength + length;
                // A record counts only if its footer fits before `end` and repeats the tag between
                // '<' and '>'. Otherwise the scan moves on by one byte and resynchronises at the
                // next "<h".
                if (length >= 0 && foot + FooterLength <= end
                    && data[foot] == (byte)'<' && data[foot + 1] == data[i + 2]
                    && data[foot + 2] == data[i + 3] && data[foot + 3] == data[i + 4]
                    && data[foot + 7] == (byte)'>')
                {
                    var tag = Encoding.Latin1.GetString(data, i + 2, 3);
                    // ToArray hands each caller its own copy of the payload bytes.
                    yield return (tag, data.AsSpan(i + HeaderLength, length).ToArray());
                    // A CNF record's own payload is made of more records of the same format.
                    if (tag == "CNF")
                        foreach (var inner in Records(data, i + HeaderLength, foot))
                            yield return inner;
                    // Jumping past the footer means the outer walk never revisits the inner
                    // records that were already yielded.
                    i = foot + FooterLength;
                    continue;
                }
            }
            i++;
        }
    }

    private static int CountTag(byte[] data, string tag, int expectedLength)
    {
        var count = 0;
        var t0 = (byte)tag[0];
        var t1 = (byte)tag[1];
        var t2 = (byte)tag[2];
        // Every byte offset is tried, with no footer or nesting check, so a header anywhere in the
        // file is counted.
        for (int i = 0; i < data.Length - HeaderLength; i++)
        {
            if (data[i] == (byte)'<' && data[i + 1] == (byte)'h' && data[i + 2] == t0 && data[i + 3] == t1
                && data[i + 4] == t2 && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(i + 6)) == expectedLength)
                count++;
        }
        return count;
    }

    private static IReadOnlyList<XrkChannel> ReadChannels(
        byte[] data, IReadOnlyDictionary<int, string> names)
    {
        // For each channel number, this holds the value width fixed by its first sample and its
        // raw (time, value) pairs in file order.
        var hunted = new Dictionary<int, (int ValueLength, List<(int TimeMs, long Value)> Samples)>();
        // The bound keeps the widest case in range: an 8-byte value ends at i + 15, and its ')'
        // and the next byte sit at i + 16 and i + 17.
        for (int i = 0; i + 18 < data.Length; i++)
        {
            if (data[i] != 40 || data[i + 1] != 83) continue;
            // "(S", the time at offset 2, the channel number at offset 6 and the value from offset 8,
            // closed by ")" and followed by either the next sample or the next record.
            var valueLength = 0;
            // Widths are tried from the shortest, and the first one followed by ')' and then '('
            // or '<' wins.
            foreach (var width in new[] { 2, 4, 8 })
            {
                int close = i + 8 + width;
                if (close + 1 < data.Length && data[close] == (byte)')'
                    && (data[close + 1] == (byte)'(' || data[close + 1] == (byte)'<'))
                {
                    valueLength = width;
                    break;
                }
            }
            if (valueLength == 0) continue;

            int index = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 6));
            // Samples for channel numbers that no CHS record named are dropped, so only named
            // channels are returned.
            if (!names.ContainsKey(index)) continue;
            if (!hunted.TryGetValue(index, out var channel))
            {
                channel = (valueLength, new List<(int TimeMs, long Value)>());
                hunted[index] = channel;
            }
            // A channel keeps the value width its first sample had.
            if (channel.ValueLength != valueLength) continue;

            // Two- and four-byte values are read unsigned; eight-byte values are read signed.
            long value = valueLength switch
            {
                2 => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 8)),
                4 => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i + 8)),
                _ => BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(i + 8)),
            };
            channel.Samples.Add((BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(i + 2)), value));
        }

        var channels = new List<XrkChannel>();
        foreach (var (index, (valueLength, samples)) in hunted.OrderBy(c => c.Key))
        {
            var name = names[index];
            // Take(2) stops once a second distinct raw value turns up, so the whole list is not
            // deduplicated.
            var varies = samples.Select(s => s.Value).Distinct().Take(2).Count() > 1;
            var decode = Decoding(name, valueLength);
            (int TimeMs, float Value)[] decoded = decode is null
                ? Array.Empty<(int TimeMs, float Value)>()
                : samples
                    .OrderBy(s => s.TimeMs)
                    .Select(s => (s.TimeMs, Value: decode(s.Value)))
                    .Where(s => float.IsFinite(s.Value))
                    .ToArray();
            channels.Add(new XrkChannel(index, name, samples.Count, varies, decode is not null, decoded));
        }
        return channels;
    }

    /// <summary>
    /// Only 2-byte channels with these exact names convert. RPM raw 8000 becomes 8000f. For the
    /// temperatures the bits are taken as an IEEE half, so raw 0x3C00 becomes 1.0f and NaN or
    /// infinity patterns are filtered out later.
    /// </summary>
    private static Func<long, float>? Decoding(string name, int valueLength)
    {
        if (valueLength != 2) return null;
        if (name == "RPM") return raw => raw;
        if (name is "Water Temp" or "Logger Temperature")
            return raw => (float)BitConverter.UInt16BitsToHalf((ushort)raw);
        return null;
    }

    /// <summary>
    /// Text is cut at the first zero byte, decoded as Latin-1 and trimmed, so an all-padding
    /// payload yields an empty string rather than null.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> payload)
    {
        var end = payload.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? payload : payload[..end]).Trim();
    }

    /// <summary>
    /// The format must match exactly, so a month or hour without its leading zero makes this return
    /// null. With DateTimeStyles.None, the result has Kind Unspecified.
    /// </summary>
    private static DateTime? ParseStart(string? date, string? time)
    {
        if (date is null || time is null
            || !DateTime.TryParseExact(date + " " + time, "MM/dd/yyyy HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var started))
            return null;
        return started;
    }
}
