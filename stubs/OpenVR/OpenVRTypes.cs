// Stand-in for the structs and enums of OpenVR's C# API (openvr_api.cs) that the project names.
using System.Runtime.InteropServices;

namespace Valve.VR
{
    [StructLayout(LayoutKind.Sequential)]
    public struct HmdMatrix34_t
    {
        public float m0, m1, m2, m3;
        public float m4, m5, m6, m7;
        public float m8, m9, m10, m11;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TrackedDevicePose_t
    {
        public HmdMatrix34_t mDeviceToAbsoluteTracking;
        /// <summary>
        /// OpenVR's TrackedDevicePose_t also holds vVelocity and vAngularVelocity between the
        /// matrix and eTrackingResult. This stub has neither, so its layout differs from the native
        /// struct.
        /// </summary>
        public ETrackingResult eTrackingResult;
        public bool bPoseIsValid;
        public bool bDeviceIsConnected;
    }

    // The event's data union is left out: no caller reads it.
    [StructLayout(LayoutKind.Sequential)]
    public struct VREvent_t
    {
        public uint eventType;
        public uint trackedDeviceIndex;
        public float eventAgeSeconds;
    }

    public enum EVRInitError
    {
        None = 0,
        Init_InstallationNotFound = 100,
        Init_HmdNotFound = 108,
        Init_PathRegistryNotFound = 110,
        Init_NoServerForBackgroundApp = 121,
    }

    public enum EVRApplicationType
    {
        VRApplication_Scene = 1,
        VRApplication_Background = 3,
    }

    public enum EVRSettingsError
    {
        None = 0,
        UnsetSettingHasNoDefault = 5,
    }

    public enum EVREventType
    {
        VREvent_None = 0,
        VREvent_TrackedDeviceActivated = 100,
        VREvent_TrackedDeviceDeactivated = 101,
        VREvent_TrackedDeviceUpdated = 102,
        VREvent_Quit = 700,
    }

    public enum ETrackingUniverseOrigin
    {
        TrackingUniverseSeated = 0,
        TrackingUniverseStanding = 1,
        TrackingUniverseRawAndUncalibrated = 2,
    }

    public enum ETrackedDeviceClass
    {
        Invalid = 0,
        HMD = 1,
        Controller = 2,
        GenericTracker = 3,
        TrackingReference = 4,
    }

    public enum ETrackedDeviceProperty
    {
        Prop_TrackingSystemName_String = 1000,
        Prop_ModelNumber_String = 1001,
        Prop_SerialNumber_String = 1002,
        Prop_RenderModelName_String = 1003,
    }

    public enum ETrackedPropertyError
    {
        TrackedProp_Success = 0,
        TrackedProp_BufferTooSmall = 3,
        TrackedProp_UnknownProperty = 4,
        TrackedProp_InvalidDevice = 5,
        TrackedProp_ValueNotProvidedByDevice = 7,
    }

    public enum ETrackedControllerRole
    {
        Invalid = 0,
        LeftHand = 1,
        RightHand = 2,
    }

    public enum ETrackingResult
    {
        Uninitialized = 1,
        Running_OK = 200,
        Running_OutOfRange = 201,
    }
}
