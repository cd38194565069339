using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// A raw loopback socket plays VRChat (or the mocap app for the probe).
public class OscTests
{
    static readonly IPEndPoint VRChatIn = new IPEndPoint(IPAddress.Loopback, VRChatCameraOsc.InPort);
    static readonly IPEndPoint VRChatOut = new IPEndPoint(IPAddress.Loopback, VRChatCameraOsc.OutPort);
    // "/usercamera/Flying" padded to 20 bytes, then ",F" padded to 4.
    const string FlyingFalse = "/usercamera/Flying\0\0,F\0\0";

    static Socket Udp() => new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    // A bundle with a zero timetag and one element whose stated size may differ from its real one.
    static byte[] Bundle(string element, int statedSize)
    {
        var b = new byte[20 + element.Length];
        Ascii("#bundle").CopyTo(b, 0);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), statedSize);
        Ascii(element).CopyTo(b, 20);
        return b;
    }

    static byte[] ThreeFloats(string address, float x, float y, float z)
    {
        var head = Ascii(address + new string('\0', 4 - address.Length % 4) + ",fff\0\0\0\0");
        var b = new byte[head.Length + 12];
        head.CopyTo(b, 0);
        BinaryPrimitives.WriteSingleBigEndian(b.AsSpan(head.Length), x);
        BinaryPrimitives.WriteSingleBigEndian(b.AsSpan(head.Length + 4), y);
        BinaryPrimitives.WriteSingleBigEndian(b.AsSpan(head.Length + 8), z);
        return b;
    }

    static bool WaitFor(Func<bool> done, int milliseconds = 2000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > milliseconds) return false;
            Thread.Sleep(5);
        }
        return true;
    }

    [Fact]
    public void SetFlyingSendsPaddedMessageToInputPort()
    {
        using var vrchat = Udp();
        vrchat.Bind(VRChatIn);
        vrchat.ReceiveTimeout = 2000;
        using var osc = new VRChatCameraOsc();
        osc.SetFlying(true);
        var buffer = new byte[256];
        int n = vrchat.Receive(buffer);
        Assert.Equal(Ascii("/usercamera/Flying\0\0,T\0\0"), buffer.AsSpan(0, n).ToArray());
    }

    [Fact]
    public void ReceivedStateSetsFlying()
    {
        using var osc = new VRChatCameraOsc();
        using var vrchat = Udp();
        vrchat.SendTo(Ascii("/usercamera/Flying\0\0,T\0\0"), VRChatOut);
        Assert.True(WaitFor(() => osc.Flying == true));
        vrchat.SendTo(Ascii("/usercamera/Flying\0\0,i\0\0\0\0\0\0"), VRChatOut);
        Assert.True(WaitFor(() => osc.Flying == false));
        vrchat.SendTo(Ascii("/usercamera/Flying\0\0,T\0\0"), VRChatOut);
        Assert.True(WaitFor(() => osc.Flying == true));
        vrchat.SendTo(Bundle(FlyingFalse, FlyingFalse.Length), VRChatOut);
        Assert.True(WaitFor(() => osc.Flying == false));
    }

    [Fact]
    public void MalformedPacketLeavesFlying()
    {
        using var osc = new VRChatCameraOsc();
        using var vrchat = Udp();
        // The longer bundle first leaves non-zero bytes in the receive buffer just past the short
        // ",i" packet, so a missing length check reads a "flying" argument there.
        vrchat.SendTo(Bundle(FlyingFalse, FlyingFalse.Length), VRChatOut);
        Assert.True(WaitFor(() => osc.Flying == false));
        vrchat.SendTo(Ascii("/usercamera/Flying\0\0,i\0\0"), VRChatOut);
        vrchat.SendTo(Bundle("/usercamera/Flying\0\0,T\0\0", 100), VRChatOut);
        // Nothing shows that a dropped packet was handled, so this waits a bounded while.
        Assert.False(WaitFor(() => osc.Flying != false, 300));
        // The receiver survived them.
        vrchat.SendTo(Ascii("/usercamera/Flying\0\0,T\0\0"), VRChatOut);
        Assert.True(WaitFor(() => osc.Flying == true));
    }

    [Fact]
    public void ProbeSnapshotHoldsPositionAndRotation()
    {
        var probe = new OscTrackerProbe();
        probe.Start();
        try
        {
            using var app = Udp();
            var to = new IPEndPoint(IPAddress.Loopback, OscTrackerProbe.Port);
            // Rotation first: a name shows once its position is in, so then both are there.
            app.SendTo(ThreeFloats("/tracking/trackers/hip/rotation", 0f, 90f, 0f), to);
            app.SendTo(ThreeFloats("/tracking/trackers/hip/position", 1f, 2f, 3f), to);
            var poses = new Dictionary<string, Pose>();
            Assert.True(WaitFor(() => { probe.Snapshot(poses); return poses.ContainsKey("hip"); }));
            var pose = poses["hip"];
            Assert.Equal(new[] { 1f, 2f, 3f }, new[] { pose.position.x, pose.position.y, pose.position.z });
            // 90 degrees about Y.
            Assert.Equal(0f, pose.rotation.x, 3);
            Assert.Equal(0.7071f, pose.rotation.y, 3);
            Assert.Equal(0f, pose.rotation.z, 3);
            Assert.Equal(0.7071f, pose.rotation.w, 3);
        }
        finally
        {
            probe.Stop();
        }
    }
}
