using System.Management;
using System.Runtime.Versioning;

namespace Zalvoza.Core.Health;

/// <summary>
/// Tiny helpers over the <c>System.Management</c> CIM clients the storage signals use. Pulling a raw
/// value back out of a <c>ManagementBaseObject</c> and casting it tidily is the same dance everywhere,
/// so it lives here once.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Wmi
{
    public static List<ManagementBaseObject> Query(string wql, string scope = @"root\cimv2")
    {
        var rows = new List<ManagementBaseObject>();
        // The whole result set is copied into the list before the collection and the searcher are
        // disposed at return.
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using var results = searcher.Get();
        foreach (var obj in results) rows.Add(obj);
        return rows;
    }

    public static T Get<T>(this ManagementBaseObject row, string property)
    {
        try
        {
            var v = row[property];
            // A null property or failed conversion gives default(T), such as 0 for ushort. Callers
            // read that 0 as "no letter".
            return v is null ? default! : (T)Convert.ChangeType(v, typeof(T));
        }
        catch { return default!; }
    }
}
