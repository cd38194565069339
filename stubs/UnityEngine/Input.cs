// Stands in for Unity's Input System package: the mouse and keyboard the project reads, fed by the host through InputFeed.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class ButtonControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        /// <summary>
        /// In this stub Mouse.current and Keyboard.current always return a device. The Input System
        /// returns null for them when no such device is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        /// <summary>
        /// Only three keys exist here, where the Input System's Keyboard exposes every key.
        /// </summary>
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
    }

    // Host API: input gathers here between frames and becomes the devices' state at the next frame.
    public static class InputFeed
    {
        static readonly object gate = new object();
        static Vector2 delta, scroll;
        static bool down, pressed, released;
        static readonly HashSet<string> keys = new HashSet<string>();

        public static void MouseDelta(Vector2 d) { lock (gate) delta += d; }
        public static void Scroll(Vector2 s) { lock (gate) scroll += s; }

        public static void LeftButton(bool isDown)
        {
            lock (gate)
            {
                if (isDown && !down) pressed = true;
                if (!isDown && down) released = true;
                down = isDown;
            }
        }

        public static void PressKey(string name) { lock (gate) keys.Add(name); }

        internal static void Apply()
        {
            lock (gate)
            {
                Mouse m = Mouse.current;
                Keyboard k = Keyboard.current;
                m.delta.value = delta;
                m.scroll.value = scroll;
                m.leftButton.isPressed = down;
                m.leftButton.wasPressedThisFrame = pressed;
                m.leftButton.wasReleasedThisFrame = released;
                k.escapeKey.wasPressedThisFrame = keys.Contains("escape");
                k.qKey.wasPressedThisFrame = keys.Contains("q");
                k.eKey.wasPressedThisFrame = keys.Contains("e");
                delta = scroll = Vector2.zero;
                pressed = released = false;
                keys.Clear();
            }
        }

        // After the frame nothing is "this frame" any more; a held button stays held.
        internal static void EndFrame()
        {
            Mouse m = Mouse.current;
            Keyboard k = Keyboard.current;
            m.delta.value = m.scroll.value = Vector2.zero;
            m.leftButton.wasPressedThisFrame = m.leftButton.wasReleasedThisFrame = false;
            k.escapeKey.wasPressedThisFrame = k.qKey.wasPressedThisFrame = k.eKey.wasPressedThisFrame = false;
        }
    }
}
