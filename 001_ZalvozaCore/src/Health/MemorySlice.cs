using System.Collections.Concurrent;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health;

/// <summary>
/// One slice of the RAM-composition bar: which programs and how much memory they hold.
/// <c>IsRest</c> carries the part of the bar that could not be attributed to any named program
/// (system code, drivers, GPU memory prefetched into RAM…), so the slices always sum to the
/// whole — nobody is blamed for memory that is not a program at all.
/// </summary>
public sealed record MemorySlice(string Label, long Bytes, int Processes, bool IsRest = false);
