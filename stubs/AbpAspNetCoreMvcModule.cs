// Stand-in for the ABP package Volo.Abp.AspNetCore.Mvc, which NuGet does not serve here: it
// registers only what the ABP web stack would give this library.
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Volo.Abp.AspNetCore.Mvc;

/// <summary>
/// Registers MVC controllers, the HTTP context accessor, the current user and tenant, and the
/// distributed event bus.
/// </summary>
public class AbpAspNetCoreMvcModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddControllers();
        context.Services.AddHttpContextAccessor();
        context.Services.AddTransient<ICurrentUser, CurrentUser>();
        context.Services.AddTransient<ICurrentTenant, CurrentTenant>();
        context.Services.AddSingleton<IDistributedEventBus, LoggingDistributedEventBus>();
    }
}
