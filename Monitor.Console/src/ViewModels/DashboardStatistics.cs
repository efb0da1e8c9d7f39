/*
 * Device counts per dashboard category, plus the overall total.
 */
namespace Monitor.Console.ViewModels;

public sealed record DashboardStatistics(
    int Total,
    int Producing,
    int Standby,
    int Fault,
    int PowerOff,
    int IoOffline);
