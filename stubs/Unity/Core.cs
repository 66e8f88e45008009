// Stand-in for UnityEngine (core statics): Time (advanced by the host at 60 fps), Application, Screen, Cursor,
// Debug (printed to stdout), Resources, LayerMask and the SerializeField/RequireComponent attributes.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        // Summed in double, as the engine does, so a float clock doesn't drift as the game runs.
        private static double _time, _unscaledTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime = (float)(_unscaledTime += dt);
            deltaTime = dt * timeScale;
            time = (float)(_time += (double)dt * timeScale);
        }
    }


    public static class Application
    {
        private static string _data;
        /// <summary>Set by the host (a folder on disk); created on first read.</summary>
        public static string persistentDataPath
        {
            get { if (_data == null) _data = Path.Combine(Path.GetTempPath(), "unity-persistent"); Directory.CreateDirectory(_data); return _data; }
            set => _data = value;
        }
        public static string version { get; set; } = "1.0";
        public static bool isPlaying => true;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }


    public static class Debug
    {
        private static void Print(string level, object message)
        {
            lock (Console.Out) Console.Out.WriteLine($"[{level,-7}: Unity Log] {message}");
        }
        public static void Log(object message) => Print("Info", message);
        public static void Log(object message, Object context) => Print("Info", message);
        public static void LogWarning(object message) => Print("Warning", message);
        public static void LogWarning(object message, Object context) => Print("Warning", message);
        public static void LogError(object message) => Print("Error", message);
        public static void LogError(object message, Object context) => Print("Error", message);
        public static void LogException(Exception e) => Print("Error", e);
        public static void LogException(Exception e, Object context) => Print("Error", e);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Scan<T>(true).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Scan<Object>(true).Where(type.IsInstanceOfType).ToArray();
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
            for (int i = 0; i < builtIn.Length; i++) Names[i] = builtIn[i];
        }
        /// <summary>The host (or a game stand-in) names its layers.</summary>
        public static void SetLayerName(int layer, string name) => Names[layer] = name;
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
}

