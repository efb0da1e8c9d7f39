/*
 * Carries a clearing cutoff plus optional category, device and event-type filters.
 */
using System;

namespace Monitor.Application.History;

public sealed record HistoryClearRequest(DateTimeOffset ThroughInclusive, HistoryCategory? Category = null, string? DeviceCode = null, string? EventType = null);
