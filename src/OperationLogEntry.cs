/*
 * Holds the data for one logged action.
 */
using System;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 操作日志条目（ETO 用，保持字段与审计服务侧一致）。
/// </summary>
public class OperationLogEntry
{
    public Guid? TenantId { get; set; }

    public Guid? UserId { get; set; }

    public string UserName { get; set; }

    public string FullName { get; set; }

    public string ServiceName { get; set; }

    public string ControllerName { get; set; }

    public string MethodName { get; set; }

    public string HttpMethod { get; set; }

    public string Url { get; set; }

    public string ActionName { get; set; }

    public string ActionDescription { get; set; }

    public string Remarks { get; set; }

    /// <summary>
    /// JSON text of the action arguments, masked and length-limited, or comma-joined names on
    /// failure.
    /// </summary>
    public string Parameters { get; set; }

    /// <summary>
    /// Stays true unless the filter records an exception.
    /// </summary>
    public bool IsSuccess { get; set; } = true;

    /// <summary>
    /// Null until the filter resolves it.
    /// </summary>
    public int? HttpStatusCode { get; set; }

    public string Exception { get; set; }

    /// <summary>
    /// Milliseconds, measured around next().
    /// </summary>
    public long ExecutionDuration { get; set; }

    public string ClientIpAddress { get; set; }

    public string BrowserInfo { get; set; }

    public string CorrelationId { get; set; }

    /// <summary>
    /// Local server time.
    /// </summary>
    public DateTime ExecutionTime { get; set; }
}
