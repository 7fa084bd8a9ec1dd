/*
 * Registers the auditing pipeline: a singleton queue, the hosted publisher that drains it, and the
 * filter added to every MVC action.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 审计服务集合注册扩展（供应用模块在 ConfigureServices 中调用）。
/// </summary>
public static class OperationLogAuditingServiceCollectionExtensions
{
    /// <summary>
    /// 注册操作日志队列、后台发布服务，以及全局 MVC 过滤器。
    /// </summary>
    public static IServiceCollection AddOperationLogAuditing(this IServiceCollection services)
    {
        // TryAdd keeps any queue registered earlier. The capacity is read once, when the singleton
        // is first resolved.
        services.TryAddSingleton<IOperationLogQueue>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<OperationLogOptions>>().Value;
            return new OperationLogQueue(options.QueueCapacity);
        });

        services.AddHostedService<OperationLogPublishBackgroundService>();

        // 解析为作用域实例，确保可注入请求级依赖（ICurrentUser/ICurrentTenant 等）
        services.AddScoped<OperationLogActionFilter>();

        services.Configure<MvcOptions>(options =>
        {
            // AddService resolves the filter from the request's scoped services on each request.
            options.Filters.AddService<OperationLogActionFilter>();
        });

        return services;
    }
}
