namespace Zalvoza.Core.Cleaning;

/// <summary>
/// Records of these kinds are written by the startup code. StartupApproved stores the prior blob as
/// base64, and PackagedStartup stores task states as JSON.
/// </summary>
public enum QuarantineKind
{
    File,
    RegistryValue,
    StartupShortcut,
    /// <summary>A StartupApproved value overwritten with the disabled marker.</summary>
    StartupApproved,
    /// <summary>
    /// A packaged-app startup task whose State DWORDs Zalvoza rewrote (Enabled → DisabledByUser).
    /// </summary>
    PackagedStartup,
    /// <summary>
    /// An XDG autostart file given Hidden=true: Payload holds the file's original bytes as base64,
    /// or is absent when Zalvoza added the file as a copy of a system entry.
    /// </summary>
    AutostartDesktop,
    /// <summary>A systemd user unit's link in default.target.wants, moved into the store.</summary>
    SystemdUserUnit,
}

/// <summary>
/// None means the restore succeeded, and the other members give the reason it did not.
/// </summary>
public enum RestoreFailure
{
    None,
    NotFound,
    Incomplete,
    MissingInStore,
    TargetExists,
    AccessDenied,
    Other,
}
