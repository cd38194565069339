/*
 * Runs the bridge's main window. Each frame it polls the SteamVR source, turns mouse and keyboard
 * input into virtual right and left controller input on BridgeCore, and redraws the panel from the
 * core, link and driver-page state. Awake builds core and link before OnEnable wires UI callbacks
 * into the core, and Unity's call order guarantees that. Mouse mode is a small state machine over
 * actionMenu, menuOpening, menuClosing and actionCloseAt. It spaces out menu-key taps and holds on
 * the right controller, and TickMouse polls core.IsPressing to learn when each press has ended.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

/// <summary>桥接前端的主界面。
/// SteamVR 追踪源 -> <see cref="BridgeCore"/> -> <see cref="BridgeLink"/>；
/// 另含鼠标模式、驱动页与设备预览。</summary>
[RequireComponent(typeof(UIDocument))]
public sealed class BridgeScreen : MonoBehaviour
{
    /// <summary>窗口大小（竖屏比例）。</summary>
    public const int WindowWidth = 480;
    public const int WindowHeight = 720;

    /// <summary>UI Toolkit 的布局尺寸；展开预览时扩大的只是桌面窗口。</summary>
    public const int LayoutWidth = 480;
    public const int LayoutHeight = 720;

    /// <summary>预览打开时的桌面窗口宽度。高度保持不变。</summary>
    public const int PreviewWindowWidth = 1280;

    /// <summary>
    /// Data older than this many seconds counts as stale. RefreshPanel uses the same limit for the
    /// tracker age (status dot) and for the driver's last heartbeat time.
    /// </summary>
    const double TrackerFreshSeconds = 0.5;
    const int FrameRate = 60;

    /// <summary>轻点菜单键的持续秒数，以及长按菜单键的持续秒数。</summary>
    const double MenuTapSeconds = 0.2;
    /// <summary>
    /// Both values go to core.PressFor. TickMouse never times these itself; it watches
    /// core.IsPressing to see when a press is over.
    /// </summary>
    const double MenuHoldSeconds = 1.0;

    /// <summary>虚拟触摸板的满量程。鼠标每移动这么多计数器就到一个边缘。</summary>
    const float PadRangeCounts = 120f;

    /// <summary>锁鼠标真正生效前读到的是横跨整屏的一段位移。跳过刚锁定的那几帧。</summary>
    const int MouseSkipFrames = 2;

    /// <summary>
    /// Created at field initialisation, so it exists before Awake and before the preview binds to
    /// it. OnDestroy shuts it down.
    /// </summary>
    private readonly OpenVRDeviceSource steamvr = new OpenVRDeviceSource();
    BridgeCore core;
    BridgeLink link;

    const float SteamVRRetrySeconds = 5f;
    /// <summary>
    /// Starts at 0, so the first TickSteamVR tries to connect immediately.
    /// </summary>
    float steamvrRetryAt;
    /// <summary>
    /// Cleared on every successful (re)connect and set once a floor height and a standing-relative
    /// HMD reading are both available.
    /// </summary>
    bool floorChecked;

    // ===== 面板 =====
    VisualElement root;
    /// <summary>
    /// Index 0 is the left view and index 1 the right, matching the userRight = i == 1 convention
    /// used in every core call.
    /// </summary>
    readonly IndexControllerView[] controllers = new IndexControllerView[2];

    Label mouseText;
    Label confirmText;
    Label alignText;

    /// <summary>混合模式下的对齐状态文字。</summary>
    Label alignState;
    Label status;
    Label title;
    const float AlignStateSeconds = 1f;
    /// <summary>
    /// Unscaled time before which RefreshAlignState returns without querying.
    /// </summary>
    float alignStateAt;
    VisualElement confirmFill;
    VisualElement alignFill;
    VisualElement statusDot;
    Button confirmButton;
    Button alignButton;
    Button flyingButton;
    Button mouseButton;
    Button driverButton;
    Button previewButton;
    Label flyingText;
    VRChatCameraOsc vrchatCamera;

    CountdownBeep confirmBeep;
    CountdownBeep alignBeep;

    DriverPage driverPage;
    DevicePreview preview;

    // ===== 鼠标模式 =====
    bool mouseMode;
    /// <summary>
    /// Frames left whose mouse delta is thrown away. EnterMouse sets it to MouseSkipFrames.
    /// </summary>
    int mouseSkip;

    /// <summary>操作菜单是否开着。</summary>
    bool actionMenu;
    /// <summary>
    /// Zero means no pending hold. Otherwise it is the BridgeClock time after which TickMouse
    /// issues the long menu press. While it is nonzero, Q and E are ignored.
    /// </summary>
    double actionCloseAt;

    /// <summary>已摆出菜单姿势，正等它就位后再按菜单键。</summary>
    bool menuOpening;

    /// <summary>收起菜单（再按一次 Q）：菜单键松开后再放下菜单姿势。</summary>
    bool menuClosing;

    /// <summary>上一拍菜单键有没有按住。</summary>
    bool menuWasPressing;

    /// <summary>
    /// Right-hand virtual trackpad position while the action menu is open, always kept within the
    /// unit circle.
    /// </summary>
    Vector2 pad;
    /// <summary>
    /// Remembers which hand got the trigger press, so the release goes to the same hand even if the
    /// action menu opened or closed while the button was held.
    /// </summary>
    bool triggerRight;

    void Awake()
    {
        // Keeps Update running while the window is unfocused. With vSync off, the 60 fps target
        // governs the frame rate.
        Application.runInBackground = true;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = FrameRate;
        Screen.SetResolution(WindowWidth, WindowHeight, FullScreenMode.Windowed);
        ApplyCommandLineLanguage();

        // Core and link must exist here, because WirePanel in OnEnable subscribes buttons directly
        // to core methods.
        core = new BridgeCore();
        link = new BridgeLink(core, DriverSettings.ReadPort());
        vrchatCamera = new VRChatCameraOsc();
    }

    /// <summary>命令行语言参数：匹配到已有的 Locale 就切换过去，否则保持原选择。</summary>
    static void ApplyCommandLineLanguage()
    {
        // The loop scans every argument, so the last matching flag wins. For example,
        // "-language=en -language=ja" selects ja. Only these exact spellings are recognised, and
        // zh-CN maps to the locale code zh-Hans.
        string code = null;
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            switch (arg)
            {
                case "-language=en": code = "en"; break;
                case "-language=zh-CN": code = "zh-Hans"; break;
                case "-language=ja": code = "ja"; break;
            }
        }
        if (code == null) return;

        // If no available locale has the code, the selection stays unchanged.
        foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
            if (locale.Identifier.Code == code) LocalizationSettings.SelectedLocale = locale;
    }

    void OnEnable()
    {
        // All later queries, including the driver page and the preview, look up elements under
        // this "root" element.
        root = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("root");
        WirePanel();

        var driver = new DriverInstaller(DriverPage.DriverFolder, DriverPage.SourceFolder);
        // RestartLink is passed in so the driver page can rebuild the link with a freshly read
        // port.
        driverPage = new DriverPage(root, driver, RestartLink);

        // The preview component is added at runtime and shares the same core and SteamVR source as
        // this screen.
        preview = gameObject.AddComponent<DevicePreview>();
        preview.Bind(root.Q<VisualElement>("bridgePreviewView"),
                     root.Q<Label>("bridgePreviewStatus"),
                     root.Q<Button>("bridgePreviewReset"),
                     core, steamvr);
        previewButton = root.Q<Button>("bridgePreviewBtn");
        previewButton.clicked += () => SetPreview(!preview.Open);
        driverButton = root.Q<Button>("bridgeDriverBtn");
        driverButton.clicked += () =>
        {
            driverPage.SetVisible(!driverPage.Visible);
            RefreshDriverButton();
        };

        // This must follow the creation of driverPage, because RefreshTexts calls
        // driverPage.RefreshTexts.
        RefreshTexts();
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    void OnLocaleChanged(UnityEngine.Localization.Locale _) => RefreshTexts();

    void OnDestroy()
    {
        // Unlocks and shows the cursor in case the window closes during mouse mode.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        link?.Dispose();
        vrchatCamera?.Dispose();
        steamvr.Shutdown();
    }

    void Update()
    {
        // TickMouse runs before RefreshPanel, so a mouse-mode change made this frame is already
        // visible in the mouse button's state. RefreshDriverButton runs last, so it picks up a
        // visibility change from driverPage.Tick.
        TickSteamVR();
        LatencyTrace.PollKey();
        TickMouse();
        RefreshPanel();
        driverPage.Tick();
        RefreshDriverButton();
    }

    /// <summary>打开或关闭设备预览，并相应调整窗口宽度。</summary>
    void SetPreview(bool open)
    {
        preview.Open = open;
        root.EnableInClassList("preview-open", open);
        previewButton.EnableInClassList("is-primary", open);
        // Only the desktop window width changes. The height stays WindowHeight in both states.
        Screen.SetResolution(open ? PreviewWindowWidth : WindowWidth, WindowHeight, FullScreenMode.Windowed);
    }

    // ------------------------------------------------------------ SteamVR 追踪源

    void TickSteamVR()
    {
        // While disconnected, TryInit runs at most once every SteamVRRetrySeconds. The next
        // attempt time is pushed forward before trying, so a failed attempt also waits 5 s.
        if (!steamvr.Connected && Time.unscaledTime >= steamvrRetryAt)
        {
            steamvrRetryAt = Time.unscaledTime + SteamVRRetrySeconds;
            if (steamvr.TryInit()) floorChecked = false;
        }
        // Runs every frame, whether or not the connection succeeded.
        steamvr.PollEvents();

        // 每帧把地面高度交给连接。
        bool hasFloor = steamvr.TryGetFloorRawY(out float floorRawY);
        // The false case is passed too, so the link learns every frame whether a floor height
        // exists.
        link.SetFloor(hasFloor, floorRawY);
        if (hasFloor && !floorChecked
            && steamvr.TryGetHmdRawMinusStanding(out _))
        {
            floorChecked = true;
        }
    }

    void RestartLink()
    {
        // The old link is disposed before the new one is created, and the new one takes whatever
        // port the driver settings hold now.
        link.Dispose();
        link = new BridgeLink(core, DriverSettings.ReadPort());
    }

    void RefreshDriverButton()
    {
        // 鼠标模式下禁用驱动按钮。
        SetEnabled(driverButton, !mouseMode);
        // Assigned only on change, because this runs every frame.
        string text = Strings.Get(driverPage.Visible ? "Bridge.Driver.Back" : "Bridge.Driver.Open");
        if (driverButton.text != text) driverButton.text = text;
    }

    // ------------------------------------------------------------ 面板

    void WirePanel()
    {
        confirmButton = root.Q<Button>("steamvrConfirmBtn");
        confirmFill = confirmButton.Q<VisualElement>(null, "steamvr-lock-fill");
        confirmText = confirmButton.Q<Label>(null, "steamvr-lock-text");
        // Clicks go straight to the core. RefreshPanel reads the countdown state back each frame.
        confirmButton.clicked += core.ToggleConfirmCalibration;

        alignButton = root.Q<Button>("bridgeAlignBtn");
        alignFill = alignButton.Q<VisualElement>(null, "steamvr-lock-fill");
        alignText = alignButton.Q<Label>(null, "steamvr-lock-text");
        alignButton.clicked += core.ToggleAlign;

        alignState = root.Q<Label>("bridgeAlignState");

        flyingButton = root.Q<Button>("bridgeFlyingBtn");
        flyingText = flyingButton.Q<Label>(null, "steamvr-lock-text");
        // Flying is null while the state is unknown. GetValueOrDefault then gives false, so the
        // first click requests flying on.
        flyingButton.clicked += () => vrchatCamera.SetFlying(!vrchatCamera.Flying.GetValueOrDefault());

        // Each beep is seeded with the core's current done counter, so no completion tone plays at
        // startup.
        confirmBeep = new CountdownBeep(core.ConfirmCalibrationDone);
        alignBeep = new CountdownBeep(core.AlignRequest);

        mouseButton = root.Q<Button>("steamvrMouseBtn");
        mouseText = root.Q<Label>("steamvrMouseText");
        mouseButton.clicked += EnterMouse;

        status = root.Q<Label>("bridgeStatus");
        title = root.Q<Label>("bridgeTitle");
        statusDot = root.Q<VisualElement>("bridgeStatusDot");

        for (int i = 0; i < 2; i++)
        {
            bool userRight = i == 1;
            var controller = root.Q<IndexControllerView>(userRight ? "steamvrControllerRight" : "steamvrControllerLeft");
            // The closure captures this iteration's userRight, so each view feeds clicks and
            // trackpad drags to its own hand in the core.
            controller.ButtonChanged += (bit, down) => core.SetPanelButton(userRight, bit, down);
            controller.TrackpadMoved += position => core.SetPanelTrackpad(userRight, position);
            controllers[i] = controller;
        }
    }

    /// <summary>语言切换时整面板重填一遍。</summary>
    void RefreshTexts()
    {
        ApplyTexts(root);
        driverPage.RefreshTexts();
        RefreshDriverButton();
    }

    /// <summary>
    /// Both buttons show their countdown length in seconds.
    /// </summary>
    static string ConfirmButtonText =>
        string.Format(Strings.Get("Bridge.VRChat.Confirm.Button"),
                      Mathf.RoundToInt(BridgeCore.ConfirmCalibrationSeconds));

    static string AlignButtonText =>
        string.Format(Strings.Get("Bridge.Hybrid.Align.Button"),
                      Mathf.RoundToInt(BridgeCore.AlignSeconds));

    /// <summary>在 <paramref name="root"/> 下把所有静态界面文字按当前语言填一遍。</summary>
    public static void ApplyTexts(VisualElement root)
    {
        root.EnableInClassList("lang-ja", Strings.IsJapanese);
        root.EnableInClassList("lang-zh", Strings.IsChinese);
        root.Q<Button>("steamvrConfirmBtn").Q<Label>(null, "steamvr-lock-text").text = ConfirmButtonText;
        root.Q<Button>("bridgeAlignBtn").Q<Label>(null, "steamvr-lock-text").text = AlignButtonText;
        // The align-state and status labels only get placeholder text here. RefreshPanel replaces
        // the status on the next frame, and RefreshAlignState replaces the align state in hybrid
        // mode.
        root.Q<Label>("bridgeAlignState").text = Strings.Get("Bridge.Hybrid.NotAligned");
        root.Q<Label>("steamvrMouseText").text = Strings.Get("Main.SteamVR.Mouse.Enter");
        root.Q<Button>("bridgeFlyingBtn").Q<Label>(null, "steamvr-lock-text").text = Strings.Get("Bridge.VRChat.Flying");
        root.Q<Label>("bridgeStatus").text = Strings.Get("Bridge.Status.WaitingData");
        root.Q<Label>("bridgeMouseBanner").text = Strings.Get("Bridge.Mouse.Banner");
        root.Q<Label>("bridgeMouseRelease").text = Strings.Get("Bridge.Mouse.Release");
        root.Q<Label>("bridgeStateLookTitle").text = Strings.Get("Bridge.Mouse.Look");
        root.Q<Label>("bridgeStateLookShortcut").text = Strings.Get("Bridge.Mouse.Look.Shortcut");
        root.Q<Label>("bridgeStateQuickTitle").text = Strings.Get("Bridge.Mouse.Quick");
        root.Q<Label>("bridgeStateActionTitle").text = Strings.Get("Bridge.Mouse.Action");
        root.Q<Button>("bridgeDriverBtn").text = Strings.Get("Bridge.Driver.Open");
        root.Q<Button>("bridgePreviewBtn").text = Strings.Get("Bridge.Preview");
        root.Q<Label>("bridgePreviewStatus").text = Strings.Get("Bridge.Preview.NoSteamVR");
        DriverPage.ApplyTexts(root);
    }

    void RefreshPanel()
    {
        // The tracker counts as live when its last data arrived less than 0.5 s ago. This drives
        // the status dot and the "Receiving" status.
        bool bridgeOk = core.TrackerAge < TrackerFreshSeconds;

        for (int i = 0; i < 2; i++)
            controllers[i].Refresh(core.SentButtons(i == 1), core.SentTrackpad(i == 1));

        bool confirmCounting = core.IsConfirmCalibrationCounting;
        confirmButton.EnableInClassList("is-counting", confirmCounting);
        if (confirmCounting)
        {
            // The label rounds up, so 2.3 s left shows as 3.
            float left = core.ConfirmCalibrationSecondsLeft;
            SetText(confirmText, string.Format(
                Strings.Get("Main.SteamVR.Lock.Counting"), Mathf.CeilToInt(left)));
            // The fill grows from 0 to 100 percent as time runs out. For example, with a 5 s total
            // and 2 s left, the width is 100 × (1 − 2/5) = 60 percent.
            confirmFill.style.width = new StyleLength(
                new Length(100f * (1f - left / BridgeCore.ConfirmCalibrationSeconds), LengthUnit.Percent));
        }
        else
        {
            SetText(confirmText, ConfirmButtonText);
        }
        // Passes the done counter every frame. A change in it is what triggers the completion
        // tone.
        confirmBeep.Tick(confirmCounting, core.ConfirmCalibrationSecondsLeft,
                         BridgeCore.ConfirmCalibrationSeconds, core.ConfirmCalibrationDone);

        bool alignCounting = core.IsAlignCounting;
        alignButton.EnableInClassList("is-counting", alignCounting);
        if (alignCounting)
        {
            float left = core.AlignSecondsLeft;
            SetText(alignText, string.Format(
                Strings.Get("Main.SteamVR.Lock.Counting"), Mathf.CeilToInt(left)));
            alignFill.style.width = new StyleLength(
                new Length(100f * (1f - left / BridgeCore.AlignSeconds), LengthUnit.Percent));
        }
        else
        {
            SetText(alignText, AlignButtonText);
        }
        alignBeep.Tick(alignCounting, core.AlignSecondsLeft,
                       BridgeCore.AlignSeconds, core.AlignRequest);

        // Three states: true shows On, false shows Off, and null (unknown) shows the neutral
        // label.
        bool? flying = vrchatCamera.Flying;
        flyingButton.EnableInClassList("is-locked", flying == true);
        SetText(flyingText, Strings.Get(flying == true ? "Bridge.VRChat.Flying.On"
                                : flying == false ? "Bridge.VRChat.Flying.Off"
                                : "Bridge.VRChat.Flying"));

        // 鼠标模式外仍摆着菜单姿势时，按钮显示为"继续"。
        bool inMenu = !mouseMode && core.MouseMenuPose;
        mouseButton.EnableInClassList("is-locked", inMenu);
        SetText(mouseText, Strings.Get(inMenu ? "Bridge.Mouse.Resume"
                                              : "Main.SteamVR.Mouse.Enter"));

        link.LastMono(out uint version, out double monoTime);
        // The driver counts as alive when its last heartbeat time is within TrackerFreshSeconds of
        // BridgeClock.Now. Its version is judged only then.
        bool monoAlive = BridgeClock.Now - monoTime < TrackerFreshSeconds;
        statusDot.EnableInClassList("is-connected", bridgeOk);
        var installed = driverPage.Status;
        // The first matching case wins. A live driver with a different protocol version comes
        // first, then a driver install that needs updating, then live tracker data, then an
        // unregistered driver. Otherwise the label shows waiting.
        SetText(status,
            monoAlive && version != DriverProtocol.Version ? Strings.Get("Bridge.Status.UpdateMono")
            : installed.NeedsUpdate ? Strings.Get("Bridge.Status.UpdateDriver")
            : bridgeOk ? Strings.Get("Bridge.Status.Receiving")
            : installed.registration == DriverInstaller.Registration.No ? Strings.Get("Bridge.Status.NotInstalled")
            : Strings.Get("Bridge.Status.WaitingData"));
        // The mode name is appended only when the driver is registered.
        SetText(title, installed.registration == DriverInstaller.Registration.Yes
            ? $"SteamVR ({DriverPage.ModeName(installed.mode)})" : "SteamVR");

        bool hybridOn = installed.registration == DriverInstaller.Registration.Yes
                     && installed.mode == DriverInstaller.DriverMode.Hybrid;
        // The class is toggled only when it differs from the wanted state. Alignment is polled
        // only in hybrid mode.
        if (root.ClassListContains("hybrid-mode") != hybridOn)
            root.EnableInClassList("hybrid-mode", hybridOn);
        if (hybridOn) RefreshAlignState();
    }

    void RefreshAlignState()
    {
        // 每秒查一次对齐状态。
        if (Time.unscaledTime < alignStateAt) return;
        // The next query time is set before the query, so a failed query also waits a full second.
        alignStateAt = Time.unscaledTime + AlignStateSeconds;
        // Counts as aligned only when the query succeeds and also reports true.
        bool aligned = steamvr.TryGetRotationAligned(out bool ok) && ok;
        alignState.EnableInClassList("is-aligned", aligned);
        SetText(alignState, Strings.Get(aligned ? "Bridge.Hybrid.Aligned" : "Bridge.Hybrid.NotAligned"));
    }

    static void SetText(Label label, string text)
    {
        // Writes only on change, because RefreshPanel calls this for several labels every frame.
        if (label.text != text) label.text = text;
    }

    static void SetEnabled(VisualElement element, bool enabled)
    {
        if (element.enabledSelf != enabled) element.SetEnabled(enabled);
    }

    // ===== 鼠标模式 =====

    void EnterMouse()
    {
        // Guards against re-entry, which would restart the skip count and zero the pad mid-use.
        if (mouseMode) return;
        mouseMode = true;
        // The lock takes effect a frame or two later, and those first deltas span the screen, so
        // they are discarded.
        mouseSkip = MouseSkipFrames;
        pad = Vector2.zero;
        core.SetMouseAim(true);
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        root.AddToClassList("mouse-mode");
    }

    void ReleaseMouse()
    {
        mouseMode = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        root.RemoveFromClassList("mouse-mode");

        // 松开面板上的扳机与按键，关掉还开着的菜单。
        core.SetPanelButton(false, BridgeCore.ButtonTrigger, false);
        core.SetPanelButton(true, BridgeCore.ButtonTrigger, false);
        core.SetPanelButton(true, BridgeCore.ButtonTrackpadClick | BridgeCore.ButtonTrackpadTouch, false);
        // Closing schedules the delayed menu hold through actionCloseAt. TickMouse still fires it
        // after mouse mode ends, because that part runs before the mouseMode check.
        if (actionMenu) CloseActionMenu();
        if (menuOpening)
        {
            menuOpening = false;
            // A pose raised but not yet followed by a menu tap is lowered, so no tap fires later.
            core.SetMouseMenuPose(false);
        }

        // 菜单姿势已收起时才交回鼠标瞄准
        if (!core.MouseMenuPose) core.SetMouseAim(false);
    }

    /// <summary>Esc：放下菜单姿势并退出鼠标模式。</summary>
    void HandBackToTracking()
    {
        // The pose is dropped before ReleaseMouse, so its final MouseMenuPose check can hand the
        // aim back.
        menuOpening = false;
        menuClosing = false;
        core.SetMouseMenuPose(false);
        ReleaseMouse();
    }

    void PressMenu(double seconds)
    {
        core.PressFor(true, BridgeCore.ButtonMenu, seconds);
        // PressMenu is called after TickMouse has stored this frame's pressing state. Setting the
        // flag here lets the next frame see the falling edge when the press ends.
        menuWasPressing = true;
    }

    void CloseActionMenu()
    {
        actionMenu = false;
        pad = Vector2.zero;
        core.SetPanelTrackpad(true, pad);
        core.SetPanelButton(true, BridgeCore.ButtonMenu | BridgeCore.ButtonTrackpadTouch, false);
        // The long press waits MenuTapSeconds after the menu and touch are released, and TickMouse
        // also waits until the menu key is no longer pressed.
        actionCloseAt = BridgeClock.Now + MenuTapSeconds;
    }

    void TickMouse()
    {
        bool pressing = core.IsPressing(true, BridgeCore.ButtonMenu);
        // Fires the pending hold once its time has passed and the menu key is free. pressing is
        // then set, so Q and E are ignored this frame.
        if (actionCloseAt > 0 && BridgeClock.Now >= actionCloseAt && !pressing)
        {
            actionCloseAt = 0;
            PressMenu(MenuHoldSeconds);
            pressing = true;
        }

        // 收起菜单时，菜单键松开后再放下菜单姿势。
        if (menuWasPressing && !pressing && menuClosing)
        {
            // This completes a Q close: the tap has ended, so the pose drops. If mouse mode has
            // already ended, the aim is handed back here, because ReleaseMouse kept it while the
            // pose was up.
            menuClosing = false;
            core.SetMouseMenuPose(false);
            if (!mouseMode) core.SetMouseAim(false);
        }
        // Everything above runs every frame, even outside mouse mode, so pending holds and closes
        // can finish after ReleaseMouse.
        menuWasPressing = pressing;

        if (!mouseMode) return;

        var mouse = Mouse.current;
        var keyboard = Keyboard.current;
        // A missing mouse or a lost window focus exits mouse mode, so the cursor is never stuck
        // locked.
        if (mouse == null || !Application.isFocused)
        {
            ReleaseMouse();
            return;
        }

        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
        {
            HandBackToTracking();
            return;
        }

        // 刚锁住的那几帧位移作废
        Vector2 delta = mouse.delta.ReadValue();
        // With MouseSkipFrames = 2, the first two frames after EnterMouse contribute zero
        // movement.
        if (mouseSkip > 0) { mouseSkip--; delta = Vector2.zero; }

        if (actionMenu)
        {
            // 120 counts moves the pad from the centre to an edge. For example, a (60, 0) move
            // gives (0.5, 0), and a further (120, 120) move gives (1.5, 1) before clamping, which
            // scales it back to length 1.
            pad = Vector2.ClampMagnitude(pad + delta / PadRangeCounts, 1f);
            core.SetPanelTrackpad(true, pad);
        }
        else if (core.MouseMenuPose)
        {
            // In the menu pose the mouse aims. Otherwise it turns the view.
            core.AddMouseAim(delta);
        }
        else
        {
            core.AddMouseLook(delta);
        }

        // 菜单姿势下滚轮轻点触摸板上下
        float scroll = mouse.scroll.ReadValue().y;
        // Ignored while the action menu is open, because the pad position there comes from mouse
        // movement.
        if (scroll != 0 && core.MouseMenuPose && !actionMenu)
        {
            // Each scroll step points the pad fully up or down and holds the trackpad touch for
            // 0.2 s.
            core.SetPanelTrackpad(true, new Vector2(0f, Mathf.Sign(scroll)));
            core.PressFor(true, BridgeCore.ButtonTrackpadTouch, MenuTapSeconds);
        }

        if (mouse.leftButton.wasPressedThisFrame)
        {
            // Opens on the right hand while the action menu is open, otherwise on the left.
            triggerRight = actionMenu;
            core.SetPanelButton(triggerRight, BridgeCore.ButtonTrigger, true);
        }
        if (mouse.leftButton.wasReleasedThisFrame)
        {
            core.SetPanelButton(triggerRight, BridgeCore.ButtonTrigger, false);
        }

        bool qPressed = keyboard != null && keyboard.qKey.wasPressedThisFrame;
        bool ePressed = keyboard != null && keyboard.eKey.wasPressedThisFrame;

        // 菜单姿势就位后再按菜单键。
        if (menuOpening && core.MouseMenuPoseSettled)
        {
            menuOpening = false;
            PressMenu(MenuTapSeconds);
            // Marking the menu key as pressed blocks Q and E this frame, so the tap cannot overlap
            // another menu action.
            pressing = true;
        }
        // Q acts only when no menu press, action menu, pending hold or pending open is in
        // progress. Extra presses during a sequence are dropped, not queued.
        if (qPressed && !pressing && !actionMenu && actionCloseAt == 0 && !menuOpening)
        {
            if (core.MouseMenuPose)
            {
                menuClosing = true;
                PressMenu(MenuTapSeconds);
                pressing = true;
            }
            else
            {
                core.SetMouseMenuPose(true);
                // Waits for the pose only if the core actually raised it. If the core refused,
                // nothing stays pending.
                menuOpening = core.MouseMenuPose;
            }
        }
        if (ePressed && !pressing && actionCloseAt == 0 && !menuOpening)
        {
            if (actionMenu)
            {
                CloseActionMenu();
            }
            else
            {
                actionMenu = true;
                pad = Vector2.zero;
                core.SetPanelTrackpad(true, pad);
                // The action menu keeps the right menu key and trackpad touch held, with the pad
                // centred, until CloseActionMenu releases them.
                core.SetPanelButton(true, BridgeCore.ButtonMenu | BridgeCore.ButtonTrackpadTouch, true);
            }
        }
    }
}
