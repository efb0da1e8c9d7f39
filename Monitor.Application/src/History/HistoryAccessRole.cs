/*
 * Access level used for history operations: operator or administrator.
 */
namespace Monitor.Application.History;

public enum HistoryAccessRole
{
    Operator,
    Administrator
}
