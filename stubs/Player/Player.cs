// Stand-in for the Unity player: the host's part of running the program. It does what the scene and
// the engine do in a Unity build: one GameObject with a UIDocument holding the project's layout and
// the project's BridgeScreen, frames at 60 a second, and input; here the input is typed, one command
// a line:
//   click NAME                 pointer down, up and click at the element's centre (NAME/N: its N-th child)
//   down|move|up NAME X Y      pointer events at a local point of the element
//   wheel NAME DY              a wheel notch on the element
//   key q|e|escape|f7          a key press
//   mouse DX DY                mouse movement (counts)
//   scroll DY                  the mouse wheel, outside the panel
//   button down|up             the left mouse button, outside the panel
//   focus on|off               window focus
//   type NAME TEXT             text typed into a TextField
//   wait SECONDS               frames run on, commands wait
//   dump                       prints the window: size, cursor, element tree, scene objects
//   quit                       ends, as the end of input does
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public sealed class Player
{
    const int FrameRate = 60;
    const int KeyF7 = 0x76;

    // The user32 stand-in answers GetAsyncKeyState from the keys set here.
    [DllImport("user32.dll")]
    static extern void SetKeyDown(int key, int down);

    public readonly GameObject ScreenObject;
    public readonly VisualElement Root;
    readonly TextWriter output;
    readonly Stopwatch clock = Stopwatch.StartNew();
    double waitUntil;
    bool f7Held;

    public bool Quitting { get; private set; }

    public Player(TextWriter output)
    {
        this.output = output;
        ScreenObject = new GameObject("BridgeScreen");
        var document = ScreenObject.AddComponent<UIDocument>();
        document.visualTreeAsset = UxmlLoader.Load(Path.Combine(Application.dataPath, "UI", "Bridge.uxml"));
        Root = document.rootVisualElement;
        ScreenObject.AddComponent<BridgeScreen>();
    }

    /// <summary>Whether the last wait has run out, so the next command may run.</summary>
    public bool Ready { get { return clock.Elapsed.TotalSeconds >= waitUntil; } }

    public void Frame()
    {
        PlayerLoop.RunFrame();
        // A typed key is one press: down for the frame after it was typed, then up again.
        if (f7Held) { f7Held = false; SetKeyDown(KeyF7, 0); }
    }

    public void Execute(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        switch (words[0])
        {
            case "click": PanelInput.Click(Find(words[1])); break;
            case "down": PanelInput.PointerDown(Find(words[1]), Point(words, 2)); break;
            case "move": PanelInput.PointerMove(Find(words[1]), Point(words, 2)); break;
            case "up": PanelInput.PointerUp(Find(words[1]), Point(words, 2)); break;
            case "wheel": PanelInput.Wheel(Find(words[1]), new Vector2(0f, Number(words[2]))); break;
            case "key":
                if (words[1] == "f7") { SetKeyDown(KeyF7, 1); f7Held = true; }
                else InputFeed.PressKey(words[1]);
                break;
            case "mouse": InputFeed.MouseDelta(Point(words, 1)); break;
            case "scroll": InputFeed.Scroll(new Vector2(0f, Number(words[1]))); break;
            case "button": InputFeed.LeftButton(words[1] == "down"); break;
            case "focus": PlayerLoop.SetFocused(words[1] == "on"); break;
            case "type":
                PanelInput.Type((TextField)Find(words[1]), words.Length > 2 ? string.Join(" ", words, 2, words.Length - 2) : "");
                break;
            case "wait": waitUntil = clock.Elapsed.TotalSeconds + Number(words[1]); break;
            case "dump": output.Write(Dump()); output.Flush(); break;
            case "quit": Quitting = true; break;
            default: output.WriteLine("unknown command: " + line); break;
        }
    }

    public string Dump()
    {
        var text = new StringBuilder();
        text.AppendLine("window " + Screen.width + "x" + Screen.height);
        text.AppendLine("cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden"));
        text.Append(PanelInput.Dump(Root));
        text.AppendLine("objects");
        foreach (var o in PlayerLoop.SceneObjects)
        {
            var p = o.transform.localPosition;
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0} {1} ({2:0.###}, {3:0.###}, {4:0.###})",
                o.name, o.activeSelf ? "active" : "inactive", p.x, p.y, p.z));
        }
        return text.ToString();
    }

    /// <summary>An element by name, or NAME/N for the N-th child of one (the popup's items have no
    /// names).</summary>
    VisualElement Find(string name)
    {
        var parts = name.Split('/');
        var element = Root.Q<VisualElement>(parts[0]) ?? throw new ArgumentException("no element named " + parts[0]);
        return parts.Length > 1 ? element.Children().ElementAt(int.Parse(parts[1], CultureInfo.InvariantCulture)) : element;
    }

    static float Number(string word) { return float.Parse(word, CultureInfo.InvariantCulture); }

    static Vector2 Point(string[] words, int at) { return new Vector2(Number(words[at]), Number(words[at + 1])); }

    static int Main(string[] args)
    {
        // The arguments reach the program through Environment.GetCommandLineArgs, as in a Unity build.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var player = new Player(Console.Out);
        var frames = Stopwatch.StartNew();
        long frame = 0;
        while (!player.Quitting)
        {
            // One command a frame, so that each input lands in a frame of its own.
            if (player.Ready)
            {
                if (lines.TryTake(out var line))
                {
                    try { player.Execute(line); }
                    // Like Unity, which logs an exception thrown in a handler and plays on.
                    catch (Exception e) { Console.WriteLine("exception in '" + line + "': " + e); }
                }
                else if (lines.IsCompleted) break;
            }
            player.Frame();
            frame++;
            var sleep = frame * 1000.0 / FrameRate - frames.Elapsed.TotalMilliseconds;
            if (sleep > 0) Thread.Sleep((int)sleep);
        }
        PlayerLoop.Quit();
        return 0;
    }
}
