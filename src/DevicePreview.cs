/*
 * Shows a small 3D scene of tracked devices in a UI Toolkit element: a dedicated camera draws the
 * scene into a render texture that becomes the element's background image. Bind connects the
 * element's resize, pointer and wheel events and the reset button. The first time Open is set
 * true, Build creates the camera, light, floor, materials and one hidden ghost model per tracker
 * index. While open, each Update polls poses from the source, places one pivot per device serial
 * and hides pivots not reported this frame, then shows ghost models at merged poses from the core.
 * The scene sits on the "Preview" layer, and other cameras stop drawing that layer.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Valve.VR;

public sealed class DevicePreview : MonoBehaviour
{
    private const float FieldOfView = 25f;
    private const float NearClip = .3f, FarClip = 1000f;
    /// <summary>
    /// With these start values UpdateCamera puts the camera at Pivot minus the yaw-rotated forward
    /// vector times 6.5: yaw 180 turns forward to (0,0,-1), so the camera sits at (0,1.2,6.5) and
    /// looks back toward -z at Pivot.
    /// </summary>
    private const float StartDistance = 6.5f, StartYaw = 180f, StartPitch = 0f;
    /// <summary>
    /// A 300-pixel horizontal drag changes yaw by 300 * 0.3 = 90 degrees.
    /// </summary>
    private const float DegreesPerPixel = .3f;
    /// <summary>
    /// Each wheel event multiplies or divides the orbit distance by 1.05 once, whatever the size of
    /// the scroll, and the result is clamped to 1..15.
    /// </summary>
    private const float ZoomPerNotch = 1.05f, MinDistance = 1, MaxDistance = 15f;
    private const float PitchLimit = 80f;
    private const float IconSize = 18;
    /// <summary>
    /// These are indices into ghosts and included: index 0 gets the head-mounted display model,
    /// these two get the hand controller models, and every higher index gets the tracker model.
    /// </summary>
    private const int LeftHand = 1, RightHand = 2;
    private const bool RimStyle = false;

    private static readonly Color Background = new Color(0.80784315f, 0.83137256f, 0.85490197f, 1f);
    /// <summary>
    /// Pivot is the point the camera orbits around and always faces.
    /// </summary>
    private static readonly Vector3 Pivot = new Vector3(0f, 1.2f, 0f);
    private static readonly Vector3 TrackerVisualOffset = new Vector3(0f, 0f, .015f);
    private static readonly Color IconColor = new Color32(55, 65, 81, 255);
    /// <summary>
    /// Row i lists the ghost indices enabled when the driver setting named
    /// DriverInstaller.PartSettings[i] reads true, so there must be at least one row per entry of
    /// PartSettings, and every index must be below TrackerCount.
    /// </summary>
    private static readonly int[][] PartDevices =
    {
        new[] { 5 }, new[] { 3, 4 },
        new[] { 6 }, new[] { 7, 8 },
        new[] { 9, 10 }
    };
    private static readonly Color AlignedColor = new Color32(0x33, 0x66, 0xCC, 0xFF);
    private static readonly Color UnalignedColor = new Color32(0xF5, 0x9E, 0x0B, 0xFF);
    /// <summary>
    /// Reused every frame as the buffer that source.Poll fills; it is emptied while the source is
    /// disconnected.
    /// </summary>
    private readonly List<DevicePose> poses = new List<DevicePose>();
    /// <summary>
    /// One pivot per serial, created the first time the serial is seen and then kept; a device that
    /// stops reporting is hidden, not destroyed.
    /// </summary>
    private readonly Dictionary<string, Transform> devices = new Dictionary<string, Transform>();
    /// <summary>
    /// Serials already placed this frame; the first pose with a given serial decides where its
    /// pivot goes.
    /// </summary>
    private readonly HashSet<string> seen = new HashSet<string>();
    // 重影列表和全部设备的编号对齐，只为参与者显示
    private readonly Transform[] ghosts = new Transform[DriverProtocol.TrackerCount];
    /// <summary>
    /// Which ghost indices the driver configuration enables; rebuilt by ReadDriverSettings each
    /// time a connection is first seen.
    /// </summary>
    private readonly bool[] included = new bool[DriverProtocol.TrackerCount];
    private string ghostState = "";

    private OpenVRDeviceSource source;
    private bool settingsRead;
    private VisualElement view;
    private Label status;
    private BridgeCore core;
    /// <summary>
    /// True only when the driver's "mode" setting reads without error and equals "hybrid"; ghosts
    /// are shown only in that mode.
    /// </summary>
    private bool hybrid;
    private int layer;
    private Transform root;
    private Camera previewCamera;
    private RenderTexture texture;
    private GameObject hmdModel, trackerModel, baseStationModel, indexLeftModel, indexRightModel;
    private Material oursMaterial, monoMaterial;
    private float yaw = StartYaw, pitch, distance = StartDistance;
    private bool dragging;
    private Vector2 lastPointer;
    private bool open;
    // 立方体用来看跟踪协议里 OSC 来的头和追踪点的绝对位置
    private const bool OscProbeEnabled = false;
    private readonly OscTrackerProbe oscProbe = new OscTrackerProbe();
    private readonly Dictionary<string, Pose> oscPoses = new Dictionary<string, Pose>();
    private readonly Dictionary<string, Transform> oscCubes = new Dictionary<string, Transform>();
    private const float OscCubeSize = .05f;

    /// <summary>
    /// Bind must run before Open is set true, because Update then reads source, status, view and
    /// core. Each call adds the handlers again. The geometry callback can fire while closed;
    /// ResizeTexture then returns at once.
    /// </summary>
    public void Bind(VisualElement view, Label status, Button reset, BridgeCore core, OpenVRDeviceSource source)
    {
        this.view = view;
        this.status = status;
        this.core = core;
        this.source = source;
        reset.generateVisualContent += DrawResetIcon;
        reset.clicked += ResetView;
        view.RegisterCallback<GeometryChangedEvent>(_ => ResizeTexture());
        view.RegisterCallback<PointerDownEvent>(OnPointerDown);
        view.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        view.RegisterCallback<PointerUpEvent>(OnPointerUp);
        view.RegisterCallback<WheelEvent>(OnWheel);
    }

    public bool Open
    {
        get => open;
        set
        {
            // Closing while never opened returns here, because open starts false, so root and
            // previewCamera are always built by the time the else branch runs.
            if (value == open)
            {
                return;
            }
            open = value;
            if (open)
            {
                if (root == null)
                {
                    Build();
                }
                root.gameObject.SetActive(true);
                previewCamera.enabled = true;
                // Size changes that happened while closed were ignored by ResizeTexture, so the
                // texture is matched to the current layout now.
                ResizeTexture();
            }
            else
            {
                previewCamera.enabled = false;
                root.gameObject.SetActive(false);
                oscProbe.Stop();
            }
        }
    }

    private void OnDestroy()
    {
        oscProbe.Stop();
        // texture stays null if the preview was never opened or the layout never produced a size.
        if (texture != null)
        {
            texture.Release();
        }
    }

    // ------------------------------------------------------------- building

    private void Build()
    {
        // The project must define a layer named "Preview"; every object of the scene is moved to
        // it by SetLayer.
        layer = LayerMask.NameToLayer("Preview");
        // 场景里所有别的摄像机都不画预览那层，预览摄像机自己那个不用理
        foreach (var cam in Camera.allCameras)
        {
            // Only cameras enabled at this moment are changed; the preview camera is created
            // afterwards and gets its own mask.
            cam.cullingMask &= ~(1 << layer);
        }

        root = new GameObject("DevicePreview").transform;

        var cameraObject = new GameObject("PreviewCamera");
        cameraObject.transform.SetParent(root, false);
        previewCamera = cameraObject.AddComponent<Camera>();
        previewCamera.clearFlags = CameraClearFlags.SolidColor;
        previewCamera.backgroundColor = Background;
        previewCamera.fieldOfView = FieldOfView;
        previewCamera.nearClipPlane = NearClip;
        previewCamera.farClipPlane = FarClip;
        // 只画预览这一层
        previewCamera.cullingMask = 1 << layer;
        previewCamera.allowHDR = false;
        // Kept off until the Open setter enables it after Build.
        previewCamera.enabled = false;

        // 前上方打一盏平行光
        var lightObject = new GameObject("PreviewLight");
        lightObject.transform.SetParent(root, false);
        lightObject.transform.SetPositionAndRotation(
            new Vector3(0f, 3f, 0f), Quaternion.Euler(140f, 0f, 0f));
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.color = Color.white;
        light.intensity = .6f;
        light.shadows = LightShadows.Soft;
        light.shadowStrength = 1f;
        light.shadowBias = .05f;
        light.shadowNormalBias = .4f;
        light.shadowNearPlane = .2f;
        light.cullingMask = 1 << layer;

        // 一块地板，摄像机朝下拖的时候也有东西可画
        var floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
        floor.name = "PreviewFloor";
        // The collider is not needed for display, and Object.Destroy removes it at the end of the
        // frame.
        Object.Destroy(floor.GetComponent<Collider>());
        floor.transform.SetParent(root, false);
        floor.transform.localScale = new Vector3(5f, 1f, 5f);
        floor.GetComponent<MeshRenderer>().sharedMaterial =
            Resources.Load<Material>("Preview/floor");

        // These prefabs are loaded once and instantiated for every device and ghost, including the
        // pivots GetOrCreate makes later.
        hmdModel = Resources.Load<GameObject>("Preview/V3");
        trackerModel = Resources.Load<GameObject>("Preview/ObjModelViveTracker");
        baseStationModel = Resources.Load<GameObject>("Preview/BaseStations/lh_basestation_valve_gen2");
        indexLeftModel = Resources.Load<GameObject>("Preview/valve_controller_knu_1_0_left");
        indexRightModel = Resources.Load<GameObject>("Preview/valve_controller_knu_1_0_right");
        var shader = Resources.Load<Shader>("Preview/PreviewGhost");
        // Two separate material instances of one shader, so changing the properties of one does
        // not affect the other.
        oursMaterial = new Material(shader);
        monoMaterial = new Material(shader);

        // Ghosts are indexed like the merged poses in the core. Index 0 uses the head model,
        // LeftHand and RightHand use the hand models turned 180 degrees about y, and higher
        // indices use the tracker model shifted by TrackerVisualOffset.
        for (var i = 0; i < ghosts.Length; i++)
        {
            var pivot = new GameObject("Mono" + i).transform;
            pivot.SetParent(root, false);
            var controllerTarget = i == LeftHand || i == RightHand;
            var model = i switch
            {
                0 => hmdModel,
                RightHand => indexRightModel,
                LeftHand => indexLeftModel,
                _ => trackerModel
            };
            var device = Object.Instantiate(model, pivot, false);
            device.transform.localPosition = i > RightHand
                ? TrackerVisualOffset : Vector3.zero;
            device.transform.localRotation = controllerTarget ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
            device.transform.localScale = Vector3.one;
            foreach (var renderer in device.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Every ghost renders only with monoMaterial, while real devices keep their own
            // materials unless the pose is marked ours.
            MakeGhost(device, monoMaterial);
            // Ghosts start hidden; UpdateGhost shows a ghost only when it has a pose and the rules
            // allow it.
            pivot.gameObject.SetActive(false);
            ghosts[i] = pivot;
        }

        // Runs after all children exist so every descendant lands on the preview layer; pivots
        // made later in GetOrCreate call SetLayer on their own.
        SetLayer(root.gameObject);
        // Before Build, UpdateCamera returned early because previewCamera was null, so the
        // starting orbit is applied here.
        UpdateCamera();
    }

    // ------------------------------------------------------------- rendering

    private void Update()
    {
        if (!open)
        {
            return;
        }
        if (source.Connected)
        {
            if (!settingsRead)
            {
                settingsRead = true;
                // Settings are read once per connection, before the first poll.
                ReadDriverSettings();
            }
            source.Poll(poses);
        }
        else
        {
            // 断开后重连会重新读一次驱动的设置
            settingsRead = false;
            // With no poses, nothing is marked seen, so the loop below hides every device pivot.
            poses.Clear();
        }
        seen.Clear();
        foreach (var pose in poses)
        {
            // The head pose is traced only when it is not marked ours; trackers and controllers
            // are traced in both cases.
            if (pose.kind == DeviceKind.HMD && !pose.ours && pose.poseValid)
            {
                LatencyTrace.Hmd(pose.position, pose.rotation);
            }
            if (pose.kind == DeviceKind.Tracker && pose.poseValid)
            {
                LatencyTrace.Tracker(pose.serial, pose.ours, pose.position, pose.rotation);
            }
            if (pose.kind == DeviceKind.Controller && pose.poseValid)
            {
                LatencyTrace.Controller(pose.serial, pose.ours, (int)pose.role, pose.position, pose.rotation);
            }
            // HashSet.Add returns false for a serial already placed this frame, so later
            // duplicates are still traced but do not move the pivot.
            if (seen.Add(pose.serial))
            {
                var pivot = GetOrCreate(pose);
                var rotation = pose.rotation;
                if (pose.kind == DeviceKind.BaseStation)
                {
                    // Only the yaw of a base station is kept, so a reading with pitch 30 and yaw
                    // 90 shows the model upright, turned 90 degrees.
                    rotation = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
                }
                pivot.localPosition = pose.position;
                pivot.localRotation = rotation;
                pivot.gameObject.SetActive(true);
            }
        }
        foreach (var pair in devices)
        {
            if (!seen.Contains(pair.Key))
            {
                pair.Value.gameObject.SetActive(false);
            }
        }
        UpdateGhost();
        // The status label appears only while the source is disconnected.
        status.style.display = source.Connected ? DisplayStyle.None : DisplayStyle.Flex;
        // Requests a repaint so the UI picks up the new frame drawn into the background texture.
        view.MarkDirtyRepaint();
    }

    private void ReadDriverSettings()
    {
        var settings = OpenVR.Settings;
        var error = EVRSettingsError.None;
        var buffer = new StringBuilder(64);
        settings.GetString("driver_jaldanex", "mode", buffer, (uint)buffer.Capacity, ref error);
        hybrid = error == EVRSettingsError.None && buffer.ToString() == "hybrid";
        // Every entry is cleared first, so a part switched off since the last read disappears;
        // index 0 is then always enabled.
        System.Array.Clear(included, 0, included.Length);
        included[0] = true;
        // One "hands" setting switches both hand ghosts together.
        included[LeftHand] = included[RightHand] = ReadBool(settings, "hands");
        for (var part = 0; part < DriverInstaller.PartSettings.Length; part++)
        {
            if (!ReadBool(settings, DriverInstaller.PartSettings[part]))
            {
                continue;
            }
            foreach (var index in PartDevices[part])
            {
                included[index] = true;
            }
        }
    }

    /// <summary>
    /// Returns false for a missing key or any read error, not just for a stored false.
    /// </summary>
    private static bool ReadBool(CVRSettings settings, string key)
    {
        var error = EVRSettingsError.None;
        var value = settings.GetBool("driver_jaldanex", key, ref error);
        return error == EVRSettingsError.None && value;
    }

    private void UpdateGhost()
    {
        var aligned = false;
        if (source.Connected)
        {
            var error = EVRSettingsError.None;
            var settings = OpenVR.Settings;
            // Alignment counts only when the settings interface exists, the "valid" flag reads
            // true and the read reports no error.
            aligned = settings != null && settings.GetBool("jaldanex_alignment", "valid", ref error)
                && error == EVRSettingsError.None;
        }
        // Ghosts show only when connected, in hybrid mode and not yet aligned; after alignment
        // they are all hidden.
        var show = source.Connected && hybrid && !aligned;
        for (var i = 0; i < ghosts.Length; i++)
        {
            var has = core.TryGetMerged(i, out var p, out var q);
            // A ghost needs a merged pose from the core, the global show rule and its own included
            // flag; hidden ghosts keep their last position.
            var active = has && show && included[i];
            if (active)
            {
                OpenVRDeviceSource.ToUnity(ToMatrix(p, q), out var unityPosition, out var unityRotation);
                ghosts[i].localPosition = unityPosition;
                ghosts[i].localRotation = unityRotation;
            }
            // SetActive is called only on a change, so an unchanged ghost costs no activation
            // call.
            if (ghosts[i].gameObject.activeSelf != active)
            {
                ghosts[i].gameObject.SetActive(active);
            }
        }
        var state = aligned ? "对齐后" : show ? "未对齐" : "不画";
        if (state != ghostState)
        {
            ghostState = state;
        }
    }

    private void UpdateOscCubes()
    {
        // Each pose from the probe moves a cube keyed by its name, creating the cube on first
        // sight; cubes whose key is missing from the snapshot are hidden.
        oscProbe.Snapshot(oscPoses);
        foreach (var pair in oscPoses)
        {
            if (!oscCubes.TryGetValue(pair.Key, out var cube))
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "Osc " + pair.Key;
                Object.Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(root, false);
                go.transform.localScale = Vector3.one * OscCubeSize;
                var renderer = go.GetComponent<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Fixed colors for the keys "head", "1", "2" and "3"; any other key gets gray.
                renderer.material.color = pair.Key == "head" ? Color.white
                    : pair.Key == "1" ? Color.red
                    : pair.Key == "2" ? Color.green
                    : pair.Key == "3" ? Color.blue : Color.gray;
                SetLayer(go);
                cube = go.transform;
                oscCubes.Add(pair.Key, cube);
            }
            cube.localPosition = pair.Value.position;
            cube.localRotation = pair.Value.rotation;
        }
        foreach (var pair in oscCubes)
        {
            var active = oscPoses.ContainsKey(pair.Key);
            if (pair.Value.gameObject.activeSelf != active)
            {
                pair.Value.gameObject.SetActive(active);
            }
        }
    }

    /// <summary>
    /// Builds a row-major 3x4 transform: the rotation of a unit quaternion in the first three
    /// columns and the position in the last. For q = (0,0,0,1) the rotation part is the identity;
    /// for a 90 degree turn about y, q = (0,0.7071,0,0.7071), m0 = 0, m2 = 1 and m8 = -1.
    /// </summary>
    private static HmdMatrix34_t ToMatrix(Vector3 p, Quaternion q)
    {
        var x = q.x;
        var y = q.y;
        var z = q.z;
        var w = q.w;
        return new HmdMatrix34_t
        {
            m0 = 1f - 2f * (y * y + z * z), m1 = 2f * (x * y - z * w), m2 = 2f * (x * z + y * w), m3 = p.x,
            m4 = 2f * (x * y + z * w), m5 = 1f - 2f * (x * x + z * z), m6 = 2f * (y * z - x * w), m7 = p.y,
            m8 = 2f * (x * z - y * w), m9 = 2f * (y * z + x * w), m10 = 1f - 2f * (x * x + y * y), m11 = p.z
        };
    }

    private Transform GetOrCreate(DevicePose pose)
    {
        // A serial keeps the model chosen on its first sighting, even if a later pose reports
        // another kind or role.
        if (devices.TryGetValue(pose.serial, out var existing))
        {
            return existing;
        }

        var pivot = new GameObject(pose.serial).transform;
        pivot.SetParent(root, false);
        GameObject visual;
        if (pose.kind == DeviceKind.BaseStation)
        {
            visual = Object.Instantiate(baseStationModel, pivot, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            visual.transform.localScale = Vector3.one;
        }
        else if (pose.kind == DeviceKind.Controller)
        {
            // Only the LeftHand role gets the left model; every other controller role, including
            // none, gets the right one.
            visual = Object.Instantiate(pose.role == ETrackedControllerRole.LeftHand
                ? indexLeftModel : indexRightModel, pivot, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            visual.transform.localScale = Vector3.one;
        }
        else
        {
            visual = Object.Instantiate(pose.kind == DeviceKind.HMD ? hmdModel : trackerModel, pivot, false);
            visual.transform.localPosition = pose.kind == DeviceKind.Tracker ? TrackerVisualOffset : Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
        }
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // Poses marked ours render with oursMaterial so they look different from other devices.
        if (pose.ours)
        {
            MakeGhost(visual, oursMaterial);
        }

        SetLayer(pivot.gameObject);
        devices.Add(pose.serial, pivot);
        return pivot;
    }

    /// <summary>
    /// Every material slot of every renderer, including those on inactive children, gets the same
    /// material; the slot count is kept so each submesh still draws.
    /// </summary>
    private static void MakeGhost(GameObject visual, Material material)
    {
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            var materials = new Material[renderer.sharedMaterials.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                materials[i] = material;
            }
            renderer.sharedMaterials = materials;
        }
    }

    private void SetLayer(GameObject go)
    {
        // Inactive children are included, so hidden parts also move to the preview layer.
        foreach (var transform in go.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = layer;
        }
    }

    // -------------------------------------------------------------- the view

    // 贴图尺寸跟显示大小对齐，再设成界面的背景图
    private void ResizeTexture()
    {
        if (!open || view == null || view.panel == null)
        {
            return;
        }
        // Converts panel units to screen pixels: with Screen.height 1080 and a panel 540 units
        // tall the factor is 2, so a 400 by 300 view gets an 800 by 600 texture.
        var pixelsPerUnit = Screen.height / view.panel.visualTree.layout.height;
        var width = Mathf.Max(1, Mathf.RoundToInt(view.layout.width * pixelsPerUnit));
        var height = Mathf.Max(1, Mathf.RoundToInt(view.layout.height * pixelsPerUnit));
        // Before the first layout the width is NaN, and an unchanged size keeps the existing
        // texture.
        if (float.IsNaN(view.layout.width) || (texture != null && texture.width == width && texture.height == height))
        {
            return;
        }
        if (texture != null)
        {
            // The old texture is released and destroyed before it is replaced; a release alone
            // leaves the texture object behind.
            texture.Release();
            Object.Destroy(texture);
        }
        // 4 倍多采样
        texture = new RenderTexture(width, height, 24) { antiAliasing = 4 };
        texture.Create();
        // The camera renders into the new texture and the element shows it, so both must be
        // switched together.
        previewCamera.targetTexture = texture;
        view.style.backgroundImage = new StyleBackground(UnityEngine.UIElements.Background.FromRenderTexture(texture));
    }

    private void OnPointerDown(PointerDownEvent e)
    {
        if (e.button != (int)MouseButton.LeftMouse)
        {
            return;
        }
        dragging = true;
        lastPointer = e.position;
        // Capturing the pointer keeps move and up events coming to the view even when the cursor
        // leaves it.
        PointerCaptureHelper.CapturePointer(view, e.pointerId);
    }

    private void OnPointerMove(PointerMoveEvent e)
    {
        if (!dragging)
        {
            return;
        }
        var delta = (Vector2)e.position - lastPointer;
        lastPointer = e.position;
        yaw += delta.x * DegreesPerPixel;
        // Dragging down raises pitch, which lifts the camera above the pivot and tilts it to look
        // down; the clamp stops it at 80 degrees either way.
        pitch = Mathf.Clamp(pitch + delta.y * DegreesPerPixel, -PitchLimit, PitchLimit);
        UpdateCamera();
    }

    private void OnPointerUp(PointerUpEvent e)
    {
        if (e.button != (int)MouseButton.LeftMouse)
        {
            return;
        }
        dragging = false;
        PointerCaptureHelper.ReleasePointer(view, e.pointerId);
    }

    private void OnWheel(WheelEvent e)
    {
        // Only the sign of the scroll matters, and Mathf.Sign gives 1 for zero: from 6.5, one
        // positive step gives 6.825 and one negative step about 6.19.
        distance = Mathf.Clamp(distance * Mathf.Pow(ZoomPerNotch, Mathf.Sign(e.delta.y)),
            MinDistance, MaxDistance);
        UpdateCamera();
        // Stops the wheel event from also reaching parent elements.
        e.StopPropagation();
    }

    private void ResetView()
    {
        yaw = StartYaw;
        pitch = StartPitch;
        distance = StartDistance;
        UpdateCamera();
    }

    private static void DrawResetIcon(MeshGenerationContext context)
    {
        // Draws on an 18-unit grid scaled by 0.75 and centred in the content rect: an arc of
        // radius 9 around (12,12) and an arrow corner.
        var rect = context.visualElement.contentRect;
        const float scale = .75f;
        var origin = rect.center - new Vector2(IconSize, IconSize) * .5f;
        Vector2 P(float x, float y) => origin + new Vector2(x, y) * scale;
        var painter = context.painter2D;
        painter.strokeColor = IconColor;
        painter.lineWidth = 2f * scale;
        painter.lineCap = LineCap.Round;
        painter.lineJoin = LineJoin.Round;
        painter.BeginPath();
        const float arcCenter = 12f, arcRadius = 9f;
        // The arc runs from 180 degrees to the angle of the direction (-6.74, -6.26), interpolated
        // linearly in degrees over 48 segments.
        var end = Mathf.Atan2(-6.26f, -6.74f) * Mathf.Rad2Deg;
        const int steps = 48;
        for (var i = 0; i <= steps; i++)
        {
            var angle = Mathf.Lerp(180f, end, i / (float)steps) * Mathf.Deg2Rad;
            var point = P(arcCenter + arcRadius * Mathf.Cos(angle),
                arcCenter + arcRadius * Mathf.Sin(angle));
            if (i == 0)
            {
                painter.MoveTo(point);
            }
            else
            {
                painter.LineTo(point);
            }
        }
        // Joins the arc's end to the arrow corner point (3,8) before the first stroke.
        painter.LineTo(P(3f, 8f));
        painter.Stroke();
        painter.BeginPath();
        painter.MoveTo(P(3f, 3f));
        painter.LineTo(P(3f, 8f));
        painter.LineTo(P(8f, 8f));
        painter.Stroke();
    }

    private void UpdateCamera()
    {
        if (previewCamera == null)
        {
            return;
        }
        var direction = Quaternion.Euler(pitch, yaw, 0f);
        // The camera stands distance units behind Pivot along its own forward direction, so it
        // always faces Pivot whatever the yaw and pitch.
        previewCamera.transform.SetPositionAndRotation(Pivot - direction * Vector3.forward * distance, direction);
    }
}
