using System;

namespace Monitor.Initializer
{
    /// <summary>
    /// 初始化设置中间标记记录。
    /// </summary>
    public sealed record InitializationMarker(
        int SchemaVersion,
        InitializationMarkerStatus Status,
        string DatabasePath,
        DateTimeOffset StartedAt,
        DateTimeOffset? CompletedAt,
        string ReportPath);
}
