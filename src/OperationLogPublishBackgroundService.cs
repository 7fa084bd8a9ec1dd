/*
 * Runs as a hosted service that drains the queue into batches and publishes each batch as one
 * OperationLogBatchEto through a new DI scope's distributed event bus. A batch starts with the
 * first item read and closes at BatchSize items or when FlushIntervalSeconds has passed, whichever
 * comes first. On shutdown, the leftover items are drained and published in BatchSize chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.EventBus.Distributed;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 操作日志批量发布后台服务：批量达到阈值或超时后发布一条批量 ETO，审计服务侧批量入库。
/// </summary>
public sealed class OperationLogPublishBackgroundService : BackgroundService
{
    private readonly IOperationLogQueue _queue;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly OperationLogOptions _options;
    private readonly ILogger<OperationLogPublishBackgroundService> _logger;

    public OperationLogPublishBackgroundService(
        IOperationLogQueue queue,
        IServiceScopeFactory serviceScopeFactory,
        IOptions<OperationLogOptions> options,
        ILogger<OperationLogPublishBackgroundService> logger)
    {
        _queue = queue;
        _serviceScopeFactory = serviceScopeFactory;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.IsEnabled)
        {
            _logger.LogInformation("OperationLogPublishBackgroundService 已禁用（OperationLog:IsEnabled=false），不启动拉取。");
            return;
        }

        _logger.LogInformation("OperationLogPublishBackgroundService 启动（BatchSize={BatchSize}, FlushInterval={FlushSeconds}s）。", _options.BatchSize, _options.FlushIntervalSeconds);

        var reader = _queue.Reader;
        // Values below 1 are raised to 1, so zero or negative settings cannot create an empty
        // window or an empty batch.
        var flushInterval = TimeSpan.FromSeconds(Math.Max(1, _options.FlushIntervalSeconds));
        var batchSize = Math.Max(1, _options.BatchSize);

        while (!stoppingToken.IsCancellationRequested)
        {
            var batch = new List<OperationLogEntry>(batchSize);

            try
            {
                // Waits without polling until an item arrives. If stopping is requested while
                // waiting, the loop exits.
                batch.Add(await reader.ReadAsync(stoppingToken));
            }
            catch (OperationCanceledException)
            {
                break;
            }

            var sw = Stopwatch.StartNew();
            // The window is timed from the first item, not from the last publish. With the
            // defaults, up to 50 items are gathered within about 3 seconds.
            while (batch.Count < batchSize && sw.Elapsed < flushInterval)
            {
                OperationLogEntry next;
                if (reader.TryRead(out next))
                {
                    batch.Add(next);
                    continue;
                }

                // 批量未满且队列暂时为空：短暂等待，避免忙等
                try
                {
                    await Task.Delay(30, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // If cancelled here, the partial batch is still published, and the outer loop
                    // then stops.
                    break;
                }
            }

            await PublishBatchAsync(batch);
        }

        // Drains what is left after the loop ends.
        await FlushRemainingAsync(reader);
        _logger.LogInformation("OperationLogPublishBackgroundService 停止。");
    }

    /// <summary>
    /// A new scope is created per batch, so the scoped event bus gets fresh dependencies each time.
    /// A failed publish is logged and the batch is lost.
    /// </summary>
    private async Task PublishBatchAsync(List<OperationLogEntry> batch)
    {
        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var distributedEventBus = scope.ServiceProvider.GetRequiredService<IDistributedEventBus>();
            var eto = new OperationLogBatchEto
            {
                MessageId = Guid.NewGuid(),
                OccurredAt = DateTime.Now,
                SourceServiceName = _options.SourceServiceName,
                Items = batch
            };

            // The flags are ABP's onUnitOfWorkComplete false and useOutbox true, so publishing
            // does not wait for a unit of work to complete.
            await distributedEventBus.PublishAsync(eto, false, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "操作日志批量发布失败，已丢弃 {Count} 条。", batch.Count);
        }
    }

    private async Task FlushRemainingAsync(ChannelReader<OperationLogEntry> reader)
    {
        var remaining = new List<OperationLogEntry>();
        while (reader.TryRead(out var item))
        {
            remaining.Add(item);
            // This uses the raw BatchSize rather than the clamped value used in the main loop.
            if (remaining.Count >= _options.BatchSize)
            {
                await PublishBatchAsync(remaining);
                remaining.Clear();
            }
        }

        if (remaining.Count > 0)
        {
            await PublishBatchAsync(remaining);
        }
    }
}
