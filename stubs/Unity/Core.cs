// Stand-in for UnityEngine (core statics): Time (advanced by the host at 60 fps), Application, Screen, Cursor,
// Debug (printed to stdout), Resources, LayerMask and the SerializeField/RequireComponent attributes.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        // Nothing here scales or pauses time, so the scaled and unscaled clocks are one.
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }

        // Summed in double, as the engine does, so a float clock doesn't drift as the game runs.
        private static double _time;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            time = (float)(_time += dt);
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
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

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
        public static void LogWarning(object message) => Print("Warning", message);
        public static void LogError(object message) => Print("Error", message);
        public static void LogException(Exception e) => Print("Error", e);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Scan<T>(true).ToArray();
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}

