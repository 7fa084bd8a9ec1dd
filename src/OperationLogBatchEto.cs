using System;
using System.Collections.Generic;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 操作日志批量 ETO。
/// <para>
/// 由过滤器侧批量发布、审计服务批量消费。属于共享事件契约。
/// </para>
/// </summary>
public class OperationLogBatchEto
{
    /// <summary>
    /// 消息唯一标识（用于幂等处理）。
    /// </summary>
    public Guid MessageId { get; set; }

    /// <summary>
    /// 消息产生时间。
    /// </summary>
    public DateTime OccurredAt { get; set; }

    /// <summary>
    /// 产生消息的服务名称。
    /// </summary>
    public string SourceServiceName { get; set; }

    /// <summary>
    /// 批量操作日志条目。
    /// </summary>
    public List<OperationLogEntry> Items { get; set; } = new List<OperationLogEntry>();
}
