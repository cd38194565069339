// Stand-in for OpenVR's C# API entry points (OpenVR, CVRSystem, CVRSettings), answering from the runtime's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Valve.VR
{
    public static class OpenVR
    {
        static CVRSystem system;

        /// <summary>Null outside a session, like the real accessor before Init.</summary>
        public static CVRSettings Settings { get; private set; }

        public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType = EVRApplicationType.VRApplication_Scene, string pchStartupInfo = "")
        {
            var runtimes = RuntimeFiles.Paths("runtime");
            if (runtimes == null)
            {
                peError = EVRInitError.Init_PathRegistryNotFound;
                return null;
            }
            // Like the client library, only the first runtime listed is used.
            if (runtimes.Count == 0 || !Directory.Exists(runtimes[0]))
            {
                peError = EVRInitError.Init_InstallationNotFound;
                return null;
            }
            var file = Path.Combine(runtimes[0], RuntimeFiles.DeviceFileName);
            // The device file stands for a running server. A background application never starts
            // one; any other kind would, but this machine has none to start.
            if (!File.Exists(file))
            {
                peError = eApplicationType == EVRApplicationType.VRApplication_Background
                    ? EVRInitError.Init_NoServerForBackgroundApp : EVRInitError.Init_HmdNotFound;
                return null;
            }
            peError = EVRInitError.None;
            system = new CVRSystem(file);
            Settings = new CVRSettings();
            return system;
        }

        public static void Shutdown()
        {
            system = null;
            Settings = null;
        }
    }

    public sealed class CVRSystem
    {
        readonly string file;
        DeviceFile state = new DeviceFile();
        /// <summary>Per device index, what the events sent so far have told about it (null: absent).</summary>
        List<string> announced;
        readonly Queue<VREvent_t> events = new Queue<VREvent_t>();
        bool quitSent;

        internal CVRSystem(string file)
        {
            this.file = file;
            Refresh();
            announced = Describe(state);
        }

        /// <summary>
        /// Re-reads the device file so edits show on the next call; false when it is gone (the
        /// server has quit). A file that cannot be parsed keeps the last state.
        /// </summary>
        bool Refresh()
        {
            if (!File.Exists(file))
            {
                state = new DeviceFile();
                return false;
            }
            state = RuntimeFiles.Read<DeviceFile>(file) ?? state;
            return true;
        }

        static List<string> Describe(DeviceFile file)
        {
            var result = new List<string>();
            foreach (var d in file.Devices)
            {
                result.Add(d == null || !d.Connected ? null
                    : string.Join("\n", d.Class, d.Serial, d.Model, d.RenderModel, d.TrackingSystem, d.Role));
            }
            return result;
        }

        DeviceEntry Device(uint index)
        {
            return index < (uint)state.Devices.Count ? state.Devices[(int)index] : null;
        }

        /// <summary>
        /// When the queue is empty the device file is compared with what was last announced:
        /// a device that connects, disconnects or changes a property gets its event, and a file
        /// that has gone yields a single quit.
        /// </summary>
        public bool PollNextEvent(ref VREvent_t pEvent, uint uncbVREvent)
        {
            if (events.Count == 0 && !quitSent)
            {
                if (!Refresh())
                {
                    quitSent = true;
                    events.Enqueue(new VREvent_t { eventType = (uint)EVREventType.VREvent_Quit });
                }
                else
                {
                    var now = Describe(state);
                    for (var i = 0; i < Math.Max(now.Count, announced.Count); i++)
                    {
                        var was = i < announced.Count ? announced[i] : null;
                        var current = i < now.Count ? now[i] : null;
                        if (was == current) continue;
                        var type = was == null ? EVREventType.VREvent_TrackedDeviceActivated
                            : current == null ? EVREventType.VREvent_TrackedDeviceDeactivated
                            : EVREventType.VREvent_TrackedDeviceUpdated;
                        events.Enqueue(new VREvent_t { eventType = (uint)type, trackedDeviceIndex = (uint)i });
                    }
                    announced = now;
                }
            }
            if (events.Count == 0) return false;
            pEvent = events.Dequeue();
            return true;
        }

        /// <summary>There is no server process to release; the session ends with Shutdown.</summary>
        public void AcknowledgeQuit_Exiting()
        {
        }

        public HmdMatrix34_t GetRawZeroPoseToStandingAbsoluteTrackingPose()
        {
            Refresh();
            return RuntimeFiles.Matrix(state.RawToStanding, new[] { 0f, 0f, 0f, 1f }, new float[3]);
        }

        /// <summary>
        /// Standing poses are the file's; raw ones have the raw-to-standing translation taken back
        /// off. Seated is answered as standing (no seated zero is kept).
        /// </summary>
        public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
        {
            Refresh();
            var t = state.RawToStanding;
            var offset = eOrigin == ETrackingUniverseOrigin.TrackingUniverseRawAndUncalibrated
                ? new[] { -t[0], -t[1], -t[2] } : new float[3];
            for (uint i = 0; i < pTrackedDevicePoseArray.Length; i++)
            {
                var d = Device(i);
                if (d == null)
                {
                    pTrackedDevicePoseArray[i] = new TrackedDevicePose_t { eTrackingResult = ETrackingResult.Uninitialized };
                    continue;
                }
                pTrackedDevicePoseArray[i] = new TrackedDevicePose_t
                {
                    mDeviceToAbsoluteTracking = RuntimeFiles.Matrix(d.Position, d.Rotation, offset),
                    eTrackingResult = !d.Connected ? ETrackingResult.Uninitialized
                        : d.Valid ? ETrackingResult.Running_OK : ETrackingResult.Running_OutOfRange,
                    bPoseIsValid = d.Connected && d.Valid,
                    bDeviceIsConnected = d.Connected,
                };
            }
        }

        public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex)
        {
            var d = Device(unDeviceIndex);
            return d == null ? ETrackedDeviceClass.Invalid : d.Class;
        }

        public ETrackedControllerRole GetControllerRoleForTrackedDeviceIndex(uint unDeviceIndex)
        {
            var d = Device(unDeviceIndex);
            return d == null ? ETrackedControllerRole.Invalid : d.Role;
        }

        /// <summary>
        /// Returns the length the value needs, its terminating NUL included; the text is written
        /// only when the buffer holds that much, else the error is BufferTooSmall (the null-buffer
        /// call that asks for the length).
        /// </summary>
        public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
        {
            var d = Device(unDeviceIndex);
            if (d == null)
            {
                pError = ETrackedPropertyError.TrackedProp_InvalidDevice;
                return 0;
            }
            string value;
            switch (prop)
            {
                case ETrackedDeviceProperty.Prop_TrackingSystemName_String: value = d.TrackingSystem; break;
                case ETrackedDeviceProperty.Prop_ModelNumber_String: value = d.Model; break;
                case ETrackedDeviceProperty.Prop_SerialNumber_String: value = d.Serial; break;
                case ETrackedDeviceProperty.Prop_RenderModelName_String: value = d.RenderModel; break;
                default: pError = ETrackedPropertyError.TrackedProp_UnknownProperty; return 0;
            }
            if (string.IsNullOrEmpty(value))
            {
                pError = ETrackedPropertyError.TrackedProp_ValueNotProvidedByDevice;
                return 0;
            }
            var length = (uint)value.Length + 1;
            if (pchValue == null || unBufferSize < length)
            {
                pError = ETrackedPropertyError.TrackedProp_BufferTooSmall;
                return length;
            }
            pchValue.Clear().Append(value);
            pError = ETrackedPropertyError.TrackedProp_Success;
            return length;
        }
    }

    /// <summary>Reads SteamVR's settings store afresh on every call (see RuntimeFiles.Setting).</summary>
    public sealed class CVRSettings
    {
        internal CVRSettings()
        {
        }

        public bool GetBool(string pchSection, string pchSettingsKey, ref EVRSettingsError peError)
        {
            var value = RuntimeFiles.Setting(pchSection, pchSettingsKey);
            var kind = value == null ? JsonValueKind.Undefined : value.Value.ValueKind;
            if (kind != JsonValueKind.True && kind != JsonValueKind.False)
            {
                peError = EVRSettingsError.UnsetSettingHasNoDefault;
                return false;
            }
            peError = EVRSettingsError.None;
            return kind == JsonValueKind.True;
        }

        /// <summary>A value longer than the buffer is cut to fit, NUL included.</summary>
        public void GetString(string pchSection, string pchSettingsKey, StringBuilder pchValue, uint unValueLen, ref EVRSettingsError peError)
        {
            var value = RuntimeFiles.Setting(pchSection, pchSettingsKey);
            pchValue.Clear();
            if (value == null)
            {
                peError = EVRSettingsError.UnsetSettingHasNoDefault;
                return;
            }
            var text = value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : value.Value.GetRawText();
            pchValue.Append(text, 0, (int)Math.Min((uint)text.Length, Math.Max(unValueLen, 1u) - 1));
            peError = EVRSettingsError.None;
        }
    }
}
