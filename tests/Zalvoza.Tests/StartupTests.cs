/*
 * Builds desktop entries and systemd user units in a temp tree and checks how StartupManager lists
 * them by the autostart rules, disables them into a QuarantineStore and restores them. Mgr wires
 * the manager to the fixture folders with GNOME as the desktop. The first test instead uses the
 * default constructors, with the XDG variables pointed at the fixture. SetDesktopKey and
 * StartupBloatCheck are checked on their own.
 */
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Health.Checks;
using Zalvoza.Core.Resources;

namespace Zalvoza.Tests;

/// <summary>Linux startup entries over a fixture under a fresh temp folder: cfg = ~/.config,
/// etc = /etc/xdg, sysd = a systemd user-unit folder.</summary>
public sealed class StartupTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("zalvoza-startup-").FullName;
    string Cfg => Path.Combine(_root, "cfg");
    string Etc => Path.Combine(_root, "etc");
    string Sysd => Path.Combine(_root, "sysd");
    /// <summary>
    /// The desktop string lists GNOME among colon-separated names, which OnlyShowIn and NotShowIn
    /// are matched against.
    /// </summary>
    StartupManager Mgr() => new(Cfg, [Etc], [Sysd], "ubuntu:GNOME");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Writes dir/autostart/file with the entry group header and Type=Application ahead of the
    /// given lines.
    /// </summary>
    void Desktop(string dir, string file, params string[] lines) =>
        Write(Path.Combine(dir, "autostart", file), "[Desktop Entry]\nType=Application\n" + string.Join('\n', lines) + "\n");

    [Fact]
    public void DisableHidesAndRestoreBringsTheFilesBackAsTheProgramWiresIt()
    {
        // The program's own wiring: default manager and store, folders from the environment. HOME
        // has no .local/share yet, which must not send the store into the working directory.
        using var home = new TempHome();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Cfg);
        Environment.SetEnvironmentVariable("XDG_CONFIG_DIRS", Etc);
        Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", "GNOME");
        Desktop(Etc, "sysapp.desktop", "Name=Sys App", "Exec=sysapp %U");
        // A BOM and CRLF lines: the restore must give back these exact bytes.
        var userFile = Path.Combine(Cfg, "autostart", "myapp.desktop");
        byte[] userBytes = [0xEF, 0xBB, 0xBF, .. "[Desktop Entry]\r\nName=My App\r\nExec=myapp\r\n"u8];
        // Write creates the folder; the bytes are then written raw so the BOM and CRLF line
        // endings stay as they are.
        Write(userFile, "");
        File.WriteAllBytes(userFile, userBytes);

        var mgr = new StartupManager();
        var store = new QuarantineStore();
        // The store lands under HOME's .local/share even though that folder does not exist yet.
        Assert.Equal(Path.Combine(home.Root, ".local", "share", "Zalvoza", "Quarantine"), store.Root);
        var list = mgr.List();
        var sys = list.Single(e => e.Name == "Sys App");
        var own = list.Single(e => e.Name == "My App");
        Assert.True(mgr.Disable(sys, store));
        Assert.True(mgr.Disable(own, store));

        var copy = Path.Combine(Cfg, "autostart", "sysapp.desktop");
        // A system entry is disabled by a Hidden copy in the user's autostart folder, the user's
        // own file is edited in place, and the system file keeps its text unchanged.
        Assert.Equal("true", StartupManager.ReadDesktopEntry(copy)["Hidden"]);
        Assert.Equal("true", StartupManager.ReadDesktopEntry(userFile)["Hidden"]);
        Assert.Equal("[Desktop Entry]\nType=Application\nName=Sys App\nExec=sysapp %U\n",
            File.ReadAllText(Path.Combine(Etc, "autostart", "sysapp.desktop")));
        var after = mgr.List();
        // The copy does not move the entry: it is still listed at the system location, only
        // disabled.
        Assert.Equal(StartupLocation.XdgAutostartSystem, after.Single(e => e.Name == "Sys App").Location);
        Assert.All(after.Where(e => e.Name is "Sys App" or "My App"), e => Assert.True(e.Disabled));
        var records = store.List();
        Assert.Equal(2, records.Count);
        Assert.All(records, r => Assert.Equal(QuarantineKind.AutostartDesktop, r.Kind));

        // Restoring each record removes the copy and gives the user's file back byte for byte.
        Assert.All(store.List(), r => Assert.True(store.Restore(r.Id).Ok));
        Assert.False(File.Exists(copy));
        Assert.Equal(userBytes, File.ReadAllBytes(userFile));
        Assert.Empty(store.List());
        Assert.All(mgr.List().Where(e => e.Name is "Sys App" or "My App"), e => Assert.False(e.Disabled));
    }

    [Fact]
    public void ListFollowsTheAutostartRulesAndEnabledUserUnits()
    {
        // In the listed command, %U is dropped and %% becomes %.
        Desktop(Etc, "sysapp.desktop", "Name=Sys App", "Name[cs]=Systémová appka", "Exec=sysapp %U --x %%d");
        Desktop(Etc, "gnome.desktop", "Name=GNOME Only", "Exec=g", "OnlyShowIn=XFCE;GNOME;");
        Desktop(Etc, "notgnome.desktop", "Name=Not GNOME", "Exec=n", "NotShowIn=GNOME;");
        // Here is kept because its TryExec, sh, is expected to be found.
        Desktop(Etc, "here.desktop", "Name=Here", "Exec=sh", "TryExec=sh");
        // The user's copy overrides the system file of the same name.
        Desktop(Etc, "over.desktop", "Name=Over", "Exec=over");
        Desktop(Cfg, "over.desktop", "Name=Over", "Exec=over", "Hidden=true");
        // With no Name key, this entry is listed as "mine".
        Desktop(Cfg, "mine.desktop", "Exec=mine");
        // A user unit enabled by a link to its file elsewhere.
        var wants = Path.Combine(Cfg, "systemd", "user", "default.target.wants");
        Write(Path.Combine(_root, "lib", "linked.service"), "[Unit]\nDescription=Linked\n[Service]\nExecStart=/usr/bin/linked\n");
        Directory.CreateDirectory(wants);
        File.CreateSymbolicLink(Path.Combine(wants, "linked.service"), Path.Combine(_root, "lib", "linked.service"));

        var list = Mgr().List();
        StartupEntry One(string name) => Assert.Single(list, e => e.Name == name);

        var sys = One("Sys App");
        Assert.Equal((StartupLocation.XdgAutostartSystem, "sysapp --x %d", false, false),
            (sys.Location, sys.Command, sys.Sensitive, sys.Disabled));
        Assert.DoesNotContain(list, e => e.Name == "Not GNOME");
        One("GNOME Only");
        One("Here");
        var over = One("Over");
        // Over is listed once, at the system location, and disabled by the user's Hidden copy.
        Assert.Equal((StartupLocation.XdgAutostartSystem, true), (over.Location, over.Disabled));
        Assert.Equal(StartupLocation.XdgAutostart, One("mine").Location);
        var linked = One("Linked");
        // The linked unit is named by its Description, and its command is the ExecStart line.
        Assert.Equal((StartupLocation.SystemdUser, "/usr/bin/linked", false), (linked.Location, linked.Command, linked.Sensitive));
    }

    [Fact]
    public void UserUnitDisableMovesItsLinkAsideAndRestorePutsTheLinkBack()
    {
        var wants = Path.Combine(Cfg, "systemd", "user", "default.target.wants");
        var unitFile = Path.Combine(_root, "lib", "syncthing.service");
        Write(unitFile, "[Unit]\nDescription=Syncthing\n");
        Directory.CreateDirectory(wants);
        var link = Path.Combine(wants, "syncthing.service");
        File.CreateSymbolicLink(link, unitFile);
        // This unit is enabled from the system folder, not from the user's wants folder.
        Write(Path.Combine(Sysd, "default.target.wants", "distro.service"), "");
        var store = new QuarantineStore(Path.Combine(_root, "quar"));

        var list = Mgr().List();
        // Enabled only by the system: the user's session has nothing to take away.
        Assert.False(Mgr().Disable(list.Single(e => e.Name == "distro.service"), store));
        Assert.True(Mgr().Disable(list.Single(e => e.Name == "Syncthing"), store));
        // Disabling the user unit removes its wants link, so the unit is no longer listed.
        Assert.False(File.Exists(link));
        Assert.DoesNotContain(Mgr().List(), e => e.Name == "Syncthing");
        var record = Assert.Single(store.List());
        Assert.Equal(QuarantineKind.SystemdUserUnit, record.Kind);

        Assert.True(store.Restore(record.Id).Ok);
        // Restore puts the link back, pointing at the same unit file.
        Assert.Equal(unitFile, new FileInfo(link).LinkTarget);
        Assert.Contains(Mgr().List(), e => e.Name == "Syncthing");
    }

    /// <summary>
    /// Hidden goes right after the [Desktop Entry] header; a comment above the header stays, and
    /// keys in other groups are left alone.
    /// </summary>
    [Theory]
    [InlineData("# c\n[Desktop Entry]\nName=A\n", "# c\n[Desktop Entry]\nHidden=true\nName=A\n")]
    [InlineData("[Desktop Entry]\nName=A\n[Desktop Action x]\nHidden=false", "[Desktop Entry]\nHidden=true\nName=A\n[Desktop Action x]\nHidden=false")]
    public void SetDesktopKeyRewritesOrAddsTheKeyInTheEntryGroup(string text, string expected) =>
        Assert.Equal(expected, StartupManager.SetDesktopKey(text, "Hidden", "true"));

    [Fact]
    public void StartupBloatOnLinuxCountsOnlyTheUsersOwnEntries()
    {
        if (OperatingSystem.IsWindows()) return;
        Desktop(Etc, "sysapp.desktop", "Name=Sys App", "Exec=sysapp");
        Desktop(Etc, "ssh.desktop", "Name=SSH Key Agent", "Exec=/usr/bin/gnome-keyring-daemon --start");
        Desktop(Cfg, "mine.desktop", "Name=My App", "Exec=mine");
        Desktop(Cfg, "off.desktop", "Name=Off", "Exec=off", "Hidden=true");
        Write(Path.Combine(Sysd, "default.target.wants", "distro.service"), "");

        // The hidden entry is off and not counted; the protected ones are not counted either.
        Assert.Equal(Strings.StartupBloatFindingLinux(2, "My App, Sys App"), new StartupBloatCheck(Mgr()).Run().Finding);

        // Once the user's folder and Sys App are gone, only the uncounted keyring agent and distro
        // unit remain, so the finding reports none.
        Directory.Delete(Path.Combine(Cfg, "autostart"), recursive: true);
        File.Delete(Path.Combine(Etc, "autostart", "sysapp.desktop"));
        Assert.Equal(Strings.StartupBloatFindingNoneLinux, new StartupBloatCheck(Mgr()).Run().Finding);
    }
}
