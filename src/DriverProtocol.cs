/// <summary>
/// The UDP protocol between the bridge and its SteamVR driver. Both packets are in the machine's byte
/// order, as the driver runs on the same machine.
/// </summary>
public static class DriverProtocol
{
    /// <summary>Device slots: 0 head, 1 left hand, 2 right hand, 3 left foot, 4 right foot, 5 hips,
    /// 6 chest, 7-8 elbows, 9-10 knees.</summary>
    public const int TrackerCount = 11;

    /// <summary>The tracker packet version this bridge reads. Another version means the mocap app
    /// sending it needs an update.</summary>
    public const uint Version = 7;

    /// <summary>flags, position xyz, rotation xyzw, trigger, trackpad xy: eleven 4-byte fields.</summary>
    public const int DeviceSize = 44;

    /// <summary>Tag, version and sequence come before the devices in both packets.</summary>
    public const int HeaderSize = 12;

    public const int TrackerPacketSize = HeaderSize + TrackerCount * DeviceSize;

    /// <summary>The bridge packet adds the floor (valid flag and Y) and the align request.</summary>
    public const int FloorOffset = TrackerPacketSize;
    public const int AlignOffset = FloorOffset + 8;
    public const int BridgePacketSize = AlignOffset + 4;

    /// <summary>"DMVR": the driver's tracker packet, relayed from the mocap app.</summary>
    public static readonly byte[] TrackerTag = { (byte)'D', (byte)'M', (byte)'V', (byte)'R' };

    /// <summary>"DMBR": the bridge's packet back to the driver.</summary>
    public static readonly byte[] BridgeTag = { (byte)'D', (byte)'M', (byte)'B', (byte)'R' };
}
