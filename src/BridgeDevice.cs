using UnityEngine;

/// <summary>
/// One device slot of the driver protocol, in either direction: the pose the driver reports, or the
/// pose and buttons the bridge sends back. The slot order is the driver's (see DriverProtocol).
/// </summary>
public struct BridgeDevice
{
    /// <summary>BridgeCore.PoseBit plus the button bits.</summary>
    public uint flags;
    public Vector3 position;
    public Quaternion rotation;
    public float trigger;
    public Vector2 trackpad;
}
