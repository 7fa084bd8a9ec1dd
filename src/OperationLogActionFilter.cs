/*
 * Wraps every MVC controller action, decides from OperationLogOptions and LogMetadataAttribute
 * whether to record it, times it, and builds an OperationLogEntry from the request, the user's
 * claims, the action arguments and the outcome. The entry is put on the shared IOperationLogQueue,
 * which the background publisher drains. Exceptions from the action pass through unchanged. Any
 * failure while building or enqueuing the entry is logged and swallowed, so it never changes the
 * response. All helpers are static except ResolveUserContext, which reads the scoped current
 * tenant and user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblalix.Net.Core;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 全局操作日志过滤器。
/// <para>
/// 数据来源（只采集 请求上下文 + Controller/Action方法）：
/// - 请求上下文：URL、HTTP 方法、请求参数、客户端 IP、浏览器头、状态码、异常；
/// - Controller / Action 方法：ServiceName、Controller、Method（仅限 Controller）；
/// - <see cref="LogMetadataAttribute"/>：挂在 Action 或 Controller 上时提供操作名称/描述/备注与 ServiceName；未指定 ServiceName 时按命名空间推断。
/// </para>
/// 异步入队，由后台服务批量发布；采集为 best-effort，不影响业务请求。
/// </summary>
public sealed class OperationLogActionFilter : IAsyncActionFilter
{
    /// <summary>
    /// Path plus query string is cut to this many characters. There is no marker added to show the
    /// cut.
    /// </summary>
    private const int MaxUrlLength = 500;

    /// <summary>
    /// Null properties are left out of the output. Object graphs deeper than 8 levels make the
    /// serializer throw, and SerializeArguments then falls back to listing the argument names.
    /// </summary>
    private static readonly JsonSerializerOptions ParameterJsonOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 8
    };

    /// <summary>
    /// Prefixes are tried in this order, and the first one that yields a non-blank segment wins.
    /// </summary>
    private static readonly string[] ServiceNamePrefixes = { "Oblalix.Cloud.", "Oblalix.Web." };

    private readonly IOperationLogQueue _queue;
    private readonly ICurrentTenant _currentTenant;
    private readonly ICurrentUser _currentUser;
    private readonly IOptions<OperationLogOptions> _options;
    private readonly ILogger<OperationLogActionFilter> _logger;

    public OperationLogActionFilter(
        IOperationLogQueue queue,
        ICurrentTenant currentTenant,
        ICurrentUser currentUser,
        IOptions<OperationLogOptions> options,
        ILogger<OperationLogActionFilter> logger)
    {
        _queue = queue;
        _currentTenant = currentTenant;
        _currentUser = currentUser;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// On the logged path, timing covers only next(). The entry is built in finally, so it is
    /// written for both normal and thrown outcomes.
    /// </summary>
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Skipped requests go straight to next(), with no stopwatch and no entry.
        if (!ShouldLog(context, out var opAttr))
        {
            await next();
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        ActionExecutedContext executedContext = null;
        Exception actionException = null;

        try
        {
            // Exceptions thrown inside the action are normally captured into
            // executedContext.Exception by MVC rather than thrown here. The catch records any
            // exception that does escape next().
            executedContext = await next();
        }
        catch (Exception ex)
        {
            actionException = ex;
            // A bare throw keeps the original stack trace. The finally block still runs and
            // records the failure before the exception continues upward.
            throw;
        }
        finally
        {
            // The stopwatch is stopped before the entry is built, so ExecutionDuration excludes
            // logging overhead.
            stopwatch.Stop();

            try
            {
                var entry = BuildEntry(context, opAttr, executedContext, actionException, stopwatch.ElapsedMilliseconds);
                // No cancellation token is passed. Because the queue drops its oldest item when
                // full, this write does not wait for space.
                await _queue.EnqueueAsync(entry);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "操作日志入队失败（不影响业务请求）。");
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order: global switch, excluded path, controller-action check,
    /// attribute Ignore, attribute IsEnabled, then the read-only verb rule. opAttr is filled as
    /// soon as the descriptor is known, even if the method later returns false. A method-level
    /// attribute takes precedence over one on the controller, and inherited attributes are
    /// included.
    /// </summary>
    private bool ShouldLog(ActionExecutingContext context, out LogMetadataAttribute opAttr)
    {
        opAttr = null;
        var options = _options.Value;
        if (!options.IsEnabled)
        {
            return false;
        }

        var request = context.HttpContext.Request;
        var path = request.Path.Value ?? string.Empty;
        // Matching is case-insensitive and by plain prefix. For example, a prefix "/health" also
        // excludes "/HealthChecks/ready".
        if (options.ExcludedPathPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Only controller actions qualify; any other action descriptor is never logged.
        if (context.ActionDescriptor is not ControllerActionDescriptor actionDescriptor)
        {
            return false;
        }

        opAttr = actionDescriptor.MethodInfo.GetCustomAttribute<LogMetadataAttribute>(true)
                 ?? actionDescriptor.ControllerTypeInfo.GetCustomAttribute<LogMetadataAttribute>(true);

        // Ignore and a disabled attribute both suppress logging, and they even override Force.
        if (opAttr?.Ignore == true)
        {
            return false;
        }

        if (opAttr != null && !opAttr.IsEnabled)
        {
            return false;
        }

        // While IgnoreGetRequests is on (the default), GET, HEAD, OPTIONS and TRACE are logged only
        // when the attribute sets Force; every other verb is always logged.
        if (options.IgnoreGetRequests && IsReadOnlyMethod(request.Method))
        {
            return opAttr?.Force == true;
        }

        return true;
    }

    private OperationLogEntry BuildEntry(
        ActionExecutingContext context,
        LogMetadataAttribute opAttr,
        ActionExecutedContext executedContext,
        Exception actionException,
        long durationMs)
    {
        var httpContext = context.HttpContext;
        // After ShouldLog this cast always succeeds, but the null-conditional reads below tolerate
        // a null.
        var actionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
        var request = httpContext.Request;

        // ExecutionTime is local server time taken after the action finished, not when it started.
        var entry = new OperationLogEntry
        {
            ExecutionTime = DateTime.Now,
            ExecutionDuration = durationMs,
            ServiceName = ResolveServiceName(opAttr, actionDescriptor),
            ControllerName = actionDescriptor?.ControllerTypeInfo?.FullName ?? actionDescriptor?.ControllerName,
            MethodName = actionDescriptor?.ActionName,
            HttpMethod = request.Method,
            Url = Truncate(request.Path + request.QueryString.Value, MaxUrlLength),
            ClientIpAddress = ResolveClientIp(httpContext),
            BrowserInfo = httpContext.Request.Headers.UserAgent.ToString(),
            CorrelationId = httpContext.TraceIdentifier
        };

        ResolveUserContext(httpContext, entry);

        // Options are read from IOptions.Value on every call, so the length limit and sensitive
        // names follow the current configuration.
        entry.Parameters = SerializeArguments(context.ActionArguments, _options.Value.MaxParametersLength, _options.Value.SensitivePropertyNames);

        // ActionName / ActionDescription / Remarks 完全来源于 [LogMetadata] 标签；菜单由标签决定
        if (opAttr != null)
        {
            // Blank attribute texts become null, so empty strings never reach the entry.
            entry.ActionName = string.IsNullOrWhiteSpace(opAttr.ActionName) ? null : opAttr.ActionName;
            entry.ActionDescription = string.IsNullOrWhiteSpace(opAttr.ActionDescription) ? null : opAttr.ActionDescription;
            entry.Remarks = string.IsNullOrWhiteSpace(opAttr.Remarks) ? null : opAttr.Remarks;
        }

        // Worked example: returning NotFound() gives 404 from the result's own status. Returning a
        // plain object gives an ObjectResult with a null status, so the response's default of 200
        // is used. An exception thrown out of next() always records 500.
        if (actionException != null)
        {
            entry.IsSuccess = false;
            entry.Exception = actionException.Message;
            entry.HttpStatusCode = 500;
        }
        else
        {
            entry.IsSuccess = true;
            // The result has not run yet, so its own status wins over the response's default.
            entry.HttpStatusCode = (executedContext?.Result as IStatusCodeActionResult)?.StatusCode ?? httpContext.Response?.StatusCode;
            if (executedContext?.Exception != null)
            {
                entry.IsSuccess = false;
                entry.Exception = executedContext.Exception.Message;
                // An exception that no filter handled is recorded as 500; a handled one keeps the
                // status of the result that replaced it.
                if (!executedContext.ExceptionHandled)
                {
                    entry.HttpStatusCode = 500;
                }
            }
            else if (entry.HttpStatusCode == null || entry.HttpStatusCode == 0)
            {
                entry.HttpStatusCode = 200;
            }
        }

        return entry;
    }

    private static string ResolveClientIp(HttpContext httpContext)
    {
        var forwarded = httpContext.Request.Headers["X-Forwarded-For"].ToString();
        if (!string.IsNullOrWhiteSpace(forwarded))
        {
            var first = forwarded.Split(',')[0].Trim();
            if (!string.IsNullOrWhiteSpace(first))
            {
                return first;
            }
        }

        var realIp = httpContext.Request.Headers["X-Real-IP"].ToString();
        if (!string.IsNullOrWhiteSpace(realIp))
        {
            return realIp.Trim();
        }

        return httpContext.Connection.RemoteIpAddress?.ToString();
    }

    /// <summary>
    /// An explicit attribute ServiceName wins. Otherwise the segment after a known prefix is used,
    /// matched anywhere in the controller's full name: "Oblalix.Cloud.Orders.Api.OrderController"
    /// gives "Orders". Returns null if no prefix matches.
    /// </summary>
    private static string ResolveServiceName(LogMetadataAttribute opAttr, ControllerActionDescriptor actionDescriptor)
    {
        if (!string.IsNullOrWhiteSpace(opAttr?.ServiceName))
        {
            return opAttr.ServiceName;
        }

        var fullName = actionDescriptor?.ControllerTypeInfo?.FullName;
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return null;
        }

        foreach (var prefix in ServiceNamePrefixes)
        {
            var index = fullName.IndexOf(prefix, StringComparison.Ordinal);
            if (index >= 0)
            {
                var rest = fullName.Substring(index + prefix.Length);
                var dotIndex = rest.IndexOf('.');
                // When no further dot follows, the whole remainder is used. For example,
                // "Oblalix.Web.HomeController" gives "HomeController".
                var candidate = dotIndex > 0 ? rest.Substring(0, dotIndex) : rest;
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns an empty string when there are no arguments, or when every argument is null or
    /// skipped. Otherwise it serializes, masks, then cuts the result to maxLength, so a long value
    /// may end mid-JSON. If any step throws, it returns the comma-joined names of all arguments,
    /// including skipped ones.
    /// </summary>
    private static string SerializeArguments(
        IDictionary<string, object> args,
        int maxLength,
        IReadOnlyCollection<string> sensitivePropertyNames)
    {
        if (args == null || args.Count == 0)
        {
            return string.Empty;
        }

        try
        {
            var filtered = new List<KeyValuePair<string, object>>(args.Count);
            foreach (var kv in args)
            {
                var value = kv.Value;
                // A null argument is dropped entirely, so it does not appear as a key with a null
                // value.
                if (value == null || ShouldSkipValue(value))
                {
                    continue;
                }

                filtered.Add(kv);
            }

            if (filtered.Count == 0)
            {
                return string.Empty;
            }

            // 单个参数（敏感名的字符串除外）：序列化为该参数对象本身；多个参数：序列化为对象并保留参数名。
            string json;
            // A single argument is serialized bare, without its parameter name; two or more, or a
            // lone string whose name is sensitive, become an object keyed by name.
            if (filtered.Count == 1 && !(filtered[0].Value is string && sensitivePropertyNames.Contains(filtered[0].Key, StringComparer.OrdinalIgnoreCase)))
            {
                json = JsonSerializer.Serialize(filtered[0].Value, ParameterJsonOptions);
            }
            else
            {
                var dict = new Dictionary<string, object>(filtered.Count, StringComparer.Ordinal);
                foreach (var kv in filtered)
                {
                    dict[kv.Key] = kv.Value;
                }

                json = JsonSerializer.Serialize(dict, ParameterJsonOptions);
            }

            // Masking runs on the full JSON before truncation, so the regex sees complete "name":
            // "value" pairs.
            json = MaskSensitiveFields(json, sensitivePropertyNames);
            return json.Length > maxLength ? json.Substring(0, maxLength) : json;
        }
        catch
        {
            return string.Join(", ", args.Keys);
        }
    }

    /// <summary>
    /// 按属性名脱敏：
    /// 将 JSON 中敏感属性（如 password/Password、token、authorization、apiKey、secret）的字符串值替换为 ***。
    /// </summary>
    private static string MaskSensitiveFields(string json, IReadOnlyCollection<string> sensitivePropertyNames)
    {
        // Returns the input unchanged when it is empty or no usable names are configured. Names
        // are regex-escaped and joined into one alternation.
        if (string.IsNullOrEmpty(json) || sensitivePropertyNames.Count == 0)
        {
            return json;
        }

        var pattern = string.Join("|", sensitivePropertyNames.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Regex.Escape));
        if (pattern.Length == 0)
        {
            return json;
        }

        // 匹配 "属性名": "...strings..." 的 JSON 字符串值，将其脱敏，大小写不敏感。
        var regex = @"(""(?:" + pattern + @")""\s*:\s*)""(?:\\.|[^""\\])*""";
        return Regex.Replace(json, regex, "$1\"***\"", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Byte arrays of up to 1024 bytes are kept and serialized by System.Text.Json as base64 text.
    /// </summary>
    private static bool ShouldSkipValue(object value)
    {
        if (value is System.Threading.CancellationToken)
        {
            return true;
        }

        if (value is System.IO.Stream || value is IFormFile || value is IFormCollection)
        {
            return true;
        }

        if (value is byte[] bytes && bytes.Length > 1024)
        {
            // 避免大文件参数被序列化
            return true;
        }

        return false;
    }

    private static bool IsReadOnlyMethod(string httpMethod)
    {
        return string.Equals(httpMethod, "GET", StringComparison.OrdinalIgnoreCase)
               || string.Equals(httpMethod, "HEAD", StringComparison.OrdinalIgnoreCase)
               || string.Equals(httpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase)
               || string.Equals(httpMethod, "TRACE", StringComparison.OrdinalIgnoreCase);
    }

    private void ResolveUserContext(HttpContext httpContext, OperationLogEntry entry)
    {
        var user = httpContext.User;

        // TenantId is null when no tenant is current.
        entry.TenantId = _currentTenant.Id;

        // A user id that is missing or not a GUID falls through to the NameIdentifier claim, then
        // to "sub". It ends as null when none parses.
        entry.UserId = _currentUser?.Id
                       ?? TryGetGuidClaim(user, ClaimTypes.NameIdentifier)
                       ?? TryGetGuidClaim(user, "sub");

        entry.UserName = !string.IsNullOrWhiteSpace(_currentUser?.UserName)
            ? _currentUser.UserName
            : user?.Identity?.Name;

        // FullName falls back to UserName when no name claims are present.
        entry.FullName = ResolveFullName(user) ?? entry.UserName;
    }

    /// <summary>
    /// 解析真实姓名：拼接登录 Token 中的 family_name + given_name（姓 + 名），兼容短/全 claim 写法。
    /// </summary>
    private static string ResolveFullName(ClaimsPrincipal user)
    {
        var givenName = FirstClaim(user, ClaimTypes.GivenName, "given_name");
        var familyName = FirstClaim(user, ClaimTypes.Surname, "family_name");

        if (string.IsNullOrWhiteSpace(givenName) && string.IsNullOrWhiteSpace(familyName))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(givenName))
        {
            return familyName;
        }

        if (string.IsNullOrWhiteSpace(familyName))
        {
            return givenName;
        }

        // 姓在前、名在后（中文姓名常见写法）
        return familyName.Trim() + givenName.Trim();
    }

    /// <summary>
    /// Claim types are tried in order, and the first non-blank value wins. Callers pass the long
    /// ClaimTypes URI before the short name.
    /// </summary>
    private static string FirstClaim(ClaimsPrincipal user, params string[] claimTypes)
    {
        if (user == null)
        {
            return null;
        }

        foreach (var type in claimTypes)
        {
            var value = user.FindFirst(type)?.Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static string GetClaim(ClaimsPrincipal user, string type)
    {
        if (user == null)
        {
            return null;
        }

        return user.FindFirst(type)?.Value;
    }

    /// <summary>
    /// A missing claim or a value that does not parse as a GUID yields null.
    /// </summary>
    private static Guid? TryGetGuidClaim(ClaimsPrincipal user, string type)
    {
        var value = GetClaim(user, type);
        return Guid.TryParse(value, out var guid) ? guid : null;
    }

    /// <summary>
    /// Null and empty text are returned as they are; otherwise the text is cut to at most maxLength
    /// characters.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return text.Length <= maxLength ? text : text.Substring(0, maxLength);
    }
}
