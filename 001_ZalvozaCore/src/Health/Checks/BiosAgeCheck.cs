/*
 * Reports how old the firmware is. The first Win32_BIOS row supplies the release date and version,
 * and BoardInfo supplies a device name used both as a finding prefix and as a web search phrase.
 * Facts gathers the non-empty values into a key/value map. Firmware at least OldYears old yields
 * an Info result that asks the user to act, younger firmware yields Ok, and missing data or any
 * exception yields Unknown.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// Stáří BIOSu (firmware). Schválně neřekne nikdy, jestli aktualizovat –
/// jen zda stárne a že návod hledat na webu; aktualizace BIOSu od výrobce
/// je vždy ruční a na uživateli.
[SupportedOSPlatform("windows")]
public sealed class BiosAgeCheck : IHealthCheck
{
    public string Id => "bios-age";
    public HealthArea Area => HealthArea.Firmware;
    /// <summary>
    /// The threshold is compared against the fractional age, so 1096 days / 365.25 ≈ 3.0007 counts
    /// as old, while 1095 days ≈ 2.998 does not.
    /// </summary>
    private const int OldYears = 3;
    public HealthResult Run()
    {
        try
        {
            var rows = Wmi.Query("SELECT ReleaseDate, SMBIOSBIOSVersion FROM Win32_BIOS");
            // Only the first BIOS row is read, and an empty result is reported as Unknown.
            if (rows.Count == 0)
                return HealthResult.Unknown(Id, Area, Strings.BiosTitleNeutral, Strings.BiosUnknownNoBios);
            var b = rows[0];
            string dateRaw = Wmi.Get<string>(b, "ReleaseDate") ?? "";
            string? version = Wmi.Get<string>(b, "SMBIOSBIOSVersion");
            string versionText = version ?? Strings.BiosVersionUnknown;
            DateTime released;
            // ReleaseDate is a CIM datetime string. If the conversion throws on an empty or
            // malformed value, this case gets its own Unknown message instead of the generic one.
            try { released = ManagementDateTimeConverter.ToDateTime(dateRaw); }
            catch { return HealthResult.Unknown(Id, Area, Strings.BiosTitleNeutral, Strings.BiosUnknownBadDate); }
            double years = (DateTime.Now - released).TotalDays / 365.25;
            string dateText = released.ToString("yyyy-MM-dd");

            var board = BoardInfo.Read();
            var (device, isSystem) = BoardInfo.Describe(board);
            // With no known device the finding starts directly with the BIOS text; otherwise the
            // prefix wording depends on whether the name is the whole system or the motherboard.
            string deviceClause = device == null ? ""
                : isSystem ? Strings.BiosSystemPrefix(device) : Strings.BiosBoardPrefix(device);
            var facts = Facts(board, version, dateText);

            // Old firmware is only Info severity. The search hint is appended to the advice, and
            // the query is offered as copy text, only when BoardInfo produced a search query.
            if (years >= OldYears)
            {
                return new HealthResult
                {
                    Id = Id, Area = Area,
                    Severity = HealthSeverity.Info,
                    // Aktualizace BIOSu je vždy ruční a na uživateli --- nikdy
                    // neautomatická:
                    Action   = HealthAction.UserMustDo,
                    Title    = Strings.BiosTitleOld,
                    Finding  = deviceClause + Strings.BiosFindingOld(versionText, dateText, years.ToString("0.#")),
                    Advice   = board.SearchQuery is { } q ? Strings.BiosAdviceOld + " " + Strings.BiosSearchHint(q) : Strings.BiosAdviceOld,
                    CopyText = board.SearchQuery,
                    Facts    = facts,
                };
            }
            return new HealthResult
            {
                Id = Id, Area = Area,
                Severity = HealthSeverity.Ok,
                Action   = HealthAction.None,
                Title    = Strings.BiosTitleNeutral,
                Finding  = deviceClause + Strings.BiosFindingOk(versionText, dateText),
                CopyText = board.SearchQuery,
                Facts    = facts,
            };
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.BiosTitleNeutral, e.Message); }
    }
    /// <summary>
    /// The board vendor and model are added only when the board model is a real value, and the
    /// system pair likewise. Put then drops null or whitespace values, so a vendor that ShortVendor
    /// could not name is simply absent.
    /// </summary>
    public static Dictionary<string, string> Facts(BoardInfo b, string? biosVersion, string? biosDate)
    {
        var f = new Dictionary<string, string>();
        if (!BoardInfo.IsPlaceholder(b.BoardModel))
        {
            Put("boardVendor", BoardInfo.ShortVendor(b.BoardVendor), f);
            Put("boardModel",  b.BoardModel, f);
        }
        if (!BoardInfo.IsPlaceholder(b.SystemModel))
        {
            Put("systemVendor", BoardInfo.ShortVendor(b.SystemVendor), f);
            Put("systemModel",  b.SystemModel, f);
        }
        Put("biosVersion", biosVersion, f);
        Put("biosDate",    biosDate, f);
        Put("searchQuery", b.SearchQuery, f);
        return f;
    }
    private static void Put(string key, string? value, Dictionary<string, string> f)
    {
        if (!string.IsNullOrWhiteSpace(value)) f[key] = value!;
    }
}
