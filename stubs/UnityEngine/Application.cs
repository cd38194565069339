// Stands in for Unity's engine: the player's settings and state (Application, Screen, QualitySettings, Cursor, Time, Debug).
using System;
using System.IO;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        public static event Action quitting;

        // The player's data folder beside the program, as a Unity build lays it out.
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Bridge_Data");

        // Unity's Linux player keeps it under the XDG config folder, company then product.
        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                string path = Path.Combine(config, "unity3d", "Bridge");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1024;
        public static int height { get; private set; } = 768;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.Windowed;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        // The stand-in plays a development build.
        public static bool isDebugBuild => true;
    }
}
