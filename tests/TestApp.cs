using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Auditing.Tests;

/// <summary>
/// An ABP application that depends on the auditing module, run on a TestServer, with a recording
/// event bus in place of the stand-in.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    private WebApplication _app;

    public HttpClient Client { get; private set; }

    public RecordingEventBus Bus { get; private set; }

    public IServiceProvider Services => _app.Services;

    /// <summary>
    /// Claims that the test middleware puts on each request's user, as authentication would.
    /// </summary>
    public List<Claim> Claims { get; set; }

    public static async Task<TestApp> StartAsync(Dictionary<string, string> settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(TestApp).Assembly.GetName().Name
        });
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Abp:Telemetry:IsEnabled"] = "false",
            ["OperationLog:BatchSize"] = "1"
        });
        builder.Configuration.AddInMemoryCollection(settings ?? new Dictionary<string, string>());

        var testApp = new TestApp();
        var application = await builder.Services.AddApplicationAsync<TestModule>();
        testApp._app = builder.Build();
        await application.InitializeAsync(testApp._app.Services);
        testApp._app.Use((context, next) =>
        {
            if (testApp.Claims != null)
            {
                context.User = new ClaimsPrincipal(new ClaimsIdentity(testApp.Claims, "Test"));
            }

            return next(context);
        });
        testApp._app.MapControllers();
        await testApp._app.StartAsync();
        testApp.Client = testApp._app.GetTestClient();
        testApp.Bus = (RecordingEventBus)testApp._app.Services.GetRequiredService<IDistributedEventBus>();
        return testApp;
    }

    /// <summary>
    /// Sends the request, then a logged marker request, and tells whether the first one was logged.
    /// </summary>
    public async Task<bool> IsLoggedAsync(HttpMethod method, string url, HttpContent content = null)
    {
        await Client.SendAsync(new HttpRequestMessage(method, url) { Content = content });
        await Client.PostAsync("/api/orders/marker", null);
        if ((await Bus.NextEntryAsync()).Url == "/api/orders/marker")
        {
            return false;
        }

        await Bus.NextEntryAsync();
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
    }
}

[DependsOn(typeof(OblalixSharedAuditingModule))]
public class TestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IDistributedEventBus, RecordingEventBus>();
    }
}

/// <summary>
/// Keeps every published batch for the test to read; throws for the first FailuresLeft publishes.
/// </summary>
public class RecordingEventBus : IDistributedEventBus
{
    private readonly Channel<OperationLogBatchEto> _batches = Channel.CreateUnbounded<OperationLogBatchEto>();

    public int FailuresLeft { get; set; }

    /// <summary>
    /// Each publish waits for this task first.
    /// </summary>
    public Task Gate { get; set; } = Task.CompletedTask;

    public async Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete, bool useOutbox)
        where TEvent : class
    {
        await Gate;
        if (FailuresLeft-- > 0)
        {
            throw new InvalidOperationException("The bus is down.");
        }

        // Keeps a copy of the items, as a real bus serializes them when they are published.
        var batch = eventData as OperationLogBatchEto;
        batch.Items = new List<OperationLogEntry>(batch.Items);
        _batches.Writer.TryWrite(batch);
    }

    public int Count => _batches.Reader.Count;

    public async Task<OperationLogBatchEto> NextBatchAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _batches.Reader.ReadAsync(timeout.Token);
    }

    public async Task<OperationLogEntry> NextEntryAsync()
    {
        return Xunit.Assert.Single((await NextBatchAsync()).Items);
    }
}
