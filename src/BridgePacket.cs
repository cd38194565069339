/*
 * Converts between BridgeDevice arrays and the byte layout of two packets: a 4-byte tag, a 4-byte
 * version, then TrackerCount device slots of DeviceSize bytes each, starting at HeaderSize.
 * ReadTracker checks the packet before it writes anything. WriteBridge, WriteFloor and WriteAlign
 * each fill their own region of one caller-owned buffer. BitConverter uses the machine's byte
 * order for every field.
 */
using System;
using UnityEngine;

/// <summary>
/// Encodes and decodes the two packets of <see cref="DriverProtocol"/>.
/// </summary>
public static class BridgePacket
{
    /// <summary>
    /// Fills devices from a tracker packet. False for any other tag, another version or a short
    /// packet, and then devices is left as it was.
    /// </summary>
    public static bool ReadTracker(byte[] data, int length, BridgeDevice[] devices)
    {
        // The length check comes first, so every later read, including the whole loop, stays
        // within the first TrackerPacketSize bytes that were received.
        if (length < DriverProtocol.TrackerPacketSize || !HasTag(data, DriverProtocol.TrackerTag)) return false;
        if (BitConverter.ToUInt32(data, 4) != DriverProtocol.Version) return false;
        for (int i = 0; i < DriverProtocol.TrackerCount; i++)
        {
            // Slot i starts HeaderSize + i * DeviceSize bytes in. Within a slot, flags are at 0,
            // position at 4–15, rotation x, y, z, w at 16–31, trigger at 32 and trackpad at 36–43.
            int o = DriverProtocol.HeaderSize + i * DriverProtocol.DeviceSize;
            devices[i] = new BridgeDevice
            {
                flags = BitConverter.ToUInt32(data, o),
                position = new Vector3(Float(data, o + 4), Float(data, o + 8), Float(data, o + 12)),
                rotation = new Quaternion(Float(data, o + 16), Float(data, o + 20), Float(data, o + 24), Float(data, o + 28)),
                trigger = Float(data, o + 32),
                trackpad = new Vector2(Float(data, o + 36), Float(data, o + 40)),
            };
        }
        return true;
    }

    /// <summary>Writes the header and the devices; the floor and the align request follow.</summary>
    public static void WriteBridge(byte[] buffer, uint sequence, BridgeDevice[] devices)
    {
        // Only the first four bytes of BridgeTag are copied, so the version lands at 4 and the
        // sequence at 8.
        Array.Copy(DriverProtocol.BridgeTag, buffer, 4);
        Put(buffer, 4, DriverProtocol.Version);
        Put(buffer, 8, sequence);
        for (int i = 0; i < DriverProtocol.TrackerCount; i++)
        {
            int o = DriverProtocol.HeaderSize + i * DriverProtocol.DeviceSize;
            var d = devices[i];
            Put(buffer, o, d.flags);
            Put(buffer, o + 4, d.position.x); Put(buffer, o + 8, d.position.y); Put(buffer, o + 12, d.position.z);
            Put(buffer, o + 16, d.rotation.x); Put(buffer, o + 20, d.rotation.y); Put(buffer, o + 24, d.rotation.z); Put(buffer, o + 28, d.rotation.w);
            Put(buffer, o + 32, d.trigger);
            Put(buffer, o + 36, d.trackpad.x); Put(buffer, o + 40, d.trackpad.y);
        }
    }

    public static void WriteFloor(byte[] buffer, bool valid, float y)
    {
        // The flag is 1 or 0, and y is written either way, so a reader must check the flag before
        // trusting y.
        Put(buffer, DriverProtocol.FloorOffset, valid ? 1u : 0u);
        Put(buffer, DriverProtocol.FloorOffset + 4, y);
    }

    public static void WriteAlign(byte[] buffer, uint request)
    {
        Put(buffer, DriverProtocol.AlignOffset, request);
    }

    static bool HasTag(byte[] data, byte[] tag)
    {
        return data[0] == tag[0] && data[1] == tag[1] && data[2] == tag[2] && data[3] == tag[3];
    }

    static float Float(byte[] data, int offset) { return BitConverter.ToSingle(data, offset); }

    /// <summary>
    /// The Span constructor throws when offset + 4 runs past the buffer, so TryWriteBytes is
    /// reached only when the four bytes fit, and its result is not needed.
    /// </summary>
    static void Put(byte[] buffer, int offset, uint value) { BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, 4), value); }

    static void Put(byte[] buffer, int offset, float value) { BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, 4), value); }
}
