/*
 * Integration tests run BridgeLink over loopback UDP against a socket that plays the driver,
 * checking the packets the bridge sends and how it treats the tracker packets it receives. Packet
 * fields are read and written at fixed byte offsets with BitConverter, in the machine's byte
 * order. Further tests check that DriverSettings.ReadPort takes the port from the user's SteamVR
 * settings over the driver's defaults over the built-in default, and that JsonTree round-trips
 * values, skips // comments and rejects a trailing comma. TempSteamVR gives each of these tests
 * its own temporary SteamVR home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

public class BridgeLinkTests
{
    /// <summary>A UDP socket on loopback playing the driver.</summary>
    internal static Socket Driver()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the system pick a free port, which the test then reads from LocalEndPoint.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // With a 2000 ms timeout a missing packet makes ReceiveFrom throw a SocketException
        // instead of hanging the test.
        socket.ReceiveTimeout = 2000;
        return socket;
    }

    internal static byte[] TrackerPacket(uint version, Vector3 head)
    {
        // The packet starts with "DMVR", then the version at 4, a uint 1 at 8, the flags at 12,
        // the head position x, y, z at 16, 20 and 24, and a float 1 at 40; every byte not written
        // stays zero.
        var packet = new byte[DriverProtocol.TrackerPacketSize];
        "DMVR"u8.CopyTo(packet);
        BitConverter.TryWriteBytes(new Span<byte>(packet, 4, 4), version);
        BitConverter.TryWriteBytes(new Span<byte>(packet, 8, 4), 1u);
        BitConverter.TryWriteBytes(new Span<byte>(packet, 12, 4), BridgeCore.PoseBit);
        BitConverter.TryWriteBytes(new Span<byte>(packet, 16, 4), head.x);
        BitConverter.TryWriteBytes(new Span<byte>(packet, 20, 4), head.y);
        BitConverter.TryWriteBytes(new Span<byte>(packet, 24, 4), head.z);
        BitConverter.TryWriteBytes(new Span<byte>(packet, 40, 4), 1f);
        return packet;
    }

    [Fact]
    public void TrackerPacketsInBridgePacketsOutWithFloorAndAlign()
    {
        var core = new BridgeCore();
        // The align countdown ends at once when the core is stepped past it.
        core.ToggleAlign();
        core.Step(BridgeClock.Now + BridgeCore.AlignSeconds, null, new BridgeDevice[DriverProtocol.TrackerCount]);
        core.SetUIAssist(true);
        using var driver = Driver();
        using var link = new BridgeLink(core, ((IPEndPoint)driver.LocalEndPoint).Port);
        link.SetFloor(true, 1.25f);

        var buffer = new byte[1024];
        EndPoint bridge = new IPEndPoint(IPAddress.Any, 0);
        // The bridge sends first: its packet is 508 bytes, with a uint 1 at both 8 and 504.
        int length = driver.ReceiveFrom(buffer, ref bridge);
        Assert.Equal(508, length);
        Assert.Equal(1u, BitConverter.ToUInt32(buffer, 8));
        Assert.Equal(1u, BitConverter.ToUInt32(buffer, 504));
        // The floor may miss the very first packet; the keep-alive carries it within 0.1 s.
        Assert.True(Wait(() =>
        {
            driver.ReceiveFrom(buffer, ref bridge);
            return BitConverter.ToUInt32(buffer, 496) == 1u && BitConverter.ToSingle(buffer, 500) == 1.25f;
        }));

        // Another version is reported as the mono's but not taken as tracking.
        driver.SendTo(TrackerPacket(6, new Vector3(0f, 1.7f, 0f)), bridge);
        Assert.True(Wait(() => { link.LastMono(out uint v, out double _); return v == 6; }));
        Assert.True(double.IsPositiveInfinity(core.TrackerAge));

        // With assist on, the head pose comes back with the pose bit.
        driver.SendTo(TrackerPacket(DriverProtocol.Version, new Vector3(0f, 1.7f, 0f)), bridge);
        Assert.True(Wait(() =>
        {
            driver.ReceiveFrom(buffer, ref bridge);
            // Offset 20 holds the head's y in the outgoing packet as in the incoming one: 16 is x,
            // 20 is y.
            return BitConverter.ToUInt32(buffer, 12) == BridgeCore.PoseBit && BitConverter.ToSingle(buffer, 20) == 1.7f;
        }));
        Assert.True(core.TrackerAge < 0.5);
    }

    /// <summary>
    /// done() is polled every 5 ms for up to 2 s of BridgeClock time; the callers' done() blocks in
    /// ReceiveFrom, so a silent bridge ends in the socket's timeout exception rather than a false
    /// result.
    /// </summary>
    static bool Wait(Func<bool> done)
    {
        var until = BridgeClock.Now + 2;
        while (BridgeClock.Now < until)
        {
            if (done()) return true;
            System.Threading.Thread.Sleep(5);
        }
        return false;
    }

    [Fact]
    public void ReadPortTakesTheUserSettingsOverTheDriverDefaults()
    {
        using var home = new TempSteamVR();
        // With no settings files in the temporary home, ReadPort falls back to DefaultPort.
        Assert.Equal(DriverSettings.DefaultPort, DriverSettings.ReadPort());

        var driverFolder = Path.Combine(home.Home, "driver");
        home.Write("driver/driver.vrdrivermanifest", "{ \"name\": \"jaldanex\" }");
        home.Write("driver/resources/settings/default.vrsettings", "// defaults\n{ \"driver_jaldanex\": { \"port\": 40500 } }");
        // Registering the folder as an external driver makes its default.vrsettings, with its //
        // comment line, supply the port 40500.
        home.Paths(null, driverFolder);
        Assert.Equal(40500, DriverSettings.ReadPort());

        // The user's steamvr.vrsettings section overrides the driver's default: 40600 wins over
        // 40500.
        home.Write("config/steamvr.vrsettings", "{ \"driver_jaldanex\": { \"mode\": \"virtual\", \"port\": 40600 } }");
        Assert.Equal(40600, DriverSettings.ReadPort());
    }

    [Fact]
    public void JsonTreeKeepsLongsWholeSkipsCommentsAndRejectsATrailingComma()
    {
        // 1234567890123456789 is above 2^53 = 9007199254740992, so read as a double it would lose
        // digits; JsonTree keeps whole numbers as long and numbers with a fraction, like 1.5, as
        // double.
        var tree = (Dictionary<string, object>)JsonTree.Parse("{ \"id\": 1234567890123456789, \"f\": 1.5, \"list\": [true, null, \"a\\\"b\"] }");
        var file = Path.GetTempFileName();
        JsonTree.WriteFile(file, tree);
        var again = JsonTree.ReadFile(file);
        File.Delete(file);
        Assert.Equal(1234567890123456789L, again["id"]);
        Assert.Equal(1.5, again["f"]);
        Assert.Equal(new List<object> { true, null, "a\"b" }, again["list"]);
        // SteamVR's settings files carry // comments, on a line of their own or after a value.
        var commented = (Dictionary<string, object>)JsonTree.Parse("// settings\n{ \"a\": \"http://x\", // first\n \"b\": [2 // two\n] }");
        // The // inside a string value is kept, while the comments after a value and on a line of
        // their own are skipped; the whole number 2 comes back as 2L.
        Assert.Equal("http://x", commented["a"]);
        Assert.Equal(new List<object> { 2L }, commented["b"]);
        Assert.Throws<FormatException>(() => JsonTree.Parse("{ \"a\": 1, }"));
    }
}
