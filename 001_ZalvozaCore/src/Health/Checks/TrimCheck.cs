/*
 * Looks for any SSD or SCM disk through WMI and, only if one exists, runs fsutil to read
 * DisableDeleteNotify, reporting Warning when it is 1 and OK otherwise. Machines without such a
 * disk return OK without starting the process. Output with no matching line gives Unknown, and any
 * exception, such as fsutil failing to start, gives Unknown with the exception message.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// When an SSD is present, checks whether TRIM (delete notifications) is turned off.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TrimCheck : IHealthCheck
{
    private const string StorageScope = @"root\Microsoft\Windows\Storage";

    public string Id => "ssd-trim";
    public HealthArea Area => HealthArea.Disk;

    public HealthResult Run()
    {
        try
        {
            // Is there an SSD at all? MediaType: 3 = HDD, 4 = SSD, 5 = SCM.
            bool hasSsd = false;
            foreach (var disk in Wmi.Query("SELECT MediaType FROM MSFT_PhysicalDisk", StorageScope))
            {
                var mt = Wmi.Get<ushort>(disk, "MediaType");
                // One solid-state disk is enough, so the loop stops at the first.
                if (mt == 4 || mt == 5)
                { hasSsd = true; break; }
            }

            if (!hasSsd)
                return HealthResult.Ok(Id, Area, Strings.TrimTitleNeutral, Strings.TrimFindingNoSsd);

            // fsutil is the reliable way to read DisableDeleteNotify.
            var psi = new ProcessStartInfo("fsutil", "behavior query DisableDeleteNotify")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            string output;
            using (var p = Process.Start(psi)!)
            {
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // child while this waits on it.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
            }

            // Output may have per-filesystem lines: "NTFS DisableDeleteNotify = 0",
            // "ReFS DisableDeleteNotify = 0", or just "DisableDeleteNotify = 0".
            // The NTFS line is preferred when present.
            var ntfs = Regex.Match(output, @"NTFS\s+DisableDeleteNotify\s*=\s*(\d)", RegexOptions.IgnoreCase);
            // Falls back to the first generic line when there is no NTFS line; either way the
            // capture is a single digit.
            var m = ntfs.Success
                ? ntfs
                : Regex.Match(output, @"DisableDeleteNotify\s*=\s*(\d)", RegexOptions.IgnoreCase);

            if (!m.Success)
                return HealthResult.Unknown(Id, Area, Strings.TrimTitleNeutral,
                    Strings.TrimUnknownNoData);

            // Only "1" counts as TRIM off; any other digit, including 0, is treated as on.
            if (m.Groups[1].Value == "1")
            {
                return new HealthResult
                {
                    Id = Id,
                    Area = Area,
                    Severity = HealthSeverity.Warning,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.TrimTitleOff,
                    Finding = Strings.TrimFindingOff,
                    Advice = Strings.TrimAdviceOff,
                };
            }

            return HealthResult.Ok(Id, Area, Strings.TrimTitleNeutral,
                Strings.TrimFindingOn);
        }
        catch (Exception ex)
        {
            return HealthResult.Unknown(Id, Area, Strings.TrimTitleNeutral, ex.Message);
        }
    }
}
