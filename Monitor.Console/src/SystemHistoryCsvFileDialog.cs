/*
 * Lets the user pick a .csv path and writes the given bytes there. It returns false, without
 * writing anything, if the dialog is dismissed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Monitor.Console.ViewModels;

namespace Monitor.Console;

public sealed class SystemHistoryCsvFileDialog : IHistoryCsvFileDialog
{
    public async ValueTask<bool> SaveAsync(string suggestedFileName, byte[] content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);

        var dialog = new SaveFileDialog
        {
            Title = "导出历史 CSV",
            Filter = "CSV 文件 (*.csv)|*.csv",
            FileName = suggestedFileName,
            AddExtension = true,
            DefaultExt = ".csv"
        };
        // ShowDialog returns bool?, so both false and null count as cancelled.
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // The token only affects the write, not the dialog. File.WriteAllBytesAsync replaces any
        // existing file at that path.
        await File.WriteAllBytesAsync(dialog.FileName, content, cancellationToken);
        return true;
    }
}
