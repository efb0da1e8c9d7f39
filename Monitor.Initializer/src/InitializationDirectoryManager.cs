using System.IO;

namespace Monitor.Initializer;

public sealed class InitializationDirectoryManager
{
    private readonly InitializerPaths _paths;

    public InitializationDirectoryManager(InitializerPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    public Task<InitializationOperationResult> PrepareAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(_paths.BundledPublicKeyPath))
        {
            return Task.FromResult(InitializationOperationResult.Failure(
                "安装目录中缺少License公钥public-key.pem。"));
        }

        try
        {
            EnsureDirectories();
            // The validator reads the key from the licence folder; the copy shipped with this
            // version replaces any older one.
            File.Copy(_paths.BundledPublicKeyPath, _paths.PublicKeyPath, overwrite: true);
            return Task.FromResult(InitializationOperationResult.Success(
                "数据目录已准备：" + _paths.RootDirectory));
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(InitializationOperationResult.Failure(
                "创建数据目录失败：" + exception.Message));
        }
    }

    /// <summary>
    /// Also used by the steps that write into these folders, so a step run on its own (the marker,
    /// the report) still finds its folder.
    /// </summary>
    public void EnsureDirectories()
    {
        foreach (var directory in new[]
        {
            _paths.DataDirectory,
            _paths.BackupDirectory,
            _paths.LicenseDirectory,
            _paths.LogDirectory,
            _paths.ReportDirectory,
            _paths.ConfigurationDirectory
        })
        {
            Directory.CreateDirectory(directory);
        }
    }
}
