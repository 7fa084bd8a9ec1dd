// Stand-in for the ABP package Volo.Abp.EventBus, which NuGet does not serve here: an in-process
// bus that writes each published event to the log instead of sending it to a broker.
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Volo.Abp.EventBus.Distributed;

/// <summary>
/// Publishes events to other services.
/// </summary>
public interface IDistributedEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete, bool useOutbox)
        where TEvent : class;
}

/// <summary>
/// Writes each published event, serialized as JSON, to the log.
/// </summary>
public class LoggingDistributedEventBus : IDistributedEventBus
{
    private readonly ILogger<LoggingDistributedEventBus> _logger;

    public LoggingDistributedEventBus(ILogger<LoggingDistributedEventBus> logger)
    {
        _logger = logger;
    }

    public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete, bool useOutbox)
        where TEvent : class
    {
        _logger.LogInformation("Published {EventType}: {Event}", typeof(TEvent).Name, JsonSerializer.Serialize(eventData));
        return Task.CompletedTask;
    }
}
