namespace Zalvoza.Cli;

/// <summary>
/// Calls the callback on the reporting thread at once, unlike Progress&lt;T&gt;, which posts to
/// a captured context.
/// </summary>
internal sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _onReport;
    public SyncProgress(Action<T> onReport) => _onReport = onReport;
    public void Report(T value) => _onReport(value);
}
