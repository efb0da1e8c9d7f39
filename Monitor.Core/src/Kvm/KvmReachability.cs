/*
 * Immutable records for a KVM probe: the target (a non-blank device code and its endpoint URI) and
 * the probe's result. The result's factory methods keep the outcome, status code and failure
 * fields consistent with each other.
 */
using System;
using System.Net;

namespace Monitor.Core.Kvm;

public sealed record KvmProbeResult(
    KvmProbeOutcome Outcome,
    HttpStatusCode? StatusCode,
    KvmProbeFailure Failure)
{
    public static KvmProbeResult Ready(HttpStatusCode statusCode) =>
        new(KvmProbeOutcome.Ready, statusCode, KvmProbeFailure.None);

    public static KvmProbeResult ReachableNotReady(HttpStatusCode statusCode) =>
        new(KvmProbeOutcome.ReachableNotReady, statusCode, KvmProbeFailure.None);

    /// <summary>
    /// An unreachable result has no status code and must name a real failure. Passing None throws,
    /// so through these factories None appears only with Ready or ReachableNotReady.
    /// </summary>
    public static KvmProbeResult Unreachable(KvmProbeFailure failure)
    {
        if (failure == KvmProbeFailure.None)
        {
            throw new ArgumentOutOfRangeException(nameof(failure));
        }

        return new KvmProbeResult(KvmProbeOutcome.Unreachable, null, failure);
    }
}

public sealed record KvmTarget
{
    public KvmTarget(string deviceCode, Uri endpoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode);
        ArgumentNullException.ThrowIfNull(endpoint);
        DeviceCode = deviceCode;
        Endpoint = endpoint;
    }

    public string DeviceCode { get; init; }

    public Uri Endpoint { get; init; }
}
