/*
 * Stand-in for the SVappsLAB.iRacingTelemetrySDK package, which no registry here serves: it
 * replays a recorded iRacing .ibt file frame by frame. IbtFile reads the file's header, its
 * variable headers, the session-info YAML and the sample rows, all little-endian. Each row becomes
 * one T by filling every property of T whose name is a variable of the file, so a variable the
 * file lacks stays null. Only the file replay the program calls is here; rows are handed over
 * as fast as the handler takes them.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;
using SVappsLAB.iRacingTelemetrySDK.EnumsAndFlags;

namespace SVappsLAB.iRacingTelemetrySDK
{
    /// <summary>Which recording to replay. The replay runs unpaced, whatever the frequency.</summary>
    public sealed class IBTOptions
    {
        public IBTOptions(string ibtFilePath, int frequency = 60) => IbtFilePath = ibtFilePath;

        public string IbtFilePath { get; }
    }

    public sealed class TelemetryHandlers<T> where T : struct
    {
        public Func<T, Task>? OnTelemetryUpdate { get; init; }
    }

    public sealed class TelemetryClient<T> : IAsyncDisposable where T : struct
    {
        private readonly ILogger _logger;
        private readonly IBTOptions _options;

        private TelemetryClient(ILogger logger, IBTOptions options)
        {
            _logger = logger;
            _options = options;
        }

        public static TelemetryClient<T> Create(ILogger logger, IBTOptions options) => new(logger, options);

        /// <summary>Replays every row of the file through the handler, then returns.</summary>
        public async Task Monitor(TelemetryHandlers<T> handlers, CancellationToken cancellationToken = default)
        {
            var file = IbtFile.Read(File.ReadAllBytes(_options.IbtFilePath));
            _logger.LogDebug("Replaying {Rows} rows of {Variables} variables", file.RowCount, file.Variables.Count);

            // Each property of T is paired once with the file's variable of the same name.
            var fields = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite)
                .Select(p => (Property: p, Variable: file.Variables.FirstOrDefault(v => v.Name == p.Name)))
                .Where(f => f.Variable is not null)
                .ToList();

            for (int row = 0; row < file.RowCount; row++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                object frame = default(T);
                foreach (var (property, variable) in fields)
                {
                    var target = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(frame, Convert.ChangeType(file.Value(row, variable!), target));
                }
                if (handlers.OnTelemetryUpdate is { } update) await update((T)frame);
            }
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>One variable of the file: where it sits in a row and how it is stored.</summary>
    internal sealed record IbtVariable(string Name, VariableType Type, int Offset, int Count, string Unit);

    /// <summary>
    /// The parts of an .ibt: the header (the session-info block's
    /// length and offset, the variable count and where their headers sit, one row's length and
    /// where the rows start), the 144-byte variable headers, the session-info YAML and the rows.
    /// </summary>
    internal sealed class IbtFile
    {
        private const int VariableHeaderLength = 144;
        private const int DiskSubHeaderOffset = 112;

        private readonly byte[] _data;
        private readonly int _rowLength;
        private readonly int _rowsAt;

        private IbtFile(byte[] data, string sessionInfo, IReadOnlyList<IbtVariable> variables,
            int rowLength, int rowsAt, int rowCount)
        {
            _data = data;
            SessionInfo = sessionInfo;
            Variables = variables;
            _rowLength = rowLength;
            _rowsAt = rowsAt;
            RowCount = rowCount;
        }

        public string SessionInfo { get; }
        public IReadOnlyList<IbtVariable> Variables { get; }
        public int RowCount { get; }

        public static IbtFile Read(byte[] data)
        {
            if (data.Length < DiskSubHeaderOffset + 32) throw new InvalidDataException("Not an iRacing telemetry file: too short.");
            int Int(int at) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));

            int infoLength = Int(16), infoOffset = Int(20);
            int variableCount = Int(24), headersAt = Int(28), rowLength = Int(36);
            // The first of the variable buffers says where the rows begin.
            int rowsAt = Int(52);
            if (variableCount <= 0 || headersAt < 0 || rowLength <= 0 || rowsAt <= 0
                || headersAt + variableCount * VariableHeaderLength > data.Length || rowsAt > data.Length)
                throw new InvalidDataException("Not an iRacing telemetry file: the header does not fit it.");

            var variables = new List<IbtVariable>(variableCount);
            for (int i = 0; i < variableCount; i++)
            {
                int at = headersAt + i * VariableHeaderLength;
                variables.Add(new IbtVariable(
                    Text(data, at + 16, 32), (VariableType)Int(at), Int(at + 4), Int(at + 8), Text(data, at + 112, 32)));
            }

            var sessionInfo = infoOffset > 0 && infoLength > 0 && infoOffset + infoLength <= data.Length
                ? Text(data, infoOffset, infoLength)
                : "";

            // The record count in the disk sub-header, but never more rows than the file holds.
            int recorded = Int(DiskSubHeaderOffset + 28);
            int rowCount = Math.Min(recorded > 0 ? recorded : int.MaxValue, (data.Length - rowsAt) / rowLength);
            return new IbtFile(data, sessionInfo, variables, rowLength, rowsAt, rowCount);
        }

        /// <summary>A variable's first value in a row.</summary>
        public object Value(int row, IbtVariable variable)
        {
            var span = _data.AsSpan(_rowsAt + row * _rowLength + variable.Offset);
            return variable.Type switch
            {
                VariableType.Char => (int)span[0],
                VariableType.Bool => span[0] != 0,
                VariableType.Int or VariableType.BitField => BinaryPrimitives.ReadInt32LittleEndian(span),
                VariableType.Float => BinaryPrimitives.ReadSingleLittleEndian(span),
                VariableType.Double => BinaryPrimitives.ReadDoubleLittleEndian(span),
                _ => throw new InvalidDataException($"Variable {variable.Name} has unknown type {(int)variable.Type}."),
            };
        }

        /// <summary>Latin-1 text cut at its first zero byte.</summary>
        private static string Text(byte[] data, int at, int length)
        {
            var span = data.AsSpan(at, length);
            int end = span.IndexOf((byte)0);
            return Encoding.Latin1.GetString(end < 0 ? span : span[..end]);
        }
    }
}

namespace SVappsLAB.iRacingTelemetrySDK.EnumsAndFlags
{
    /// <summary>How a telemetry variable is stored in a row, by the file's own type codes.</summary>
    public enum VariableType { Char, Bool, Int, BitField, Float, Double }
}
