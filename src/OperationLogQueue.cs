/*
 * Implements the queue as a bounded in-memory channel. Many request threads write to it and the
 * single publisher reads from it. When the channel is full, the oldest entry is silently dropped.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 操作日志处理队列（基于内存 Channel 的实现，有界并丢弃最旧）。
/// </summary>
public sealed class OperationLogQueue : IOperationLogQueue
{
    private readonly Channel<OperationLogEntry> _channel;

    public ChannelReader<OperationLogEntry> Reader => _channel.Reader;
    public int Count => _channel.Reader.Count;

    public OperationLogQueue(int capacity = 10000)
    {
        // The capacity must be positive, or BoundedChannelOptions throws.
        var options = new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        };
        _channel = Channel.CreateBounded<OperationLogEntry>(options);
    }

    public ValueTask EnqueueAsync(OperationLogEntry entry, CancellationToken cancellationToken = default)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        // With DropOldest, this write does not wait for space.
        return _channel.Writer.WriteAsync(entry, cancellationToken);
    }
}
