/*
 * Two independent tracker sources are defined here. OpenVRDeviceSource joins a running OpenVR
 * session as a background application and, on each Poll, turns the standing-universe pose array
 * into DevicePose records. It keeps per-index string property caches that are cleared on init,
 * shutdown, device events and disconnection. OscTrackerProbe binds a UDP socket and parses OSC
 * messages and bundles on a background thread, storing the latest vector per tracker name under a
 * lock. Snapshot copies those values out for the caller. TryInit must succeed before the OpenVR
 * queries return data, and PollEvents is the only place a runtime quit is noticed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using Valve.VR;

/// <summary>
/// In-process OpenVR access: enumerates tracked devices, caches their string
/// properties and converts their poses into Unity space.
/// </summary>
public sealed class OpenVRDeviceSource {
    /// <summary>
    /// Compared with each device's tracking system name property to set the ours flag in Poll.
    /// </summary>
    public const string OursTrackingSystem = "jaldanex";

    public CVRSystem System { get; private set; }
    public bool Connected => System != null;

    public EVRInitError LastInitError { get; private set; }

    /// <summary>
    /// The application type the current session was initialised with.
    /// </summary>
    public EVRApplicationType ApplicationType { get; private set; }

    public event Action Disconnected;

    public bool TryInit() {
        if (Connected) return true;
        var err = EVRInitError.None;
        // Any init error shuts OpenVR down again and leaves System null, so Connected stays false
        // and a later TryInit retries from scratch.
        var sys = OpenVR.Init(ref err, EVRApplicationType.VRApplication_Background);
        ApplicationType = EVRApplicationType.VRApplication_Background;

        LastInitError = err;
        if (err != EVRInitError.None) {
            OpenVR.Shutdown();
            System = null;
            return false;
        }
        System = sys;
        // Property strings from an earlier session must not be reused, because device indices can
        // map to other hardware.
        ClearCaches();
        return true;
    }

    public void Shutdown() {
        if (System == null) return;
        // System is cleared before OpenVR.Shutdown so Connected already reads false during the
        // teardown.
        System = null;
        OpenVR.Shutdown();
        ClearCaches();
    }

    void ClearCaches() {
        for (int i = 0; i < serialCache.Length; i++) { serialCache[i] = null; modelCache[i] = null; renderModelCache[i] = null; systemCache[i] = null; everTracked[i] = false; }
    }

    /// <summary>
    /// Drains OpenVR events so property caches are not left stale across
    /// device activation, deactivation and updates.
    /// </summary>
    public void PollEvents() {
        if (System == null) return;
        var size = (uint)Marshal.SizeOf(typeof(VREvent_t));
        var vrEvent = default(VREvent_t);
        // System is rechecked on every pass because the Quit case below calls Shutdown, which
        // nulls it.
        while (System != null && System.PollNextEvent(ref vrEvent, size)) {
            var type = (EVREventType)vrEvent.eventType;
            switch (type) {
                case EVREventType.VREvent_TrackedDeviceActivated:
                case EVREventType.VREvent_TrackedDeviceDeactivated:
                case EVREventType.VREvent_TrackedDeviceUpdated:
                    // Event indices outside the 64 cache slots are ignored rather than indexing
                    // out of range.
                    if (vrEvent.trackedDeviceIndex < (uint)serialCache.Length) {
                        serialCache[vrEvent.trackedDeviceIndex] = null;
                        modelCache[vrEvent.trackedDeviceIndex] = null;
                        renderModelCache[vrEvent.trackedDeviceIndex] = null;
                        systemCache[vrEvent.trackedDeviceIndex] = null;
                    }
                    break;
                case EVREventType.VREvent_Quit:
                    // After a quit the loop returns at once and any remaining queued events are
                    // not read.
                    System.AcknowledgeQuit_Exiting();
                    Shutdown();
                    Disconnected?.Invoke();
                    return;
            }
        }
    }

    public bool TryGetFloorRawY(out float y) {
        y = 0f;
        if (System == null) return false;
        var rawToStanding = System.GetRawZeroPoseToStandingAbsoluteTrackingPose();
        // The floor height is the negated Y translation of the raw-to-standing transform, so an m7
        // of -0.3 gives y = 0.3.
        y = -rawToStanding.m7;
        return true;
    }

    /// <summary>
    /// Whether the alignment settings section reports a valid rotation.
    /// </summary>
    public bool TryGetRotationAligned(out bool aligned) {
        aligned = false;
        var settings = OpenVR.Settings;
        // This returns true whenever connected with a settings interface, even if the read fails;
        // in that case aligned is false.
        if (System == null || settings == null) return false;
        EVRSettingsError e = EVRSettingsError.None;
        aligned = settings.GetBool("jaldanex_alignment", "rotation_valid", ref e)
            && e == EVRSettingsError.None;
        return true;
    }

    /// <summary>
    /// Height difference of the headset between the raw uncalibrated pose and
    /// the standing pose.
    /// </summary>
    public bool TryGetHmdRawMinusStanding(out float dy) {
        dy = 0f;
        if (System == null) return false;
        // Single-element arrays fill only device index 0, the headset slot in OpenVR, with zero
        // prediction time.
        var standing = new TrackedDevicePose_t[1];
        var raw = new TrackedDevicePose_t[1];
        System.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseRawAndUncalibrated, 0f, raw);
        System.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0f, standing);
        if (!raw[0].bPoseIsValid || !standing[0].bPoseIsValid) return false;
        // The raw Y minus the standing Y, so raw 1.5 and standing 1.7 give dy = -0.2.
        dy = raw[0].mDeviceToAbsoluteTracking.m7 - standing[0].mDeviceToAbsoluteTracking.m7;
        return true;
    }

    public void Poll(List<DevicePose> output) {
        output.Clear();
        if (System == null) return;
        // The poses array has 64 entries, so all device slots are refreshed in one call.
        System.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0f, poses);

        for (uint i = 0; i < poses.Length; i++) {
            var pose = poses[i];
            var deviceClass = System.GetTrackedDeviceClass(i);
            DeviceKind kind;
            // A disconnected or unsupported slot loses its caches and tracked flag, so a device
            // later reusing the index is read fresh.
            if (!pose.bDeviceIsConnected || !TryMapClass(deviceClass, out kind)) {
                serialCache[i] = null;
                modelCache[i] = null;
                renderModelCache[i] = null;
                systemCache[i] = null;
                everTracked[i] = false;
                continue;
            }

            // A device counts once it has delivered at least one valid pose.
            if (!everTracked[i] && !pose.bPoseIsValid) continue;
            // Once set, the device keeps being reported even when later poses are invalid, and
            // poseValid tells the consumer.
            everTracked[i] = true;

            // A null property is fetched again on the next poll, while a non-null value stays
            // until the slot is invalidated.
            if (serialCache[i] == null) serialCache[i] = GetStringProperty(i, ETrackedDeviceProperty.Prop_SerialNumber_String);
            if (modelCache[i] == null) modelCache[i] = GetStringProperty(i, ETrackedDeviceProperty.Prop_ModelNumber_String);
            if (renderModelCache[i] == null) renderModelCache[i] = GetStringProperty(i, ETrackedDeviceProperty.Prop_RenderModelName_String);
            if (systemCache[i] == null) systemCache[i] = GetStringProperty(i, ETrackedDeviceProperty.Prop_TrackingSystemName_String);

            // An empty serial is cached as "" and not refetched, so the device stays skipped until
            // its slot is invalidated.
            if (string.IsNullOrEmpty(serialCache[i])) continue;

            ToUnity(pose.mDeviceToAbsoluteTracking, out var position, out var rotation);
            output.Add(new DevicePose {
                index = i,
                serial = serialCache[i],
                model = modelCache[i] ?? "",
                renderModel = renderModelCache[i] ?? "",
                kind = kind,
                role = kind == DeviceKind.Controller
                    ? System.GetControllerRoleForTrackedDeviceIndex(i)
                    : ETrackedControllerRole.Invalid,
                result = pose.eTrackingResult,
                poseValid = pose.bPoseIsValid,
                ours = systemCache[i] == OursTrackingSystem,
                position = position,
                rotation = rotation,
            });
        }
    }

    static bool TryMapClass(ETrackedDeviceClass c, out DeviceKind kind) {
        switch (c) {
            case ETrackedDeviceClass.HMD: kind = DeviceKind.HMD; return true;
            case ETrackedDeviceClass.Controller: kind = DeviceKind.Controller; return true;
            case ETrackedDeviceClass.GenericTracker: kind = DeviceKind.Tracker; return true;
            case ETrackedDeviceClass.TrackingReference: kind = DeviceKind.BaseStation; return true;
            // The kind written here is a placeholder; callers drop the device on false.
            default: kind = DeviceKind.HMD; return false;
        }
    }

    string GetStringProperty(uint index, ETrackedDeviceProperty prop) {
        var err = ETrackedPropertyError.TrackedProp_Success;
        // A null buffer with size 0 only queries the required length, including the terminator; 0
        // means no value.
        uint length = System.GetStringTrackedDeviceProperty(index, prop, null, 0, ref err);
        if (length < 1) return null;
        propBuffer.Clear();
        propBuffer.EnsureCapacity((int)length);
        System.GetStringTrackedDeviceProperty(index, prop, propBuffer, length, ref err);
        // An error on the second call, for example a value that grew between calls, yields null so
        // the next poll retries.
        if (err != ETrackedPropertyError.TrackedProp_Success) return null;
        return propBuffer.ToString();
    }

    /// <summary>
    /// OpenVR row-major rigid transform (right-handed) into Unity (left-handed).
    /// Position is (X, Y, -Z); rotation is built from the mirrored forward and
    /// up axes.
    /// </summary>
    public static void ToUnity(HmdMatrix34_t m, out Vector3 position, out Quaternion rotation) {
        // The translation column is m3, m7, m11, and Z is negated to switch handedness.
        position = new Vector3(m.m3, m.m7, -m.m11);
        // OpenVR devices face -Z, so the Z column is negated and then mirrored; up is the Y column
        // mirrored the same way.
        var forward = new Vector3(-m.m2, -m.m6, m.m10);
        var up = new Vector3(m.m1, m.m5, -m.m9);
        // An all-zero matrix, as for an invalid pose, has zero axes, and identity avoids a
        // degenerate LookRotation.
        rotation = forward.sqrMagnitude > 0f && up.sqrMagnitude > 0f
            ? Quaternion.LookRotation(forward, up)
            : Quaternion.identity;
    }

    /// <summary>
    /// These arrays are indexed by OpenVR device index; 64 matches OpenVR's maximum tracked device
    /// count.
    /// </summary>
    readonly TrackedDevicePose_t[] poses = new TrackedDevicePose_t[64];
    readonly string[] serialCache = new string[64];
    readonly string[] modelCache = new string[64];
    readonly string[] renderModelCache = new string[64];
    readonly string[] systemCache = new string[64];
    readonly bool[] everTracked = new bool[64];
    /// <summary>
    /// The shared builder makes GetStringProperty usable from one thread at a time.
    /// </summary>
    readonly StringBuilder propBuffer = new StringBuilder(64);
}

/// <summary>
/// Listens for OSC tracker messages: float32 triples sent to
/// /tracking/trackers/{name}/position and /rotation. The latest position and
/// rotation are kept per name.
/// </summary>
public sealed class OscTrackerProbe {
    public const int Port = 9000;
    const string Prefix = "/tracking/trackers/";

    Socket socket;
    Thread thread;
    /// <summary>
    /// Volatile so the receiver thread sees Stop's write without a lock.
    /// </summary>
    volatile bool running;
    /// <summary>
    /// Guards both dictionaries, written by the receiver thread and read by Snapshot and Stop.
    /// </summary>
    readonly object gate = new object();
    readonly Dictionary<string, Vector3> positions = new Dictionary<string, Vector3>();
    readonly Dictionary<string, Quaternion> rotations = new Dictionary<string, Quaternion>();

    public void Start() {
        if (running) return;
        try {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Any, Port));
            socket.ReceiveTimeout = 100; // lets the loop re-check running
        } catch (SocketException) {
            socket?.Close();
            socket = null;
            return;
        }
        running = true;
        thread = new Thread(Loop) { IsBackground = true, Name = "OscTrackerProbe" };
        thread.Start();
    }

    public void Stop() {
        if (!running) return;
        running = false;
        // Join can wait up to one receive timeout, about 100 ms, before the socket is closed.
        thread.Join();
        socket.Close();
        socket = null;
        lock (gate) {
            positions.Clear();
            rotations.Clear();
        }
    }

    /// <summary>Copies the latest per-name poses; names without a rotation get identity.</summary>
    public void Snapshot(Dictionary<string, UnityEngine.Pose> output) {
        output.Clear();
        lock (gate) {
            // Entries come from positions, so a name that has only sent rotations is left out.
            foreach (var entry in positions) output[entry.Key] = new UnityEngine.Pose(entry.Value, rotations.TryGetValue(entry.Key, out var rotation) ? rotation : Quaternion.identity);
        }
    }

    void Loop() {
        // 65536 bytes is enough for any UDP datagram.
        var buffer = new byte[65536];
        while (running) {
            int count;
            try {
                count = socket.Receive(buffer);
            } catch (SocketException) {
                continue; // receive timeout, lets the loop re-check running
            } catch (ObjectDisposedException) {
                break;
            }
            try {
                ParsePacket(buffer, 0, count);
            } catch (Exception) {
                // One bad datagram must not kill the receiver.
            }
        }
    }

    void ParsePacket(byte[] data, int start, int length) {
        int end = start + length;
        // "#bundle" plus its padding takes 8 bytes and the timetag 8 more, so a bundle needs at
        // least 16 bytes and its elements start at offset 16.
        if (length >= 16 && ReadString(data, start, end, out var next) == "#bundle") {
            int pos = next + 8; // skip the 8-byte timetag, elements are length-prefixed
            while (pos + 4 <= end) {
                int elementLength = ReadInt(data, pos);
                pos += 4;
                // A bad element length abandons the rest of the bundle; elements parsed before it
                // keep their effect.
                if (elementLength <= 0 || pos + elementLength > end) return;
                // Recursion also handles bundles nested inside bundles.
                ParsePacket(data, pos, elementLength);
                pos += elementLength;
            }
            return;
        }

        var address = ReadString(data, start, end, out int tagPos);
        if (!address.StartsWith(Prefix)) return;
        var tags = ReadString(data, tagPos, end, out int argPos);
        // Only exactly three float arguments are accepted; other type tags are ignored.
        if (tags != ",fff" || argPos + 12 > end) return;
        var value = new Vector3(ReadFloat(data, argPos), ReadFloat(data, argPos + 4), ReadFloat(data, argPos + 8));

        var remainder = address.Substring(Prefix.Length);
        int slash = remainder.IndexOf('/');
        // For "/tracking/trackers/3/position" the name is "3" and the field is "position"; an
        // empty name or a missing slash is dropped.
        if (slash <= 0) return;
        var name = remainder.Substring(0, slash);
        var field = remainder.Substring(slash + 1);

        lock (gate) {
            if (field == "position") {
                positions[name] = value;
            } else if (field == "rotation") {
                // The triple is read as Euler angles in degrees.
                rotations[name] = Quaternion.Euler(value.x, value.y, value.z);
            }
        }
    }

    static string ReadString(byte[] data, int start, int end, out int next) {
        int nul = start;
        while (nul < end && data[nul] != 0) nul++;
        // For "abc" starting at 0 the terminator is at 3 and next is 4; for "abcd" it is at 4 and
        // next is 8.
        next = (nul + 4) & ~3; // OSC pads each string to a 4-byte boundary
        if (next > end) next = end;
        return Encoding.ASCII.GetString(data, start, nul - start);
    }

    static int ReadInt(byte[] data, int i) {
        // OSC integers are big-endian, so the bytes are assembled most significant first.
        return (data[i] << 24) | (data[i + 1] << 16) | (data[i + 2] << 8) | data[i + 3];
    }

    /// <summary>
    /// OSC float32 values are big-endian IEEE 754 bits reinterpreted as a float.
    /// </summary>
    static float ReadFloat(byte[] data, int i) => BitConverter.Int32BitsToSingle(ReadInt(data, i));
}
