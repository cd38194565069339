// Stand-in for the SteamVR runtime's own state: its paths registry, its tracked devices and its settings store, read from files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valve.VR
{
    /// <summary>
    /// devices.json in the runtime folder stands for what the running server knows about the
    /// tracked devices:
    /// <code>
    /// {
    ///   "rawToStanding": [x, y, z],   // raw tracking origin to standing origin, a translation in
    ///                                 // OpenVR space (metres); -y is the floor height in raw space
    ///   "devices": [                  // the array index is the device index; 0 is the headset
    ///     { "class": "HMD" | "Controller" | "GenericTracker" | "TrackingReference",
    ///       "serial": "...", "model": "...", "renderModel": "...",
    ///       "trackingSystem": "...",   // missing or empty: the property is not provided
    ///       "role": "LeftHand" | "RightHand" | "Invalid",          // default Invalid
    ///       "position": [x, y, z], "rotation": [x, y, z, w],       // standing pose, OpenVR space
    ///       "connected": true, "valid": true }                     // both default true
    ///   ]
    /// }
    /// </code>
    /// Comments and trailing commas are allowed, as in SteamVR's own files.
    /// </summary>
    internal sealed class DeviceFile
    {
        public float[] RawToStanding = new float[3];
        public List<DeviceEntry> Devices = new List<DeviceEntry>();
    }

    internal sealed class DeviceEntry
    {
        public ETrackedDeviceClass Class;
        public string Serial, Model, RenderModel, TrackingSystem;
        public ETrackedControllerRole Role;
        public float[] Position = new float[3];
        public float[] Rotation = { 0f, 0f, 0f, 1f };
        public bool Connected = true, Valid = true;
    }

    internal static class RuntimeFiles
    {
        public const string DeviceFileName = "devices.json";

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>
        /// A list of openvrpaths.vrpath ("runtime", "config", "external_drivers"), found where
        /// DriverSettings finds it; null when the registry cannot be read, empty when it lacks the list.
        /// </summary>
        public static List<string> Paths(string list)
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath");
            var root = Read<JsonElement?>(file);
            if (root == null || root.Value.ValueKind != JsonValueKind.Object) return null;
            var result = new List<string>();
            if (root.Value.TryGetProperty(list, out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String) result.Add(item.GetString());
                }
            }
            return result;
        }

        /// <summary>
        /// The file's content, or default when it is missing, unreadable or not JSON: a file caught
        /// half-written by an editor counts as not there this time.
        /// </summary>
        public static T Read<T>(string file)
        {
            try
            {
                return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options) : default(T);
            }
            catch (IOException) { return default(T); }
            catch (JsonException) { return default(T); }
        }

        /// <summary>
        /// The user's steamvr.vrsettings (first config folder) wins over each registered driver's
        /// resources/settings/default.vrsettings, in the registry's order. Read on every call, so a
        /// change shows at once. Null when no file holds the key.
        /// </summary>
        public static JsonElement? Setting(string section, string key)
        {
            var files = new List<string>();
            var config = Paths("config");
            if (config != null && config.Count > 0) files.Add(Path.Combine(config[0], "steamvr.vrsettings"));
            foreach (var driver in Paths("external_drivers") ?? new List<string>())
            {
                files.Add(Path.Combine(driver, "resources", "settings", "default.vrsettings"));
            }
            foreach (var file in files)
            {
                var root = Read<JsonElement?>(file);
                if (root != null && root.Value.ValueKind == JsonValueKind.Object
                    && root.Value.TryGetProperty(section, out var body) && body.ValueKind == JsonValueKind.Object
                    && body.TryGetProperty(key, out var value))
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// The 3x4 row-major pose of a position and a (normalised) rotation, the position moved by
        /// offset.
        /// </summary>
        public static HmdMatrix34_t Matrix(float[] p, float[] q, float[] offset)
        {
            var n = (float)Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
            float x = q[0] / n, y = q[1] / n, z = q[2] / n, w = q[3] / n;
            return new HmdMatrix34_t
            {
                m0 = 1f - 2f * (y * y + z * z), m1 = 2f * (x * y - z * w), m2 = 2f * (x * z + y * w), m3 = p[0] + offset[0],
                m4 = 2f * (x * y + z * w), m5 = 1f - 2f * (x * x + z * z), m6 = 2f * (y * z - x * w), m7 = p[1] + offset[1],
                m8 = 2f * (x * z - y * w), m9 = 2f * (y * z + x * w), m10 = 1f - 2f * (x * x + y * y), m11 = p[2] + offset[2],
            };
        }
    }
}
