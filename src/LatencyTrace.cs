/*
 * Records diagnostic pose and packet rows into a CSV file that one debug-build key press opens and
 * the next closes. PollKey detects the press and toggles the writer. The recording methods each
 * build one row in a shared StringBuilder under one lock and do nothing while no file is open.
 * Begin writes the type and both time columns, the caller fills the rest so every row has the
 * Header's 39 fields, and End writes it out.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// 诊断用的延迟追踪，一键开关。
///
/// 按 F7 开始录：头显、tracker、手柄的姿态和从套接字读到的包，都记进 Application.persistentDataPath 下一个 csv；
/// 再按一下停。开始和停止各响一声确认。
/// 时间有两列：
///   time —— 墙钟（HH:mm:ss.fff），和其他日志对时间轴
///   qpc —— 高精度计数器（Stopwatch.GetTimestamp() / 频率，秒），同一次运行内算间隔用这个
/// </summary>
public static class LatencyTrace
{
    /// <summary>
    /// Each row kind below pads its unused columns with empty fields so they line up with these 39
    /// names.
    /// </summary>
    private const string Header = "type,time,qpc,seq,flags,x,y,z,qx,qy,qz,qw,hipsFlags,hips_x,hips_y,hips_z,serial,ours,role,lh_x,lh_y,lh_z,lh_qx,lh_qy,lh_qz,lh_qw,rh_x,rh_y,rh_z,rh_qx,rh_qy,rh_qz,rh_qw,lf_x,lf_y,lf_z,rf_x,rf_y,rf_z";

    /// <summary>F7 虚拟键码。</summary>
    private const int RecordKey = 0x76;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);

    private static StreamWriter writer;
    private static readonly object gate = new object();
    /// <summary>
    /// Shared row buffer, touched only while gate is held.
    /// </summary>
    private static readonly StringBuilder line = new StringBuilder(256);
    private static double lastFlush;
    private static bool keyWasDown;
    private static bool quitHooked;

    private static double Qpc { get { return (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency; } }

    /// <summary>每帧调一次。只在调试构建生效。</summary>
    public static void PollKey()
    {
        if (!Debug.isDebugBuild) return;
        // The high bit means the key is down right now; comparing with the previous poll turns a
        // held key into a single toggle.
        bool down = (GetAsyncKeyState(RecordKey) & 0x8000) != 0;
        bool pressed = down && !keyWasDown;
        keyWasDown = down;
        if (!pressed) return;

        bool recording;
        lock (gate)
        {
            if (writer != null) CloseLocked();
            else Open();
            recording = writer != null;
        }
        // Different sounds for on and off; a failed Open leaves writer null and so gives the stop
        // sound.
        MessageBeep(recording ? 0x40u : 0x10u);
    }

    // ---------- 记录点 ----------

    public static void Hmd(Vector3 p, Quaternion q)
    {
        lock (gate)
        {
            if (writer == null) return;
            Begin("hmd");
            line.Append(",,");                      // seq,flags 空
            Vec(p); Num(q.x); Num(q.y); Num(q.z); Num(q.w);
            line.Append(",,,,,");                   // hipsFlags,hips,serial 空
            // Ours, role and the 20 hand and foot columns stay empty, bringing the row to 39
            // fields.
            line.Append(',', 22);                   // 之后的列空
            End();
        }
    }

    public static void Tracker(string serial, bool ours, Vector3 p, Quaternion q)
    {
        lock (gate)
        {
            if (writer == null) return;
            Begin("trk");
            line.Append(",,");
            Vec(p); Num(q.x); Num(q.y); Num(q.z); Num(q.w);
            // Serial lands in field 17 and ours as 1 or 0 in field 18; the 21 commas leave role
            // and the hand and foot columns empty.
            line.Append(",,,,,").Append(serial).Append(',').Append(ours ? 1 : 0);
            line.Append(',', 21);
            End();
        }
    }

    public static void Controller(string serial, bool ours, int role, Vector3 p, Quaternion q)
    {
        lock (gate)
        {
            if (writer == null) return;
            Begin("ctl");
            line.Append(",,");
            Vec(p); Num(q.x); Num(q.y); Num(q.z); Num(q.w);
            line.Append(",,,,,").Append(serial).Append(',').Append(ours ? 1 : 0).Append(',').Append(role);
            line.Append(',', 20);
            End();
        }
    }

    /// <summary>
    /// 从套接字读到的一个包 —— seq 不连续就是中间丢了包。
    /// devices 里 0 是头，1、2 是左右手，3、4 是左右脚，5 是 hips。
    /// </summary>
    public static void Received(uint sequence, BridgeDevice[] devices)
    {
        lock (gate)
        {
            if (writer == null) return;
            // devices must hold at least six entries, or this indexing throws.
            var hmd = devices[0];
            var hips = devices[5];
            Begin("recv");
            line.Append(',').Append(sequence).Append(',').Append(hmd.flags);
            Vec(hmd.position); Num(hmd.rotation.x); Num(hmd.rotation.y); Num(hmd.rotation.z); Num(hmd.rotation.w);
            line.Append(',').Append(hips.flags);
            Vec(hips.position);
            // Serial, ours and role stay empty for a packet; the hands then fill 14 columns and
            // the feet 6, ending at field 39.
            line.Append(",,,");
            for (int i = 1; i <= 2; i++)
            {
                var hand = devices[i];
                Vec(hand.position); Num(hand.rotation.x); Num(hand.rotation.y); Num(hand.rotation.z); Num(hand.rotation.w);
            }
            Vec(devices[3].position);
            Vec(devices[4].position);
            End();
        }
    }

    // ---------- 录制 ----------

    private static void Open()
    {
        try
        {
            string name = "BridgeLatency_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv";
            writer = new StreamWriter(Path.Combine(Application.persistentDataPath, name), false, new UTF8Encoding(false));
            writer.WriteLine(Header);
            if (!quitHooked)
            {
                quitHooked = true;
                // Hooked once no matter how many recordings start, so quitting closes whatever
                // file is open.
                Application.quitting += Close;
            }
        }
        catch (IOException) { writer = null; }            // 盘满 / 被占用 —— 诊断别影响渲染
        catch (UnauthorizedAccessException) { writer = null; }
    }

    private static void Close() { lock (gate) CloseLocked(); }

    /// <summary>
    /// Callers must already hold gate; Close takes the lock itself for the quitting event.
    /// </summary>
    private static void CloseLocked()
    {
        if (writer == null) return;
        try { writer.Dispose(); } catch (IOException) { }
        writer = null;
    }

    private static void Begin(string type)
    {
        line.Clear();
        line.Append(type).Append(',')
            .Append(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        Num(Qpc);
    }

    private static void End()
    {
        // A write failure closes the file quietly with no beep, so the next key press starts a new
        // recording.
        try
        {
            writer.WriteLine(line.ToString());
            double now = Qpc;
            // lastFlush starts at 0, so the first row is flushed at once; after that, the first
            // row written a second or more after the last flush triggers the next one.
            if (now - lastFlush >= 1.0)
            {
                lastFlush = now;
                writer.Flush();                         // 拔线不丢尾巴，又不必每行刷盘
            }
        }
        catch (IOException) { CloseLocked(); }           // 盘满了也当作停录
    }

    private static void Num(double v) { line.Append(',').Append(v.ToString("R", CultureInfo.InvariantCulture)); }
    private static void Num(float v) { line.Append(',').Append(v.ToString("R", CultureInfo.InvariantCulture)); }
    private static void Vec(Vector3 v) { Num(v.x); Num(v.y); Num(v.z); }
}
