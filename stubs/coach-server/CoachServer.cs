/*
 * STAND-IN for the coach server, the report API and the cloud sync service, which can't be reached
 * here. One small local HTTP server, because LORDERA_SERVICE_URL points every route at one base
 * address:
 *   POST /api/coach/messages (X-LordeRa-Code) and POST /v1/messages (x-api-key), with an
 *   anthropic-version header: streams back server-sent events (content_block_start,
 *   content_block_delta text_delta, message_delta, message_stop) whose text is made from the
 *   request itself: each SECTION named in the system prompt, with the figures found in the last
 *   user message, or for a prompt without sections the first line it was asked. No canned report.
 *   PUT or POST /api/sync/snapshot stores the body; GET returns what was stored last ({} before).
 * Start: dotnet run --project stubs/coach-server [http://localhost:5080/]
 */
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
        var figures = string.Join(", ", Figure().Matches(asked).Select(m => m.Value).Distinct().Take(6));
        var sections = Section().Matches(system).Select(m => m.Groups[1].Value.Trim()).ToList();
        if (sections.Count == 0)
            return $"On \"{asked.Split('\n')[0].Trim()}\": the figures sent were {(figures.Length > 0 ? figures : "none")}.";
        return string.Join("\n\n", sections.Select(h => $"{h}\nFrom the figures sent: {(figures.Length > 0 ? figures : "none")}."));
    }

    [GeneratedRegex(@"^\s*([A-Z][A-Z ()/]*[A-Z)]) - ", RegexOptions.Multiline)]
    private static partial Regex Section();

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
