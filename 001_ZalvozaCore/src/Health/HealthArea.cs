namespace Zalvoza.Core.Health;

/// <summary>Which part of the machine a health result is about.</summary>
public enum HealthArea
{
    /// <summary>
    /// HealthReport.ByArea groups results by these values, in first-seen order.
    /// </summary>
    Disk,
    Memory,
    Processor,
    GraphicsCard,
    NetworkAdapter,
    Battery,
    StartupPrograms,
    Temperature,
    HumanTuning,
    ApplyHistory
}
