using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Zalvoza.Core.Health.Checks;

/// Which device a report is actually about: the motherboard, or --- on a laptop or an
/// OEM desktop that flashes through the machine's own service --- the whole system.
/// Community guides are keyed by the motherboard, so the finding must say the same
/// thing, not quietly re-word it for a vendor brand.
public sealed record BoardInfo(
    string? BoardVendor, string? BoardModel, string? SystemVendor, string? SystemModel)
{
    /// Strings vendors use to say "I have no idea what this device is".
    /// A model that is only a marketing code is not trusted on its own;
    /// the laptop's real model lives in the *system* object.
    private static readonly HashSet<string> PlaceholderWhole = new(StringComparer.OrdinalIgnoreCase) {
        "none", "oem", "n/a", "na", "default", "unknown", "x.x", "-", "0", "1234567890" };
    /// <summary>
    /// Matched as case-insensitive substrings, so longer vendor phrasings that contain these are
    /// caught too.
    /// </summary>
    private static readonly string[] PlaceholderParts = {
        "to be filled", "default string", "system product name", "system manufacturer",
        "system version", "not applicable", "not specified", "base board",
        "type1productconfigid", "o.e.m", "undefined" };
    /// <summary>
    /// Null, empty and whitespace-only values count as placeholders.
    /// </summary>
    public static bool IsPlaceholder(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return true;
        var t = s.Trim();
        if (PlaceholderWhole.Contains(t)) return true;
        return PlaceholderParts.Any(p => t.Contains(p, StringComparison.OrdinalIgnoreCase));
    }
    /// Noise words to cut, long company names to one word a homeowner
    /// recognises. Order matters: first hit wins.
    private static readonly (string From, string To)[] Vendors =
    {
        ("micro-star", "MSI"), ("asustek", "ASUS"), ("gigabyte", "Gigabyte"),
        ("asrock", "ASRock"),  ("biostar", "Biostar"), ("hewlett", "HP"),
        ("dell", "Dell"),      ("lenovo", "Lenovo"),   ("acer", "Acer"),
        ("fujitsu", "Fujitsu"),("toshiba", "Toshiba"), ("dynabook", "Dynabook"),
        ("samsung", "Samsung"),("medion", "Medion"),   ("supermicro", "Supermicro"),
        ("intel corporation", "Intel"), ("microsoft", "Microsoft"), ("apple", "Apple"),
        ("evga", "EVGA"), ("nzxt", "NZXT"),
    };
    /// "MSI Co., Ltd." → "MSI"; an unrecognised vendor comes back with corporate
    /// form words stripped, which is still shorter and more readable than raw WMI.
    public static string? ShortVendor(string? v)
    {
        if (IsPlaceholder(v)) return null;
        var s = v!.Trim();
        foreach (var (from, to) in Vendors)
            if (s.Contains(from, StringComparison.OrdinalIgnoreCase)) return to;
        // A bare "HP" does not contain "hewlett", so it needs its own match.
        if (s.Equals("HP", StringComparison.OrdinalIgnoreCase)) return "HP";
        string cut;
        // Strips one trailing corporate word per pass until nothing changes. Example: "Foo Co.,
        // Ltd." → "Foo Co." → "Foo".
        do
        {
            cut = s;
            s = Regex.Replace(s,
                @"[,\s]+(co\.?|ltd\.?|inc\.?|corp\.?|corporation|gmbh|llc\.?|limited|s\.\s?r\.\s?o\.?|a\.\s?s\.?)$",
                "", RegexOptions.IgnoreCase).Trim();
        } while (s != cut && s.Length > 0);
        // A name made only of form words ends up empty and is treated as unknown.
        return s.Length > 0 ? s : null;
    }
    private static string Join(string? vendor, string model)
    {
        var m = model.Trim();
        var v = ShortVendor(vendor);
        // Unknown or placeholder vendor: the model alone is shown.
        if (v is null) return m;
        // "HP" + "HP ProBook 450 G7" must not become "HP HP ProBook 450 G7".
        return m.StartsWith(v + " ", StringComparison.OrdinalIgnoreCase)
            || m.Equals(v, StringComparison.OrdinalIgnoreCase) ? m : v + " " + m;
    }

    /// Display name and whether it is the whole system rather than the motherboard.
    /// The search wording has to name this --- a board tutorial is the wrong last
    /// mile for a machine an OEM reflashes with its own utility.
    public string? Name => Describe(this).Device;
    /// <summary>
    /// Each property recomputes Describe; nothing is cached.
    /// </summary>
    public bool IsSystem => Describe(this).IsSystem;
    public string? SearchQuery
    {
        get
        {
            var n = Name;
            // Null when no model is known, which callers use to omit the hint and the copy text.
            return n is null ? null : n + " BIOS";
        }
    }
    /// Reads WMI once; either or both may be the placeholder instead of a model.
    [SupportedOSPlatform("windows")]
    public static BoardInfo Read()
    {
        // Board and system are queried in separate tries, so one failing query does not lose the
        // other.
        string? bv = null, bm = null, sv = null, sm = null;
        try
        {
            var boards = Wmi.Query("SELECT Manufacturer, Product FROM Win32_BaseBoard");
            if (boards.Count > 0)
            {
                bv = Wmi.Get<string>(boards[0], "Manufacturer");
                bm = Wmi.Get<string>(boards[0], "Product");
            }
        }
        catch { } // no board object --- the system object may still be real
        try
        {
            var systems = Wmi.Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            if (systems.Count > 0)
            {
                sv = Wmi.Get<string>(systems[0], "Manufacturer");
                sm = Wmi.Get<string>(systems[0], "Model");
            }
        }
        catch { }
        // Clean turns blank values into null and collapses whitespace runs before any placeholder
        // check.
        return new BoardInfo(Clean(bv), Clean(bm), Clean(sv), Clean(sm));
    }
    /// (displayName, isSystem) --- whichever of board and system is known; when both
    /// are, the board wins if both name the same product, otherwise the system wins.
    public static (string? Device, bool IsSystem) Describe(BoardInfo i)
    {
        string? board  = IsPlaceholder(i.BoardModel)  ? null : Join(i.BoardVendor, i.BoardModel!);
        string? system = IsPlaceholder(i.SystemModel) ? null : Join(i.SystemVendor, i.SystemModel!);
        if (board is null)
            return (system, system is not null);
        if (system is null) return (board, false);
        // Compares the raw models by containment in either direction. A system model that contains
        // the board model counts as the same product.
        if (board.IndexOf(i.SystemModel!, StringComparison.OrdinalIgnoreCase) >= 0
            || i.SystemModel!.IndexOf(i.BoardModel!, StringComparison.OrdinalIgnoreCase) >= 0)
            return (board, false); // same product reported twice, board is fine
        // Different products: the system name is used, since that is what the machine is updated
        // as.
        return (system, true);
    }
    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : Regex.Replace(s.Trim(), @"\s+", " ");
}
