/*
 * Immutable value holding an optional publisher, friendly name and executable path.
 */
using Microsoft.Win32;

namespace Zalvoza.Core.Cleaning;

/// <summary>
/// Record equality compares all three strings, each possibly null.
/// </summary>
public sealed record StartupDetails(string? Publisher, string? FriendlyName, string? ExePath);
