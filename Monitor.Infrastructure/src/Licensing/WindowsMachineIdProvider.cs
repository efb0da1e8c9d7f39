using Microsoft.Win32;
using Monitor.Core.Licensing;

namespace Monitor.Infrastructure.Licensing;

/// <summary>
/// Reads the Windows MachineGuid. The 64-bit view is opened explicitly so a 32-bit process reads
/// the same value as the 64-bit service, and licences stay bound to one id per machine.
/// </summary>
public sealed class WindowsMachineIdProvider : IMachineIdProvider
{
    public string GetMachineId()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("MachineId只能在Windows上读取。");
        }

        using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") is string value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : throw new InvalidOperationException("注册表中缺少MachineGuid。");
    }
}
