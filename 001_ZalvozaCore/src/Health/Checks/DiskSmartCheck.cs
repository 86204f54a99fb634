using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// The disks' own verdict on their health: the storage provider's HealthStatus per physical
/// disk, and the drive's S.M.A.R.T. failure prediction that Win32_DiskDrive reports as
/// "Pred Fail". A disk that gives no verdict — typically one in a USB enclosure that does not pass
/// S.M.A.R.T. through — is named calmly as unverified, never as sick.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DiskSmartCheck : IHealthCheck
{
    private const string StorageScope = @"root\Microsoft\Windows\Storage";

    public string Id => "disk-smart";
    public HealthArea Area => HealthArea.Disk;

    public HealthResult Run()
    {
        try
        {
            // Disk number → S.M.A.R.T. predicts failure. Its own try: without it the provider's
            // verdict still stands.
            var predicted = new HashSet<int>();
            try
            {
                foreach (var d in Wmi.Query("SELECT Index, Status FROM Win32_DiskDrive"))
                    if (string.Equals(Wmi.Get<string>(d, "Status"), "Pred Fail", StringComparison.OrdinalIgnoreCase))
                        predicted.Add((int)Wmi.Get<uint>(d, "Index"));
            }
            catch { }

            var units = DiskUnits.Load();
            var problems = new List<string>();
            var unverified = new List<string>();
            int ok = 0;
            bool fault = false, foretold = false;
            foreach (var d in Wmi.Query("SELECT DeviceId, FriendlyName, BusType, HealthStatus FROM MSFT_PhysicalDisk", StorageScope))
            {
                // BusType 15 is a file-backed virtual disk: its health is the host disk's.
                var bus = Wmi.Get<ushort>(d, "BusType");
                if (bus == 15) continue;
                int.TryParse(Wmi.Get<string>(d, "DeviceId"), out var index);
                var model = (Wmi.Get<string>(d, "FriendlyName") ?? "").Trim();
                var name = (model.Length > 0 ? model : Strings.DiskSmartDiskUnknownName) + DiskUnits.Suffix(units, index);
                // HealthStatus: 0 Healthy, 1 Warning, 2 Unhealthy, 5 Unknown. A failure prediction
                // outranks a Healthy verdict.
                var health = Wmi.Get<ushort>(d, "HealthStatus");
                foretold |= predicted.Contains(index);
                if (health == 2 || predicted.Contains(index)) { problems.Add(Strings.DiskSmartProblemFault(name)); fault = true; }
                else if (health == 1) problems.Add(Strings.DiskSmartProblemWarning(name));
                else if (health == 0) ok++;
                else unverified.Add(bus == 7 ? Strings.DiskSmartUnverifiedUsb(name) : name);
            }
            if (ok + problems.Count + unverified.Count == 0)
                return HealthResult.Unknown(Id, Area, Strings.DiskSmartTitleNeutral, "MSFT_PhysicalDisk");

            if (problems.Count > 0)
                return new HealthResult
                {
                    Id = Id, Area = Area,
                    Severity = fault ? HealthSeverity.Critical : HealthSeverity.Warning,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.DiskSmartTitleProblem,
                    Finding = Strings.DiskSmartFindingProblem(string.Join(" · ", problems))
                        + (foretold ? " " + Strings.DiskSmartFindingPredicted : ""),
                    Advice = Strings.DiskSmartAdviceProblem,
                };
            if (unverified.Count > 0)
                return new HealthResult
                {
                    Id = Id, Area = Area,
                    // Not knowing is no finding against the machine.
                    Severity = HealthSeverity.Info, Action = HealthAction.UserMustDo, ExcludeFromScore = true,
                    Title = Strings.DiskSmartTitleUnverified,
                    Finding = ok > 0
                        ? Strings.DiskSmartFindingUnverifiedSome(ok, unverified.Count, string.Join(" · ", unverified))
                        : Strings.DiskSmartFindingUnverifiedAll(unverified.Count, string.Join(" · ", unverified)),
                    Advice = Strings.DiskSmartAdviceUnverified,
                };
            return HealthResult.Ok(Id, Area, Strings.DiskSmartTitleNeutral, Strings.DiskSmartFindingOk(ok));
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.DiskSmartTitleNeutral, e.Message); }
    }
}
