/*
 * Logs the current local time once a second in the background until the host signals stopping.
 */
using Microsoft.Extensions.Hosting;

namespace Monitor.Service;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;

    public Worker(ILogger<Worker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            WorkerLog.Running(_logger, DateTimeOffset.Now);
            // On stop the delay throws OperationCanceledException, which BackgroundService treats
            // as a normal end of ExecuteAsync.
            await Task.Delay(1000, stoppingToken);
        }
    }
}

internal static partial class WorkerLog
{
    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Worker running at: {Time}")]
    internal static partial void Running(ILogger logger, DateTimeOffset time);
}
