/*
 * Binds the "OperationLog" configuration section to OperationLogOptions, then registers the log
 * queue, the background publisher and the global MVC filter. The options are bound first because
 * the queue and publisher read their values from them.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Auditing;

/// <summary>
/// 审计共享模块：注册全局 MVC 操作日志过滤器与处理队列；由应用模块依赖。
/// </summary>
[DependsOn(typeof(AbpAspNetCoreMvcModule))]
public class OblalixSharedAuditingModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        context.Services.Configure<OperationLogOptions>(configuration.GetSection("OperationLog"));

        context.Services.AddOperationLogAuditing();
    }
}
