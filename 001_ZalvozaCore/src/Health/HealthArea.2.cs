/*
 * Six areas; each IHealthCheck reports one of them through its Area property.
 */
namespace Zalvoza.Core.Health;

public enum HealthArea
{
    Disk,
    Memory,
    Stability,
    Firmware,
    Startup,
    System,
}
