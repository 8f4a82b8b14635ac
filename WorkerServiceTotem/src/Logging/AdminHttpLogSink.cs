/*
 * Turns Serilog log events into JSON records and posts each non-empty batch to an admin ingest
 * endpoint, authenticated by an API key header. EmitBatchAsync maps every event through ToItem,
 * which lifts three known properties into their own fields and packs the rest into an XML string
 * via PropertiesXml. One HttpClient is shared by all batches and released in Dispose.
 */
using System.Text;
using System.Text.Json;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace WorkerServiceTotem.Logging;

public sealed class AdminHttpLogSink : IBatchedLogEventSink, IDisposable
{
    /// <summary>
    /// The lj format renders string values without quotes and structured values as JSON.
    /// </summary>
    private static readonly MessageTemplateTextFormatter MessageFormatter =
        new("{Message:lj}", formatProvider: null);
    /// <summary>
    /// These keys go out as separate fields, so PropertiesXml skips them; they must match the names
    /// read in ToItem.
    /// </summary>
    private static readonly HashSet<string> ColumnProperties =
        new(StringComparer.Ordinal) { "TotemId", "MachineName", "AgentId" };

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _apiKey;

    public AdminHttpLogSink(string adminBaseUrl, string apiKey)
    {
        _endpoint = new Uri(adminBaseUrl.TrimEnd('/') + "/api/v1/ingest/worker-logs");
        _apiKey = apiKey;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TotemAgent-Logs/1");
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        if (batch.Count == 0) return;

        var items = new List<object>(batch.Count);
        foreach (var e in batch)
        {
            items.Add(ToItem(e));
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(items),
                Encoding.UTF8,
                "application/json")
        };
        req.Headers.TryAddWithoutValidation("X-Api-Key", _apiKey);

        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        // A non-success status throws, so a rejected batch fails the call instead of passing
        // silently.
        resp.EnsureSuccessStatusCode();
    }

    public Task OnEmptyBatchAsync() => Task.CompletedTask;

    private static object ToItem(LogEvent e)
    {
        int? totemId = null;
        // Only an int is taken; a TotemId logged as a long or a string leaves the field null.
        if (e.Properties.TryGetValue("TotemId", out var tv)
            && tv is ScalarValue sv && sv.Value is int tid)
            totemId = tid;

        string? machineName = null;
        if (e.Properties.TryGetValue("MachineName", out var mv)
            && mv is ScalarValue mv2 && mv2.Value is string ms)
            machineName = ms;

        string? agentId = null;
        if (e.Properties.TryGetValue("AgentId", out var av)
            && av is ScalarValue av2 && av2.Value is string ai)
            agentId = ai;

        var sw = new StringWriter();
        MessageFormatter.Format(e, sw);

        return new
        {
            Timestamp = e.Timestamp.DateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
            Level = e.Level.ToString(),
            Message = sw.ToString(),
            MessageTemplate = e.MessageTemplate.Text,
            Exception = e.Exception?.ToString(),
            PropertiesXml = PropertiesXml(e),
            TotemId = totemId,
            MachineName = machineName,
            AgentId = agentId
        };
    }

    private static string? PropertiesXml(LogEvent e)
    {
        var sb = new StringBuilder("<properties>");
        var any = false;
        foreach (var kv in e.Properties)
        {
            if (ColumnProperties.Contains(kv.Key))
                continue;
            any = true;
            // A null scalar becomes an empty string; non-scalar values use Serilog's rendered
            // text.
            var val = kv.Value is ScalarValue sv ? sv.Value?.ToString() ?? "" : kv.Value.ToString();
            sb.Append("<property key='")
              .Append(Escape(kv.Key))
              .Append("'>")
              .Append(Escape(val))
              .Append("</property>");
        }
        // Returns null rather than an empty element when every property went to a column.
        if (!any)
            return null;
        sb.Append("</properties>");
        return sb.ToString();
    }

    /// <summary>
    /// Escaping quotes keeps the single-quoted key attribute well formed; null input yields an
    /// empty string.
    /// </summary>
    private static string Escape(string? s) =>
        System.Security.SecurityElement.Escape(s) ?? "";

    public void Dispose() => _http.Dispose();
}
