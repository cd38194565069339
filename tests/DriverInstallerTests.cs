/*
 * Tests run DriverInstaller and the DriverPage panel against a temporary SteamVR home, checking
 * what they write to openvrpaths.vrpath (external_drivers) and to the driver_jaldanex section of
 * steamvr.vrsettings. The page tests load the shipped Bridge.uxml through UxmlLoader and drive it
 * with PanelInput clicks and typing, then read the results back through JsonTree,
 * DriverSettings.ReadPort and the page's labels. Further tests cover port clamping, a registered
 * older copy, a missing SteamVR, update detection after the build changes, the Points count, and
 * reading settings back. Each test gets a fresh TempSteamVR, disposed through IDisposable when the
 * test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public sealed class DriverInstallerTests : IDisposable
{
    private const DriverInstaller.DriverMode Virtual = DriverInstaller.DriverMode.Virtual;
    private static readonly bool[] HipAndFeet = { true, true, false, false, false };

    private readonly TempSteamVR home = new TempSteamVR();
    /// <summary>
    /// The install target lies inside the temporary home, so tests can check whether the installer
    /// created it.
    /// </summary>
    private string Driver => Path.Combine(home.Home, "jaldanex");
    private string PathsFile => Path.Combine(home.Home, "openvr", "openvrpaths.vrpath");

    public void Dispose() => home.Dispose();

    [Fact]
    public void DriverPageInstallsInHybridOnThePortSetAndUninstalls()
    {
        SteamVR();
        FinishedDriver();
        bool restarted = false;
        var root = LoadRoot();
        // A null build path is passed; FinishedDriver has already put a manifest at the target.
        // The callback records that the page asked for a restart.
        var page = new DriverPage(root, new DriverInstaller(Driver, null), () => restarted = true);
        page.SetVisible(true);

        PanelInput.Click(root.Q<Button>("bridgeDriverMode"));
        // The second entry of the mode dropdown is the one that leads to "hybrid" being written.
        PanelInput.Click(root.Q<VisualElement>("bridgeDropdownPopup").Children().ElementAt(1));
        PanelInput.Type(root.Q<TextField>("bridgeDriverPort"), "41234");
        PanelInput.Click(root.Q<Button>("bridgeDriverRegister"));

        Assert.Contains(Driver, ExternalDrivers());
        var section = Section();
        Assert.Equal("hybrid", section["mode"]);
        // The port comes back as a long because JsonTree reads whole numbers as long.
        Assert.Equal(41234L, section["port"]);
        Assert.Equal(41234, DriverSettings.ReadPort());
        Assert.Equal(Strings.Get("Bridge.Driver.State.Installed"), root.Q<Label>("bridgeDriverState").text);
        Assert.True(restarted);

        PanelInput.Click(root.Q<Button>("bridgeDriverRemove"));
        Assert.DoesNotContain(Driver, ExternalDrivers());
        // After removal the driver path leaves external_drivers and the page's status reports no
        // registration.
        Assert.Equal(DriverInstaller.Registration.No, page.Status.registration);
    }

    [Fact]
    public void APortBelow1024IsClampedBeforeItIsWritten()
    {
        SteamVR();
        FinishedDriver();
        var root = LoadRoot();
        new DriverPage(root, new DriverInstaller(Driver, null), () => { }).SetVisible(true);

        PanelInput.Type(root.Q<TextField>("bridgeDriverPort"), "80");
        PanelInput.Click(root.Q<Button>("bridgeDriverRegister"));

        // Port 80 is raised to 1024 both in the written section and in the text field.
        Assert.Equal(1024L, Section()["port"]);
        Assert.Equal("1024", root.Q<TextField>("bridgeDriverPort").value);
    }

    [Fact]
    public void AnOlderCopyRegisteredIsOtherAndNeedsAnUpdate()
    {
        string old = Path.Combine(home.Home, "dollars");
        // The registered driver is an older copy under the old driver name, not the copy at the
        // target, so the status reads Other and an update is needed.
        Manifest(old, DriverSettings.OldDriverName);
        SteamVR(old);
        FinishedDriver();

        var status = new DriverInstaller(Driver, null).Refresh();

        Assert.Equal(DriverInstaller.Registration.Other, status.registration);
        Assert.True(status.NeedsUpdate);
    }

    [Fact]
    public void InstallWithoutSteamVRReportsNotFoundAndTouchesNothing()
    {
        string build = Path.Combine(home.Home, "build");
        Manifest(build, DriverSettings.DriverName);
        var installer = new DriverInstaller(Driver, build);

        // With no paths file written, Register stops with the NotFound message and creates neither
        // the target folder nor openvrpaths.vrpath.
        installer.Register(Virtual, false, 90, HipAndFeet, DriverSettings.DefaultPort);

        Assert.Equal(Strings.Get("Bridge.Driver.Log.NotFound"), installer.LastError);
        Assert.False(Directory.Exists(Driver));
        Assert.False(File.Exists(PathsFile));
    }

    [Fact]
    public void ABuildChangedAfterInstallNeedsAnUpdate()
    {
        SteamVR();
        string build = Path.Combine(home.Home, "build");
        Manifest(build, DriverSettings.DriverName);
        var installer = new DriverInstaller(Driver, build);
        installer.Register(Virtual, false, 90, HipAndFeet, DriverSettings.DefaultPort);
        Assert.False(installer.Refresh().NeedsUpdate);

        // Appending only a newline to the build's manifest makes Refresh report an update, so any
        // change to that file's bytes counts.
        File.AppendAllText(Path.Combine(build, "driver.vrdrivermanifest"), "\n");

        Assert.True(installer.Refresh().NeedsUpdate);
    }

    [Fact]
    public void PointsCountTheHeadOnlyInVirtualMode()
    {
        // Expected counts for the same five flags: 4 in virtual mode without hands, 5 in hybrid
        // mode with hands.
        Assert.Equal(4, DriverInstaller.Points(HipAndFeet, Virtual, false));
        Assert.Equal(5, DriverInstaller.Points(HipAndFeet, DriverInstaller.DriverMode.Hybrid, true));
    }

    [Fact]
    public void LoadSettingsReadsBackWhatRegisterWrote()
    {
        SteamVR();
        FinishedDriver();
        var installer = new DriverInstaller(Driver, null);
        var parts = new[] { false, true, true, false, true };
        installer.Register(Virtual, true, 110, parts, 41000);

        var loaded = new bool[parts.Length];
        // The settings written by Register, including the five part flags, are read back unchanged
        // into the given array.
        Assert.True(installer.LoadSettings(out var mode, out bool hands, out int fov, loaded, out int port));

        Assert.Equal((Virtual, true, 110, 41000), (mode, hands, fov, port));
        Assert.Equal(parts, loaded);
    }

    // The page as BridgeScreen.OnEnable finds it in the shipped layout.
    private static VisualElement LoadRoot()
    {
        // A UIDocument on a new GameObject loads Bridge.uxml from Application.dataPath/UI, and the
        // page's element named "root" is returned.
        var document = new GameObject("DriverInstallerTests").AddComponent<UIDocument>();
        document.visualTreeAsset = UxmlLoader.Load(Path.Combine(Application.dataPath, "UI", "Bridge.uxml"));
        return document.rootVisualElement.Q<VisualElement>("root");
    }

    /// <summary>
    /// The given folders are written as external drivers of the temporary SteamVR home.
    /// </summary>
    private void SteamVR(params string[] drivers) => home.Paths(null, drivers);

    private void FinishedDriver() => Manifest(Driver, DriverSettings.DriverName);

    private static void Manifest(string dir, string name)
    {
        Directory.CreateDirectory(dir);
        JsonTree.WriteFile(Path.Combine(dir, "driver.vrdrivermanifest"), new Dictionary<string, object> { { "name", name } });
    }

    /// <summary>
    /// Reads the registered driver folders back from openvrpaths.vrpath; the cast fails if the key
    /// is missing.
    /// </summary>
    private List<object> ExternalDrivers() => (List<object>)JsonTree.ReadFile(PathsFile)["external_drivers"];

    private Dictionary<string, object> Section() =>
        (Dictionary<string, object>)JsonTree.ReadFile(Path.Combine(home.Config, "steamvr.vrsettings"))["driver_jaldanex"];
}
