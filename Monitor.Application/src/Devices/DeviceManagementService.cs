/*
 * Creates, changes, enables, deletes and IO-tests devices by combining the validator, a device
 * repository and a runtime coordinator. Each write follows the same order: load the existing
 * record where needed, validate and normalize the input, check that the device code and network
 * endpoints are unique, save to the repository, and only then tell the runtime. The runtime is
 * given the previous record, or null for a new device, together with the saved one. A failed check
 * throws before anything is written.
 */
using System.Net.NetworkInformation;

namespace Monitor.Application.Devices;

public sealed class DeviceManagementService
{
    /// <summary>
    /// Source of stored device records, including soft-deleted ones when asked.
    /// </summary>
    private readonly IDeviceRepository _repository;
    /// <summary>
    /// Receives changes after they are saved, through ApplyAsync or RemoveAsync.
    /// </summary>
    private readonly IDeviceRuntimeCoordinator _runtime;

    public DeviceManagementService(
        IDeviceRepository repository,
        IDeviceRuntimeCoordinator runtime)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public Task<IReadOnlyList<DeviceRecord>> ListAsync(
        bool includeDeleted = false,
        CancellationToken cancellationToken = default)
    {
        return _repository.ListAsync(includeDeleted, cancellationToken);
    }

    public async Task<DeviceRecord> CreateAsync(
        DeviceDefinition definition,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        var normalized = DeviceDefinitionValidator.ValidateAndNormalize(definition);
        // A null excludingId compares the code against every stored device.
        await EnsureUniqueCodeAsync(normalized.DeviceCode, null, cancellationToken);
        await EnsureUniqueEndpointsAsync(normalized, null, cancellationToken);

        var created = await _repository.InsertAsync(normalized, now, cancellationToken);
        // A null previous record tells the runtime this device had no earlier state.
        await _runtime.ApplyAsync(null, created, cancellationToken);
        return created;
    }

    public async Task<DeviceRecord> UpdateAsync(
        long id,
        DeviceDefinition definition,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // Loading first means an unknown id throws DeviceNotFoundException before any validation
        // runs.
        var current = await GetRequiredAsync(id, cancellationToken);
        var normalized = DeviceDefinitionValidator.ValidateAndNormalize(definition);
        // Passing id lets a device keep its own code and addresses when it is saved unchanged.
        await EnsureUniqueCodeAsync(normalized.DeviceCode, id, cancellationToken);
        await EnsureUniqueEndpointsAsync(normalized, id, cancellationToken);

        var updated = await _repository.UpdateAsync(id, normalized, now, cancellationToken);
        await _runtime.ApplyAsync(current, updated, cancellationToken);
        return updated;
    }

    public async Task<DeviceRecord> SetEnabledAsync(
        long id,
        bool enabled,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        var current = await GetRequiredAsync(id, cancellationToken);
        // This check runs whatever the value of enabled, so disabling a soft-deleted device also
        // throws.
        if (current.DeletedAt.HasValue)
        {
            throw new InvalidOperationException("A soft-deleted device cannot be enabled.");
        }

        var updated = await _repository.SetEnabledAsync(id, enabled, now, cancellationToken);
        if (enabled)
        {
            await _runtime.ApplyAsync(current, updated, cancellationToken);
        }
        else
        {
            // Disabling removes the device from the runtime using the record returned after the
            // flag was written.
            await _runtime.RemoveAsync(updated, cancellationToken);
        }

        return updated;
    }

    public async Task<DeviceDeleteResult> DeleteAsync(
        long id,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        var current = await GetRequiredAsync(id, cancellationToken);
        var result = await _repository.DeleteAsync(id, now, cancellationToken);
        // The runtime receives the record read before the delete, not a record returned by the
        // delete.
        await _runtime.RemoveAsync(current, cancellationToken);
        return result;
    }

    public async Task<DeviceIoTestResult> TestIoAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        var device = await GetRequiredAsync(id, cancellationToken);
        // IO tests go through the runtime's live session, so a disabled or deleted device is
        // refused here.
        if (!device.Enabled || device.DeletedAt.HasValue)
        {
            throw new InvalidOperationException("Only an enabled device can use its active IO session.");
        }

        return await _runtime.TestIoAsync(device, cancellationToken);
    }

    private async Task<DeviceRecord> GetRequiredAsync(long id, CancellationToken cancellationToken)
    {
        return await _repository.GetAsync(id, cancellationToken)
            ?? throw new DeviceNotFoundException(id);
    }

    private async Task EnsureUniqueCodeAsync(
        string deviceCode,
        long? excludingId,
        CancellationToken cancellationToken)
    {
        if (await _repository.IsDeviceCodeInUseAsync(deviceCode, excludingId, cancellationToken))
        {
            throw new DeviceCodeConflictException(deviceCode);
        }
    }

    private async Task EnsureUniqueEndpointsAsync(
        DeviceDefinition definition,
        long? excludingId,
        CancellationToken cancellationToken)
    {
        // The IO and KVM addresses of one device must differ, and a match is reported against
        // KvmIp.
        if (string.Equals(definition.IoIp, definition.KvmIp, StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceEndpointConflictException(nameof(DeviceDefinition.KvmIp), definition.KvmIp);
        }

        // The list already excludes deleted devices, and the loop filters them again. When
        // excludingId is null, the Id comparison is true for every device.
        var devices = await _repository.ListAsync(false, cancellationToken);
        foreach (var device in devices.Where(item => !item.DeletedAt.HasValue && item.Id != excludingId))
        {
            var existing = device.Configuration;
            // Checks are crossed: a new IoIp also conflicts with another device's KvmIp, and the
            // reverse. The first conflict found throws.
            EnsureIpIsAvailable(nameof(DeviceDefinition.IoIp), definition.IoIp, existing);
            EnsureIpIsAvailable(nameof(DeviceDefinition.KvmIp), definition.KvmIp, existing);

            // MACs are compared only when both sides have one; an absent MAC never conflicts.
            if (definition.KvmMacAddress is not null &&
                existing.KvmMacAddress is not null &&
                MacAddressesEqual(definition.KvmMacAddress, existing.KvmMacAddress))
            {
                throw new DeviceEndpointConflictException(
                    nameof(DeviceDefinition.KvmMacAddress),
                    definition.KvmMacAddress);
            }
        }
    }

    private static void EnsureIpIsAvailable(
        string fieldName,
        string value,
        DeviceDefinition existing)
    {
        if (string.Equals(value, existing.IoIp, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, existing.KvmIp, StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceEndpointConflictException(fieldName, value);
        }
    }

    /// <summary>
    /// Equality is decided on parsed bytes, so the same MAC written in two formats counts as equal.
    /// If either string fails to parse, the result is false.
    /// </summary>
    private static bool MacAddressesEqual(string left, string right)
    {
        return PhysicalAddress.TryParse(left, out var leftAddress) &&
               PhysicalAddress.TryParse(right, out var rightAddress) &&
               leftAddress.Equals(rightAddress);
    }
}
