using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

public class PlayerTests
{
    [Fact]
    public void MouseModeAndConfirmCalibrationThroughTheFrameLoop()
    {
        using var home = new TempSteamVR();
        using var driver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        driver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        home.Paths(null);
        home.Write("config/steamvr.vrsettings", "{ \"driver_jaldanex\": { \"port\": " + ((IPEndPoint)driver.LocalEndPoint).Port + " } }");
        var player = new Player(TextWriter.Null);
        try
        {
            player.Execute("click steamvrConfirmBtn");
            double confirmed = BridgeClock.Now;
            player.Execute("click steamvrMouseBtn");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // The frames right after the lock drop the mouse's jump, so the look waits for them.
            Until(player, driver, 0.2, packet => false);
            player.Execute("mouse 300 0");
            Assert.True(Until(player, driver, 1, packet => Flags(packet, 0) == BridgeCore.PoseBit && Float(packet, 12 + 20) < -0.1f));

            player.Execute("key q");
            Assert.True(Until(player, driver, 2, packet => (Flags(packet, 2) & BridgeCore.ButtonMenu) != 0));
            player.Execute("key escape");
            player.Frame();
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);

            Assert.True(Until(player, driver, confirmed + 11 - BridgeClock.Now, packet =>
                (Flags(packet, 1) & BridgeCore.ButtonTrigger) != 0 && (Flags(packet, 2) & BridgeCore.ButtonTrigger) != 0));
        }
        finally
        {
            PlayerLoop.Quit();
        }
    }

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
            while (driver.Available > 0)
            {
                driver.Receive(packet);
                if (done(packet)) return true;
            }
            System.Threading.Thread.Sleep(1000 / 60);
        }
        return false;
    }
}
