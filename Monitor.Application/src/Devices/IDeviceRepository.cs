/*
 * Storage contract for device records: listing with or without deleted ones, lookup by id,
 * device-code uniqueness checks, insert, update, enable toggling and delete. Every write takes its
 * now timestamp from the caller.
 */
namespace Monitor.Application.Devices;

public interface IDeviceRepository
{
    Task<IReadOnlyList<DeviceRecord>> ListAsync(
        bool includeDeleted,
        CancellationToken cancellationToken = default);

    Task<DeviceRecord?> GetAsync(
        long id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// excludingId is nullable, so the check can run over all devices or leave one id out.
    /// </summary>
    Task<bool> IsDeviceCodeInUseAsync(
        string deviceCode,
        long? excludingId,
        CancellationToken cancellationToken = default);

    Task<DeviceRecord> InsertAsync(
        DeviceDefinition definition,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update, SetEnabled and Delete return nullable results that callers must check before use.
    /// </summary>
    Task<DeviceRecord?> UpdateAsync(
        long id,
        DeviceDefinition definition,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<DeviceRecord?> SetEnabledAsync(
        long id,
        bool enabled,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<DeviceDeleteResult?> DeleteAsync(
        long id,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);
}
