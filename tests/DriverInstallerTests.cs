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

    private readonly string savedHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string home = Path.Combine(Path.GetTempPath(), "DriverInstallerTests-" + Guid.NewGuid().ToString("N"));
    private string Config => Path.Combine(home, "steamvr-config");
    private string Driver => Path.Combine(home, "jaldanex");
    private string PathsFile => Path.Combine(home, "openvr", "openvrpaths.vrpath");

    public DriverInstallerTests()
    {
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedHome);
        Directory.Delete(home, true);
    }

    [Fact]
    public void DriverPageInstallsInHybridOnThePortSetAndUninstalls()
    {
        SteamVR();
        FinishedDriver();
        bool restarted = false;
        var root = LoadRoot();
        var page = new DriverPage(root, new DriverInstaller(Driver, null), () => restarted = true);
        page.SetVisible(true);

        PanelInput.Click(root.Q<Button>("bridgeDriverMode"));
        PanelInput.Click(root.Q<VisualElement>("bridgeDropdownPopup").Children().ElementAt(1));
        PanelInput.Type(root.Q<TextField>("bridgeDriverPort"), "41234");
        PanelInput.Click(root.Q<Button>("bridgeDriverRegister"));

        Assert.Contains(Driver, ExternalDrivers());
        var section = Section();
        Assert.Equal("hybrid", section["mode"]);
        Assert.Equal(41234L, section["port"]);
        Assert.Equal(41234, DriverSettings.ReadPort());
        Assert.Equal(Strings.Get("Bridge.Driver.State.Installed"), root.Q<Label>("bridgeDriverState").text);
        Assert.True(restarted);

        PanelInput.Click(root.Q<Button>("bridgeDriverRemove"));
        Assert.DoesNotContain(Driver, ExternalDrivers());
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

        Assert.Equal(1024L, Section()["port"]);
        Assert.Equal("1024", root.Q<TextField>("bridgeDriverPort").value);
    }

    [Fact]
    public void AnOlderCopyRegisteredIsOtherAndNeedsAnUpdate()
    {
        string old = Path.Combine(home, "dollars");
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
        string build = Path.Combine(home, "build");
        Manifest(build, DriverSettings.DriverName);
        var installer = new DriverInstaller(Driver, build);

        installer.Register(Virtual, false, 90, HipAndFeet, DriverSettings.DefaultPort);

        Assert.Equal(Strings.Get("Bridge.Driver.Log.NotFound"), installer.LastError);
        Assert.False(Directory.Exists(Driver));
        Assert.False(Directory.Exists(Path.Combine(home, "openvr")));
    }

    [Fact]
    public void ABuildChangedAfterInstallNeedsAnUpdate()
    {
        SteamVR();
        string build = Path.Combine(home, "build");
        Manifest(build, DriverSettings.DriverName);
        var installer = new DriverInstaller(Driver, build);
        installer.Register(Virtual, false, 90, HipAndFeet, DriverSettings.DefaultPort);
        Assert.False(installer.Refresh().NeedsUpdate);

        File.AppendAllText(Path.Combine(build, "driver.vrdrivermanifest"), "\n");

        Assert.True(installer.Refresh().NeedsUpdate);
    }

    [Fact]
    public void PointsCountTheHeadOnlyInVirtualMode()
    {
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
        Assert.True(installer.LoadSettings(out var mode, out bool hands, out int fov, loaded, out int port));

        Assert.Equal((Virtual, true, 110, 41000), (mode, hands, fov, port));
        Assert.Equal(parts, loaded);
    }

    // The page as BridgeScreen.OnEnable finds it in the shipped layout.
    private static VisualElement LoadRoot()
    {
        var document = new GameObject("DriverInstallerTests").AddComponent<UIDocument>();
        document.visualTreeAsset = UxmlLoader.Load(Path.Combine(Application.dataPath, "UI", "Bridge.uxml"));
        return document.rootVisualElement.Q<VisualElement>("root");
    }

    private void SteamVR(params string[] drivers)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathsFile));
        Directory.CreateDirectory(Config);
        JsonTree.WriteFile(PathsFile, new Dictionary<string, object>
        {
            { "config", new List<object> { Config } },
            { "external_drivers", new List<object>(drivers) },
        });
    }

    // The driver's install stand-in when the repo has one, else a bare manifest.
    private void FinishedDriver()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string stub = Path.Combine(dir.FullName, "stubs", "driver", "jaldanex");
            if (!Directory.Exists(stub)) continue;
            foreach (string file in Directory.EnumerateFiles(stub, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Driver, Path.GetRelativePath(stub, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return;
        }
        Manifest(Driver, DriverSettings.DriverName);
    }

    private static void Manifest(string dir, string name)
    {
        Directory.CreateDirectory(dir);
        JsonTree.WriteFile(Path.Combine(dir, "driver.vrdrivermanifest"), new Dictionary<string, object> { { "name", name } });
    }

    private List<object> ExternalDrivers() => (List<object>)JsonTree.ReadFile(PathsFile)["external_drivers"];

    private Dictionary<string, object> Section() =>
        (Dictionary<string, object>)JsonTree.ReadFile(Path.Combine(Config, "steamvr.vrsettings"))["driver_jaldanex"];
}
