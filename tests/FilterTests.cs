/*
 * Sends in-process requests through TestApp to OrdersController and checks what the operation log
 * records. Each test starts its own app, sometimes with OperationLog configuration overrides. It
 * then reads published entries from Bus in request order, and IsLoggedAsync tells whether one
 * request produced an entry.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Oblalix.Cloud.Orders.Api;
using Xunit;

namespace Oblalix.Shared.Auditing.Tests;

public class FilterTests
{
    [Fact]
    public async Task Attributes_paths_and_the_IsEnabled_setting_choose_what_is_logged()
    {
        // The prefix is upper case, so the paths below are expected to match it ignoring case.
        await using (var app = await TestApp.StartAsync(new Dictionary<string, string>
        {
            ["OperationLog:ExcludedPathPrefixes:0"] = "/API/ORDERS/5"
        }))
        {
            // Both actions are GETs with Force set, and GET is skipped by default; Force lets the
            // first through, while Ignore overrides Force on the second.
            Assert.True(await app.IsLoggedAsync(HttpMethod.Get, "/api/orders/forced"));
            Assert.False(await app.IsLoggedAsync(HttpMethod.Get, "/api/orders/ignored"));
            Assert.False(await app.IsLoggedAsync(HttpMethod.Post, "/api/orders/disabled"));
            Assert.False(await app.IsLoggedAsync(HttpMethod.Post, "/api/orders/5/items", JsonContent.Create(new OrderInput())));
            Assert.True(await app.IsLoggedAsync(HttpMethod.Post, "/api/orders/6/items", JsonContent.Create(new OrderInput())));
        }

        await using (var app = await TestApp.StartAsync(new Dictionary<string, string>
        {
            ["OperationLog:IsEnabled"] = "false"
        }))
        {
            await app.Client.PostAsync("/api/orders/marker", null);
            // With logging disabled nothing is enqueued, so the queue count is checked instead of
            // waiting on the bus.
            Assert.Equal(0, app.Services.GetRequiredService<IOperationLogQueue>().Count);
        }
    }

    [Fact]
    public async Task Action_attribute_replaces_the_controller_attribute()
    {
        await using var app = await TestApp.StartAsync();

        await app.Client.PostAsync("/api/orders/marker", null);
        await app.Client.PostAsJsonAsync("/api/orders", new OrderInput { Name = "book" });

        var controllerLevel = await app.Bus.NextEntryAsync();
        var actionLevel = await app.Bus.NextEntryAsync();
        // Marker takes the controller attribute, while Create's own attribute sets no Remarks and
        // gives null, so an action attribute replaces the controller one whole instead of merging
        // with it.
        Assert.Equal(("Orders", "controller"), (controllerLevel.ActionName, controllerLevel.Remarks));
        Assert.Equal(("Create order", null), (actionLevel.ActionName, actionLevel.Remarks));
    }

    [Fact]
    public async Task Parameters_are_masked_then_cut_and_skip_tokens_and_files()
    {
        await using var app = await TestApp.StartAsync(new Dictionary<string, string>
        {
            ["OperationLog:SensitivePropertyNames:0"] = "PASSWORD",
            ["OperationLog:SensitivePropertyNames:1"] = "Note",
            ["OperationLog:MaxParametersLength"] = "100"
        });

        await app.Client.PostAsJsonAsync("/api/orders", new OrderInput
        {
            Name = "book",
            Password = "s3cret",
            Details = new OrderInput { Password = new string('p', 300) }
        });
        // Both passwords, the nested 300-character one too, become "***" and null properties are
        // omitted, so masking runs before the 100-character cut.
        Assert.Equal("{\"Name\":\"book\",\"Password\":\"***\",\"Details\":{\"Password\":\"***\"}}", (await app.Bus.NextEntryAsync()).Parameters);

        await app.Client.PostAsJsonAsync("/api/orders", new OrderInput { Name = new string('n', 300) });
        // The prefix {"Name":" has 9 characters, so the limit of 100 keeps 91 of the 300 n
        // characters, with no closing quote or brace.
        Assert.Equal("{\"Name\":\"" + new string('n', 91), (await app.Bus.NextEntryAsync()).Parameters);

        await app.Client.PostAsJsonAsync("/api/orders/5/items", new OrderInput { Name = "pen" });
        Assert.Equal("{\"id\":5,\"input\":{\"Name\":\"pen\"}}", (await app.Bus.NextEntryAsync()).Parameters);

        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "a.bin" },
            { new StringContent("gift"), "note" }
        };
        await app.Client.PostAsync("/api/orders/upload", form);
        // The file and cancellation token are skipped, and the note form field is masked because
        // sensitive names match regardless of case.
        Assert.Equal("{\"note\":\"***\"}", (await app.Bus.NextEntryAsync()).Parameters);
    }

    [Fact]
    public async Task User_tenant_name_and_client_ip_come_from_the_request()
    {
        await using var app = await TestApp.StartAsync();
        var userId = Guid.NewGuid();
        var tenantId = Guid.NewGuid();

        app.Claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
            new Claim(ClaimTypes.Name, "alice"),
            new Claim("tenantid", tenantId.ToString()),
            new Claim("family_name", "Li"),
            new Claim("given_name", "Lei")
        };
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/orders/marker");
        // The first X-Forwarded-For address is expected to win over both the second one and
        // X-Real-IP.
        request.Headers.Add("X-Forwarded-For", "203.0.113.5, 10.0.0.1");
        request.Headers.Add("X-Real-IP", "198.51.100.7");
        await app.Client.SendAsync(request);

        var entry = await app.Bus.NextEntryAsync();
        Assert.Equal((userId, "alice", tenantId), (entry.UserId.Value, entry.UserName, entry.TenantId.Value));
        // FullName is family_name then given_name with no space: "Li" + "Lei".
        Assert.Equal(("LiLei", "203.0.113.5"), (entry.FullName, entry.ClientIpAddress));

        app.Claims = new List<Claim> { new Claim(ClaimTypes.Name, "bob") };
        request = new HttpRequestMessage(HttpMethod.Post, "/api/orders/marker");
        request.Headers.Add("X-Real-IP", "198.51.100.7");
        await app.Client.SendAsync(request);

        entry = await app.Bus.NextEntryAsync();
        // Without those claims FullName falls back to the Name claim, and without X-Forwarded-For
        // the address comes from X-Real-IP.
        Assert.Equal(("bob", "198.51.100.7"), (entry.FullName, entry.ClientIpAddress));
    }

    [Fact]
    public async Task Failed_action_is_logged_and_the_request_still_fails()
    {
        await using var app = await TestApp.StartAsync();

        var thrown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => app.Client.PostAsJsonAsync("/api/orders", new OrderInput { Name = "fail" }));

        var entry = await app.Bus.NextEntryAsync();
        Assert.Equal("Order rejected.", thrown.Message);
        // The exception still reaches the client, and the entry records the failure with its
        // message and status 500.
        Assert.Equal((false, "Order rejected.", 500), (entry.IsSuccess, entry.Exception, entry.HttpStatusCode));

        await app.Client.PostAsync("/api/orders/missing", null);
        // A NotFound result without an exception is logged too, with status 404.
        Assert.Equal(404, (await app.Bus.NextEntryAsync()).HttpStatusCode);
    }
}
