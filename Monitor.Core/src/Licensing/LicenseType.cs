/*
 * Kinds of license: trial, temporary, emergency and permanent.
 */
namespace Monitor.Core.Licensing;

public enum LicenseType
{
    Trial,
    Temporary,
    Emergency,
    Permanent
}
