using System.Globalization;
using System.IO;
using System.Reflection;
using Nodegram;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nodegram.Tests
{
    /// <summary>Boots the app through the Unity stand-in, as the player does, and reads its private state.</summary>
    public static class App
    {
        public static NodegramMain Start(bool keepPrefs = false)
        {
            if (!keepPrefs)
            {
                string prefs = Path.Combine(Path.GetTempPath(), "nodegram-tests-prefs-" + System.Environment.ProcessId + ".json");
                File.Delete(prefs);
                System.Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", prefs);
            }
            StandIn.Reset();
            StandIn.Boot(typeof(NodegramMain).Assembly);
            StandIn.Step();
            return NodegramMain.Instance;
        }

        /// <summary>The centre of the object's rect on the screen.</summary>
        public static Vector2 Center(Component target)
        {
            var corners = new Vector3[4];
            target.GetComponent<RectTransform>().GetWorldCorners(corners);
            return (corners[0] + corners[2]) / 2f;
        }

        /// <summary>The bottom-left corner of the object's rect on the screen.</summary>
        public static Vector2 Corner(GameObject target)
        {
            var corners = new Vector3[4];
            target.GetComponent<RectTransform>().GetWorldCorners(corners);
            return corners[0];
        }

        /// <summary>Presses and releases the pointer at the centre of the object's rect, a frame each.</summary>
        public static void Tap(GameObject target)
        {
            StandIn.PointerDown(Center(target.transform));
            StandIn.Step();
            StandIn.PointerUp();
            StandIn.Step();
        }

        /// <summary>Holds the pointer for 70 frames, past the app's 0.8 s and 1 s long presses.</summary>
        public static void LongPress(Vector2 at)
        {
            StandIn.PointerDown(at);
            StandIn.Step(70);
            StandIn.PointerUp();
            StandIn.Step();
        }

        /// <summary>Drags the pointer by the given amount in two moves, a frame each.</summary>
        public static void Drag(Vector2 from, Vector2 by)
        {
            StandIn.PointerDown(from);
            StandIn.Step();
            StandIn.PointerMove(from + by / 2f);
            StandIn.Step();
            StandIn.PointerMove(from + by);
            StandIn.Step();
            StandIn.PointerUp();
            StandIn.Step();
        }

        /// <summary>Runs the action with German number formats, whose decimal separator is a comma.</summary>
        public static void InCommaCulture(System.Action action)
        {
            var old = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { action(); }
            finally { CultureInfo.CurrentCulture = old; }
        }

        public static T Get<T>(object target, string field)
        {
            var f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)f.GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(target, args);
        }
    }
}
