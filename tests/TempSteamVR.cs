using System;
using System.IO;

/// <summary>
/// A SteamVR home in a temporary folder: XDG_DATA_HOME points at it while the test runs, so
/// openvrpaths.vrpath is found there the way DriverSettings finds it.
/// </summary>
sealed class TempSteamVR : IDisposable
{
    readonly string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public readonly string Home = Path.Combine(Path.GetTempPath(), "bridge-test-" + Guid.NewGuid().ToString("N"));
    public string Config { get { return Path.Combine(Home, "config"); } }

    public TempSteamVR()
    {
        Directory.CreateDirectory(Path.Combine(Home, "openvr"));
        Directory.CreateDirectory(Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    /// <summary>Writes openvrpaths.vrpath; null leaves a list out.</summary>
    public void Paths(string runtime, params string[] drivers)
    {
        File.WriteAllText(Path.Combine(Home, "openvr", "openvrpaths.vrpath"), JsonTree.ToText(new System.Collections.Generic.Dictionary<string, object>
        {
            { "config", new System.Collections.Generic.List<object> { Config } },
            { "external_drivers", new System.Collections.Generic.List<object>(drivers) },
            { "runtime", new System.Collections.Generic.List<object> { runtime ?? Path.Combine(Home, "runtime") } },
        }));
    }

    public void Write(string relative, string text)
    {
        var path = Path.Combine(Home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
