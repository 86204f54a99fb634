/*
 * Immutable progress snapshot: current rule name, cumulative bytes and handled-file count.
 */
namespace Zalvoza.Core.Cleaning;

public sealed class CleanProgress
{
    public string CurrentRule { get; init; } = "";
    public long BytesProcessed { get; init; }
    public int FilesHandled { get; init; }
}
