// Stands in for Unity's engine: the player loop that drives frames (host API, the Unity player's part).
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static IEnumerable<GameObject> SceneObjects => scene.ToArray();

        public static void SetFocused(bool focused) => Application.isFocused = focused;

        /// <summary>
        /// Only Update reaches the scripts each frame here. Unity also calls Start once before a
        /// script's first Update, and calls FixedUpdate and LateUpdate as well.
        /// </summary>
        public static void RunFrame()
        {
            Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
            UnityEngine.InputSystem.InputFeed.Apply();
            // Snapshots, since scripts add and remove objects while the frame runs.
            foreach (GameObject go in scene.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken && mb.enabled && go.activeInHierarchy)
                        mb.Send("Update");
            UnityEngine.UIElements.PanelInput.RepaintAll();
            RunDestroys();
            UnityEngine.InputSystem.InputFeed.EndFrame();
        }

        static void RunDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (o is GameObject go) go.DestroyNow();
                else if (o is Component c) c.DestroyNow();
                else o.destroyed = true;
            }
        }

        // The scene goes with the player, so a later run starts from an empty one.
        public static void Quit()
        {
            Application.RaiseQuitting();
            foreach (GameObject go in scene.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb)
                    {
                        if (go.activeInHierarchy) mb.Deactivate();
                        mb.Finish();
                    }
            foreach (GameObject go in scene.ToArray())
            {
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
            scene.Clear();
            pendingDestroy.Clear();
        }
    }
}
