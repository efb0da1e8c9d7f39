/*
 * Communication states with fixed numbers; Unknown is 0, so it is the default value.
 */
namespace Monitor.Core.Models;

public enum CommunicationStatus
{
    Unknown = 0,
    Online = 1,
    Offline = 2
}
