namespace Zalvoza.Desktop;

/// <summary>One header row inside the findings list, e.g. "Health" or
/// "Performance". Read-only — sits there to label.</summary>
public sealed record GroupHeaderVm(string Name);
