/*
 * Supplies the endpoints the audit tests call, each set up for one case: attribute overrides, a
 * thrown failure, a 404 result, route and body parameters, a form upload, and GET actions.
 */
using System;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblalix.Net.Core;

namespace Oblalix.Cloud.Orders.Api;

/// <summary>
/// Test controller; its namespace gives the service name "Orders".
/// </summary>
[ApiController]
[Route("api/orders")]
[LogMetadata(ActionName = "Orders", Remarks = "controller")]
public class OrdersController : ControllerBase
{
    [HttpPost]
    [LogMetadata(ActionName = "Create order")]
    public OrderInput Create(OrderInput input)
    {
        // A name of "fail" throws, so the tests can check entries for failed actions.
        return input.Name == "fail" ? throw new InvalidOperationException("Order rejected.") : input;
    }

    [HttpPost("marker")]
    public void Marker()
    {
    }

    [HttpPost("missing")]
    public IActionResult Missing()
    {
        return NotFound();
    }

    [HttpPost("{id}/items")]
    public void AddItem(int id, OrderInput input)
    {
    }

    /// <summary>
    /// Mixes a file, a form string and a cancellation token so the tests can check which parameters
    /// get logged.
    /// </summary>
    [HttpPost("upload")]
    public void Upload(IFormFile file, [FromForm] string note, CancellationToken cancellationToken)
    {
    }

    [HttpPost("disabled")]
    [LogMetadata(IsEnabled = false)]
    public void Disabled()
    {
    }

    [HttpGet]
    public string Get()
    {
        return "ok";
    }

    [HttpGet("forced")]
    [LogMetadata(Force = true)]
    public string Forced()
    {
        return "ok";
    }

    [HttpGet("ignored")]
    [LogMetadata(Ignore = true, Force = true)]
    public string Ignored()
    {
        return "ok";
    }
}

public class OrderInput
{
    public string Name { get; set; }

    public string Password { get; set; }

    public OrderInput Details { get; set; }
}
