using UnityEngine;
using Valve.VR;

public enum DeviceKind { HMD, Controller, Tracker, BaseStation }

/// <summary>One tracked device as OpenVRDeviceSource.Poll reports it, in Unity space.</summary>
public struct DevicePose
{
    /// <summary>The OpenVR device index.</summary>
    public uint index;
    public string serial;
    public string model;
    public string renderModel;
    public DeviceKind kind;
    /// <summary>Invalid for anything but a controller.</summary>
    public ETrackedControllerRole role;
    public ETrackingResult result;
    public bool poseValid;
    /// <summary>Whether the device belongs to this bridge's own driver.</summary>
    public bool ours;
    public Vector3 position;
    public Quaternion rotation;
}
