/*
 * Drives LicenseManagementService over a temporary database and a licence path inside it. The
 * tests check the runtime state it reports and that IsBusinessEnabled stays false in each failure.
 * InitializeAsync gives each test a fresh TempDatabase and a service on the trusted test key. Some
 * tests seed or alter the stored licence row through SqliteLicenseStateStore or raw SQL before
 * RefreshAsync reads it back.
 */
using System.Text;
using Monitor.Application.Licensing;
using Monitor.Core.Licensing;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Licensing;

namespace Monitor.Tests.Licensing;

public sealed class LicenseManagementServiceTests : IAsyncLifetime
{
    private TempDatabase _temp = null!;
    private LicenseManagementService _service = null!;

    private string LicensePath => Path.Combine(_temp.Directory, "License", "license.lic");

    public async Task InitializeAsync()
    {
        _temp = await TempDatabase.CreateAsync();
        _service = CreateService(new EcdsaLicenseValidator(TestLicense.TrustedPublicKeyPem));
    }

    public Task DisposeAsync()
    {
        // The service is disposed before the database it uses.
        _service.Dispose();
        _temp.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task NoLicenseFile_IsMissing_AndKeepsBusinessOff()
    {
        var status = await _service.InitializeAsync();

        Assert.Equal(RuntimeLicenseState.Missing, status.State);
        Assert.False(_service.IsBusinessEnabled);
    }

    [Fact]
    public async Task UntrustedImport_WritesNothing_AndKeepsCurrent()
    {
        await _service.InitializeAsync();

        var result = await _service.ImportAsync(Encoding.UTF8.GetBytes(TestLicense.SignUntrusted(TestLicense.Payload(DateTimeOffset.UtcNow))));

        Assert.False(result.Imported);
        Assert.Equal((RuntimeLicenseState.Invalid, "License签名无效"), (result.Status.State, result.Status.Message));
        // A refused import leaves no file behind and leaves Current at the Missing state that
        // InitializeAsync set.
        Assert.False(File.Exists(LicensePath));
        Assert.Equal(RuntimeLicenseState.Missing, _service.Current.State);
        Assert.False(_service.IsBusinessEnabled);
    }

    [Fact]
    public async Task ClockBehindTrustedTime_IsClockRollback()
    {
        var future = DateTimeOffset.UtcNow.AddHours(1);
        // Both stored times lie an hour ahead of the real clock, so the service's current reading
        // is behind them and it reports ClockRollback.
        await new SqliteLicenseStateStore(_temp.Database).SaveAsync(
            TestLicense.MachineId, RuntimeLicenseState.Missing, LicenseValidationError.MissingLicense, null, future, future);

        var status = await _service.RefreshAsync();

        Assert.Equal(RuntimeLicenseState.ClockRollback, status.State);
        Assert.False(_service.IsBusinessEnabled);
    }

    [Fact]
    public async Task EditedTrustedTime_IsTrustedTimeInvalid_AsIsAnotherMachinesState()
    {
        var store = new SqliteLicenseStateStore(_temp.Database);
        var now = DateTimeOffset.UtcNow;
        await store.SaveAsync(TestLicense.MachineId, RuntimeLicenseState.Missing, LicenseValidationError.MissingLicense, null, now, now);
        // The saved row passes its integrity check for the machine it was saved under but fails
        // when read as another machine id.
        Assert.True((await store.ReadAsync(TestLicense.MachineId)).IntegrityValid);
        Assert.False((await store.ReadAsync("OTHER-MACHINE")).IntegrityValid);
        await using (var connection = _temp.Database.CreateConnection())
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // Alters the trusted time outside the store, so the row's integrity check fails and
            // the next refresh reports TrustedTimeInvalid.
            command.CommandText = "UPDATE LicenseState SET LastTrustedTime = '2000-01-01T00:00:00.0000000+00:00';";
            await command.ExecuteNonQueryAsync();
        }

        var status = await _service.RefreshAsync();

        Assert.Equal(RuntimeLicenseState.TrustedTimeInvalid, status.State);
        Assert.False(_service.IsBusinessEnabled);
    }

    [Fact]
    public async Task UnloadablePublicKey_IsConfigurationError()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        // A licence file is present, so what the refresh meets is the absent key file rather than
        // a missing licence.
        await File.WriteAllTextAsync(LicensePath, TestLicense.SignUntrusted(TestLicense.Payload(DateTimeOffset.UtcNow)));
        using var service = CreateService(new FileEcdsaLicenseValidator(Path.Combine(_temp.Directory, "absent.pem")));

        Assert.Equal(RuntimeLicenseState.ConfigurationError, (await service.RefreshAsync()).State);
        Assert.False(service.IsBusinessEnabled);
    }

    /// <summary>
    /// Every service here shares the temp database for devices and licence state, so a later
    /// service reads what an earlier one or a test stored.
    /// </summary>
    private LicenseManagementService CreateService(ILicenseValidator validator) => new(
        validator,
        new FixedMachineId(),
        new DeviceRepository(_temp.Database),
        new SqliteLicenseStateStore(_temp.Database),
        new LicenseRuntimeOptions(LicensePath, TimeSpan.FromMinutes(5), ["MONITORING"]));
}
