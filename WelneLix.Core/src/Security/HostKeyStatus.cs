/*
 * Enumerates three host key states; no behavior lives here.
 */
namespace WelneLix.Core.Security;

public enum HostKeyStatus
{
    Unknown,
    Match,
    Changed
}
