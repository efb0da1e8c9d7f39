/*
 * Shows the Windows open and save dialogs for device CSV files and moves whole file contents
 * between disk and callers as bytes. Both methods report a dismissed dialog as null or false and
 * touch the disk only after the user confirms a path.
 */
using System.IO;
using Microsoft.Win32;

namespace Monitor.Console;

/// <summary>
/// Default Windows file dialog adapter. ViewModels and Infrastructure receive only bytes/names,
/// keeping platform-specific WPF dependencies in the executable composition layer.
/// </summary>
public sealed class SystemDeviceCsvFileDialog : IDeviceCsvFileDialog
{
    public async ValueTask<DeviceCsvFile?> OpenCsvAsync(CancellationToken cancellationToken)
    {
        OpenFileDialog dialog = new()
        {
            Title = "导入设备 CSV",
            Filter = "CSV 文件 (*.csv)|*.csv",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        byte[] content = await File.ReadAllBytesAsync(dialog.FileName, cancellationToken);
        // Only the file name without its directory is passed on, together with the full content
        // read into memory.
        return new DeviceCsvFile(Path.GetFileName(dialog.FileName), content);
    }

    public async ValueTask<bool> SaveTemplateAsync(
        string suggestedFileName,
        byte[] content,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);

        SaveFileDialog dialog = new()
        {
            Title = "保存设备导入模板",
            Filter = "CSV 文件 (*.csv)|*.csv",
            FileName = suggestedFileName,
            AddExtension = true,
            DefaultExt = ".csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // Writes to the confirmed path and replaces any existing file; AddExtension and DefaultExt
        // make a name typed without an extension end in .csv.
        await File.WriteAllBytesAsync(dialog.FileName, content, cancellationToken);
        return true;
    }
}
