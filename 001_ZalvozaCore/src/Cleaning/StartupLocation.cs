/*
 * Where a startup entry was found: Windows Run keys, startup folders, packaged tasks, XDG
 * autostart or systemd.
 */
namespace Zalvoza.Core.Cleaning;

public enum StartupLocation
{
    HkcuRun,
    HklmRun,
    HklmRunWow6432,
    UserStartupFolder,
    CommonStartupFolder,
    PackagedTask,
    XdgAutostart,
    XdgAutostartSystem,
    SystemdUser,
}
