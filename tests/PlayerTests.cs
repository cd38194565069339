/*
 * Runs a Player through its frame loop against a local socket that takes the driver's place, and
 * checks the datagrams that reach it. Each test points the temporary steamvr.vrsettings at that
 * socket's port, drives the player with Execute and Frame, and reads packets through Until. Both
 * tests quit the player loop in finally so that a failed assertion never leaves it running.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class PlayerTests
{
    [Fact]
    public void MouseModeAndConfirmCalibrationThroughTheFrameLoop()
    {
        using var home = new TempSteamVR();
        using var driver = BridgeLinkTests.Driver();
        home.Paths(null);
        home.Write("config/steamvr.vrsettings", "{ \"driver_jaldanex\": { \"port\": " + ((IPEndPoint)driver.LocalEndPoint).Port + " } }");
        var player = new Player(TextWriter.Null);
        // The confirm button's fill child, found by its steamvr-lock-fill class; its resolved
        // display shows whether the countdown is running.
        var fill = player.Root.Q<VisualElement>("steamvrConfirmBtn").Q<VisualElement>(null, "steamvr-lock-fill");
        try
        {
            player.Execute("click steamvrConfirmBtn");
            double confirmed = BridgeClock.Now;
            player.Execute("click steamvrMouseBtn");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // The frames right after the lock drop the mouse's jump, so the look waits for them.
            Until(player, driver, 0.2, packet => false);
            player.Execute("mouse 300 0");
            // Float reads offset 32, which is 20 bytes into device 0's 44-byte block. A 300 px
            // mouse move must push that value below -0.1 while device 0's flags equal PoseBit.
            Assert.True(Until(player, driver, 1, packet => Flags(packet, 0) == BridgeCore.PoseBit && Float(packet, 12 + 20) < -0.1f));

            player.Execute("key q");
            Assert.True(Until(player, driver, 2, packet => (Flags(packet, 2) & BridgeCore.ButtonMenu) != 0));
            player.Execute("key escape");
            player.Frame();
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            // The cursor is released after escape, but the fill still shows, so the confirm
            // countdown keeps running outside mouse mode.
            Assert.Equal(DisplayStyle.Flex, fill.resolvedStyle.display);

            // The deadline falls 11 seconds after the confirm click, so the time spent on the
            // steps above counts against it. Both device 1 and device 2 must report the trigger
            // bit.
            Assert.True(Until(player, driver, confirmed + 11 - BridgeClock.Now, packet =>
                (Flags(packet, 1) & BridgeCore.ButtonTrigger) != 0 && (Flags(packet, 2) & BridgeCore.ButtonTrigger) != 0));
            // The style sheet hides the fill of a button that is not counting.
            player.Frame();
            Assert.Equal(DisplayStyle.None, fill.resolvedStyle.display);
        }
        finally
        {
            PlayerLoop.Quit();
        }
    }

    [Fact]
    public void F7RecordsTheReceivedTrackerPacketsInACsv()
    {
        using var home = new TempSteamVR();
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // With the config home pointed at the temporary folder, the recording lands under
        // Home/unity3d/Bridge; finally restores the saved value.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home.Home);
        using var driver = BridgeLinkTests.Driver();
        home.Paths(null);
        home.Write("config/steamvr.vrsettings", "{ \"driver_jaldanex\": { \"port\": " + ((IPEndPoint)driver.LocalEndPoint).Port + " } }");
        var player = new Player(TextWriter.Null);
        try
        {
            player.Execute("key f7");
            player.Frame();
            EndPoint bridge = new IPEndPoint(IPAddress.Any, 0);
            // The first datagram from the bridge fills in its endpoint, so the tracker packet can
            // be sent back to that address.
            driver.ReceiveFrom(new byte[1024], ref bridge);
            driver.SendTo(BridgeLinkTests.TrackerPacket(DriverProtocol.Version, new Vector3(0f, 1.7f, 0f)), bridge);
            // Runs frames for 0.3 s and discards the packets, so the bridge receives and logs the
            // tracker packet before the second F7 stops recording.
            Until(player, driver, 0.3, packet => false);
            player.Execute("key f7");
            player.Frame();

            // Single fails unless exactly one CSV file was written.
            var rows = File.ReadAllLines(Directory.GetFiles(Path.Combine(home.Home, "unity3d", "Bridge"), "*.csv").Single());
            Assert.StartsWith("type,time,qpc,seq,flags,", rows[0]);
            // By the header, column 3 is seq; at least one recv row must carry seq 1.
            Assert.Contains(rows, row => row.Split(',')[0] == "recv" && row.Split(',')[3] == "1");
        }
        finally
        {
            PlayerLoop.Quit();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }
    }

    /// <summary>
    /// Device n's flag word starts at 12 + n * 44, so devices 0, 1 and 2 sit at 12, 56 and 100.
    /// </summary>
    static uint Flags(byte[] packet, int device) { return BitConverter.ToUInt32(packet, 12 + device * 44); }

    static float Float(byte[] packet, int offset) { return BitConverter.ToSingle(packet, offset); }

    /// <summary>Runs frames until a bridge packet meets the condition, or the seconds run out.</summary>
    static bool Until(Player player, Socket driver, double seconds, Func<byte[], bool> done)
    {
        var packet = new byte[1024];
        var until = BridgeClock.Now + seconds;
        while (BridgeClock.Now < until)
        {
            player.Frame();
            // Drains every queued datagram after each frame. If the condition is always false, the
            // loop just runs frames until the time is up.
            while (driver.Available > 0)
            {
                driver.Receive(packet);
                if (done(packet)) return true;
            }
            // 1000 / 60 is integer division, so each pass sleeps 16 ms, about one frame at 60 Hz.
            System.Threading.Thread.Sleep(1000 / 60);
        }
        // Reached only when no packet met the condition before the deadline.
        return false;
    }
}
