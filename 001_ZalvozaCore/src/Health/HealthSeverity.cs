/*
 * Severity runs from Ok (0) to Critical (3), so Critical has the highest value.
 */
namespace Zalvoza.Core.Health;

public enum HealthSeverity
{
    Ok,
    Info,
    Warning,
    Critical,
}
