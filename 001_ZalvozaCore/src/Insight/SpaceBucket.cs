/*
 * Five space buckets, valued from Regenerable (0) to KnownHog (4).
 */
namespace Zalvoza.Core.Insight;

public enum SpaceBucket
{
    Regenerable,
    Duplicate,
    BigOld,
    FileNest,
    KnownHog,
}
