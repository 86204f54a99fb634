using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// The last result of the Windows Memory Diagnostic (mdsched), which it writes to the System log
/// under Microsoft-Windows-MemoryDiagnostics-Results after the test reboot: 1101/1201 no errors,
/// 1102/1202 hardware errors. No result in the log means the memory was never tested (or the log
/// has rolled over since), and the card offers to start the test.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MemoryDiagnosticCheck : IHealthCheck
{
    public string Id => "memory-diagnostic";
    public HealthArea Area => HealthArea.Memory;

    public HealthResult Run()
    {
        try
        {
            const string query = "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results']]]";
            // Newest first: only the last run's verdict counts.
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query) { ReverseDirection = true });
            using var last = reader.ReadEvent();
            if (last is null)
                return new HealthResult
                {
                    Id = Id, Area = Area,
                    // An untested machine is not a fault; it is an offer.
                    Severity = HealthSeverity.Info, Action = HealthAction.UserMustDo, ExcludeFromScore = true,
                    Title = Strings.MemTestTitleNeutral,
                    Finding = Strings.MemTestFindingUntested,
                    Advice = Strings.MemTestAdviceUntested,
                    LaunchLabel = Strings.MemTestLaunchLabel,
                    LaunchCommand = "mdsched.exe",
                };
            var when = (last.TimeCreated ?? DateTime.Now).ToString("yyyy-MM-dd");
            // The error results are logged at Error level too, so either sign counts.
            if (last.Id is 1102 or 1202 || last.Level is 1 or 2)
                return new HealthResult
                {
                    Id = Id, Area = Area,
                    Severity = HealthSeverity.Critical,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.MemTestTitleErrors,
                    Finding = Strings.MemTestFindingErrors(when),
                    Advice = Strings.MemTestAdviceErrors,
                };
            return HealthResult.Ok(Id, Area, Strings.MemTestTitleNeutral, Strings.MemTestFindingOk(when));
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.MemTestTitleNeutral, e.Message); }
    }
}
