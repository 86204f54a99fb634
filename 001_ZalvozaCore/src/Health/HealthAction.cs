namespace Zalvoza.Core.Health;

/// <summary>
/// What Zalvoza is honestly able to do about a finding. "Zalvoza can fix this" must mean
/// exactly that — never claim a repair without one shipping behind it.
/// </summary>
public enum HealthAction
{
    /// <summary>Nothing to do — the record of a passed check.</summary>
    None,

    /// <summary>Nothing to do on the machine, but given at a glance so the card names it.</summary>
    ThisGraphs,

    /// <summary>Takes the advice its finding names — stops the daemons, clears the caches — when asked.</summary>
    ZalvozaCanFix,

    /// <summary>Needs the vendor's own tool or a reinstall; Zalvoza explains it and stops there.</summary>
    NeedsAVendorTool,

    /// <summary>Only the user can decide; Zalvoza never acts, not even when asked.</summary>
    Informational
}
