/*
 * Keeps telemetry events in a JSON file in a state directory and posts them in batches to one
 * endpoint. Enqueue appends an event and trims the oldest ones to stay within count and byte caps.
 * Flush sends the oldest events. It removes them on success or on a 4xx rejection, counting the
 * rejected ones, and records a backoff schedule after transient failures. One semaphore serializes
 * enqueue, flush and clear within an instance. Passing enabled as false to either call deletes all
 * stored state, including the installation id.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace TalneVio.App.Core;

public sealed class TelemetryQueue
{
    /// <summary>
    /// Caps on queued events, on events per posted batch, on the serialized queue size in bytes,
    /// and on any retry delay in seconds.
    /// </summary>
    private const int MaxEvents = 200;
    private const int MaxBatchEvents = 50;
    private const int MaxQueueBytes = 256 * 1024;
    private const int MaxRetrySeconds = 300;
    private readonly string _stateDirectory;
    private readonly HttpClient _httpClient;
    private readonly Uri _endpoint;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Held by enqueue, flush and clear so their reads and rewrites of the state files don't
    /// interleave. It is not re-entrant, so code already holding it calls ClearFiles directly
    /// rather than ClearAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reading.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
    public TelemetryQueue(string stateDirectory, HttpClient httpClient, Uri endpoint, Func<DateTimeOffset>? now = null)
    {
        _stateDirectory = stateDirectory;
        _httpClient = httpClient;
        _endpoint = endpoint;
        // Defaults to the UTC clock; a caller can pass another clock to control retry timing.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }
    private string QueuePath => Path.Combine(_stateDirectory, "telemetry-v2-queue.json");
    private string IdPath => Path.Combine(_stateDirectory, "telemetry-installation-id.txt");
    private string RetryPath => Path.Combine(_stateDirectory, "telemetry-v2-retry.json");
    private string DroppedPath => Path.Combine(_stateDirectory, "telemetry-v2-dropped.json");
    public async Task EnqueueAsync(TelemetryEventV2 telemetryEvent, bool enabled, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Disabling telemetry wipes the queue, retry state, dropped count and installation id
            // instead of storing the event.
            if (!enabled) { ClearFiles(deleteInstallationId: true); return; }
            var events = await ReadQueueAsync(cancellationToken);
            events.Add(telemetryEvent);
            // Drops the oldest events first until both caps hold, re-serializing the whole list on
            // each pass. Example: with 200 events queued, adding one gives 201, so the oldest is
            // removed.
            while (events.Count > MaxEvents || Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(events, _jsonOptions)) > MaxQueueBytes)
                events.RemoveAt(0);
            await AtomicFile.WriteTextAsync(QueuePath, JsonSerializer.Serialize(events, _jsonOptions), cancellationToken);
        }
        finally { _gate.Release(); }
    }
    public async Task FlushAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Cleared before taking the gate because ClearAsync acquires the gate itself.
        if (!enabled) { await ClearAsync(deleteInstallationId: true, cancellationToken); return; }
        await _gate.WaitAsync(cancellationToken);
        try
        {
            RetryState? retry = null;
            try
            {
                retry = await ReadJsonAsync<RetryState>(RetryPath, cancellationToken);
                // Still inside a backoff window, so nothing is posted.
                if (retry is not null && retry.NextAttemptUtc > _now()) return;
                var events = await ReadQueueAsync(cancellationToken);
                if (events.Count == 0) return;
                // A schema-2 batch carrying the installation id, the send time and at most the 50
                // oldest events.
                var batch = new TelemetryBatchV2(2, await GetInstallationIdAsync(cancellationToken), _now(), events.Take(MaxBatchEvents).ToArray());
                var json = JsonSerializer.Serialize(batch, _jsonOptions);
                using var response = await _httpClient.PostAsync(_endpoint, new StringContent(json, Encoding.UTF8, "application/json"), cancellationToken);
                // Success removes the sent prefix, deletes the queue file if nothing remains, and
                // resets backoff.
                if (response.IsSuccessStatusCode) { events.RemoveRange(0, batch.Events.Count); await SaveQueueAsync(events, cancellationToken); DeleteIfExists(RetryPath); return; }
                // Transient failures keep every event and extend the backoff, honoring any
                // Retry-After header.
                if (IsTransient(response.StatusCode)) { await SaveRetryAsync(retry, response, cancellationToken); return; }
                // Other client errors count as permanent: the batch is discarded instead of
                // retried forever, and its size is added to the persisted rejection count.
                if ((int)response.StatusCode is >= 400 and < 500)
                {
                    events.RemoveRange(0, batch.Events.Count);
                    await SaveQueueAsync(events, cancellationToken);
                    var dropped = await ReadJsonAsync<DroppedState>(DroppedPath, cancellationToken) ?? new DroppedState(0);
                    await AtomicFile.WriteTextAsync(DroppedPath, JsonSerializer.Serialize(dropped with { PermanentRejections = dropped.PermanentRejections + batch.Events.Count }, _jsonOptions), cancellationToken);
                    DeleteIfExists(RetryPath);
                    return;
                }
                // Any other non-success status below 400 keeps the events and backs off without
                // reading headers.
                await SaveRetryAsync(retry, null, cancellationToken);
            }
            catch (HttpRequestException) { retry = await ReadJsonAsync<RetryState>(RetryPath, cancellationToken); await SaveRetryAsync(retry, null, cancellationToken); }
            catch (IOException) { }
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// This overload also removes the installation id.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken = default) => ClearAsync(deleteInstallationId: true, cancellationToken);
    public async Task ClearAsync(bool deleteInstallationId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { ClearFiles(deleteInstallationId); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reads without the gate; a missing or unreadable file yields 0.
    /// </summary>
    public async Task<long> ReadPermanentRejectionCountAsync(CancellationToken cancellationToken = default) =>
        (await ReadJsonAsync<DroppedState>(DroppedPath, cancellationToken))?.PermanentRejections ?? 0;
    /// <summary>
    /// Transient means 408, 425, 429 or any 5xx.
    /// </summary>
    private static bool IsTransient(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.RequestTimeout or (HttpStatusCode)425 or HttpStatusCode.TooManyRequests || (int)statusCode >= 500;
    private async Task SaveRetryAsync(RetryState? current, HttpResponseMessage? response, CancellationToken cancellationToken)
    {
        // The attempt count grows by one per failure, capped at 16, and the delay doubles with it
        // up to 2^8 = 256 s. Example: the third attempt waits 8 s.
        var attempts = Math.Min((current?.Attempts ?? 0) + 1, 16);
        var delaySeconds = Math.Min(MaxRetrySeconds, 1 << Math.Min(attempts, 8));
        var header = response?.Headers.RetryAfter;
        DateTimeOffset nextAttempt;
        // A future Retry-After date wins; otherwise a positive delta, clamped to 300 s; otherwise
        // the exponential delay.
        if (header?.Date is { } date && date > _now()) nextAttempt = date;
        else if (header?.Delta is { } delta && delta > TimeSpan.Zero) nextAttempt = _now().Add(delta > TimeSpan.FromSeconds(MaxRetrySeconds) ? TimeSpan.FromSeconds(MaxRetrySeconds) : delta);
        else nextAttempt = _now().AddSeconds(delaySeconds);
        await AtomicFile.WriteTextAsync(RetryPath, JsonSerializer.Serialize(new RetryState(attempts, nextAttempt), _jsonOptions), cancellationToken);
    }
    private async Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken)
    {
        // Reuses the stored id only if it parses in the hyphenated "D" form. A missing or
        // malformed file gets a fresh id, which is saved for later batches.
        if (File.Exists(IdPath) && Guid.TryParseExact(await File.ReadAllTextAsync(IdPath, cancellationToken), "D", out var existing)) return existing;
        var created = Guid.NewGuid();
        await AtomicFile.WriteTextAsync(IdPath, created.ToString("D"), cancellationToken);
        return created;
    }
    private async Task<List<TelemetryEventV2>> ReadQueueAsync(CancellationToken cancellationToken) =>
        await ReadJsonAsync<List<TelemetryEventV2>>(QueuePath, cancellationToken) ?? [];
    private async Task<T?> ReadJsonAsync<T>(string path, CancellationToken cancellationToken) where T: class
    {
        if (!File.Exists(path)) return null;
        // Malformed JSON reads as absent rather than failing the caller.
        try { return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, cancellationToken), _jsonOptions); }
        catch (JsonException) { return null; }
    }
    private async Task SaveQueueAsync(List<TelemetryEventV2> events, CancellationToken cancellationToken)
    {
        // An empty queue is represented by having no file.
        if (events.Count == 0) DeleteIfExists(QueuePath);
        else await AtomicFile.WriteTextAsync(QueuePath, JsonSerializer.Serialize(events, _jsonOptions), cancellationToken);
    }
    private void ClearFiles(bool deleteInstallationId)
    {
        DeleteIfExists(QueuePath);
        DeleteIfExists(RetryPath);
        DeleteIfExists(DroppedPath);
        if (deleteInstallationId)
        {
            DeleteIfExists(IdPath);
        }
    }
    private static void DeleteIfExists(string path) { if (File.Exists(path)) File.Delete(path); }
    /// <summary>
    /// Persisted backoff: failures so far and the earliest time the next post may run.
    /// </summary>
    private sealed record RetryState(int Attempts, DateTimeOffset NextAttemptUtc);
    /// <summary>
    /// Running total of events discarded after 4xx rejections, kept until cleared.
    /// </summary>
    private sealed record DroppedState(long PermanentRejections);
}
