/*
 * Seven cleanup categories, valued 0 to 6, with Temp as the default.
 */
namespace Zalvoza.Core;

public enum CleanupCategory
{
    Temp,
    Browser,
    Cache,
    Logs,
    WindowsUpdate,
    ReportOnly,
    RecycleBin,
}
