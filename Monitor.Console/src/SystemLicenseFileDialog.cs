/*
 * Opens a single-file picker filtered to .lic files and returns the chosen file's raw bytes, or
 * null if the user cancels.
 */
using System.IO;
using Microsoft.Win32;
using Monitor.Application.Licensing;

namespace Monitor.Console;

internal sealed class SystemLicenseFileDialog : ILicenseFileDialog
{
    public byte[]? SelectLicense()
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入新授权",
            Filter = "RCS License (*.lic)|*.lic|All files (*.*)|*.*",
            Multiselect = false,
            CheckFileExists = true
        };

        // ShowDialog returns bool?, so only an explicit true reads the file.
        return dialog.ShowDialog() == true
            ? File.ReadAllBytes(dialog.FileName)
            : null;
    }
}
