// Stand-in for the engine's Debug, Application, Input, KeyCode, Random and SceneManagement, written from the
// mod's calls; not the engine's code. Debug prints to the console; input reports nothing pressed.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");

        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");

        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception == null ? "Null" : exception.GetType().Name + ": " + exception.Message, exception?.StackTrace ?? "");

        static void Write(LogType type, string message, string stackTrace)
        {
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            if (type == LogType.Exception) Console.Out.WriteLine(prefix + message + Environment.NewLine + stackTrace);
            else Console.Out.WriteLine(prefix + message);
            Application.Raise(message, stackTrace, type);
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug message, as the engine does.</summary>
        public static event LogCallback logMessageReceived;

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum KeyCode
    {
        Tab = 9,
        Escape = 27,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        RightShift = 303,
        LeftShift = 304
    }

    /// <summary>No device is attached: nothing is ever pressed.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;

        public static bool GetKeyDown(KeyCode key) => false;
    }

    public static class Random
    {
        static System.Random s_Random = new System.Random();

        public static float value => (float)s_Random.NextDouble();

        /// <summary>A float between min and max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);

        /// <summary>An int from min up to but not including max; min when max is not above it.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : s_Random.Next(minInclusive, maxExclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_Random.NextDouble() * 2.0 * Math.PI, radius = Math.Sqrt(s_Random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    /// <summary>
    /// One scene at a time. LoadScene (the stand-in's way to switch scenes, e.g. to the unit creator) makes the named
    /// scene active and destroys the root objects that were not kept with DontDestroyOnLoad.
    /// </summary>
    public static class SceneManager
    {
        static Scene s_Active = new Scene("SampleScene");

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName)
        {
            foreach (Object o in Object.s_Live.Values.ToArray())
                if (o is GameObject go && !go.m_Destroyed && ReferenceEquals(go.transform.m_Parent, null) && !go.m_DontDestroyOnLoad)
                    Object.DestroyImmediate(go);
            s_Active = new Scene(sceneName);
        }
    }
}
