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

        /// <summary>Presses and releases the pointer at the centre of the object's rect, a frame each.</summary>
        public static void Tap(GameObject target)
        {
            var corners = new Vector3[4];
            target.GetComponent<RectTransform>().GetWorldCorners(corners);
            StandIn.PointerDown((corners[0] + corners[2]) / 2f);
            StandIn.Step();
            StandIn.PointerUp();
            StandIn.Step();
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
