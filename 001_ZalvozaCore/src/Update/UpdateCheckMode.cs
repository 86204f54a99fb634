/*
 * Update check schedules, with Manual as the default 0, then Daily, Weekly and Monthly.
 */
namespace Zalvoza.Core.Update;

public enum UpdateCheckMode
{
    Manual,
    Daily,
    Weekly,
    Monthly,
}
