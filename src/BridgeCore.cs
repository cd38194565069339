/*
 * Turns the latest tracker packet and the panel's requests into one output frame per device.
 * Setters only record what the UI asks for: held panel bits, pending press durations, countdown
 * deadlines, mouse look and sweep offsets. Each Step then does the work in order. It copies fresh
 * tracker data and fires the calibration and align countdowns. Each device goes through the assist
 * filter, the mouse freeze, the lock and the mouse-aim overrides, then gets its button bits.
 * Finally every frame is compared with the previous output. Countdown fields hold NaN while idle
 * and an absolute clock time while running.
 */
using System;
using UnityEngine;

/// <summary>
/// Merges the driver's pose stream with the panel's active-input tables and produces what the driver
/// should render. One lock guards every input, so a UI click and a tick interleave but never tear.
///
/// The device order is the driver's: the head, then User 1 (left) and User 2 (right).
/// </summary>
public sealed class BridgeCore
{
    /// <summary>
    /// Device indices into every per-device array; the three lock-table arrays cover exactly these
    /// three.
    /// </summary>
    public const int Head = 0;
    public const int UserLeft = 1;
    public const int UserRight = 2;
    public const int LockDeviceCount = 3;

    /// <summary>
    /// Bit 0 of a frame's flags marks a pose; bits 1 through 9 are buttons.
    /// </summary>
    public const uint PoseBit = 1u << 0;
    public const uint ButtonTrigger = 1u << 1;
    public const uint ButtonSystem = 1u << 2;
    public const uint ButtonMenu = 1u << 3;
    public const uint ButtonGrip = 1u << 4;
    public const uint ButtonTrackpadClick = 1u << 5;
    public const uint ButtonTrackpadTouch = 1u << 6;
    public const uint ButtonA = 1u << 7;
    public const uint ButtonPadTouch = 1u << 8;
    public const uint ButtonStickClick = 1u << 9;
    /// <summary>
    /// (1 &lt;&lt; 10) - 2 is 0x3FE, bits 1 through 9, so merging panel bits or raw flags through
    /// this mask can never set or clear PoseBit.
    /// </summary>
    const uint ButtonMask = (1u << 10) - 2;
    /// <summary>
    /// Width of the per-bit press tables; every loop over them starts at bit 1, so column 0 (the
    /// pose bit) stays unused.
    /// </summary>
    const int ButtonBitCount = 10;

    public const float LockCountdownSeconds = 10f;
    public const float ConfirmCalibrationSeconds = 10f;
    /// <summary>
    /// Length of the trigger pulse that Step queues on both hands when the confirm-calibration
    /// countdown ends.
    /// </summary>
    const double ConfirmCalibrationPressSeconds = 0.2;
    readonly object gate = new object();

    /// <summary>
    /// Last tracker packet; kept between ticks so a Step without fresh data reuses these poses and
    /// flags.
    /// </summary>
    readonly BridgeDevice[] raw = new BridgeDevice[DriverProtocol.TrackerCount];
    /// <summary>
    /// Negative infinity before the first packet, so TrackerAge reads infinity until data arrives.
    /// </summary>
    double rawTime = double.NegativeInfinity;

    /// <summary>
    /// NaN until the first Step, which makes that Step's elapsed time zero.
    /// </summary>
    double lastStep = double.NaN;
    /// <summary>
    /// Previous output frames, used only by Step's change check.
    /// </summary>
    readonly BridgeDevice[] lastOutput = new BridgeDevice[DriverProtocol.TrackerCount];

    readonly bool[] mergedValid = new bool[DriverProtocol.TrackerCount];
    readonly Vector3[] mergedPosition = new Vector3[DriverProtocol.TrackerCount];
    readonly Quaternion[] mergedRotation = new Quaternion[DriverProtocol.TrackerCount];

    readonly uint[] panelButtons = new uint[LockDeviceCount];
    readonly Vector2[] panelTrackpad = new Vector2[LockDeviceCount];
    /// <summary>
    /// pressUntil holds absolute end times, zero meaning inactive; pressPending holds durations
    /// that Step turns into end times at its own clock, so a press starts when the driver next gets
    /// a frame.
    /// </summary>
    readonly double[,] pressUntil = new double[LockDeviceCount, ButtonBitCount];  // active, per button bit
    readonly double[,] pressPending = new double[LockDeviceCount, ButtonBitCount]; // waiting for the next Step
    readonly uint[] sentButtons = new uint[LockDeviceCount];

    /// <summary>
    /// NaN means no countdown for that device; otherwise the time at which the lock engages.
    /// </summary>
    readonly double[] lockEndTime = { double.NaN, double.NaN, double.NaN };
    readonly bool[] locked = new bool[LockDeviceCount];
    readonly Vector3[] lockedPosition = new Vector3[LockDeviceCount];
    readonly Quaternion[] lockedRotation = new Quaternion[LockDeviceCount];

    /// <summary>
    /// Counts finished confirm countdowns; callers can watch it for a change.
    /// </summary>
    double confirmCalibrationAt = double.NaN;
    uint confirmCalibrationDone;

    public uint ConfirmCalibrationDone { get { lock (gate) return confirmCalibrationDone; } }

    public bool IsConfirmCalibrationCounting { get { lock (gate) return !double.IsNaN(confirmCalibrationAt); } }
    public float ConfirmCalibrationSecondsLeft
    {
        get
        {
            // Clamped at zero because a deadline can pass before the next Step consumes it.
            lock (gate) return double.IsNaN(confirmCalibrationAt) ? 0f : Mathf.Max(0f, (float)(confirmCalibrationAt - BridgeClock.Now));
        }
    }
    public const float AlignSeconds = 10f;
    double alignAt = double.NaN;
    /// <summary>
    /// Bumped each time the align countdown ends and skips zero on wrap, so zero only ever means no
    /// request yet.
    /// </summary>
    uint alignRequest;
    public bool IsAlignCounting { get { lock (gate) return !double.IsNaN(alignAt); } }
    public float AlignSecondsLeft
    {
        get
        {
            lock (gate) return double.IsNaN(alignAt) ? 0f : Mathf.Max(0f, (float)(alignAt - BridgeClock.Now));
        }
    }
    public uint AlignRequest { get { lock (gate) return alignRequest; } }

    // When on, the raw pose of the head and both hands passes a deadband and then a One Euro filter
    // with a fixed cutoff.
    const float EuroFrequency = 120f;
    const float EuroDcutoff = 10f;
    const float AssistMinCutoff = 0.5f;
    const float AssistBeta = 0f;
    /// <summary>
    /// Poses move only once they step farther than the deadband from the held anchor.
    /// </summary>
    const float PositionDeadbandMeters = 0.005f;   // Per-frame steps below this are tracker noise.
    const float RotationDeadbandDegrees = 3.2f;
    /// <summary>
    /// Created lazily by AssistFilter on the first pose after assist starts or restarts.
    /// </summary>
    readonly OneEuroFilter<Vector3>[] positionFilter = new OneEuroFilter<Vector3>[LockDeviceCount];
    readonly OneEuroFilter<Quaternion>[] rotationFilter = new OneEuroFilter<Quaternion>[LockDeviceCount];
    readonly Vector3[] deadbandPosition = new Vector3[LockDeviceCount];
    readonly Quaternion[] deadbandRotation = new Quaternion[LockDeviceCount];
    readonly bool[] assistStarted = new bool[LockDeviceCount];
    readonly Vector3[] assistPosition = new Vector3[LockDeviceCount];
    readonly Quaternion[] assistRotation = new Quaternion[LockDeviceCount];
    public bool UIAssist { get { lock (gate) return uiAssist; } }

    public void SetUIAssist(bool on)
    {
        lock (gate)
        {
            // A real change clears assistStarted, so the next AssistFilter call builds new filters
            // and reseeds the deadband anchor from the current pose instead of carrying state
            // over.
            if (on == uiAssist) return;
            uiAssist = on;
            Array.Clear(assistStarted, 0, assistStarted.Length);
        }
    }
    bool uiAssist;

    /// <summary>
    /// The anchor trails the pose by at most the deadband. Example: anchor at 0 and pose 0.008 m
    /// away gives distance 0.008 &gt; 0.005. The anchor moves 0.008 × (0.003 / 0.008) = 0.003 m and
    /// ends 0.005 m behind. A 5° turn slerps by (5 − 3.2) / 5 = 0.36, leaving the anchor 3.2°
    /// behind. The filters then smooth the anchor, not the raw pose.
    /// </summary>
    void AssistFilter(int i, Vector3 p, Quaternion q)
    {
        if (!assistStarted[i])
        {
            assistStarted[i] = true;
            positionFilter[i] = new OneEuroFilter<Vector3>(EuroFrequency, AssistMinCutoff, AssistBeta, EuroDcutoff);
            rotationFilter[i] = new OneEuroFilter<Quaternion>(EuroFrequency, AssistMinCutoff, AssistBeta, EuroDcutoff);
            deadbandPosition[i] = p;
            deadbandRotation[i] = q;
        }
        var step = p - deadbandPosition[i];
        var distance = step.magnitude;
        if (distance > PositionDeadbandMeters) deadbandPosition[i] += step * ((distance - PositionDeadbandMeters) / distance);
        var turn = Quaternion.Angle(deadbandRotation[i], q);
        if (turn > RotationDeadbandDegrees) deadbandRotation[i] = Quaternion.Slerp(deadbandRotation[i], q, (turn - RotationDeadbandDegrees) / turn);
        assistPosition[i] = positionFilter[i].Filter(deadbandPosition[i], -1f);
        // Normalized so the filtered rotation stays a unit quaternion.
        assistRotation[i] = rotationFilter[i].Filter(deadbandRotation[i], -1f).normalized;
    }

    /// <summary>
    /// Cycles three states: a locked device unlocks, a running countdown is cancelled, and an idle
    /// device starts a LockCountdownSeconds countdown. The lock itself engages later, in Step. The
    /// index must be below LockDeviceCount or the array access throws.
    /// </summary>
    public void ToggleLock(int device)
    {
        lock (gate)
        {
            if (locked[device]) locked[device] = false;
            else if (!double.IsNaN(lockEndTime[device])) lockEndTime[device] = double.NaN;
            else lockEndTime[device] = BridgeClock.Now + LockCountdownSeconds;
        }
    }

    public bool IsLocked(int device) { lock (gate) return locked[device]; }
    public bool IsLockCounting(int device) { lock (gate) return !double.IsNaN(lockEndTime[device]); }
    public float LockSecondsLeft(int device) { lock (gate) return double.IsNaN(lockEndTime[device]) ? 0f : Mathf.Max(0f, (float)(lockEndTime[device] - BridgeClock.Now)); }

    public void ToggleConfirmCalibration()
    {
        // Starts the countdown when idle and cancels it when running; Step fires it.
        lock (gate) confirmCalibrationAt = double.IsNaN(confirmCalibrationAt) ? BridgeClock.Now + ConfirmCalibrationSeconds : double.NaN;
    }

    public void ToggleAlign()
    {
        lock (gate) alignAt = double.IsNaN(alignAt) ? BridgeClock.Now + AlignSeconds : double.NaN;
    }

    /// <summary>
    /// button may hold several bits; down sets them all and up clears them all. Step masks with
    /// ButtonMask, so passing PoseBit has no effect on output.
    /// </summary>
    public void SetPanelButton(bool userRight, uint button, bool down)
    {
        lock (gate)
        {
            var device = userRight ? UserRight : UserLeft;
            var next = down ? panelButtons[device] | button : panelButtons[device] & ~button;
            if (next == panelButtons[device]) return;
            panelButtons[device] = next;
        }
    }

    public void SetPanelTrackpad(bool userRight, Vector2 position)
    {
        lock (gate) panelTrackpad[userRight ? UserRight : UserLeft] = position;
    }

    /// <summary>
    /// Only bits 1 through 9 are queued. A second call before the next Step overwrites the pending
    /// duration. Once consumed, it replaces any press still running on that bit. Zero or negative
    /// seconds queue nothing Step will act on.
    /// </summary>
    public void PressFor(bool userRight, uint buttons, double seconds)
    {
        lock (gate)
        {
            var device = userRight ? UserRight : UserLeft;
            for (var bit = 1; bit < ButtonBitCount; bit++) if ((buttons & 1u << bit) != 0) pressPending[device, bit] = seconds;
        }
    }

    public bool IsPressing(bool userRight, uint buttons)
    {
        lock (gate)
        {
            var device = userRight ? UserRight : UserLeft;
            var now = BridgeClock.Now;
            for (var bit = 1; bit < ButtonBitCount; bit++)
            {
                if ((buttons & 1u << bit) == 0) continue;
                // Pending presses count too, so the UI reads true right after PressFor, before
                // Step has started them.
                if (pressPending[device, bit] > 0 || pressUntil[device, bit] > now) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Also cancels the confirm countdown. sentButtons keeps its last value until the next Step
    /// rewrites it; locks, align and trackpad positions are left alone.
    /// </summary>
    public void ReleaseAllButtons()
    {
        lock (gate)
        {
            Array.Clear(panelButtons, 0, panelButtons.Length);
            Array.Clear(pressUntil, 0, pressUntil.Length);
            Array.Clear(pressPending, 0, pressPending.Length);
            confirmCalibrationAt = double.NaN;
        }
    }

    public Vector2 SentTrackpad(bool userRight)
    {
        lock (gate)
        {
            var device = userRight ? UserRight : UserLeft;
            // When the bridge itself sent a touch, that panel position wins; otherwise the
            // driver's own trackpad is reported only while its raw flags carry touch.
            if ((sentButtons[device] & ButtonTrackpadTouch) != 0) return panelTrackpad[device];
            return (raw[device].flags & ButtonTrackpadTouch) != 0 ? raw[device].trackpad : Vector2.zero;
        }
    }

    /// <summary>
    /// Bridge-added bits ORed with the driver's raw button bits; ButtonMask keeps the pose bit out.
    /// </summary>
    public uint SentButtons(bool userRight) { lock (gate) { var device = userRight ? UserRight : UserLeft; return sentButtons[device] | (raw[device].flags & ButtonMask); } }

    /// <summary>
    /// Appends one label per set bit in fixed bit order and trims the trailing space; zero yields
    /// an empty string.
    /// </summary>
    static string ButtonName(uint buttons)
    {
        var name = "";
        if ((buttons & ButtonTrigger) != 0) name += "扳机 ";
        if ((buttons & ButtonSystem) != 0) name += "系统键 ";
        if ((buttons & ButtonMenu) != 0) name += "菜单键 ";
        if ((buttons & ButtonGrip) != 0) name += "握持键 ";
        if ((buttons & ButtonTrackpadClick) != 0) name += "触控板按下 ";
        if ((buttons & ButtonTrackpadTouch) != 0) name += "触控板触摸 ";
        if ((buttons & ButtonA) != 0) name += "A 键 ";
        if ((buttons & ButtonPadTouch) != 0) name += "触控条触摸 ";
        if ((buttons & ButtonStickClick) != 0) name += "摇杆按下 ";
        return name.TrimEnd();
    }

    /// <summary>
    /// Reads the pose from the last Step after every override. valid can be true while that
    /// device's output frame carried no pose, because Step only sends a pose when assist, freeze,
    /// lock or mouse aim supplied it.
    /// </summary>
    public bool TryGetMerged(int index, out Vector3 position, out Quaternion rotation)
    {
        lock (gate)
        {
            position = mergedPosition[index];
            rotation = mergedRotation[index];
            return mergedValid[index];
        }
    }

    /// <summary>True while the driver's last packet carried the head pose, so a connected but poseless
    /// headset does not count.</summary>
    public bool HeadTracked { get { lock (gate) return (raw[Head].flags & PoseBit) != 0; } }
    public double TrackerAge { get { lock (gate) return BridgeClock.Now - rawTime; } }

    /// <summary>Advances every merge. Returns whether the output differs from the previous one.</summary>
    public bool Step(double now, BridgeDevice[] tracker, BridgeDevice[] output)
    {
        lock (gate)
        {
            // Elapsed time feeds only the menu-pose blend.
            var elapsed = double.IsNaN(lastStep) ? 0f : (float)(now - lastStep);
            lastStep = now;
            // Null means no fresh packet: raw and rawTime keep the previous values.
            if (tracker != null) { Array.Copy(tracker, raw, raw.Length); rawTime = now; }

            if (!double.IsNaN(confirmCalibrationAt) && now >= confirmCalibrationAt)
            {
                confirmCalibrationAt = double.NaN;
                confirmCalibrationDone++;
                // Column 1 is the ButtonTrigger bit. The device loop below consumes these pending
                // values in this same Step, so the pulse starts now.
                pressPending[UserLeft, 1] = pressPending[UserRight, 1] = ConfirmCalibrationPressSeconds;
            }

            if (!double.IsNaN(alignAt) && now >= alignAt)
            {
                alignAt = double.NaN;
                if (++alignRequest == 0) alignRequest = 1;
            }

            // Moves at 1 / 0.3 per second; a 0.01 s tick moves the blend about 0.033. SmoothStep
            // then eases both ends. The blend holds still while mouse aim is off.
            if (mouseAim) mouseMenuBlend = Mathf.MoveTowards(mouseMenuBlend, mouseMenuPose ? 1f : 0f, elapsed / MouseMenuBlendSeconds);
            var menu = Mathf.SmoothStep(0f, 1f, mouseMenuBlend);

            for (var device = 0; device < DriverProtocol.TrackerCount; device++)
            {
                var p = raw[device].position;
                var q = raw[device].rotation;
                var valid = (raw[device].flags & PoseBit) != 0;
                var display = false;

                // Only the head and hands with a raw pose are filtered, and the filter advances
                // only on fresh packets, so ticks in between resend the last filtered pose.
                if (device < LockDeviceCount && uiAssist && valid)
                {
                    if (tracker != null) AssistFilter(device, p, q);
                    if (assistStarted[device])
                    {
                        p = assistPosition[device];
                        q = assistRotation[device];
                        display = true;
                    }
                }

                // The head is index 0 and runs first, so the hands' idle-seat branch can use a
                // head frame set earlier in this same Step.
                if (mouseAim && device != Head)
                {
                    // Each device freezes on its first pose after mouse aim turns on.
                    if (!mouseFrozen[device] && valid) { mouseFrozen[device] = true; mouseFrozenPosition[device] = p; mouseFrozenRotation[device] = q; }
                    // Without a pose, each hand takes its idle seat once the head frame is defined.
                    else if (!mouseFrozen[device] && (device == UserLeft || device == UserRight) && mouseFrameValid) { var look = Quaternion.AngleAxis(mouseLookYaw, Vector3.up); mouseFrozen[device] = true; mouseFrozenPosition[device] = mouseHeadPosition + look * IdleHandOffset[device]; mouseFrozenRotation[device] = look * IdleHandRotation[device]; ToIndexOrigin(device, ref mouseFrozenPosition[device], ref mouseFrozenRotation[device]); }
                    // A frozen device keeps that pose for the rest of the session whatever the
                    // tracker sends; only SetMouseAim clears it.
                    if (mouseFrozen[device]) { p = mouseFrozenPosition[device]; q = mouseFrozenRotation[device]; valid = display = true; }
                }

                if (device < LockDeviceCount)
                {
                    // The lock needs a pose; if none exists at the deadline, the countdown stays
                    // due and engages on the first tick that has one. It captures the pose after
                    // assist and freeze.
                    if (!double.IsNaN(lockEndTime[device]) && now >= lockEndTime[device] && valid)
                    {
                        lockEndTime[device] = double.NaN;
                        locked[device] = true;
                        lockedPosition[device] = p;
                        lockedRotation[device] = q;
                    }
                    if (locked[device]) { p = lockedPosition[device]; q = lockedRotation[device]; valid = display = true; }

                    if (mouseAim)
                    {
                        // Set once per mouse-aim session; SetMouseAim clears mouseFrameValid.
                        if (device == Head && !mouseFrameValid)
                        {
                            // The head frame comes from the pose, or from a grounded default without one.
                            if (!valid) { p = new Vector3(0f, IdleHeadHeight, 0f); q = Quaternion.identity; }
                            // Yaw comes from the pose's back vector. An identity rotation gives
                            // view (0, 0, −1) and Atan2(0, 1) = 0°. Pitch restarts at zero and
                            // roll is dropped.
                            var view = q * Vector3.back;
                            mouseHeadPosition = p;
                            mouseLookYaw = Mathf.Atan2(-view.x, -view.z) * Mathf.Rad2Deg;
                            mouseLookPitch = 0f;
                            mouseFrameValid = true;
                        }
                        if (mouseFrameValid)
                        {
                            if (device == Head)
                            {
                                p = mouseHeadPosition;
                                // At blend 0 this is the pure mouse look; toward 1 it slerps into
                                // the menu rotation.
                                q = MouseHeadRotation(menu);
                                valid = display = true;
                            }
                            else if (menu > 0 && valid && device == UserRight)
                            {
                                // The right hand blends into a fixed seat in the menu basis,
                                // converted from the tracker grip to the Index origin before
                                // blending.
                                var follow = mouseHeadPosition + mouseBasis * MouseMenuHandOffset;
                                var followRotation = mouseBasis * MouseMenuHandRotation;
                                ToIndexOrigin(device, ref follow, ref followRotation);
                                p = Vector3.Lerp(p, follow, menu);
                                q = Quaternion.Slerp(q, followRotation, menu);
                            }
                            else if (menu > 0 && valid && device == UserLeft)
                            {
                                // The wrist turns only past 0.3 m of sideways sweep: 0.4 m gives
                                // (0.4 − 0.3) × 40 = 4°, applied as −4° about up.
                                var yawOut = MouseBeyond(mouseAimOffset.x, MouseWristStartMeters, MouseWristDegreesPerMeter);
                                var follow = mouseHeadPosition + mouseBasis * (MouseRayHandOffset + mouseAimOffset);
                                var followRotation = mouseBasis * Quaternion.AngleAxis(-yawOut, Vector3.up) * MouseRayHandRotation;
                                ToIndexOrigin(device, ref follow, ref followRotation);
                                p = Vector3.Lerp(p, follow, menu);
                                q = Quaternion.Slerp(q, followRotation, menu);
                            }
                        }
                    }
                }

                // Identity rotation, so a frame without a pose still carries a unit quaternion.
                var frame = new BridgeDevice { rotation = Quaternion.identity };
                if (display && valid)
                {
                    frame.flags = PoseBit;
                    frame.position = p;
                    frame.rotation = q;
                }
                if (device == UserLeft || device == UserRight)
                {
                    // Starts from held panel bits; timed presses are ORed in below.
                    var mask = panelButtons[device] & ButtonMask;
                    for (var bit = 1; bit < ButtonBitCount; bit++)
                    {
                        if (pressPending[device, bit] > 0)
                        {
                            pressUntil[device, bit] = now + pressPending[device, bit];
                            pressPending[device, bit] = 0;
                        }
                        // Example: PressFor 0.2 consumed at now = 5.0 sets pressUntil 5.2. The bit
                        // is sent while now < 5.2, then the entry resets to zero.
                        if (pressUntil[device, bit] <= 0) continue;
                        if (now < pressUntil[device, bit]) mask |= 1u << bit;
                        else pressUntil[device, bit] = 0;
                    }
                    frame.flags |= mask;
                    // The analog trigger is all-or-nothing, following the trigger bit.
                    frame.trigger = (mask & ButtonTrigger) != 0 ? 1f : 0f;
                    // Without a touch bit the trackpad stays at the default zero.
                    if ((mask & ButtonTrackpadTouch) != 0) frame.trackpad = panelTrackpad[device];
                    // Kept for SentButtons and SentTrackpad, which need the bridge-added bits
                    // apart from the driver's.
                    sentButtons[device] = mask;
                }

                // Recorded even when not displayed, so TryGetMerged sees the raw pose too.
                mergedValid[device] = valid;
                mergedPosition[device] = p;
                mergedRotation[device] = q;
                output[device] = frame;
            }

            var changed = false;
            for (var device = 0; device < DriverProtocol.TrackerCount; device++)
            {
                var current = output[device];
                var before = lastOutput[device];
                // Exact component comparison, so any float change counts. The first Step always
                // reports a change, since the default stored rotation has w = 0 and every frame
                // has w = 1 or a real pose.
                if (current.flags != before.flags || current.trigger != before.trigger ||
                    current.trackpad.x != before.trackpad.x || current.trackpad.y != before.trackpad.y ||
                    current.position.x != before.position.x || current.position.y != before.position.y || current.position.z != before.position.z ||
                    current.rotation.x != before.rotation.x || current.rotation.y != before.rotation.y || current.rotation.z != before.rotation.z || current.rotation.w != before.rotation.w)
                    changed = true;
                lastOutput[device] = current;
            }
            return changed;
        }
    }

    // The idle seat used while the driver has sent no pose.
    static readonly float IdleHeadHeight = 1.675f;
    /// <summary>
    /// Indexed by device; entry 0 fills the head's slot and is not read by the idle-seat branch.
    /// </summary>
    static readonly Vector3[] IdleHandOffset =
    {
        Vector3.zero,
        new Vector3(-0.293f, -0.863f, 0.059f),
        new Vector3( 0.278f, -0.868f, 0.070f),
    };

    static readonly Quaternion[] IdleHandRotation =
    {
        Quaternion.identity,
        HandRotation(-25.400f, -54.400f, -1.200f, 33f),
        HandRotation( 22.600f, -55.200f, -0.700f, 32.600f),
    };

    /// <summary>
    /// ToIndexOrigin reads these tables; left and right Index entries mirror x, yaw and roll signs.
    /// </summary>
    public static readonly Vector3 ViveGripOrigin = new Vector3(0f, 0.003f, 0.097f);
    public static readonly Quaternion ViveGripRotation = Quaternion.AngleAxis(5.037f, Vector3.right);
    public static readonly Vector3[] IndexGripOrigin =
    {
        Vector3.zero,
        new Vector3(-0.003851f, 0.003715f, 0.075948f),
        new Vector3( 0.003851f, 0.003715f, 0.075948f),
    };
    public static readonly Quaternion[] IndexGripRotation =
    {
        Quaternion.identity,
        Quaternion.AngleAxis(15.392f, Vector3.right) * Quaternion.AngleAxis(-2.071f, Vector3.up) * Quaternion.AngleAxis(0.303f, Vector3.forward),
        Quaternion.AngleAxis(15.392f, Vector3.right) * Quaternion.AngleAxis( 2.071f, Vector3.up) * Quaternion.AngleAxis(-0.303f, Vector3.forward),
    };
    /// <summary>
    /// The rotation's forward axis points opposite the first direction, with up taken from the
    /// second.
    /// </summary>
    static Quaternion HandRotation(float forwardYaw, float forwardPitch, float upYaw, float upPitch)
    {
        return Quaternion.LookRotation(-Direction(forwardYaw, forwardPitch), Direction(upYaw, upPitch));
    }
    // Converts a Vive tracker pose into the Index controller origin of the given hand.
    static void ToIndexOrigin(int device, ref Vector3 position, ref Quaternion rotation)
    {
        // Moves from the tracker pose to its Vive grip frame, then backs out the Index grip offset
        // and rotation for that hand.
        var vive = position + rotation * ViveGripOrigin;
        var viveRotation = rotation * ViveGripRotation;
        rotation = viveRotation * Quaternion.Inverse(IndexGripRotation[device]);
        position = vive - rotation * IndexGripOrigin[device];
    }
    /// <summary>
    /// Yaw 0 and pitch 0 give (0, 0, −1), yaw 90° gives (1, 0, 0), and pitch 90° gives straight up.
    /// </summary>
    static Vector3 Direction(float yaw, float pitch)
    {
        var yawRadians = yaw * Mathf.Deg2Rad;
        var pitchRadians = pitch * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(yawRadians) * Mathf.Cos(pitchRadians), Mathf.Sin(pitchRadians), -Mathf.Cos(yawRadians) * Mathf.Cos(pitchRadians));
    }

    /// <summary>
    /// Sized for every device but only hands are frozen, since the loop skips the head.
    /// </summary>
    readonly bool[] mouseFrozen = new bool[DriverProtocol.TrackerCount];
    readonly Vector3[] mouseFrozenPosition = new Vector3[DriverProtocol.TrackerCount];
    readonly Quaternion[] mouseFrozenRotation = new Quaternion[DriverProtocol.TrackerCount];

    /// <summary>
    /// 1000 counts turn the look 80°.
    /// </summary>
    const float MouseLookDegreesPerCount = 0.08f;
    const float MouseLookPitchLimitDegrees = 80f;
    /// <summary>
    /// 900 counts reach the 0.45 m side limit.
    /// </summary>
    const float MouseMetersPerCount = 0.0005f;
    const float MouseReachSideMeters = 0.45f;
    const float MouseReachUpMeters = 0.35f;
    const float MouseReachDownMeters = 0.25f;
    const float MouseWristStartMeters = 0.3f;
    const float MouseWristDegreesPerMeter = 40f;
    const float MouseFollowStartMeters = 0.15f;
    const float MouseFollowDegreesPerMeter = 40f;
    const float MouseMenuBlendSeconds = 0.3f;

    bool mouseAim;
    bool mouseFrameValid;
    Vector3 mouseHeadPosition;
    float mouseLookYaw;
    float mouseLookPitch;
    /// <summary>
    /// Fixed when the menu pose is entered, so the sweep is measured in the look direction at that
    /// moment.
    /// </summary>
    Quaternion mouseBasis = Quaternion.identity;

    static readonly Vector3 MouseRayHandOffset = new Vector3(-0.1f, -0.01f, -0.34f);
    static readonly Quaternion MouseRayHandRotation = new Quaternion(0.3325f, -0.1778f, 0.0561f, 0.9245f).normalized;
    static readonly Vector3 MouseMenuHandOffset = new Vector3(0.21f, -0.02f, -0.48f);
    static readonly Quaternion MouseMenuHandRotation =
        new Quaternion(Mathf.Sin(MouseMenuHandTiltDegrees * 0.5f * Mathf.Deg2Rad), 0f, 0f, Mathf.Cos(MouseMenuHandTiltDegrees * 0.5f * Mathf.Deg2Rad)) *
        new Quaternion(0.6892f, 0.0879f, 0.0927f, 0.7132f).normalized;

    public bool MouseAim { get { lock (gate) return mouseAim; } }

    public bool MouseMenuPose { get { lock (gate) return mouseMenuPose; } }
    /// <summary>
    /// True only once the blend has reached 1 with the menu pose on.
    /// </summary>
    public bool MouseMenuPoseSettled { get { lock (gate) return mouseMenuPose && mouseMenuBlend >= 1f; } }

    /// <summary>
    /// Any change resets the menu pose, blend, freezes, sweep and head frame, so the next Step
    /// rebuilds the head frame from the current pose.
    /// </summary>
    public void SetMouseAim(bool on)
    {
        lock (gate)
        {
            if (on == mouseAim) return;
            mouseAim = on;
            mouseMenuPose = false;
            mouseMenuBlend = 0f;
            Array.Clear(mouseFrozen, 0, mouseFrozen.Length);
            mouseFrameValid = false;
            mouseAimOffset = Vector3.zero;
        }
    }

    /// <summary>The menu pose toggle: the head and both hands blend between their two seats over 0.3 s.</summary>
    public void SetMouseMenuPose(bool on)
    {
        lock (gate)
        {
            // Ignored until mouse aim is on and the head frame exists, because the basis needs
            // mouseLookYaw.
            if (on == mouseMenuPose || !mouseAim || !mouseFrameValid) return;
            mouseMenuPose = on;
            // Entering fixes the basis at the current look and resets the sweep; leaving folds the
            // sweep's yaw into the look.
            if (on) { mouseBasis = Quaternion.AngleAxis(mouseLookYaw, Vector3.up); mouseAimOffset = Vector3.zero; }
            else mouseLookYaw -= MouseBeyond(mouseAimOffset.x, MouseFollowStartMeters, MouseFollowDegreesPerMeter);
        }
    }

    const float MouseMenuHandTiltDegrees = 15.8f;
    bool mouseMenuPose;
    float mouseMenuBlend;

    Vector3 mouseAimOffset;         // the menu pose's sweep, in meters

    /// <summary>
    /// Moving right lowers yaw: 100 counts give −8°. Pitch is clamped to ±80°. At full menu blend
    /// the head ignores this look.
    /// </summary>
    public void AddMouseLook(Vector2 counts)
    {
        lock (gate)
        {
            mouseLookYaw -= counts.x * MouseLookDegreesPerCount;
            mouseLookPitch = Mathf.Clamp(mouseLookPitch + counts.y * MouseLookDegreesPerCount, -MouseLookPitchLimitDegrees, MouseLookPitchLimitDegrees);
        }
    }

    public void AddMouseAim(Vector2 counts)
    {
        lock (gate)
        {
            // Vertical reach is asymmetric: 0.35 m up, 0.25 m down.
            mouseAimOffset.x = Mathf.Clamp(mouseAimOffset.x + counts.x * MouseMetersPerCount, -MouseReachSideMeters, MouseReachSideMeters);
            mouseAimOffset.y = Mathf.Clamp(mouseAimOffset.y + counts.y * MouseMetersPerCount, -MouseReachDownMeters, MouseReachUpMeters);
        }
    }

    /// <summary>
    /// Zero inside ±start, then linear with sign kept: v = −0.25, start 0.15 and 40°/m give −1 ×
    /// 0.1 × 40 = −4°.
    /// </summary>
    static float MouseBeyond(float v, float start, float degreesPerMeter)
    { return Mathf.Sign(v) * Mathf.Max(0f, Mathf.Abs(v) - start) * degreesPerMeter; }

    // In the menu pose the head follows the sweep beyond its start.
    Quaternion MouseHeadRotation(float blend)
    {
        // Yaw about world up, then pitch about the turned right axis.
        var look = Quaternion.AngleAxis(mouseLookYaw, Vector3.up) * Quaternion.AngleAxis(mouseLookPitch, Vector3.right);
        if (blend <= 0) return look;
        // The head turns with the sweep only past 0.15 m: a full 0.45 m side sweep gives 12° of
        // yaw.
        var menu = mouseBasis * Quaternion.AngleAxis(-MouseBeyond(mouseAimOffset.x, MouseFollowStartMeters, MouseFollowDegreesPerMeter), Vector3.up) * Quaternion.AngleAxis(MouseBeyond(mouseAimOffset.y, MouseFollowStartMeters, MouseFollowDegreesPerMeter), Vector3.right);
        return Quaternion.Slerp(look, menu, blend);
    }
}
