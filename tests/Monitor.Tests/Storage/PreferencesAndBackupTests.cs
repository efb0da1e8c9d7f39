/*
 * Tests console preferences and database backups. Preferences default to Focus when nothing has
 * been stored, and a value that was set can be read back through a new repository. Each backup is
 * a verified copy of the live database, older backup copies are pruned to the retention count, and
 * a corrupted or missing backup is reported as invalid instead of throwing.
 */
using Microsoft.Data.Sqlite;
using Monitor.Application.Settings;
using Monitor.Infrastructure.Database;
using static Monitor.Tests.Storage.DeviceRepositoryTests;

namespace Monitor.Tests.Storage;

public sealed class PreferencesAndBackupTests
{
    [Fact]
    public async Task Console_startup_mode_defaults_to_focus_and_round_trips()
    {
        using var temp = await TempDatabase.CreateAsync();
        var preferences = new ConsolePreferencesRepository(temp.Database);

        Assert.Equal(ConsoleStartupMode.Focus, (await preferences.GetAsync()).StartupMode);
        await preferences.SetStartupModeAsync(ConsoleStartupMode.Dashboard, T0);
        // A fresh repository reads the stored value, which shows it was persisted and not just
        // held in memory.
        Assert.Equal(ConsoleStartupMode.Dashboard, (await new ConsolePreferencesRepository(temp.Database).GetAsync()).StartupMode);
        await preferences.SetStartupModeAsync(ConsoleStartupMode.Focus, T0);
        Assert.Equal(ConsoleStartupMode.Focus, (await preferences.GetAsync()).StartupMode);
    }

    [Fact]
    public async Task Backup_copies_the_live_database_verifies_it_and_keeps_the_newest()
    {
        using var temp = await TempDatabase.CreateAsync();
        await new DeviceRepository(temp.Database).InsertAsync(Device("L1-01", 2), T0);
        var folder = Path.Combine(temp.Directory, "backups");
        var backups = new SqliteDatabaseBackupService(temp.Database, folder, retentionCount: 2);
        Directory.CreateDirectory(folder);
        // A file that isn't a backup must survive pruning.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");

        var results = new List<string>();
        for (var day = 0; day < 3; day++)
        {
            var result = await backups.CreateVerifiedBackupAsync(T0.AddDays(day));
            Assert.True(result.Verification.IsValid, result.Verification.Error);
            results.Add(result.BackupPath);
        }

        // With a retention of two, the first backup is pruned, while the two newest and the notes
        // file remain.
        Assert.Equal(results.Skip(1).Append(Path.Combine(folder, "notes.txt")).Order(), Directory.GetFiles(folder).Order());
        var copy = new DeviceRepository(new DatabaseInitializer(results[^1]));
        Assert.Equal("L1-01", Assert.Single(await copy.ListAsync(false)).DeviceCode);

        // Pooled connections can keep the backup file open, so they are released before it is
        // overwritten.
        SqliteConnection.ClearAllPools();
        // Overwrites the first 4096 bytes, which include the database header, so verification must
        // fail.
        await using (var stream = File.OpenWrite(results[^1])) stream.Write(new byte[4096]);
        Assert.False((await backups.VerifyBackupAsync(results[^1])).IsValid);
        // A path with no file is reported as invalid rather than throwing.
        Assert.False((await backups.VerifyBackupAsync(Path.Combine(folder, "missing.db"))).IsValid);
    }
}
