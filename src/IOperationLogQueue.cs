using System.Threading.Channels;
using System.Threading.Tasks;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 操作日志处理队列：过滤器入队，后台服务读取并打包批量发布。
/// 与具体的 Channel 实现解耦（便于测试与替换）。
/// </summary>
public interface IOperationLogQueue
{
    /// <summary>
    /// 入队待发布的操作日志条目。
    /// </summary>
    ValueTask EnqueueAsync(OperationLogEntry entry, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// 供后台批量发布服务消费。
    /// </summary>
    ChannelReader<OperationLogEntry> Reader { get; }

    /// <summary>
    /// 当前队列长度（近似值）。
    /// </summary>
    int Count { get; }
}
