using Microsoft.Extensions.Logging;
using Monitor.Core.Interfaces;
using Monitor.Core.Models;

namespace Monitor.Infrastructure.Modbus;

/// <summary>
/// Every client it creates shares one request timeout and logger.
/// </summary>
public sealed class TasIoClientFactory : ITasIoClientFactory
{
    private readonly TimeSpan _requestTimeout;
    private readonly ILogger<TasIo233RClient> _logger;

    /// <summary>
    /// The timeout is not validated here. CancelAfter throws on every request for a negative value
    /// other than an infinite one.
    /// </summary>
    public TasIoClientFactory(TimeSpan requestTimeout, ILogger<TasIo233RClient> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _requestTimeout = requestTimeout;
        _logger = logger;
    }

    public ITasIoClient Create(DeviceConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The enum cast does not check the value, so a FunctionCode outside the enum reaches the
        // request unchanged.
        return new TasIo233RClient(
            new TasIoClientOptions(
                config.DeviceCode,
                config.IoIp,
                config.IoPort,
                config.ModbusUnitId,
                (ModbusFunctionCode)config.FunctionCode,
                config.AiRangeMaxVolt,
                _requestTimeout),
            _logger);
    }
}
