/*
 * Reads and writes one string value under the machine-wide Run key, whose commands Windows starts
 * at each user logon.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Monitor.Initializer;

[SupportedOSPlatform("windows")]
public sealed class WindowsConsoleStartupRegistry : IConsoleStartupRegistry
{
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RCS Monitor Console";

    public string? Read()
    {
        // Opens the 64-bit view explicitly, so a 32-bit process still reads the same key that
        // Write uses rather than the redirected one; a missing key or a non-string value both give
        // null.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) as string;
    }

    public void Write(string command)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey opens the key or creates it if absent; writing under HKLM needs
        // administrator rights, otherwise an access exception is thrown.
        using var key = hive.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Cannot open the Windows startup registry key.");
        key.SetValue(ValueName, command, RegistryValueKind.String);
    }
}
