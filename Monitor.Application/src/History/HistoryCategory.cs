/*
 * Categories for history entries: fault, communication, remote access and system.
 */
namespace Monitor.Application.History;

public enum HistoryCategory
{
    Fault,
    Communication,
    RemoteAccess,
    System
}
