/*
 * Plays countdown beeps: short 880 Hz ticks that come faster as time runs out, and a longer 1320
 * Hz tone whenever a completion counter changes. Both tones are built once as WAV byte arrays
 * shared by all instances, pinned, and played asynchronously from memory through winmm PlaySound.
 * The owner calls Tick every frame with the current countdown state.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>倒计时提示音：读秒时按剩余时间的间隔短响，完成时响一声较长的高音。
/// 用 winmm 的 PlaySound 从内存异步播放。</summary>
public class CountdownBeep
{
    const int SampleRate = 48000;
    const float ShortHz = 880f;
    const float ShortSeconds = 0.06f;
    const float DoneHz = 1320f;
    const float DoneSeconds = 0.25f;
    const float FadeSeconds = 0.005f;
    const float Volume = 0.5f;

    const uint SndAsync = 0x0001;
    const uint SndNoDefault = 0x0002;
    const uint SndMemory = 0x0004;

    /// <summary>
    /// Shared by every instance. The first constructor builds them and later ones reuse them.
    /// </summary>
    static IntPtr shortWave;
    static IntPtr doneWave;

    bool counting;
    float nextBeepLeft;
    uint done;

    public CountdownBeep(uint doneCount)
    {
        // Seeded with the current counter, so only later changes play the completion tone.
        done = doneCount;
        if (shortWave == IntPtr.Zero) shortWave = Pin(Wave(ShortHz, ShortSeconds));
        if (doneWave == IntPtr.Zero) doneWave = Pin(Wave(DoneHz, DoneSeconds));
    }

    /// <summary>每帧调。<paramref name="doneCount"/> 一变就响完成音；读秒中按剩余时间的间隔短响。</summary>
    public void Tick(bool isCounting, float secondsLeft, float total, uint doneCount)
    {
        if (doneCount != done)
        {
            done = doneCount;
            Play(doneWave);
        }

        // On the rising edge of a countdown, the first tick threshold is the full length.
        if (isCounting && !counting) nextBeepLeft = total;
        counting = isCounting;
        if (!counting) return;

        // With a 5 s total, ticks sound at 5, 4, 3, 2.5, 2, 1.5, 1, 0.75, 0.5 and 0.25 s left. The
        // loop skips every threshold already passed, so a long frame gives one tick, not several.
        if (nextBeepLeft > 0 && secondsLeft <= nextBeepLeft)
        {
            Play(shortWave);
            while (nextBeepLeft > 0 && secondsLeft <= nextBeepLeft)
                nextBeepLeft -= Interval(nextBeepLeft);
        }
    }

    static float Interval(float left) =>
        left > 3f ? 1f : left > 1f ? 0.5f : 0.25f;

    static void Play(IntPtr wave)
    {
        // Flags: play asynchronously, treat the pointer as an in-memory WAV, and play no default
        // sound if playback fails.
        try { PlaySound(wave, IntPtr.Zero, SndAsync | SndMemory | SndNoDefault); }
        catch (Exception) { }  // DllNotFound 或 EntryPointNotFound：静音
    }

    /// <summary>锁住字节数组，得到一个稳定的内存指针。
    /// 句柄永不释放，异步播放期间数组不会被回收挪位。</summary>
    static IntPtr Pin(byte[] bytes) =>
        GCHandle.Alloc(bytes, GCHandleType.Pinned).AddrOfPinnedObject();

    [DllImport("winmm.dll", EntryPoint = "PlaySound")]
    static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

    /// <summary>一段 16bit 单声道 WAV，首尾 <see cref="FadeSeconds"/> 音量淡到 0，免得爆音。</summary>
    static byte[] Wave(float hz, float seconds)
    {
        // A short tick has 48000 × 0.06 = 2880 samples, and the fade is 240 samples at each end.
        int count = Mathf.RoundToInt(SampleRate * seconds);
        int fade = Mathf.RoundToInt(SampleRate * FadeSeconds);
        using var mem = new MemoryStream();
        using var w = new BinaryWriter(mem);
        // The RIFF size is the data bytes plus 36 header bytes after this field. The format chunk
        // is PCM, mono, 48 kHz, 96000 bytes per second, and 2-byte blocks.
        w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + count * 2);
        w.Write(new[] { 'W', 'A', 'V', 'E' });
        w.Write(new[] { 'f', 'm', 't', ' ' }); w.Write(16);
        w.Write((short)1); w.Write((short)1);
        w.Write(SampleRate); w.Write(SampleRate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(count * 2);
        for (int i = 0; i < count; i++)
        {
            // The envelope rises linearly over the first fade samples, mirrors that at the end,
            // and is 1 in between.
            float env = Mathf.Min(1f, (float)Mathf.Min(i, count - 1 - i) / fade);
            float s = Mathf.Sin(Mathf.PI * 2f * hz * i / SampleRate) * 32767f * Volume * env;
            w.Write((short)Mathf.RoundToInt(s));
        }
        w.Flush();
        return mem.ToArray();
    }
}
