using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The page's driver section: installing or removing the SteamVR driver, and choosing what it
/// provides.
/// </summary>
public sealed class DriverPage
{
    public bool Visible { get; private set; }

    /// <summary>The display name of a driver mode.</summary>
    public static string ModeName(DriverInstaller.DriverMode m) =>
        Strings.Get(ModeKeys[m == DriverInstaller.DriverMode.Hybrid ? 1 : 0]);

    public DriverInstaller.Status Status { get; private set; }

    private int fov = 90;
    // Hip, Feet, Chest, Elbows, Knees.
    private readonly bool[] parts = { true, true, false, false, false };

    /// <summary>The body parts the settings being shown name. In Hybrid mode only the fixed
    /// hybrid set is valid.</summary>
    private bool[] ShownParts => mode == DriverInstaller.DriverMode.Hybrid ? HybridParts : parts;

    /// <summary>
    /// This order must match the parts arrays and the element names used to look up the rows.
    /// </summary>
    private static readonly string[] PartNames = { "Hip", "Feet", "Chest", "Elbows", "Knees" };

    // Virtual first: it is the mode shown by default.
    private static readonly DriverInstaller.DriverMode[] ModeChoices =
    {
        DriverInstaller.DriverMode.Virtual,
        DriverInstaller.DriverMode.Hybrid,
    };
    /// <summary>
    /// This is indexed in parallel with ModeChoices, so both lists must keep the same order.
    /// </summary>
    private static readonly string[] ModeKeys =
    {
        "Bridge.Driver.Mode.Virtual",
        "Bridge.Driver.Mode.Hybrid",
    };

    // Chosen in Hybrid mode: only the joints the driver steers with SteamVR trackers.
    private static readonly bool[] HybridParts = { true, true, false, false, false };

    private readonly VisualElement root, stateDot;
    private readonly DriverInstaller installer;
    private readonly Action settingsWritten;
    private readonly Label state, fovValue, pointsCount;
    private readonly Button fovDown, fovUp;
    private readonly Button register, remove, modeButton;
    private readonly Label modeText;
    private readonly VisualElement popup, fovRow, baseSwitch;
    private readonly VisualElement[] partSwitches;
    private readonly TextField port;
    private DriverInstaller.DriverMode mode;
    private double nextRefresh;
    // The installer's refresh runs on a worker thread; the next refresh waits for it.
    private Task<DriverInstaller.Status> reading;

    private static readonly Color ChevronColor = new Color32(156, 163, 175, 255);

    // Seconds between background readings of the installation state.
    private const double RefreshSeconds = 1.0;

    // The mode popup opens below its button.
    private const float PopupGap = 4f;

    /// <summary>
    /// Where the finished driver lies: the repo's editor driver folder in the editor, otherwise
    /// the folder beside the app's data folder.
    /// </summary>
    public static string DriverFolder => Application.isEditor
        ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Driver", "editor", "jaldanex"))
        : Path.Combine(Path.GetDirectoryName(Application.dataPath), "jaldanex");

    /// <summary>
    /// The repo's driver build folder to install from — or null in a release build.
    /// </summary>
    public static string SourceFolder => Application.isEditor
        ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Driver", "dist", "jaldanex"))
        : null;

    public DriverPage(VisualElement root, DriverInstaller installer, Action settingsWritten)
    {
        this.root = root;
        this.installer = installer;
        this.settingsWritten = settingsWritten;
        stateDot = root.Q<VisualElement>("bridgeDriverStateDot");
        state = root.Q<Label>("bridgeDriverState");
        modeButton = root.Q<Button>("bridgeDriverMode");
        modeText = root.Q<Label>("bridgeDriverModeText");
        popup = root.Q<VisualElement>("bridgeDropdownPopup");
        baseSwitch = root.Q<VisualElement>("bridgeDriverPartBase");
        fovRow = root.Q<VisualElement>("bridgeDriverFovRow");
        fovValue = root.Q<Label>("bridgeDriverFovValue");
        fovDown = root.Q<Button>("bridgeDriverFovDown");
        fovUp = root.Q<Button>("bridgeDriverFovUp");
        pointsCount = root.Q<Label>("bridgeDriverPointsCount");
        partSwitches = new VisualElement[PartNames.Length];
        for (int i = 0; i < PartNames.Length; i++)
            partSwitches[i] = root.Q<VisualElement>("bridgeDriverPart" + PartNames[i]);
        port = root.Q<TextField>("bridgeDriverPort");
        register = root.Q<Button>("bridgeDriverRegister");
        remove = root.Q<Button>("bridgeDriverRemove");
        installer.Logged += _ => { };

        modeButton.clicked += ToggleModePopup;
        var chevron = root.Q<VisualElement>("bridgeDriverModeChevron");
        // += keeps any drawing already attached to the chevron and adds ours after it.
        chevron.generateVisualContent += DrawChevron;
        // TrickleDown lets the root see the press before any child can stop it.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);

        fovDown.clicked += () => StepFov(-1);
        fovUp.clicked += () => StepFov(+1);
        // Each row is itself the toggle; hybrid mode locks them.
        for (int i = 0; i < partSwitches.Length; i++)
        {
            int part = i;
            partSwitches[i].RegisterCallback<ClickEvent>(_ =>
            {
                // In Hybrid mode clicks are ignored, so the user's own set survives the mode
                // change.
                if (mode == DriverInstaller.DriverMode.Hybrid) return;
                parts[part] = !parts[part];
                ShowSettings();
            }, TrickleDown.NoTrickleDown);
        }

        port.RegisterValueChangedCallback(ev =>
        {
            // Non-digits are stripped as they are typed, so the field can never hold a sign; a
            // null value counts as empty.
            string digits = Regex.Replace(ev.newValue ?? "", @"[^0-9]", "");
            // Writing back without notify keeps this callback from firing on its own change.
            if (digits != ev.newValue) port.SetValueWithoutNotify(digits);
        });

        register.clicked += () => Act(() => installer.Register(
            mode, false, fov, (bool[])ShownParts.Clone(), Port()));
        remove.clicked += () => Act(installer.Remove);

        // Scan only — the per-frame refresh takes over from here.
        Status = installer.Refresh();
    }

    /// <summary>
    /// Shows or hides the page; showing it loads the saved settings and refreshes the state.
    /// </summary>
    public void SetVisible(bool visible)
    {
        // Repeating the current visibility does nothing, so a second show does not reload saved
        // settings.
        if (visible == Visible) return;
        Visible = visible;
        ClosePopup();
        root.EnableInClassList("driver-page", visible);
        if (!visible) return;
        // Loading goes into a scratch array so that a failed load leaves the current parts as they
        // were.
        var loadedParts = new bool[parts.Length];
        if (installer.LoadSettings(out var loadedMode, out bool _, out int f, loadedParts, out int p))
        {
            mode = loadedMode;
            fov = f;
            // A saved Hybrid mode leaves the user's own parts untouched, so switching back to
            // Virtual shows the set chosen before.
            if (loadedMode != DriverInstaller.DriverMode.Hybrid) Array.Copy(loadedParts, parts, parts.Length);
            port.SetValueWithoutNotify(p.ToString());
        }
        ShowSettings();
        RefreshStatus();
    }

    /// <summary>Reads the installation state once per RefreshSeconds, with one read in flight.</summary>
    public void Tick()
    {
        if (reading != null && reading.IsCompleted)
        {
            // A faulted read is dropped silently: Status keeps its last value, and the next read
            // starts once nextRefresh passes.
            if (!reading.IsFaulted) { Status = reading.Result; ShowStatus(); }
            reading = null;
        }
        // The gate is taken when a read starts, not when it ends, so a read that runs past
        // RefreshSeconds is followed immediately by the next one.
        if (reading == null && BridgeClock.Now >= nextRefresh)
        {
            nextRefresh = BridgeClock.Now + RefreshSeconds;
            // The scan runs on a worker thread; Status and the labels are only written here in
            // Tick, never from the task.
            reading = Task.Run(installer.Refresh);
        }
    }

    public void RefreshTexts()
    {
        ShowSettings();
        ShowStatus();
    }

    private void Act(Action action)
    {
        action();
        // Every action overwrites the previous error with the installer's current one.
        actionError = installer.LastError;
        RefreshStatus();
        // This runs after every action, removal included.
        settingsWritten();
    }

    private int Port()
    {
        // Empty or overflowing text falls back to 40439; anything else is clamped, e.g. "80"
        // becomes 1024 and "70000" becomes 65535. The clamped value is written back to the field.
        int p = int.TryParse(port.value, out var v) ? v : DriverSettings.DefaultPort;
        p = Mathf.Clamp(p, 1024, 65535);
        port.SetValueWithoutNotify(p.ToString());
        return p;
    }

    // FOV is a ladder: steppers walk the rungs.
    private void StepFov(int direction)
    {
        var rungs = DriverInstaller.FovChoices;
        if (direction > 0)
        {
            foreach (var r in rungs)
            {
                // This assumes FovChoices is ascending. A value between rungs, such as a loaded
                // 95, steps to the next rung above; at the top rung nothing changes.
                if (r > fov) { fov = r; break; }
            }
        }
        else
        {
            for (int i = rungs.Length - 1; i >= 0; i--)
            {
                if (rungs[i] < fov) { fov = rungs[i]; break; }
            }
        }
        ShowSettings();
    }

    private void ShowSettings()
    {
        bool hybrid = mode == DriverInstaller.DriverMode.Hybrid;
        modeText.text = ModeName(mode);
        // The base rows share one container and its caption, so the container carries them.
        baseSwitch.parent.style.display = hybrid ? DisplayStyle.None : DisplayStyle.Flex;
        fovRow.style.display = hybrid ? DisplayStyle.None : DisplayStyle.Flex;
        fovValue.text = fov + "°";
        var rungs = DriverInstaller.FovChoices;
        // The steppers are disabled at either end of the ladder, which also depends on the rungs
        // being ascending.
        fovDown.SetEnabled(fov > rungs[0]);
        fovUp.SetEnabled(fov < rungs[rungs.Length - 1]);

        // In hybrid mode the switches are locked to the hybrid set.
        var shown = ShownParts;
        for (int i = 0; i < partSwitches.Length; i++)
        {
            partSwitches[i].EnableInClassList("is-checked", shown[i]);
            partSwitches[i].EnableInClassList("is-locked", hybrid);
            // A locked joint is off, so its row goes too — only the trackers stay shown.
            partSwitches[i].parent.style.display = hybrid && !HybridParts[i]
                ? DisplayStyle.None : DisplayStyle.Flex;
        }
        pointsCount.text = DriverInstaller.Points(shown, mode, false).ToString();
    }

    private void ToggleModePopup()
    {
        if (popup.ClassListContains("is-open")) { ClosePopup(); return; }
        popup.Clear();
        for (int i = 0; i < ModeChoices.Length; i++)
        {
            var choice = ModeChoices[i];
            var item = new Button { text = Strings.Get(ModeKeys[i]) };
            item.AddToClassList("bridge-popup-item");
            item.EnableInClassList("is-selected", choice == mode);
            item.clicked += () =>
            {
                ClosePopup();
                // Picking the mode already chosen only closes the popup.
                if (choice == mode) return;
                mode = choice;
                ShowSettings();
            };
            popup.Add(item);
        }
        // Coordinates are in the popup's parent space: left edge and width match the button,
        // directly below its bottom edge.
        var button = modeButton.worldBound;
        var host = popup.parent.worldBound;
        popup.style.left = button.x - host.x;
        popup.style.top = button.yMax - host.y + PopupGap;
        popup.style.width = button.width;
        popup.AddToClassList("is-open");
    }

    private void ClosePopup() => popup.RemoveFromClassList("is-open");

    // A click outside the open popup and its button closes it.
    private void OnRootPointerDown(PointerDownEvent e)
    {
        if (!popup.ClassListContains("is-open")) return;
        // Presses on the mode button are ignored here so its click handler alone toggles the
        // popup; otherwise the press would close it and the click would reopen it.
        if (popup.worldBound.Contains(e.position) || modeButton.worldBound.Contains(e.position)) return;
        ClosePopup();
    }

    private static void DrawChevron(MeshGenerationContext context)
    {
        var rect = context.visualElement.contentRect;
        // The chevron spans ±4 units, 80% of the width, with a stroke two units wide; for example,
        // a width of 20 gives a unit of 2 and a 4 px line.
        float unit = rect.width / 10f;
        var center = rect.center;
        var painter = context.painter2D;
        painter.strokeColor = ChevronColor;
        painter.lineWidth = 2f * unit;
        painter.lineCap = LineCap.Round;
        painter.lineJoin = LineJoin.Round;
        painter.BeginPath();
        painter.MoveTo(center + new Vector2(-4f, -2f) * unit);
        painter.LineTo(center + new Vector2(+0f, +2f) * unit);
        painter.LineTo(center + new Vector2(+4f, -2f) * unit);
        painter.Stroke();
    }

    private void RefreshStatus()
    {
        // Action paths refresh right away and push the next scheduled read out by the full gate.
        nextRefresh = BridgeClock.Now + RefreshSeconds;
        // Dropping the task without awaiting it means its result is never read, so an older scan
        // cannot overwrite the fresh status taken on the next line.
        reading = null; // an in-flight read predates this change
        Status = installer.Refresh();
        ShowStatus();
    }

    /// <summary>Last action error, shown in place of the state label.</summary>
    private string actionError;

    private void ShowStatus()
    {
        var s = Status;
        bool installedFully = s.registration == DriverInstaller.Registration.Yes && s.upToDate
            && s.roomWritten && s.rolesWritten;
        // The checks run in order: a missing driver outranks a missing SteamVR, and both outrank
        // every installation state.
        state.text = Strings.Get(
            !s.driverPresent ? "Bridge.Driver.State.NoDriver"
          : !s.steamvrFound ? "Bridge.Driver.Log.NotFound"
          : installedFully ? "Bridge.Driver.State.Installed"
          : s.NeedsUpdate ? "Bridge.Driver.State.Update"
          : s.registration == DriverInstaller.Registration.Yes ? "Bridge.Driver.State.Reinstall"
          : "Bridge.Driver.State.NotInstalled");
        // The dot is lit only when everything is in place and the last action succeeded.
        stateDot.EnableInClassList("is-ok", s.driverPresent && s.steamvrFound && installedFully && actionError == null);
        // The error replaces the state text, but the dot has already been turned off above.
        if (actionError != null) state.text = actionError;
        register.SetEnabled(s.CanAct);
        remove.SetEnabled(s.CanAct);
    }

    /// <summary>Caption text shared by this page's field rows.</summary>
    public static void ApplyTexts(VisualElement root)
    {
        root.Q<Label>("bridgeDriverModeCaption").text = Strings.Get("Bridge.Driver.Label.Mode");
        // This shows the default mode name; ShowSettings replaces it with the current mode.
        root.Q<Label>("bridgeDriverModeText").text = Strings.Get(ModeKeys[0]);
        root.Q<Label>("bridgeDriverPointsCaption").text = Strings.Get("Bridge.Driver.Label.Tracking");
        root.Q<Label>("bridgeDriverPointsUnit").text = Strings.Get("Bridge.Driver.Points.Unit");
        root.Q<Label>("bridgeDriverPartBaseLabel").text = Strings.Get("Bridge.Driver.Part.Base");
        foreach (var part in PartNames)
            root.Q<Label>("bridgeDriverPart" + part + "Label").text = Strings.Get("Bridge.Driver.Part." + part);
        root.Q<Label>("bridgeDriverPortCaption").text = Strings.Get("Bridge.Driver.Label.Port");
        root.Q<Button>("bridgeDriverRegister").text = Strings.Get("Bridge.Driver.Action.Install");
        root.Q<Button>("bridgeDriverRemove").text = Strings.Get("Bridge.Driver.Action.Uninstall");
    }
}
