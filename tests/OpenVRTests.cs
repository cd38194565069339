/*
 * Tests OpenVRDeviceSource and DevicePreview against a runtime described by runtime/devices.json
 * in a temporary SteamVR home. The source must list connected devices in file order, mark the ones
 * whose tracking system is jaldanex as ours, and convert OpenVR's right-handed poses to Unity
 * space by mirroring Z. It must also derive the floor from rawToStanding, pick up edits through
 * PollEvents, report a disconnect once when the file goes, and fail TryInit cleanly until the file
 * appears. The preview test shows that ghost objects follow the merged driver settings and
 * disappear once the alignment section turns valid.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valve.VR;
using Xunit;

public class OpenVRTests
{
    // The headset turned +90° about Y (OpenVR's right-handed space), a left controller, our tracker
    // and a tracker that is not connected.
    const string Rig = @"// test rig
{""rawToStanding"": [0, -1.1, 0], ""devices"": [
 {""class"": ""HMD"", ""serial"": ""H1"", ""trackingSystem"": ""lighthouse"", ""position"": [0.1, 1.7, -0.4], ""rotation"": [0, 0.70710678, 0, 0.70710678]},
 {""class"": ""Controller"", ""serial"": ""C1"", ""trackingSystem"": ""lighthouse"", ""role"": ""LeftHand"", ""position"": [-0.2, 1, -0.3]},
 {""class"": ""GenericTracker"", ""serial"": ""T1"", ""trackingSystem"": ""jaldanex"", ""position"": [0, 1, 0.05]},
 {""class"": ""GenericTracker"", ""serial"": ""T2"", ""trackingSystem"": ""lighthouse"", ""connected"": false}
]}";

    [Fact]
    public void SourcePollsDevicesInUnitySpaceReportsFloorAndDropsOnQuit()
    {
        using (var vr = new TempSteamVR())
        {
            vr.Paths(null);
            vr.Write("runtime/devices.json", Rig);
            var source = new OpenVRDeviceSource();
            var disconnected = 0;
            source.Disconnected += () => disconnected++;
            try
            {
                Assert.True(source.TryInit());
                var poses = new List<DevicePose>();
                source.Poll(poses);
                // T2, marked not connected, is left out; the other devices keep their order in the
                // file.
                Assert.Equal(new[] { "H1", "C1", "T1" }, poses.Select(p => p.serial));
                Assert.Equal(new[] { DeviceKind.HMD, DeviceKind.Controller, DeviceKind.Tracker }, poses.Select(p => p.kind));
                Assert.Equal(new[] { false, false, true }, poses.Select(p => p.ours));
                Assert.Equal(ETrackedControllerRole.LeftHand, poses[1].role);
                // Z is negated into Unity space: the headset's -0.4 comes back as 0.4.
                Assert.True((poses[0].position - new Vector3(0.1f, 1.7f, 0.4f)).magnitude < 1e-4f);
                // Looking down -X stays -X once Z is mirrored: a -90° yaw in Unity.
                Assert.True(Quaternion.Angle(Quaternion.Euler(0f, -90f, 0f), poses[0].rotation) < 0.1f);

                Assert.True(source.TryGetFloorRawY(out var floor));
                // Floor height and headset offset both come back as 1.1, the opposite of the -1.1
                // in rawToStanding.
                Assert.Equal(1.1f, floor, 4);
                Assert.True(source.TryGetHmdRawMinusStanding(out var dy));
                Assert.Equal(1.1f, dy, 4);

                // An edited device is announced, so its cached serial is read again.
                vr.Write("runtime/devices.json", Rig.Replace("\"T1\"", "\"T9\""));
                source.PollEvents();
                source.Poll(poses);
                Assert.Equal("T9", poses[2].serial);

                File.Delete(Path.Combine(vr.Home, "runtime", "devices.json"));
                // Once devices.json is gone, the next PollEvents marks the source disconnected and
                // raises Disconnected exactly once.
                source.PollEvents();
                Assert.False(source.Connected);
                Assert.Equal(1, disconnected);
            }
            finally
            {
                source.Shutdown();
            }
        }
    }

    [Fact]
    public void TryInitFailsCleanlyWithoutRuntimeAndRetries()
    {
        using (var vr = new TempSteamVR())
        {
            vr.Paths(null);
            Directory.CreateDirectory(Path.Combine(vr.Home, "runtime"));
            var source = new OpenVRDeviceSource();
            try
            {
                Assert.False(source.TryInit());
                // With a runtime folder but no devices.json, TryInit fails with
                // Init_NoServerForBackgroundApp and leaves OpenVR.Settings null.
                Assert.Equal(EVRInitError.Init_NoServerForBackgroundApp, source.LastInitError);
                Assert.False(source.Connected);
                Assert.Null(OpenVR.Settings);
                var poses = new List<DevicePose> { default(DevicePose) };
                // Poll on a source that is not connected clears the list, so the placeholder entry
                // is removed.
                source.Poll(poses);
                Assert.Empty(poses);

                // The runtime coming up later is found by the next retry.
                vr.Write("runtime/devices.json", Rig);
                Assert.True(source.TryInit());
                Assert.Equal(EVRInitError.None, source.LastInitError);
            }
            finally
            {
                source.Shutdown();
            }
        }
    }

    [Fact]
    public void PreviewGhostsShowInHybridModeUntilAligned()
    {
        using (var vr = new TempSteamVR())
        {
            vr.Paths(null, Path.Combine(vr.Home, "driver"));
            vr.Write("runtime/devices.json", "{\"devices\": []}");
            // The driver's defaults give hands and hip; the user's file overrides the mode.
            vr.Write("driver/resources/settings/default.vrsettings", "// defaults\n{\"driver_jaldanex\": {\"mode\": \"virtual\", \"hands\": false, \"hip\": true}}");
            vr.Write("config/steamvr.vrsettings", "{\"driver_jaldanex\": {\"mode\": \"hybrid\"}, \"jaldanex_alignment\": {\"valid\": false}}");
            var source = new OpenVRDeviceSource();
            Assert.True(source.TryInit());
            var core = new BridgeCore();
            var tracker = new BridgeDevice[DriverProtocol.TrackerCount];
            // Every tracker slot gets a pose at (0, 1, 0), and one step hands them to the core
            // before the preview opens.
            for (var i = 0; i < tracker.Length; i++)
            {
                tracker[i] = new BridgeDevice { flags = BridgeCore.PoseBit, position = new Vector3(0f, 1f, 0f), rotation = Quaternion.identity };
            }
            core.Step(BridgeClock.Now, tracker, new BridgeDevice[DriverProtocol.TrackerCount]);
            try
            {
                var preview = new GameObject("Preview").AddComponent<DevicePreview>();
                preview.Bind(new VisualElement(), new Label(), new Button(), core, source);
                preview.Open = true;
                PlayerLoop.RunFrame();
                // With alignment not valid in hybrid mode, only Mono0 and Mono5 are active,
                // matching the parts the merged settings enable.
                Assert.Equal("Mono0 Mono5", ShownGhosts());

                // The settings are read again by the next frame: once the alignment is valid, no
                // ghost stays active.
                vr.Write("config/steamvr.vrsettings", "{\"driver_jaldanex\": {\"mode\": \"hybrid\"}, \"jaldanex_alignment\": {\"valid\": true}}");
                PlayerLoop.RunFrame();
                Assert.Equal("", ShownGhosts());
            }
            finally
            {
                // PlayerLoop.Quit and Shutdown run even when an assertion fails, so no runtime or
                // scene state leaks into other tests.
                PlayerLoop.Quit();
                source.Shutdown();
            }
        }
    }

    static string ShownGhosts()
    {
        // Names of the active scene objects starting with "Mono", joined by spaces in scene order,
        // give "" when none is shown.
        return string.Join(" ", PlayerLoop.SceneObjects.Where(g => g.name.StartsWith("Mono") && g.activeSelf).Select(g => g.name));
    }
}
