/*
 * Two groupings, Health and Performance, with Health as the default 0.
 */
namespace Zalvoza.Core.Health;

public enum HealthGroup
{
    Health,
    Performance,
}
