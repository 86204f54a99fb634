/*
 * Result of a restore attempt: success flag, failure reason, optional detail, plus a shared
 * Success value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoza.Core.Cleaning;

public readonly record struct RestoreOutcome(bool Ok, RestoreFailure Reason, string? Detail = null)
{
    public static readonly RestoreOutcome Success = new(true, RestoreFailure.None);
}
