/*
 * Checks two OperationLog settings end to end through TestApp: the source service name stamped on
 * published batches, and whether GET requests are logged.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Oblalix.Cloud.Orders.Api;
using Xunit;

namespace Oblalix.Shared.Auditing.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Published_batch_carries_the_SourceServiceName_setting()
    {
        await using var app = await TestApp.StartAsync(new Dictionary<string, string>
        {
            ["OperationLog:SourceServiceName"] = "orders-api"
        });

        await app.Client.PostAsJsonAsync("/api/orders", new OrderInput { Name = "book" });

        Assert.Equal("orders-api", (await app.Bus.NextBatchAsync()).SourceServiceName);
    }

    [Fact]
    public async Task Get_is_logged_when_IgnoreGetRequests_is_off_and_not_by_default()
    {
        await using (var app = await TestApp.StartAsync())
        {
            // By default GET requests are ignored, so the unattributed Get action produces no
            // entry.
            Assert.False(await app.IsLoggedAsync(HttpMethod.Get, "/api/orders"));
        }

        await using (var app = await TestApp.StartAsync(new Dictionary<string, string>
        {
            ["OperationLog:IgnoreGetRequests"] = "false"
        }))
        {
            // Turning IgnoreGetRequests off makes the same request produce an entry.
            Assert.True(await app.IsLoggedAsync(HttpMethod.Get, "/api/orders"));
        }
    }
}
