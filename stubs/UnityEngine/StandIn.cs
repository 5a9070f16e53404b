// The stand-in's own API (not part of Unity): lets the player program and the tests do the host's and the
// devices' part: boot the app, step frames, set the screen size, reset the world. Input devices and UI typing
// are added by Input.cs / EventSystems.cs / UI files as further parts of this class.
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StandIn
    {
        public const int DefaultScreenWidth = 1280, DefaultScreenHeight = 720;
        /// <summary>Seconds each frame advances the clocks by (the player runs at 60 frames per second).</summary>
        public static float FrameTime { get; set; } = 1f / 60f;
        /// <summary>Set by Application.Quit: the player loop ends.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the app's assembly, as Unity does on start.</summary>
        public static void Boot(Assembly app)
        {
            var methods = app.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.a != null)
                .OrderBy(p => LoadOrder(p.a.loadType));
            foreach (var (m, _) in methods) m.Invoke(null, null);
        }

        private static int LoadOrder(RuntimeInitializeLoadType t) => t switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4,
        };

        /// <summary>Runs whole frames of the player loop.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Frame(FrameTime);
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        /// <summary>Destroys every object and puts clocks, screen, devices and stored prefs back to a fresh start.</summary>
        public static void Reset()
        {
            PlayerLoop.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            FrameTime = 1f / 60f;
            QuitRequested = false;
            Application.targetFrameRate = -1;
            SetScreenSize(DefaultScreenWidth, DefaultScreenHeight);
            Random.InitState(12345);
            Input.ResetState();
            AudioSource.ResetState();
            EventSystems.EventSystem.ResetState();
            Physics2D.ResetState();
            PlayerPrefs.ResetState();
        }
    }
}
