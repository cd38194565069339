/*
 * Finds this driver's install folder through OpenVR's openvrpaths.vrpath and reads its port
 * setting with regular expressions rather than a JSON parser. ReadPort starts from DefaultPort,
 * lets the driver's bundled default.vrsettings override it, then lets the user's
 * steamvr.vrsettings override that, so the last file holding a value wins. Each file read goes
 * through ReadOrNull, so a missing or unreadable file leaves the current value in place.
 */
using System;
using System.Text.RegularExpressions;

/// <summary>
/// SteamVR 驱动的设置。
///
/// 端口用不上 SteamVR 自带的读文件接口（VRSettings），它解析不了文件开头的 //。
/// </summary>
public static class DriverSettings
{
    /// <summary>驱动文件夹里 driver.vrdrivermanifest 的 name。</summary>
    public const string DriverName = "jaldanex";

    /// <summary>上一个开源版起的名字，改名前发过的包还是它。</summary>
    public const string OldDriverName = "dollars";

    /// <summary>没设过 port 时的默认值，和 driver.cpp 一致。</summary>
    public const int DefaultPort = 40439;

    /// <summary>
    /// openvrpaths.vrpath 记的 external_drivers 里，manifest 里 name 是 DriverName 的那一项，要遍历找。
    /// </summary>
    public static string FindDriverFolder()
    {
        string text = ReadOrNull(VrPathFile);
        if (text == null) return null;
        // The lazy match stops at the first ']' and keeps only the list body. Each quoted entry is
        // then pulled out with its escapes and unescaped, so doubled backslashes in a JSON path
        // become single ones.
        Match list = Regex.Match(text, "\"external_drivers\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
        if (!list.Success) return null;
        foreach (Match item in Regex.Matches(list.Groups[1].Value, @"""((?:[^""\\]|\\.)*)"""))
        {
            string dir = Regex.Unescape(item.Groups[1].Value);
            string manifest = ReadOrNull(System.IO.Path.Combine(dir, "driver.vrdrivermanifest"));
            // The first folder whose manifest carries DriverName wins; folders without a readable
            // manifest are skipped.
            if (manifest != null && Regex.IsMatch(manifest, "\"name\"\\s*:\\s*\"" + DriverName + "\"")) return dir;
        }
        return null;
    }

    public static int ReadPort()
    {
        int port = DefaultPort;
        string folder = FindDriverFolder();
        if (folder != null) ReadSectionInt(System.IO.Path.Combine(folder, "resources", "settings", "default.vrsettings"), ref port);

        string text = ReadOrNull(VrPathFile);
        if (text == null) return port;
        // Only the first entry of the config array is used. Its file is read last so the user's
        // value wins, e.g. 40439, then 40440 from the driver file, then 40500 from the user file.
        Match config = Regex.Match(text, "\"config\"\\s*:\\s*\\[\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Singleline);
        if (config.Success) ReadSectionInt(System.IO.Path.Combine(Regex.Unescape(config.Groups[1].Value), "steamvr.vrsettings"), ref port);
        return port;
    }

    internal static string VrPathFile
    {
        get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath"); }
    }

    private static void ReadSectionInt(string file, ref int value)
    {
        string text = ReadOrNull(file);
        if (text == null) return;
        // Only a section body with no nested braces matches; a missing section or port leaves
        // value untouched.
        Match section = Regex.Match(text, "\"driver_" + DriverName + "\"\\s*:\\s*\\{([^{}]*)\\}", RegexOptions.Singleline);
        if (!section.Success) return;
        Match port = Regex.Match(section.Groups[1].Value, "\"port\"\\s*:\\s*(\\d+)");
        if (port.Success) value = int.Parse(port.Groups[1].Value);
    }

    private static string ReadOrNull(string file)
    {
        try { return System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null; }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
