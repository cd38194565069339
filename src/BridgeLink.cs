using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// UDP speaker to the bridge DLL. Sends the merged pose stream whenever it changes or fresh tracker data
/// arrives, and at least every KeepAliveSeconds, so the DLL can tell the source is still there.
/// </summary>
public sealed class BridgeLink : IDisposable
{
    const int TickMilliseconds = 10;
    const double KeepAliveSeconds = 0.1;

    // On Windows a UDP socket with no listener reports ICMP port-unreachable back to the next receive,
    // which then fails. The first send after the DLL starts (or restarts) is exactly that window, so
    // without this the keep-alive would die with the first exception. -1744830452 is SIO_UDP_CONNRESET.
    const int SioUdpConnReset = -1744830452;

    readonly BridgeCore core;
    readonly Socket socket;
    readonly IPEndPoint driver;
    readonly Thread thread;
    volatile bool running = true;

    readonly object monoGate = new object();
    uint monoVersion;
    double monoSeenAt = double.NegativeInfinity;
    readonly object floorGate = new object();
    bool floorValid;
    float floorY;

    public int DriverPort { get { return driver.Port; } }

    public void SetFloor(bool valid, float y)
    {
        lock (floorGate) { floorValid = valid; floorY = y; }
    }

    /// <summary>The version from the last "DMVR" packet and when it arrived.</summary>
    public void LastMono(out uint version, out double seenAt)
    {
        lock (monoGate) { version = monoVersion; seenAt = monoSeenAt; }
    }

    public BridgeLink(BridgeCore core, int driverPort)
    {
        this.core = core;
        driver = new IPEndPoint(IPAddress.Loopback, driverPort);
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // The four zero bytes are the off value for that reporting. Other systems have no such
        // reporting, and no such control code.
        if (OperatingSystem.IsWindows()) socket.IOControl(SioUdpConnReset, new byte[4], null);
        // Binds an ephemeral loopback port so the DLL's replies return to this same socket.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        thread = new Thread(Loop) { IsBackground = true, Name = "BridgeLink" };
        thread.Start();
    }

    public void Dispose()
    {
        // The loop sees running go false within one 10 ms poll. Join therefore waits that long at
        // most, and the socket closes only after the loop has stopped using it.
        if (!running) return;
        running = false;
        thread.Join();
        socket.Close();
    }

    void Loop()
    {
        var receive = new byte[4096];
        var send = new byte[DriverProtocol.BridgePacketSize];
        var tracker = new BridgeDevice[DriverProtocol.TrackerCount];
        var output = new BridgeDevice[DriverProtocol.TrackerCount];
        uint sequence = 0;
        uint sentAlign = 0;
        double lastSend = double.NegativeInfinity;

        while (running)
        {
            var trackerFresh = false;
            try
            {
                // Poll takes microseconds. The 10 ms wait doubles as the tick when nothing
                // arrives.
                if (socket.Poll(TickMilliseconds * 1000, SelectMode.SelectRead))
                {
                    int length;
                    // Drains every queued datagram so a backlog never delays the loop. A later
                    // tracker packet overwrites an earlier one.
                    do
                    {
                        length = socket.Receive(receive);
                        // Layout is a four-byte tag, then the version at offset 4 in the machine's
                        // byte order.
                        if (length >= 8 &&
                            receive[0] == (byte)'D' && receive[1] == (byte)'M' &&
                            receive[2] == (byte)'V' && receive[3] == (byte)'R')
                        {
                            lock (monoGate)
                            {
                                monoVersion = BitConverter.ToUInt32(receive, 4);
                                monoSeenAt = BridgeClock.Now;
                            }
                        }
                        if (BridgePacket.ReadTracker(receive, length, tracker))
                        {
                            trackerFresh = true;
                            LatencyTrace.Received(BitConverter.ToUInt32(receive, 8), tracker);
                        }
                    } while (socket.Available > 0);
                }
            }
            // A tracker packet read before the error is still whole, so it goes on to the core.
            catch (SocketException) { }

            var now = BridgeClock.Now;
            var changed = core.Step(now, trackerFresh ? tracker : null, output);
            var align = core.AlignRequest;
            // Sends on fresh data, a changed output or a new align request. Otherwise it sends
            // once at least 0.1 s has passed.
            if (!trackerFresh && !changed && align == sentAlign && now - lastSend < KeepAliveSeconds) continue;

            // Pre-incremented, so the first packet carries sequence 1.
            BridgePacket.WriteBridge(send, ++sequence, output);
            lock (floorGate) BridgePacket.WriteFloor(send, floorValid, floorY);
            BridgePacket.WriteAlign(send, align);
            sentAlign = align;
            try { socket.SendTo(send, driver); }
            catch (SocketException) { /* DLL not loaded yet; the next tick tries again */ }
            lastSend = now;
        }
    }
}
