using System;

namespace Oblalix.Net.Core;

/// <summary>
/// 操作日志元数据：挂在 Controller 或 Action 上，提供操作名称/描述/备注与 ServiceName，并控制是否记录。
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public class LogMetadataAttribute : Attribute
{
    public string ActionName { get; set; }

    public string ActionDescription { get; set; }

    public string Remarks { get; set; }

    /// <summary>
    /// Overrides the service name that is otherwise taken from the controller's namespace.
    /// </summary>
    public string ServiceName { get; set; }

    /// <summary>
    /// Never logs the action; wins over <see cref="Force"/>.
    /// </summary>
    public bool Ignore { get; set; }

    /// <summary>
    /// Defaults to true; false turns logging off for the action.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Logs read-only requests (GET, HEAD, OPTIONS, TRACE) too.
    /// </summary>
    public bool Force { get; set; }
}
