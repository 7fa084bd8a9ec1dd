/*
 * Checks that one successful POST flows from the controller through the operation log to the bus
 * with its request details filled in.
 */
using System.Net.Http.Json;
using System.Threading.Tasks;
using Oblalix.Cloud.Orders.Api;
using Xunit;

namespace Oblalix.Shared.Auditing.Tests;

public class WiringTests
{
    [Fact]
    public async Task Post_to_an_audited_action_is_published_as_a_batch()
    {
        await using var app = await TestApp.StartAsync();

        var response = await app.Client.PostAsJsonAsync("/api/orders", new OrderInput { Name = "book" });
        response.EnsureSuccessStatusCode();

        var entry = await app.Bus.NextEntryAsync();
        Assert.Equal("Orders", entry.ServiceName);
        // ControllerName holds the full type name and MethodName the C# method, while ActionName
        // comes from the action attribute.
        Assert.Equal(typeof(OrdersController).FullName, entry.ControllerName);
        Assert.Equal("Create", entry.MethodName);
        Assert.Equal("POST", entry.HttpMethod);
        Assert.Equal("/api/orders", entry.Url);
        Assert.Equal("Create order", entry.ActionName);
        Assert.True(entry.IsSuccess);
        Assert.Equal(200, entry.HttpStatusCode);
    }
}
