/*
 * Asks the user, through a modal warning box, whether to clear the history described by a request.
 * The box shows the category, device, event type and inclusive cutoff time, and the method returns
 * true only when Yes is chosen.
 */
using System;
using System.Windows;
using Monitor.Application.History;
using Monitor.Console.ViewModels;

namespace Monitor.Console;

public sealed class MessageBoxHistoryClearConfirmation : IHistoryClearConfirmation
{
    public bool Confirm(HistoryClearRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null category is valid here and gets its own label for all categories, while undefined
        // enum values throw.
        var category = request.Category switch
        {
            HistoryCategory.Fault => "故障",
            HistoryCategory.Communication => "通信异常",
            HistoryCategory.RemoteAccess => "远程查看",
            HistoryCategory.System => "系统事件",
            null => "全部",
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        };
        var device = request.DeviceCode ?? "全部设备";
        var eventType = request.EventType ?? "全部类型";
        var message = $"确定清理 {device} 的{category}历史？\n" +
                      $"事件类型：{eventType}\n" +
                      $"截止时间：{request.ThroughInclusive:yyyy-MM-dd HH:mm:ss}\n" +
                      "此操作不可撤销。";
        // The default result is No, so simply pressing Enter declines the clear.
        return MessageBox.Show(message, "确认清理历史", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
               == MessageBoxResult.Yes;
    }
}
