// Stand-in for the ABP package Volo.Abp.Security, which NuGet does not serve here.
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Volo.Abp.Users;

/// <summary>
/// The user of the current request.
/// </summary>
public interface ICurrentUser
{
    Guid? Id { get; }

    string UserName { get; }
}

/// <summary>
/// Reads the current request's user: Id from the NameIdentifier claim, UserName from the Name claim.
/// </summary>
public class CurrentUser : ICurrentUser
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CurrentUser(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Guid? Id => Guid.TryParse(FindClaim(ClaimTypes.NameIdentifier), out var id) ? id : null;

    public string UserName => FindClaim(ClaimTypes.Name);

    private string FindClaim(string type)
    {
        return _httpContextAccessor.HttpContext?.User?.FindFirst(type)?.Value;
    }
}
