/*
 * Immutable history entry holding category, device, value change, operator and details; EndedAt
 * may be null, OccurredAt may not.
 */
using System;

namespace Monitor.Application.History;

public sealed record HistoryRecord(
    string Id,
    HistoryCategory Category,
    string DeviceCode,
    string Location,
    string EventType,
    string OldValue,
    string NewValue,
    DateTimeOffset OccurredAt,
    DateTimeOffset? EndedAt,
    string OperatorId,
    string Details);
