/*
 * Bundles one device's configuration, communication status, latest voltage sample, success and
 * failure counts, timestamps and last error.
 */
using Monitor.Core.Models;

namespace Monitor.Service.Sessions;

/// <summary>
/// As a positional record, its properties are init-only and equality compares every member by
/// value.
/// </summary>
public sealed record DeviceSessionSnapshot(
    DeviceConfig Config,
    CommunicationStatus CommunicationStatus,
    TasIoVoltageSample? LastSample,
    int ConsecutiveFailures,
    int ConsecutiveSuccesses,
    DateTimeOffset? LastSuccessfulAt,
    DateTimeOffset? LastFailureAt,
    string? LastError);
