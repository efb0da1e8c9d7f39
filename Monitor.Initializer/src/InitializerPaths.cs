/*
 * Builds the fixed set of absolute paths the initializer uses: data, backup, license, log, report
 * and config folders under an "RCS" root inside the common application data folder, plus the
 * bundled key and executables under the application directory. CreateDefault passes the real
 * machine folders to Create, which accepts any two roots.
 */
using System;
using System.IO;

namespace Monitor.Initializer;

/// <summary>로컬 머신 공유 초기화자가 신뢰하는 정규화된 경로 집합</summary>
public sealed record InitializerPaths(
    string RootDirectory,
    string ApplicationDirectory,
    string DataDirectory,
    string BackupDirectory,
    string LicenseDirectory,
    string LogDirectory,
    string ReportDirectory,
    string ConfigurationDirectory,
    string DatabasePath,
    string LicensePath,
    string PublicKeyPath,
    string BundledPublicKeyPath,
    string MarkerPath,
    string ServiceExecutablePath,
    string ConsoleExecutablePath,
    string ConsoleGuardianExecutablePath)
{
    /// <summary>실제 배포에서 공용 데이터 루트를 해석한다.</summary>
    public static InitializerPaths CreateDefault() => Create(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        AppContext.BaseDirectory);

    /// <summary>테스트가 고유한 임시 루트를 주입할 수 있도록 경로를 구성한다.</summary>
    public static InitializerPaths Create(
        string commonApplicationData,
        string applicationDirectory)
    {
        // Null, empty or whitespace roots throw before any path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(commonApplicationData);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        // GetFullPath makes the root absolute, so a relative "tmp" becomes "<current
        // dir>\tmp\RCS"; every data path is derived from it.
        var root = Path.GetFullPath(Path.Combine(commonApplicationData, "RCS"));
        var app = Path.GetFullPath(applicationDirectory);
        var data = Path.Combine(root, "Data");
        var license = Path.Combine(root, "License");
        var configuration = Path.Combine(root, "Config");

        // The bundled public key and all three executables resolve under the application
        // directory, not the data root.
        return new InitializerPaths(
            root,
            app,
            data,
            Path.Combine(root, "Backups"),
            license,
            Path.Combine(root, "Logs"),
            Path.Combine(root, "Reports"),
            configuration,
            Path.Combine(data, "rcs.db"),
            Path.Combine(license, "license.lic"),
            Path.Combine(license, "public-key.pem"),
            Path.Combine(app, "public-key.pem"),
            Path.Combine(configuration, "initializer-state.json"),
            Path.Combine(app, "Monitor.Service.exe"),
            Path.Combine(app, "Monitor.Console.exe"),
            Path.Combine(app, "Monitor.ConsoleGuard.exe"));
    }
}
