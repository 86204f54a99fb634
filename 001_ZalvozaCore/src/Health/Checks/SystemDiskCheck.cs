/*
 * Finds the physical disk behind the system drive letter in two WMI passes, partition to disk
 * number and then disk number to media type. It turns the media type into a health result: Warning
 * for a spinning disk, OK for solid-state, Unknown otherwise. Any exception, such as a failed WMI
 * query, becomes an Unknown result carrying the exception message.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Classifies the disk holding the Windows system partition (the letter of
/// <see cref="Environment.SystemDirectory"/>), via the Storage Spaces provider's
/// MSFT_Partition -> MSFT_PhysicalDisk.MediaType chain.
/// The partition is matched by DriveLetter.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SystemDiskCheck : IHealthCheck
{
    private const string StorageScope = @"root\Microsoft\Windows\Storage";

    public string Id => "system-disk";
    public HealthArea Area => HealthArea.Disk;

    public HealthResult Run()
    {
        try
        {
            // Without a path root the drive falls back to C; the letter is upper-cased so the
            // match below ignores case.
            var sysRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            char letter = char.ToUpperInvariant(sysRoot.Length > 0 ? sysRoot[0] : 'C');

            uint? diskNumber = null;
            foreach (var part in Wmi.Query("SELECT DriveLetter, DiskNumber FROM MSFT_Partition", StorageScope))
            {
                var dl = Wmi.Get<ushort>(part, "DriveLetter");
                // Partitions with no letter report 0 and are skipped.
                if (dl == 0) continue;

                if (char.ToUpperInvariant((char)dl) == letter)
                {
                    diskNumber = Wmi.Get<uint>(part, "DiskNumber");
                    // The first partition carrying the letter wins.
                    break;
                }
            }

            // No partition with the system letter means the disk cannot be mapped.
            if (diskNumber is null)
                return HealthResult.Unknown(Id, Area, Strings.SysDiskTitleNeutral,
                    Strings.SysDiskUnknownNoMap);

            // Stays 0 when no physical disk matches, which falls through to Unknown below.
            ushort mediaType = 0;
            foreach (var disk in Wmi.Query("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk", StorageScope))
            {
                var devId = Wmi.Get<string>(disk, "DeviceId");
                // DeviceId is a string, so the disk number is compared as text: disk 0 matches
                // DeviceId "0".
                if (devId == diskNumber.Value.ToString())
                {
                    mediaType = Wmi.Get<ushort>(disk, "MediaType");
                    break;
                }
            }

            // MediaType: 3 = HDD, 4 = SSD, 5 = SCM; 0 = unspecified, 1 = unknown
            if (mediaType == 3)
            {
                return new HealthResult
                {
                    Id = Id,
                    Area = Area,
                    Severity = HealthSeverity.Warning,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.SysDiskTitleHdd,
                    Finding = Strings.SysDiskFindingHdd,
                    Advice = Strings.SysDiskAdviceHdd,
                };
            }

            // Types 0, 1 and any other value fall through to Unknown.
            if (mediaType == 4 || mediaType == 5)
                return HealthResult.Ok(Id, Area, Strings.SysDiskTitleNeutral,
                    Strings.SysDiskFindingSsd);

            return HealthResult.Unknown(Id, Area, Strings.SysDiskTitleNeutral,
                Strings.SysDiskUnknownNoMap);
        }
        catch (Exception ex)
        {
            return HealthResult.Unknown(Id, Area, Strings.SysDiskTitleNeutral, ex.Message);
        }
    }
}
