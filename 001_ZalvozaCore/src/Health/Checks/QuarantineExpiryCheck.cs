using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// "Holding N already-deleted files, reversible for X days" as a standing card — warns before the
/// undo window (QuarantineStore.UndoWindow) runs out for the files held in quarantine. Info, never
/// red — an Undo button that quietly stops working deserves a heads-up before it happens, not an
/// alert after. Counts what this app quarantined.
/// </summary>
public sealed class QuarantineExpiryCheck : IHealthCheck
{
    public string Id => "quarantine-expiry";
    public HealthArea Area => HealthArea.System;

    /// <summary>
    /// Below this many days left the card says "soon" instead of counting down from a comfortable
    /// number — two days gives the reader one weekend to react before the first item drops out.
    /// </summary>
    const int NudgeDays = 2;

    public HealthResult Run()
    {
        try
        {
            var store = new QuarantineStore();
            // Only file entries are counted.
            var entries = store.List().Where(e => e.Kind == QuarantineKind.File).ToList();
            if (entries.Count == 0)
                return HealthResult.Ok(Id, Area, Strings.QuarantineExpiryTitle,
                    Strings.QuarantineExpiryFindingEmpty);
            var bytes = entries.Sum(e => e.SizeBytes);
            var now = DateTimeOffset.Now;
            // The smallest remaining window belongs to the oldest entry, the first to drop out.
            var minDays = entries.Min(e =>
                (e.QuarantinedAt + QuarantineStore.UndoWindow - now).TotalDays);
            // Rounded up, so 0.3 days left reads as 1. An entry already past the window reads as
            // 0, never negative.
            var days = (int)Math.Max(0, Math.Ceiling(minDays));
            // Three days or more stays a plain Ok card; 2, 1 or 0 days switches to the "soon"
            // card.
            if (days > NudgeDays)
                return HealthResult.Ok(Id, Area, Strings.QuarantineExpiryTitle,
                    Strings.QuarantineExpiryFindingHolding(entries.Count, DiskUnits.Human(bytes), days));
            return new HealthResult
            {
                Id = Id, Area = Area, Severity = HealthSeverity.Info, Action = HealthAction.UserMustDo,
                Title = Strings.QuarantineExpiryTitleSoon,
                Finding = Strings.QuarantineExpiryFindingSoon(entries.Count, DiskUnits.Human(bytes), days),
                Advice = Strings.QuarantineExpiryAdvice,
                ExcludeFromScore = true
            };
        }
        catch (Exception ex)
        {
            // Any failure reading the store reports Unknown instead of ending the health run.
            return HealthResult.Unknown(Id, Area, Strings.QuarantineExpiryTitle, ex.Message);
        }
    }
}
