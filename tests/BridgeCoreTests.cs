/*
 * Tests drive BridgeCore by calling Step with explicit timestamps, an optional tracker input array
 * and an output array that each step rewrites. Deadlines are built as BridgeClock.Now plus one of
 * the core's countdown constants, read just after the toggle that starts the countdown, so
 * stepping at that sum reaches it and stepping a little earlier does not. The tests cover the
 * confirm-calibration trigger press, UI-assist smoothing with its deadband, OneEuroFilter3's
 * alpha, pose locking, clearing every pending press, and mouse look with the menu pose.
 */
using System;
using UnityEngine;
using Xunit;

public class BridgeCoreTests
{
    /// <summary>
    /// Only Head carries PoseBit; the other slots have no flags but still get an identity rotation,
    /// because a default Quaternion is all zeros and not a valid rotation.
    /// </summary>
    static BridgeDevice[] Tracker(Vector3 head)
    {
        var devices = new BridgeDevice[DriverProtocol.TrackerCount];
        for (int i = 0; i < devices.Length; i++) devices[i].rotation = Quaternion.identity;
        devices[BridgeCore.Head] = new BridgeDevice { flags = BridgeCore.PoseBit, position = head, rotation = Quaternion.identity };
        return devices;
    }

    [Fact]
    public void ConfirmCalibrationPressesBothTriggersForAFifthOfASecond()
    {
        var core = new BridgeCore();
        var output = new BridgeDevice[DriverProtocol.TrackerCount];
        core.ToggleConfirmCalibration();
        // Now is read after the toggle, so `at` is at or just past the real deadline; the check at
        // at - 0.1 assumes less than 0.1 s passes between the toggle and this line.
        double at = BridgeClock.Now + BridgeCore.ConfirmCalibrationSeconds;

        core.Step(at - 0.1, null, output);
        Assert.Equal(0u, output[BridgeCore.UserLeft].flags);
        // At the deadline both hands get only the trigger bit with a full trigger value of 1, and
        // the done count goes from 0 to 1.
        core.Step(at, null, output);
        foreach (var hand in new[] { BridgeCore.UserLeft, BridgeCore.UserRight })
        {
            Assert.Equal(BridgeCore.ButtonTrigger, output[hand].flags);
            Assert.Equal(1f, output[hand].trigger);
        }
        Assert.Equal(1u, core.ConfirmCalibrationDone);
        // The press lasts a fifth of a second: at +0.19 s it is still held and at +0.21 s it is
        // released.
        core.Step(at + 0.19, null, output);
        Assert.Equal(BridgeCore.ButtonTrigger, output[BridgeCore.UserRight].flags);
        core.Step(at + 0.21, null, output);
        Assert.Equal(0u, output[BridgeCore.UserRight].flags);
        // The tracker input is null throughout, so the head is never sent.
        Assert.Equal(0u, output[BridgeCore.Head].flags);
    }

    [Fact]
    public void ConfirmCalibrationClickedAgainCancels()
    {
        var core = new BridgeCore();
        var output = new BridgeDevice[DriverProtocol.TrackerCount];
        core.ToggleConfirmCalibration();
        core.ToggleConfirmCalibration();
        Assert.False(core.IsConfirmCalibrationCounting);
        // The second toggle stops the countdown, so a step 11 s later presses no trigger and
        // leaves the done count at zero.
        core.Step(BridgeClock.Now + 11, null, output);
        Assert.Equal(0u, output[BridgeCore.UserLeft].flags);
        Assert.Equal(0u, core.ConfirmCalibrationDone);
    }

    [Fact]
    public void AssistFollowsAStepAndHoldsInsideTheDeadband()
    {
        var core = new BridgeCore();
        var output = new BridgeDevice[DriverProtocol.TrackerCount];
        core.SetUIAssist(true);
        double t = 0;
        var start = new Vector3(0f, 1.6f, 0f);
        // The first sample with assist on passes through unchanged and is sent with the pose bit.
        core.Step(t += 0.01, Tracker(start), output);
        Assert.Equal(BridgeCore.PoseBit, output[BridgeCore.Head].flags);
        Assert.Equal(start, output[BridgeCore.Head].position);

        // 4 mm of jitter stays inside the 5 mm deadband: the sent pose does not move.
        core.Step(t += 0.01, Tracker(start + new Vector3(0.004f, 0f, 0f)), output);
        Assert.Equal(0f, output[BridgeCore.Head].position.x);

        // A 10 cm step is followed, smoothed: part of the way at once, most of it after a while.
        var moved = start + new Vector3(0.1f, 0f, 0f);
        core.Step(t += 0.01, Tracker(moved), output);
        float first = output[BridgeCore.Head].position.x;
        // The first output after the 0.1 m step lies between 0.1 mm and 5 cm, so it moved at once
        // but only partly.
        Assert.InRange(first, 0.0001f, 0.05f);
        for (int i = 0; i < 300; i++) core.Step(t += 0.01, Tracker(moved), output);
        // After 300 steps of 10 ms the output lies between 0.09 and 0.0951, just above 0.1 −
        // 0.005, so it comes to rest inside the 5 mm deadband of the target instead of closing the
        // whole gap.
        Assert.InRange(output[BridgeCore.Head].position.x, 0.09f, 0.0951f);
    }

    [Fact]
    public void OneEuroFilter3SmoothsEachAxisAloneAtTheSetOrTimedRate()
    {
        var filter = new OneEuroFilter3(120f);
        // The first sample has nothing to smooth against and is returned as given.
        Assert.Equal(new Vector3(1f, 2f, 3f), filter.Filter(1f, 2f, 3f));
        // At 120 Hz and a 1 Hz cutoff a step moves the output by alpha = 1 / (1 + 120 / 2π) ≈ 0.0498.
        var v = filter.Filter(2f, 2f, 3f);
        Assert.Equal(1.0498f, v.x, 3);
        // y and z were fed the same values again, so they stay put while x moves: each axis is
        // filtered on its own.
        Assert.Equal(2f, v.y, 5);
        Assert.Equal(3f, v.z, 5);

        // Timestamps one second apart set the rate to 1 Hz: alpha = 1 / (1 + 1 / 2π) ≈ 0.863.
        var timed = new OneEuroFilter3(120f);
        // The fourth argument is a timestamp in seconds; with it the gap between samples sets the
        // rate instead of the constructor's 120 Hz.
        timed.Filter(0f, 0f, 0f, 0f);
        Assert.Equal(0.863f, timed.Filter(1f, 0f, 0f, 1f).x, 3);
    }

    [Fact]
    public void LockHoldsThePoseAfterTheCountdown()
    {
        var core = new BridgeCore();
        var output = new BridgeDevice[DriverProtocol.TrackerCount];
        core.ToggleLock(BridgeCore.Head);
        double at = BridgeClock.Now + BridgeCore.LockCountdownSeconds;
        var held = new Vector3(0.2f, 1.5f, 0.3f);
        // Without UI assist the head is not sent while the lock counts down, even though the
        // tracker has a pose.
        core.Step(at - 1, Tracker(held), output);
        Assert.Equal(0u, output[BridgeCore.Head].flags);
        Assert.True(core.IsLockCounting(BridgeCore.Head));

        core.Step(at, Tracker(held), output);
        // After the deadline the tracker jumps to (1, 1, 1), but the output keeps the pose
        // captured at the deadline and sends it with the pose bit.
        core.Step(at + 1, Tracker(new Vector3(1f, 1f, 1f)), output);
        Assert.True(core.IsLocked(BridgeCore.Head));
        Assert.Equal(BridgeCore.PoseBit, output[BridgeCore.Head].flags);
        Assert.Equal(held, output[BridgeCore.Head].position);

        // A second toggle unlocks; without assist the head is then no longer sent.
        core.ToggleLock(BridgeCore.Head);
        core.Step(at + 2, Tracker(held), output);
        Assert.Equal(0u, output[BridgeCore.Head].flags);
    }

    [Fact]
    public void ReleaseAllButtonsClearsPanelTimedPressesAndTheCountdown()
    {
        var core = new BridgeCore();
        var output = new BridgeDevice[DriverProtocol.TrackerCount];
        // A held panel button, a 5 s timed press and the confirm countdown are all pending when
        // ReleaseAllButtons runs.
        core.SetPanelButton(false, BridgeCore.ButtonGrip, true);
        core.PressFor(true, BridgeCore.ButtonMenu, 5);
        core.ToggleConfirmCalibration();
        core.ReleaseAllButtons();
        // A step 11 s later shows no flag on either hand and no running countdown, so all three
        // were cleared.
        core.Step(BridgeClock.Now + 11, null, output);
        Assert.Equal(0u, output[BridgeCore.UserLeft].flags);
        Assert.Equal(0u, output[BridgeCore.UserRight].flags);
        Assert.False(core.IsConfirmCalibrationCounting);
    }

    [Fact]
    public void MouseLookTurnsTheHeadAndTheMenuPoseSettles()
    {
        var core = new BridgeCore();
        var output = new BridgeDevice[DriverProtocol.TrackerCount];
        core.SetMouseAim(true);
        double t = 0;
        // With mouse aim on, the head is sent with the pose bit and starts at identity rotation
        // whatever the tracker's.
        core.Step(t += 0.01, Tracker(new Vector3(0f, 1.6f, 0f)), output);
        Assert.Equal(BridgeCore.PoseBit, output[BridgeCore.Head].flags);
        Assert.Equal(Quaternion.identity, output[BridgeCore.Head].rotation);

        // 0.08° a count: 1125 counts to the left turn the head 90°, so it looks along -x.
        core.AddMouseLook(new Vector2(1125f, 0f));
        // The tracker input is null here, yet the head is still sent, turned by the mouse look
        // alone.
        core.Step(t += 0.01, null, output);
        var forward = output[BridgeCore.Head].rotation * Vector3.forward;
        Assert.InRange(forward.x, -1f, -0.999f);

        core.SetMouseMenuPose(true);
        core.Step(t += 0.01, null, output);
        Assert.False(core.MouseMenuPoseSettled);
        // One step is not enough for the menu pose to settle; 40 more steps of 10 ms are.
        for (int i = 0; i < 40; i++) core.Step(t += 0.01, null, output);
        Assert.True(core.MouseMenuPoseSettled);
        // The hands, which had no pose, sit at their idle seats and are sent.
        Assert.Equal(BridgeCore.PoseBit, output[BridgeCore.UserLeft].flags & BridgeCore.PoseBit);
        Assert.Equal(BridgeCore.PoseBit, output[BridgeCore.UserRight].flags & BridgeCore.PoseBit);
    }
}
