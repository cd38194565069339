// Stand-in for VRChat's OSC endpoint: hears /usercamera/Flying on 9000 and reports the state on 9001.
//
// Usage: VRChatPeer. Runs until killed; it reads no standard input, so it can run in the background.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Program
{
    const string FlyingAddress = "/usercamera/Flying";

    static void Main()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 9000));
        var reply = new IPEndPoint(IPAddress.Loopback, 9001);
        Console.WriteLine("vrchat peer on 127.0.0.1:9000");
        var buffer = new byte[65536];
        while (true)
        {
            int n = socket.Receive(buffer);
            // Any OSC address other than /usercamera/Flying is dropped unanswered, while VRChat
            // itself acts on many more addresses.
            if (ReadString(buffer, 0, n, out int tagAt) != FlyingAddress) continue;
            string tags = ReadString(buffer, tagAt, n, out int argAt);
            bool on;
            string shown;
            // OSC arguments are big-endian; i and f count as flying when not zero.
            if (tags == ",T" || tags == ",F") { on = tags == ",T"; shown = tags.Substring(1); }
            else if ((tags == ",i" || tags == ",f") && argAt + 4 <= n)
            {
                int bits = buffer[argAt] << 24 | buffer[argAt + 1] << 16 | buffer[argAt + 2] << 8 | buffer[argAt + 3];
                float value = tags == ",i" ? bits : BitConverter.Int32BitsToSingle(bits);
                on = value != 0;
                shown = tags.Substring(1) + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else continue;
            Console.WriteLine(FlyingAddress + " " + shown + " -> flying " + (on ? "on" : "off"));
            byte[] address = Padded(FlyingAddress), tag = Padded(on ? ",T" : ",F");
            var packet = new byte[address.Length + tag.Length];
            address.CopyTo(packet, 0);
            tag.CopyTo(packet, address.Length);
            try { socket.SendTo(packet, reply); }
            catch (SocketException) { }
        }
    }

    static byte[] Padded(string s)
    {
        var b = new byte[(s.Length + 4) & ~3];
        Encoding.ASCII.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    static string ReadString(byte[] data, int start, int end, out int next)
    {
        int i = start;
        while (i < end && data[i] != 0) i++;
        next = Math.Min((i + 4) & ~3, end);
        return Encoding.ASCII.GetString(data, start, i - start);
    }
}
