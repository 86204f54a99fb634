/*
 * A check gives its Id and HealthArea, and Run produces its HealthResult.
 */
namespace Zalvoza.Core.Health;

public interface IHealthCheck
{
    string Id { get; }
    HealthArea Area { get; }
    HealthResult Run();
}
