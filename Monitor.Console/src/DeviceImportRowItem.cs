using Monitor.Application.Devices;

namespace Monitor.Console;

/// <summary>
/// One row of the CSV import report as the device screen shows it.
/// </summary>
public sealed record DeviceImportRowItem(DeviceImportRowResult Row)
{
    public string OutcomeLabel => Row.Outcome switch
    {
        DeviceImportRowOutcome.Succeeded => "成功",
        DeviceImportRowOutcome.Failed => "失败",
        _ => "跳过"
    };

    public string DeviceCodeLabel => string.IsNullOrWhiteSpace(Row.DeviceCode) ? "--" : Row.DeviceCode;
}
