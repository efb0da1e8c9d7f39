using System.Security.Cryptography;
using System.Text;
using Monitor.Application.Licensing;
using Monitor.Core.Licensing;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Licensing;

namespace Monitor.Tests.Licensing;

public sealed class LicenseManagementServiceTests : IAsyncLifetime
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private TempDatabase _temp = null!;
    private LicenseManagementService _service = null!;

    private string LicensePath => Path.Combine(_temp.Directory, "License", "license.lic");

    public async Task InitializeAsync()
    {
        _temp = await TempDatabase.CreateAsync();
        _service = CreateService(new EcdsaLicenseValidator(_key.ExportSubjectPublicKeyInfoPem()));
    }

    public Task DisposeAsync()
    {
        _service.Dispose();
        _key.Dispose();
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
    public async Task ValidImport_IsWrittenAndBecomesCurrent_AndSurvivesRestart()
    {
        await _service.InitializeAsync();
        var payload = TestLicense.Payload(DateTimeOffset.UtcNow.AddDays(-1));
        byte[] content = Encoding.UTF8.GetBytes(TestLicense.Sign(_key, payload));

        var result = await _service.ImportAsync(content);

        Assert.True(result.Imported);
        Assert.Equal(RuntimeLicenseState.Valid, result.Status.State);
        Assert.Equal(payload.MaxDevices, _service.Current.MaxDevices);
        Assert.True(_service.IsBusinessEnabled);
        Assert.Equal(content, File.ReadAllBytes(LicensePath));
        using var restarted = CreateService(new EcdsaLicenseValidator(_key.ExportSubjectPublicKeyInfoPem()));
        Assert.Equal(payload.LicenseId, (await restarted.InitializeAsync()).LicenseId);
    }

    [Fact]
    public async Task InvalidImport_WritesNothing_AndKeepsCurrent()
    {
        await _service.InitializeAsync();
        var payload = TestLicense.Payload(DateTimeOffset.UtcNow.AddDays(-1)) with { MachineId = "OTHER-MACHINE" };

        var result = await _service.ImportAsync(Encoding.UTF8.GetBytes(TestLicense.Sign(_key, payload)));

        Assert.False(result.Imported);
        Assert.Equal(RuntimeLicenseState.MachineMismatch, result.Status.State);
        Assert.False(string.IsNullOrWhiteSpace(result.Status.Message));
        Assert.False(File.Exists(LicensePath));
        Assert.Equal(RuntimeLicenseState.Missing, _service.Current.State);
    }

    [Fact]
    public async Task ClockBehindTrustedTime_IsClockRollback_AndTurnsBusinessOff()
    {
        await ImportValidAsync();
        var store = new SqliteLicenseStateStore(_temp.Database);
        var future = DateTimeOffset.UtcNow.AddHours(1);
        await store.SaveAsync(TestLicense.MachineId, RuntimeLicenseState.Valid, LicenseValidationError.None, null, future, future);

        var status = await _service.RefreshAsync();

        Assert.Equal(RuntimeLicenseState.ClockRollback, status.State);
        Assert.False(_service.IsBusinessEnabled);
    }

    [Fact]
    public async Task EditedTrustedTime_IsTrustedTimeInvalid()
    {
        await ImportValidAsync();
        await using (var connection = _temp.Database.CreateConnection())
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "UPDATE LicenseState SET LastTrustedTime = '2000-01-01T00:00:00.0000000+00:00';";
            await command.ExecuteNonQueryAsync();
        }

        var status = await _service.RefreshAsync();

        Assert.Equal(RuntimeLicenseState.TrustedTimeInvalid, status.State);
        Assert.False(_service.IsBusinessEnabled);
    }

    [Fact]
    public async Task StateFromAnotherMachine_FailsItsIntegrity()
    {
        await ImportValidAsync();
        var store = new SqliteLicenseStateStore(_temp.Database);

        Assert.True((await store.ReadAsync(TestLicense.MachineId)).IntegrityValid);
        Assert.False((await store.ReadAsync("OTHER-MACHINE")).IntegrityValid);
    }

    [Fact]
    public async Task UnloadablePublicKey_IsConfigurationError()
    {
        await ImportValidAsync();
        using var service = CreateService(new FileEcdsaLicenseValidator(Path.Combine(_temp.Directory, "absent.pem")));

        Assert.Equal(RuntimeLicenseState.ConfigurationError, (await service.RefreshAsync()).State);
    }

    private async Task ImportValidAsync()
    {
        var document = TestLicense.Sign(_key, TestLicense.Payload(DateTimeOffset.UtcNow.AddDays(-1)));
        Assert.True((await _service.ImportAsync(Encoding.UTF8.GetBytes(document))).Imported);
    }

    private LicenseManagementService CreateService(ILicenseValidator validator) => new(
        validator,
        new FixedMachineId(),
        new DeviceRepository(_temp.Database),
        new SqliteLicenseStateStore(_temp.Database),
        new LicenseRuntimeOptions(LicensePath, TimeSpan.FromMinutes(5), ["MONITORING"]));
}
