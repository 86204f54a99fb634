/*
 * Three required init-only strings, set together in an object initializer and fixed afterward.
 */
namespace Zalvoza.App;

/// <summary>Quarantine screen row.</summary>
public sealed class QuarantineRowVm
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Detail { get; init; }
}
