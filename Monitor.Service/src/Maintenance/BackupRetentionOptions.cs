namespace Monitor.Service.Maintenance;

/// <summary>Startup-bound daily backup and retention settings.</summary>
public sealed record BackupRetentionOptions
{
    private static readonly TimeSpan OneDay = TimeSpan.FromDays(1);

    /// <summary>Creates options for a local daily run time and positive retention window.</summary>
    public BackupRetentionOptions(TimeSpan dailyRunTime, TimeSpan historyRetention)
    {
        // 24:00 is excluded, so the run time always falls on the chosen target date.
        if (dailyRunTime < TimeSpan.Zero || dailyRunTime >= OneDay)
            throw new ArgumentOutOfRangeException(
                nameof(dailyRunTime),
                dailyRunTime,
                "The daily run time must be within a single day.");
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(historyRetention, TimeSpan.Zero, nameof(historyRetention));

        DailyRunTime = dailyRunTime;
        HistoryRetention = historyRetention;
    }

    /// <summary>Local service time of the daily cycle.</summary>
    public TimeSpan DailyRunTime { get; }

    /// <summary>Fixed duration between a protected-window start and its cutoff.</summary>
    public TimeSpan HistoryRetention { get; }

    /// <summary>Calculates the delay until the next exact UTC instant of the configured local wall-clock run.</summary>
    public TimeSpan GetDelayUntilNextRun(DateTimeOffset now, TimeZoneInfo timeZone)
    {
        ArgumentNullException.ThrowIfNull(timeZone);

        var local = TimeZoneInfo.ConvertTime(now, timeZone);

        // The comparison is strict: with a 02:00 run time, 01:59 schedules today but exactly 02:00
        // schedules tomorrow.
        var targetDate = local.TimeOfDay < DailyRunTime ? local.Date : local.Date.AddDays(1);
        // Unspecified kind makes ConvertTimeToUtc read the value as wall-clock time in timeZone.
        var targetLocal = DateTime.SpecifyKind(targetDate + DailyRunTime, DateTimeKind.Unspecified);

        // Local times skipped by a daylight-saving transition move forward to the first valid minute.
        while (timeZone.IsInvalidTime(targetLocal)) targetLocal = targetLocal.AddMinutes(1);
        // An ambiguous fall-back time converts as standard time, the later of its two instants.
        var nextUtc = TimeZoneInfo.ConvertTimeToUtc(targetLocal, timeZone);
        return nextUtc - now.UtcDateTime;
    }
}
