/*
 * Creates an ITasIoClient for the device described by a DeviceConfig.
 */
using Monitor.Core.Models;

namespace Monitor.Core.Interfaces;

public interface ITasIoClientFactory
{
    ITasIoClient Create(DeviceConfig config);
}
