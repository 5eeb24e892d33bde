// Stand-in for the analytics service's HTTP API (Amplitude's /2/httpapi), which can't be had here: a small receiver on 127.0.0.1 that the start and the tests point the
// game's analytics address at. It answers a POST of {"api_key":..,"events":[{..,"event_type":..}]} as the service does (200 with the count ingested, 400 for a body that is
// not such JSON, or an event without event_type or a user or device id) and records each event it gets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class AnalyticsReceiver : IDisposable
{
    public sealed class ReceivedEvent
    {
        internal ReceivedEvent(string eventType, string json)
        {
            EventType = eventType;
            Json = json;
        }

        public string EventType { get; }
        // The event object as it was sent (user_id, user_properties, event_type, event_properties).
        public string Json { get; }
    }

    readonly HttpListener listener = new HttpListener();
    readonly List<ReceivedEvent> events = new List<ReceivedEvent>();

    // Listens on a free port of 127.0.0.1.
    public AnalyticsReceiver()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Url = "http://127.0.0.1:" + port + "/2/httpapi";
        Task.Run(Serve);
    }

    // The address to give the game in place of the service's.
    public string Url { get; }

    public IReadOnlyList<ReceivedEvent> Events
    {
        get
        {
            lock (events)
                return events.ToArray();
        }
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            int status = 400;
            string answer = "{\"code\":400,\"error\":\"Invalid JSON request body\"}";
            if (context.Request.HttpMethod == "POST" && TryRecord(body, out int count))
            {
                status = 200;
                answer = "{\"code\":200,\"events_ingested\":" + count + ",\"payload_size_bytes\":" + Encoding.UTF8.GetByteCount(body) + "}";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    bool TryRecord(string body, out int count)
    {
        count = 0;
        var received = new List<ReceivedEvent>();
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("api_key", out _)
                || !root.TryGetProperty("events", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                return false;
            foreach (JsonElement e in list.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("event_type", out JsonElement type) || type.ValueKind != JsonValueKind.String
                    || !(HasText(e, "user_id") || HasText(e, "device_id")))
                    return false;
                received.Add(new ReceivedEvent(type.GetString(), e.GetRawText()));
            }
        }
        catch (JsonException)
        {
            return false;
        }
        lock (events)
            events.AddRange(received);
        count = received.Count;
        return true;
    }

    static bool HasText(JsonElement e, string property)
        => e.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString().Length > 0;

    public void Dispose()
    {
        if (listener.IsListening)
            listener.Stop();
        listener.Close();
    }
}
