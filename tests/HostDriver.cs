using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Konbini.Tests;

/// <summary>
/// Drives one EditorHost through Accept with JSON commands, as Program does, on its own temporary
/// data root, and collects its JSON reply lines by request id.
/// </summary>
sealed class HostDriver : IDisposable
{
    /// <summary>
    /// Console output is routed to the driver of the calling flow, so test classes can run in
    /// parallel although the host writes to Console.
    /// </summary>
    static readonly AsyncLocal<HostDriver?> Current = new();
    static HostDriver() => Console.SetOut(new RoutingWriter());

    readonly BlockingCollection<JsonElement> lines = new();
    readonly List<JsonElement> seen = [];
    long next;
    public string Root { get; }
    public EditorHost Host { get; }

    public HostDriver(string? root = null, bool init = true)
    {
        Root = root ?? TempFolder();
        Current.Value = this;
        Host = new EditorHost(Root);
        if (init) Result(new { op = "init" });
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "konbini-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Sends a command and returns its id without waiting for the reply.
    /// </summary>
    public long Start(object command)
    {
        var json = JsonSerializer.SerializeToNode(command)!.AsObject();
        long id = json.TryGetPropertyValue("id", out var given) ? given!.GetValue<long>() : Interlocked.Increment(ref next) + 1000;
        json["id"] = id;
        Current.Value = this;
        Host.Accept(JsonDocument.Parse(json.ToJsonString()).RootElement.Clone());
        return id;
    }

    /// <summary>
    /// The final reply (one with "result" or "error") for the id; progress lines are kept for
    /// Progress.
    /// </summary>
    public JsonElement Wait(long id, int seconds = 120)
    {
        lock (seen)
        {
            var found = seen.FirstOrDefault(IsFinal(id));
            if (found.ValueKind != JsonValueKind.Undefined) return found;
        }
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !lines.TryTake(out var line, left)) throw new TimeoutException($"no reply for {id}");
            if (IsFinal(id)(line)) return line;
        }
    }

    static Func<JsonElement, bool> IsFinal(long id) => line =>
        line.GetProperty("id").GetInt64() == id && (line.TryGetProperty("result", out _) || line.TryGetProperty("error", out _));

    public IReadOnlyList<JsonElement> Lines(long id) { lock (seen) return seen.Where(l => l.GetProperty("id").GetInt64() == id).ToList(); }

    public JsonElement Send(object command) => Wait(Start(command));

    public JsonElement Result(object command)
    {
        var reply = Send(command);
        Assert.False(reply.TryGetProperty("error", out var error), "host error: " + (error.ValueKind == JsonValueKind.String ? error.GetString() : ""));
        return reply.GetProperty("result");
    }

    public string Error(object command)
    {
        var reply = Send(command);
        Assert.True(reply.TryGetProperty("error", out var error), "expected an error, got: " + reply);
        return error.GetString()!;
    }

    void Receive(string text)
    {
        var line = JsonDocument.Parse(text).RootElement.Clone();
        lock (seen) seen.Add(line);
        lines.Add(line);
    }

    public void Dispose() => Host.Stop();

    sealed class RoutingWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string? value)
        {
            if (Current.Value is { } driver && value is not null) driver.Receive(value);
        }
    }
}
