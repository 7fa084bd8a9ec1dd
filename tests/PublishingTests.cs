/*
 * Exercises OperationLogQueue and OperationLogPublishBackgroundService directly, without HTTP.
 * Each test shares one queue and one RecordingEventBus and builds the service with chosen options
 * through Create. It fills the queue with numbered entries, then starts and stops the service
 * while reading published batches from the bus in order.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.EventBus.Distributed;
using Xunit;

namespace Oblalix.Shared.Auditing.Tests;

public class PublishingTests
{
    private readonly OperationLogQueue _queue = new OperationLogQueue();
    private readonly RecordingEventBus _bus = new RecordingEventBus();
    /// <summary>
    /// Numbers entries across calls, so Urls run 1, 2, 3 and batch contents can be told apart.
    /// </summary>
    private int _enqueued;

    [Fact]
    public async Task Full_queue_drops_the_oldest_entry_and_refuses_null()
    {
        var queue = new OperationLogQueue(2);
        foreach (var url in new[] { "1", "2", "3" })
        {
            await queue.EnqueueAsync(new OperationLogEntry { Url = url });
        }

        Assert.Equal(2, queue.Count);
        Assert.True(queue.Reader.TryRead(out var oldest));
        // Capacity 2 with entries 1, 2, 3: entry 1 is dropped, so the first read gives "2" and
        // leaves one behind.
        Assert.Equal(("2", 1), (oldest.Url, queue.Count));
        await Assert.ThrowsAsync<ArgumentNullException>(async () => await queue.EnqueueAsync(null));
    }

    [Fact]
    public async Task Full_batch_goes_out_at_once_and_the_rest_at_stop()
    {
        var service = Create(new OperationLogOptions { BatchSize = 2, FlushIntervalSeconds = 30 });
        await EnqueueAsync(3);

        await service.StartAsync(CancellationToken.None);
        // With 3 entries and BatchSize 2, a full batch goes out without waiting the 30-second
        // interval, and entry 3 is only published at stop.
        Assert.Equal(2, (await _bus.NextBatchAsync()).Items.Count);
        await WaitUntilAsync(() => _queue.Count == 0);
        await service.StopAsync(CancellationToken.None);

        Assert.Equal("3", Assert.Single((await _bus.NextBatchAsync()).Items).Url);
    }

    [Fact]
    public async Task Partial_batch_goes_out_after_the_flush_interval()
    {
        var service = Create(new OperationLogOptions { BatchSize = 50, FlushIntervalSeconds = 1 });
        await EnqueueAsync(2);
        var stopwatch = Stopwatch.StartNew();

        await service.StartAsync(CancellationToken.None);
        var batch = await _bus.NextBatchAsync();

        Assert.Equal(2, batch.Items.Count);
        // The batch of 2, short of BatchSize 50, goes out only after the 1-second interval; 0.9
        // allows a little timing slack.
        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(0.9));
        await service.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Entries_still_queued_at_stop_are_published()
    {
        var service = Create(new OperationLogOptions { BatchSize = 2, FlushIntervalSeconds = 30 });
        var gate = new TaskCompletionSource();
        _bus.Gate = gate.Task;
        await EnqueueAsync(2);
        await service.StartAsync(CancellationToken.None);
        // The gate stays unset, and by the time the queue is empty the first batch of entries 1
        // and 2 has been read.
        await WaitUntilAsync(() => _queue.Count == 0);

        await EnqueueAsync(3);
        var stopping = service.StopAsync(CancellationToken.None);
        gate.SetResult();
        // Entries 3, 4 and 5 are added and the gate is released only after stop has begun; three
        // batches are expected, [1,2], [3,4] and [5], so stop drains what is still queued in
        // BatchSize pieces.
        await stopping.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(3, _bus.Count);
        await _bus.NextBatchAsync();
        Assert.Equal(2, (await _bus.NextBatchAsync()).Items.Count);
        Assert.Single((await _bus.NextBatchAsync()).Items);
    }

    [Fact]
    public async Task Failed_publish_does_not_stop_the_next_batches()
    {
        var service = Create(new OperationLogOptions { BatchSize = 1 });
        _bus.FailuresLeft = 1;
        await EnqueueAsync(2);

        await service.StartAsync(CancellationToken.None);

        // With one failure and BatchSize 1, batch "1" fails and is not retried, and batch "2" is
        // still published.
        Assert.Equal("2", Assert.Single((await _bus.NextBatchAsync()).Items).Url);
        await service.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Disabled_publisher_reads_and_publishes_nothing()
    {
        var service = Create(new OperationLogOptions { IsEnabled = false, BatchSize = 1 });
        await EnqueueAsync(1);

        await service.StartAsync(CancellationToken.None);
        // The execute task ends on its own, leaving the entry queued and nothing published.
        await service.ExecuteTask.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((1, 0), (_queue.Count, _bus.Count));
    }

    private OperationLogPublishBackgroundService Create(OperationLogOptions options)
    {
        var services = new ServiceCollection().AddSingleton<IDistributedEventBus>(_bus).BuildServiceProvider();
        return new OperationLogPublishBackgroundService(
            _queue,
            services.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(options),
            NullLogger<OperationLogPublishBackgroundService>.Instance);
    }

    private async Task EnqueueAsync(int count)
    {
        for (var i = 0; i < count; i++)
        {
            await _queue.EnqueueAsync(new OperationLogEntry { Url = (++_enqueued).ToString() });
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var stopwatch = Stopwatch.StartNew();
        // Polls every 10 ms for up to 10 seconds and returns silently on timeout, leaving any
        // failure to the next assertion.
        while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(10))
        {
            await Task.Delay(10);
        }
    }
}
