/*
 * STAND-IN for the coach server, the report API and the cloud sync service, which can't be reached
 * here. One small local HTTP server, because LORDERA_SERVICE_URL points every route at one base
 * address:
 *   POST /api/coach/messages (X-LordeRa-Code) and POST /v1/messages (x-api-key), with an
 *   anthropic-version header: streams back server-sent events (content_block_start,
 *   content_block_delta text_delta, message_delta, message_stop) whose text is made from the
 *   request itself: each SECTION named in the system prompt, with the figures found in the last
 *   user message, or for a prompt without sections the first line it was asked. No canned report.
 *   Where the prompt asks for closing lines, it answers them from the request too: a
 *   "DRILL: S<n> min_speed >= <v>" line for the segment whose best minimum speed in the data sent
 *   stands furthest above its first lap's; "SHEET <name> | <setting> | <value>" lines (or NONE)
 *   from answers written as "<session or driver>: <setting> <value>, ..."; and a "REMEMBER:" line
 *   when the driver's last message states a rule with a figure in it.
 *   PUT or POST /api/sync/snapshot stores the body; GET returns what was stored last ({} before).
 * Start: dotnet run --project stubs/coach-server [http://localhost:5080/]
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CoachServer;

public static partial class CoachServer
{
    public static void Main(string[] args)
    {
        var prefix = args.FirstOrDefault() ?? "http://localhost:5080/";
        using var listener = Start(prefix);
        Console.WriteLine($"Listening on {prefix}; set LORDERA_SERVICE_URL={prefix.TrimEnd('/')}");
        Thread.Sleep(Timeout.Infinite);
    }

    private static string _snapshot = "{}";

    /// <summary>Starts listening on the prefix (ending in '/') and answers each request on the thread pool.</summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                _ = Task.Run(() => Answer(context));
            }
        });
        return listener;
    }

    private static async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        using var body = new StreamReader(request.InputStream, Encoding.UTF8);
        var text = await body.ReadToEndAsync();
        var path = request.Url!.AbsolutePath;

        if (path == "/api/sync/snapshot")
        {
            if (request.HttpMethod is "PUT" or "POST") _snapshot = text;
            await Write(response, 200, "application/json", request.HttpMethod == "GET" ? _snapshot : "{}");
        }
        else if (path is "/api/coach/messages" or "/v1/messages" && request.HttpMethod == "POST")
        {
            var credential = path == "/v1/messages" ? request.Headers["x-api-key"] : request.Headers["X-LordeRa-Code"];
            if (string.IsNullOrWhiteSpace(credential) || request.Headers["anthropic-version"] is null)
                await Write(response, 401, "application/json",
                    """{"type":"error","error":{"type":"authentication_error","message":"Missing credential or version header."}}""");
            else
                await Stream(response, Reply(JsonDocument.Parse(text).RootElement));
        }
        else
        {
            await Write(response, 404, "text/plain", "Not found");
        }
    }

    /// <summary>The reply text, made from what the request holds.</summary>
    private static string Reply(JsonElement request)
    {
        var system = request.TryGetProperty("system", out var s) ? s.GetString() ?? "" : "";
        var last = request.GetProperty("messages").EnumerateArray()
            .LastOrDefault(m => m.GetProperty("role").GetString() == "user");
        var asked = last.ValueKind == JsonValueKind.Object ? last.GetProperty("content").GetString() ?? "" : "";
        if (system.Contains("SHEET <")) return Sheet(asked);
        var figures = string.Join(", ", Figure().Matches(asked).Select(m => m.Value).Distinct().Take(6));
        var sections = Section().Matches(system).Select(m => m.Groups[1].Value.Trim().ToUpperInvariant()).ToList();
        var reply = sections.Count == 0
            ? $"On \"{asked.Split('\n')[0].Trim()}\": the figures sent were {(figures.Length > 0 ? figures : "none")}."
            : string.Join("\n\n", sections.Select(h => $"{h}\nFrom the figures sent: {(figures.Length > 0 ? figures : "none")}."));
        if (system.Contains("DRILL: S<number>") && Drill(asked) is { } drill) reply += "\n\n" + drill;
        if (system.Contains("REMEMBER: <") && Rule(asked) is { } rule) reply += "\nREMEMBER: " + rule;
        return reply;
    }

    /// <summary>The segment tables' minimum speeds: the segment with most to gain, aimed at its best.</summary>
    private static string? Drill(string data)
    {
        var segment = 0;
        var mins = new Dictionary<int, List<double>>();
        foreach (var line in data.Split('\n'))
        {
            if (SegmentHead().Match(line) is { Success: true } head) segment = int.Parse(head.Groups[1].Value);
            else if (line.Trim().Length == 0) segment = 0;
            else if (segment > 0 && SegmentRow().Match(line) is { Success: true } row)
            {
                if (!mins.TryGetValue(segment, out var list)) mins[segment] = list = [];
                list.Add(double.Parse(row.Groups[1].Value, CultureInfo.InvariantCulture));
            }
        }
        if (mins.Count == 0) return null;
        var (number, speeds) = mins.MaxBy(kv => kv.Value.Max() - kv.Value[0]);
        return FormattableString.Invariant($"DRILL: S{number} min_speed >= {speeds.Max():0.0}");
    }

    /// <summary>SHEET lines for every "setting value" pair in the answers, under the name the answer line opens with.</summary>
    private static string Sheet(string conversation)
    {
        var lines = new List<string>();
        var answering = false;
        foreach (var line in conversation.Split('\n').Select(l => l.Trim()))
        {
            if (line is "Answer:" or "Coach asked:") answering = line == "Answer:";
            else if (answering && line.IndexOf(':') is > 0 and var colon)
                foreach (var part in Regex.Split(line[(colon + 1)..], @",|;|\band\b"))
                    if (Stated().Match(part.Trim()) is { Success: true } m)
                        lines.Add($"SHEET {line[..colon].Trim()} | {m.Groups["setting"].Value.Trim()} | {m.Groups["value"].Value.Trim()}");
        }
        return lines.Count == 0 ? "NONE" : string.Join("\n", lines);
    }

    /// <summary>The sentence of the driver's message that states a rule with a figure, if one does.</summary>
    private static string? Rule(string message) =>
        Regex.Split(message, @"(?<=[.!?])\s+").Select(s => s.Trim())
            .FirstOrDefault(s => RuleWord().IsMatch(s) && s.Any(char.IsDigit));

    [GeneratedRegex(@"^\s*([A-Z][A-Z '?/]*[A-Z?](?: \([A-Za-z ]+\))?) - ", RegexOptions.Multiline)]
    private static partial Regex Section();

    [GeneratedRegex(@"^S(\d+)\s+\(")]
    private static partial Regex SegmentHead();

    [GeneratedRegex(@"^\s*\d+\*?\s+\d+\.\d+\s+\S+\s+(\d+(?:\.\d+)?)\s")]
    private static partial Regex SegmentRow();

    [GeneratedRegex(@"^(?!.*\b(?:up|down|more|less)\b)(?<setting>[A-Za-z][A-Za-z ]*?)\s+(?:(?:is|at|to|=)\s*)?(?<value>\d[\d.]*(?:\s?[A-Za-z%]+)?)$", RegexOptions.IgnoreCase)]
    private static partial Regex Stated();

    [GeneratedRegex(@"\b(minimum|maximum|never|always|at least|at most|no more than|no less than|can't|cannot|must)\b", RegexOptions.IgnoreCase)]
    private static partial Regex RuleWord();

    [GeneratedRegex(@"\d+(?:[:.]\d+)+")]
    private static partial Regex Figure();

    private static async Task Stream(HttpListenerResponse response, string reply)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        var events = new List<object>
        {
            new { type = "message_start" },
            new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } },
        };
        events.AddRange(reply.Split('\n').Select((line, i) =>
            (object)new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = (i > 0 ? "\n" : "") + line } }));
        events.Add(new { type = "content_block_stop", index = 0 });
        events.Add(new { type = "message_delta", delta = new { stop_reason = "end_turn" } });
        events.Add(new { type = "message_stop" });
        await using (var writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false)))
            foreach (var e in events)
            {
                await writer.WriteAsync($"data: {JsonSerializer.Serialize(e)}\n\n");
                await writer.FlushAsync();
            }
        response.Close();
    }

    private static async Task Write(HttpListenerResponse response, int status, string type, string text)
    {
        response.StatusCode = status;
        response.ContentType = type;
        var bytes = Encoding.UTF8.GetBytes(text);
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }
}
