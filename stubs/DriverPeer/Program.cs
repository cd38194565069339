// Stand-in for the SteamVR driver's end of the bridge link (tracker packets out, bridge packets in).
//
// Usage: DriverPeer [port]   (port defaults to 40439, the driver's default). Runs until killed;
// the end of standard input only ends the commands, so it can run in the background.
// Commands on standard input, one a line (device 0-10; numbers in invariant culture):
//   pose <device> x y z [qx qy qz qw]   sets the pose and PoseBit (rotation defaults to identity)
//   flags <device> <uint>              sets the whole flags word (0 drops the pose)
//   trigger <device> <value>
//   pad <device> x y
//   version <n>                        the version the tracker packets carry (7 unless set)
//   stop / start                       stop or resume sending (sending is on from the start)
// Tracker packets go ~90 times a second to wherever the last bridge packet came from, so nothing
// is sent before the bridge has spoken.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

static class Program
{
    const int Devices = 11;
    const int DeviceSize = 44;
    const int TrackerSize = 12 + Devices * DeviceSize;
    const int BridgeSize = TrackerSize + 12;

    static readonly object gate = new object();
    // Per device: flags, then position xyz, rotation xyzw, trigger, trackpad xy as floats.
    static readonly uint[] flags = new uint[Devices];
    static readonly float[,] values = new float[Devices, 10];
    static uint version = 7;
    static bool sending = true;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 40439;
        for (int d = 0; d < Devices; d++) values[d, 6] = 1f;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        Console.WriteLine("driver peer on 127.0.0.1:" + port);
        new Thread(ReadCommands) { IsBackground = true }.Start();

        var receive = new byte[4096];
        var send = new byte[TrackerSize];
        byte[] last = null;
        uint lastAlign = 0;
        uint sequence = 0;
        EndPoint bridge = null;
        var clock = Stopwatch.StartNew();
        long interval = Stopwatch.Frequency / 90;
        long next = clock.ElapsedTicks;
        while (true)
        {
            long wait = (next - clock.ElapsedTicks) * 1000000 / Stopwatch.Frequency;
            if (wait > 0 && socket.Poll((int)wait, SelectMode.SelectRead))
            {
                EndPoint from = new IPEndPoint(IPAddress.Loopback, 0);
                int length;
                try { length = socket.ReceiveFrom(receive, ref from); }
                catch (SocketException) { continue; }
                if (length < BridgeSize || Encoding.ASCII.GetString(receive, 0, 4) != "DMBR") continue;
                bridge = from;
                // The sequence rises with every packet, so it is left out of the comparison.
                var content = new byte[BridgeSize - 4];
                Buffer.BlockCopy(receive, 4, content, 0, 4);
                Buffer.BlockCopy(receive, 12, content, 4, BridgeSize - 12);
                if (last == null || !content.AsSpan().SequenceEqual(last)) Print(receive);
                last = content;
                uint align = BitConverter.ToUInt32(receive, 504);
                if (align != lastAlign && align != 0) WriteAlignment();
                lastAlign = align;
                continue;
            }
            // Catches up by one tick only, so a stall does not turn into a burst.
            next = Math.Max(next + interval, clock.ElapsedTicks);
            lock (gate)
            {
                if (!sending || bridge == null) continue;
                Encoding.ASCII.GetBytes("DMVR", 0, 4, send, 0);
                BitConverter.TryWriteBytes(send.AsSpan(4), version);
                BitConverter.TryWriteBytes(send.AsSpan(8), ++sequence);
                for (int d = 0; d < Devices; d++)
                {
                    int at = 12 + d * DeviceSize;
                    BitConverter.TryWriteBytes(send.AsSpan(at), flags[d]);
                    for (int v = 0; v < 10; v++) BitConverter.TryWriteBytes(send.AsSpan(at + 4 + v * 4), values[d, v]);
                }
            }
            try { socket.SendTo(send, bridge); }
            catch (SocketException) { }
        }
    }

    static void ReadCommands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            try
            {
                lock (gate)
                {
                    if (p[0] == "start" || p[0] == "stop") sending = p[0] == "start";
                    else if (p[0] == "version") version = uint.Parse(p[1], CultureInfo.InvariantCulture);
                    else
                    {
                        int d = int.Parse(p[1], CultureInfo.InvariantCulture);
                        if (p[0] == "flags") flags[d] = uint.Parse(p[2], CultureInfo.InvariantCulture);
                        else if (p[0] == "pose")
                        {
                            var q = p.Length >= 9 ? Floats(p, 5, 4) : new float[] { 0, 0, 0, 1 };
                            Set(d, 0, Floats(p, 2, 3));
                            Set(d, 3, q);
                            flags[d] |= 1;
                        }
                        else if (p[0] == "trigger") Set(d, 7, Floats(p, 2, 1));
                        else if (p[0] == "pad") Set(d, 8, Floats(p, 2, 2));
                        else throw new FormatException();
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Console.Error.WriteLine("bad command: " + line);
            }
        }
    }

    static float[] Floats(string[] p, int from, int count)
    {
        var f = new float[count];
        for (int i = 0; i < count; i++) f[i] = float.Parse(p[from + i], CultureInfo.InvariantCulture);
        return f;
    }

    static void Set(int device, int at, float[] f)
    {
        for (int i = 0; i < f.Length; i++) values[device, at + i] = f[i];
    }

    static void Print(byte[] b)
    {
        var s = new StringBuilder();
        s.Append("bridge seq ").Append(BitConverter.ToUInt32(b, 8)).Append(" v").Append(BitConverter.ToUInt32(b, 4));
        for (int d = 0; d < Devices; d++)
        {
            int at = 12 + d * DeviceSize;
            uint f = BitConverter.ToUInt32(b, at);
            if (f == 0) continue;
            s.Append(" | ").Append(d).Append(" flags ").Append(f)
             .Append(" pos ").Append(Join(b, at + 4, 3)).Append(" rot ").Append(Join(b, at + 16, 4))
             .Append(" trigger ").Append(Join(b, at + 32, 1)).Append(" pad ").Append(Join(b, at + 36, 2));
        }
        s.Append(" | floor ").Append(BitConverter.ToUInt32(b, 496)).Append(' ').Append(Join(b, 500, 1))
         .Append(" | align ").Append(BitConverter.ToUInt32(b, 504));
        Console.WriteLine(s);
    }

    static string Join(byte[] b, int at, int count)
    {
        var parts = new string[count];
        for (int i = 0; i < count; i++) parts[i] = BitConverter.ToSingle(b, at + i * 4).ToString("0.###", CultureInfo.InvariantCulture);
        return string.Join(",", parts);
    }

    // The real driver reports a finished alignment through its settings section, which the bridge
    // reads back from steamvr.vrsettings.
    static void WriteAlignment()
    {
        try
        {
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            string paths = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath");
            string folder = (string)JsonNode.Parse(File.ReadAllText(paths), null, options)["config"][0];
            string file = Path.Combine(folder, "steamvr.vrsettings");
            JsonNode root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file), null, options) : new JsonObject();
            root["jaldanex_alignment"] ??= new JsonObject();
            root["jaldanex_alignment"]["valid"] = true;
            root["jaldanex_alignment"]["rotation_valid"] = true;
            File.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("alignment written to " + file);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("alignment not written: " + e.Message);
        }
    }
}
