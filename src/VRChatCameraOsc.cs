/*
 * Exchanges one OSC message about the VRChat user camera over loopback UDP. A background thread
 * receives packets, parses them and stores the latest flying state, while SetFlying builds and
 * sends the same message the other way. The receive timeout lets the thread keep checking running,
 * which Dispose clears before joining and closing both sockets. If the listening port cannot be
 * bound, no thread starts and Flying stays null, but sending still works.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// 听 VRChat 报告相机是否在飞行，也能反过来设置它。
///
/// VRChat 把状态发到 localhost:9001：
///   `/usercamera/Flying  T / F`   进出飞行
/// 本类在 9001 收，往 9000（VRChat 接收输入的口）发。
/// </summary>
public sealed class VRChatCameraOsc : IDisposable
{
    /// <summary>
    /// The names follow VRChat's side: InPort is where VRChat listens, so it is our destination,
    /// and OutPort is where we listen.
    /// </summary>
    public const int InPort = 9000;
    public const int OutPort = 9001;

    private const string FlyingAddress = "/usercamera/Flying";

    private Socket receiver;
    private readonly Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly IPEndPoint vrchat = new IPEndPoint(IPAddress.Loopback, InPort);
    private System.Threading.Thread thread;
    private volatile bool running;

    private readonly object gate = new object();
    private bool? flying;

    public VRChatCameraOsc()
    {
        try
        {
            receiver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            receiver.Bind(new IPEndPoint(IPAddress.Loopback, OutPort));
            receiver.ReceiveTimeout = 100;
        }
        catch (SocketException)                        // OutPort 被占用
        {
            receiver?.Close();
            receiver = null;
            return;
        }
        running = true;
        thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "VRChatCameraOsc" };
        thread.Start();
    }

    /// <summary>最近收到的状态；null = 还没收到过。</summary>
    public bool? Flying { get { lock (gate) return flying; } }

    /// <summary>向 VRChat 发一条飞行状态。</summary>
    public void SetFlying(bool on)
    {
        byte[] address = Padded(FlyingAddress);
        byte[] tag = Padded(on ? ",T" : ",F");
        byte[] packet = new byte[address.Length + tag.Length];
        Buffer.BlockCopy(address, 0, packet, 0, address.Length);
        Buffer.BlockCopy(tag, 0, packet, address.Length, tag.Length);
        try { sender.SendTo(packet, vrchat); }
        catch (SocketException) { }                    // ICMP 端口不可达之类 —— VRChat 没开就算了
    }

    public void Dispose()
    {
        if (running)
        {
            running = false;
            // The loop sees running go false after at most about one 100 ms receive timeout, so
            // Join returns shortly after.
            thread.Join();
        }
        receiver?.Close();
        sender.Close();
    }

    private static byte[] Padded(string s)
    {
        // Size is rounded up from length plus one, so at least one zero byte always ends the
        // string: "/usercamera/Flying" (18 chars) takes 20 bytes and ",T" takes 4, a 24-byte
        // packet with no argument data.
        byte[] b = new byte[s.Length + 4 & ~3];        // OSC 的 4 字节对齐，补零
        Encoding.ASCII.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    private void Loop()
    {
        byte[] buffer = new byte[64 * 1024];
        while (running)
        {
            int n;
            try { n = receiver.Receive(buffer); }
            catch (SocketException) { continue; }       // 超时，回去看 running
            catch (ObjectDisposedException) { break; }
            try { ParsePacket(buffer, 0, n); }
            catch (Exception) { }                       // 畸形包别把线程带走
        }
    }

    // ---------- OSC 1.0 解析 ----------

    private void ParsePacket(byte[] data, int start, int length)
    {
        int end = start + length;
        string address = ReadString(data, start, end, out int tagIndex);

        // bundle：16 字节报头再带一串 int32 长度的子包
        if (length >= 16 && address == "#bundle")
        {
            // tagIndex is 8 after "#bundle" and its terminator, so elements start at 16. Each
            // element is a size followed by a packet parsed recursively; a zero, negative or
            // overrunning size stops the walk.
            int i = tagIndex + 8;                       // 跳过 timetag
            while (i + 4 <= end)
            {
                int size = ReadInt(data, i);
                i += 4;
                if (size <= 0 || i + size > end) return;
                ParsePacket(data, i, size);
                i += size;
            }
            return;
        }

        if (address != FlyingAddress) return;
        string tags = ReadString(data, tagIndex, end, out int argIndex);
        bool on;
        // Besides the T and F tags, an int or float argument counts as true when nonzero; any
        // other message leaves the stored state unchanged.
        if (tags == ",T") on = true;
        else if (tags == ",F") on = false;
        else if (tags == ",i" && argIndex + 4 <= end) on = ReadInt(data, argIndex) != 0;
        else if (tags == ",f" && argIndex + 4 <= end) on = BitConverter.Int32BitsToSingle(ReadInt(data, argIndex)) != 0;
        else return;

        lock (gate)
        {
            flying = on;
        }
    }

    // 读 null 结尾的字符串，向上对齐到 4；返回下一个 4 对齐的位置
    private static string ReadString(byte[] data, int start, int end, out int next)
    {
        int i = start;
        while (i < end && data[i] != 0) i++;
        // next is the first 4-aligned position after the terminator, e.g. a zero byte at 18 gives
        // 20. Clamping to end keeps an unterminated string from pointing past the data.
        next = (i + 4) & ~3;
        if (next > end) next = end;
        return Encoding.ASCII.GetString(data, start, i - start);
    }

    private static int ReadInt(byte[] data, int i)
    {
        // OSC integers are big-endian.
        return (data[i] << 24) | (data[i + 1] << 16) | (data[i + 2] << 8) | data[i + 3];
    }
}
