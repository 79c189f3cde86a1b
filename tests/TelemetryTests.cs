/*
 * Tests for TelemetryQueue, which keeps events under a directory and posts them as one JSON batch
 * to an endpoint. A StubHandler records every request body and returns a chosen status. A
 * ManualTime clock lets a retry delay pass without real waiting.
 */
using System.Net;
using System.Text.Json;

namespace TalneVio.App.Core.Tests;

public class TelemetryQueueTests
{
    /// <summary>
    /// Only the name varies, so batches can be checked by event name and order.
    /// </summary>
    private static TelemetryEventV2 Event(string name) =>
        new(Guid.NewGuid(), DateTimeOffset.UnixEpoch, Guid.NewGuid(), name, "launcher", "1.2.3", "1.2.3",
            "stable", "production", "ok", "", "", "manual", null, "10.0.26100", "x64");

    private static (TelemetryQueue Queue, StubHandler Handler) Queue(TempDir dir, ManualTime time, Func<HttpStatusCode> status)
    {
        // The status function is called once per request, so a test can script a sequence of
        // responses.
        var handler = new StubHandler(_ => new HttpResponseMessage(status()));
        return (new TelemetryQueue(dir.Path, new HttpClient(handler), new Uri("https://telemetry.school.example/v2"), time.GetUtcNow), handler);
    }

    [Fact]
    public async Task QueuesSendsAndClearsEvents()
    {
        using var dir = new TempDir();
        var (queue, handler) = Queue(dir, new ManualTime(DateTimeOffset.UnixEpoch), () => HttpStatusCode.OK);

        await queue.EnqueueAsync(Event("install"), enabled: true);
        await queue.EnqueueAsync(Event("launch"), enabled: true);
        await queue.FlushAsync(enabled: true);
        // The second flush must send nothing, because Single below requires exactly one request.
        // That request holds both events in enqueue order under schemaVersion 2.
        await queue.FlushAsync(enabled: true);

        var batch = JsonDocument.Parse(handler.Requests.Single().Body).RootElement;
        Assert.Equal(2, batch.GetProperty("schemaVersion").GetInt32());
        Assert.Equal(["install", "launch"], batch.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("eventName").GetString()));

        await queue.EnqueueAsync(Event("repair"), enabled: true);
        // ClearAsync discards the pending event, so the following flush sends no new request.
        await queue.ClearAsync();
        await queue.FlushAsync(enabled: true);
        Assert.Single(handler.Requests);
    }

    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, 2, 0)]
    [InlineData(HttpStatusCode.BadRequest, 1, 1)]
    public async Task KeepsATransientFailureForLaterAndDropsARejectedBatch(HttpStatusCode first, int requests, long rejected)
    {
        using var dir = new TempDir();
        var time = new ManualTime(DateTimeOffset.UnixEpoch);
        // Each request dequeues the next status, so a third request would throw on the empty
        // queue.
        var statuses = new Queue<HttpStatusCode>([first, HttpStatusCode.OK]);
        var (queue, handler) = Queue(dir, time, statuses.Dequeue);

        await queue.EnqueueAsync(Event("install"), enabled: true);
        await queue.FlushAsync(enabled: true);
        // An immediate second flush does not retry. The retry only happens after the clock has
        // advanced ten minutes.
        await queue.FlushAsync(enabled: true);
        Assert.Single(handler.Requests);

        time.Advance(TimeSpan.FromMinutes(10));
        await queue.FlushAsync(enabled: true);

        Assert.Equal(requests, handler.Requests.Count);
        Assert.Equal(rejected, await queue.ReadPermanentRejectionCountAsync());
    }
}
