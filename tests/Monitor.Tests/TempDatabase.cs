using Microsoft.Data.Sqlite;
using Monitor.Infrastructure.Database;

namespace Monitor.Tests;

/// <summary>
/// A fresh SQLite database with the schema in its own temp folder, removed on dispose.
/// </summary>
public sealed class TempDatabase : IDisposable
{
    private TempDatabase()
    {
        Directory = Path.Combine(Path.GetTempPath(), "rcs-tests", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Directory);
        Database = new DatabaseInitializer(Path.Combine(Directory, "rcs.db"));
    }

    public string Directory { get; }

    public DatabaseInitializer Database { get; }

    public static async Task<TempDatabase> CreateAsync()
    {
        var database = new TempDatabase();
        await database.Database.InitializeAsync();
        return database;
    }

    public void Dispose()
    {
        // Pooled connections keep the file open, which would stop the folder from being removed.
        SqliteConnection.ClearAllPools();
        System.IO.Directory.Delete(Directory, recursive: true);
    }
}
