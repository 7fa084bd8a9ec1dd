// Stand-in for the ABP package Volo.Abp.MultiTenancy, which NuGet does not serve here.
using System;
using Microsoft.AspNetCore.Http;

namespace Volo.Abp.MultiTenancy;

/// <summary>
/// The tenant of the current request.
/// </summary>
public interface ICurrentTenant
{
    Guid? Id { get; }
}

/// <summary>
/// Reads the tenant id from the current request's user's "tenantid" claim.
/// </summary>
public class CurrentTenant : ICurrentTenant
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CurrentTenant(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Guid? Id => Guid.TryParse(_httpContextAccessor.HttpContext?.User?.FindFirst("tenantid")?.Value, out var id) ? id : null;
}
