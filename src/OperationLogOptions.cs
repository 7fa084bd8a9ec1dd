using System.Collections.Generic;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 操作日志采集配置（需在应用模块中通过 Configure 捕获后，传递/使用）。
/// </summary>
public class OperationLogOptions
{
    /// <summary>
    /// 是否启用操作日志（默认启用；全局暂停可将其设为 false）。
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// 处理队列容量，队列满时丢弃最旧日志。
    /// </summary>
    public int QueueCapacity { get; set; } = 10000;

    /// <summary>
    /// 批量发布的消息大小。
    /// </summary>
    public int BatchSize { get; set; } = 50;

    /// <summary>
    /// 刷写间隔（秒）；批量未满时定时发布。
    /// </summary>
    public int FlushIntervalSeconds { get; set; } = 3;

    /// <summary>
    /// 请求参数序列化最大长度。
    /// </summary>
    public int MaxParametersLength { get; set; } = 2000;

    /// <summary>
    /// 是否忽略 GET 请求（默认 true）。
    /// </summary>
    public bool IgnoreGetRequests { get; set; } = true;

    /// <summary>
    /// 按前缀排除的请求路径（如健康检查、Swagger）。
    /// </summary>
    public List<string> ExcludedPathPrefixes { get; set; } = new List<string>();

    /// <summary>
    /// 需要脱敏的属性名（按属性名脱敏，忽略大小写）。
    /// </summary>
    public List<string> SensitivePropertyNames { get; set; } = new List<string>();

    /// <summary>
    /// 识别 API 服务名。
    /// </summary>
    public string SourceServiceName { get; set; }
}
