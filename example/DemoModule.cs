using Oblalix.Shared.Auditing;
using Volo.Abp.Modularity;

namespace Oblalix.Cloud.Demo;

/// <summary>
/// The example application's startup module.
/// </summary>
[DependsOn(typeof(OblalixSharedAuditingModule))]
public class DemoModule : AbpModule
{
}
