// Stand-in for the engine's runtime services (UnityEngine: Time, Application, Debug, Screen,
// QualitySettings, SystemInfo, PlayerPrefs, JsonUtility, Input) driven by the frame loop and the
// example's settings and console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, OSXPlayer, Android, IPhonePlayer, WebGLPlayer, LinuxEditor }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Time
    {
        private static float lastFrameTime;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get { return PlayerLoop.now; } }

        internal static void reset() { lastFrameTime = time = PlayerLoop.now; deltaTime = 0; }
        internal static void beginFrame(float now)
        {
            deltaTime = PlayerLoop.frameCount == 1 ? 0 : now - lastFrameTime;
            time = now;
            lastFrameTime = now;
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        public static bool isEditor { get { return false; } }
        /// <summary>
        /// Fixed at "1.0" in this stub, whereas the engine returns the version set in the project's
        /// player settings.
        /// </summary>
        public static string version { get { return "1.0"; } }
        public static int targetFrameRate = -1;

        /// <summary>
        /// Writes a log line, which the engine's Quit does not, so logMessageReceived subscribers
        /// see an extra message here.
        /// </summary>
        public static void Quit() { Debug.Log("application quit"); PlayerLoop.requestQuit(); }
        /// <summary>
        /// Only logs the link; the engine hands it to the operating system to open.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("open url " + url); }

        internal static void raiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback callback = logMessageReceived;
            if (callback != null) { callback(condition, stackTrace, type); }
        }

        /// <summary>Clears the script subscriptions, for a new scene in the same process.</summary>
        public static void resetEvents() { logMessageReceived = null; }
    }

    public static class Debug
    {
        private static readonly object consoleLock = new object();
        /// <summary>Every printed line, for the console's readers and the tests.</summary>
        public static event Action<string> onLine;

        public static void Log(object message) { logMessage(message == null ? "Null" : message.ToString(), Environment.StackTrace, LogType.Log); }
        public static void LogWarning(object message) { logMessage(message == null ? "Null" : message.ToString(), Environment.StackTrace, LogType.Warning); }
        /// <summary>
        /// Only logs a line; the engine pauses the editor and does nothing in a built player.
        /// </summary>
        public static void Break() { Log("debug break"); }

        /// <summary>Prints the line; only messages logged on the main thread reach logMessageReceived.</summary>
        internal static void logMessage(string condition, string stackTrace, LogType type)
        {
            string line = type == LogType.Exception ? condition + "\n" + stackTrace : condition;
            lock (consoleLock)
            {
                Console.WriteLine(line);
            }
            Action<string> handler = onLine;
            if (handler != null) { handler(line); }
            if (PlayerLoop.onMainThread) { Application.raiseLog(condition, stackTrace, type); }
        }
    }

    public static class Screen
    {
        public static int width = 1280;
        public static int height = 720;
        public static float dpi = 96;
    }

    public static class QualitySettings
    {
        public static string[] names = new string[] { "Default" };
        private static int level;
        public static int GetQualityLevel() { return level; }
        /// <summary>
        /// The applyExpensiveChanges argument is ignored, and every call writes a log line, which
        /// the engine's SetQualityLevel does not.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            level = Mathf.Clamp(index, 0, names.Length - 1);
            Debug.Log("quality level " + level + " (" + names[level] + ")");
        }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return Environment.MachineName; } }
    }

    /// <summary>Kept in a JSON file (the example's --prefs setting).</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, JsonElement> values = new Dictionary<string, JsonElement>();
        private static string path;

        public static void load(string file)
        {
            path = file;
            values = new Dictionary<string, JsonElement>();
            if (file != null && File.Exists(file))
            {
                values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) ?? values;
            }
        }

        public static bool HasKey(string key) { return values.ContainsKey(key); }
        public static int GetInt(string key, int defaultValue = 0)
        {
            JsonElement value;
            return values.TryGetValue(key, out value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : defaultValue;
        }
        public static string GetString(string key, string defaultValue = "")
        {
            JsonElement value;
            return values.TryGetValue(key, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : defaultValue;
        }
        /// <summary>
        /// Each Set call rewrites the whole file at once, whereas the engine keeps changes in
        /// memory until Save or quit.
        /// </summary>
        public static void SetInt(string key, int value) { values[key] = JsonSerializer.SerializeToElement(value); Save(); }
        public static void SetString(string key, string value) { values[key] = JsonSerializer.SerializeToElement(value); Save(); }
        public static void Save()
        {
            if (path != null) { File.WriteAllText(path, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true })); }
        }
    }

    /// <summary>Serialises public fields, lists and [Serializable] classes, as the engine's does.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also writes public properties, skips private [SerializeField] fields
        /// and needs no [Serializable] mark, unlike the engine's JsonUtility, which ignores
        /// properties, includes such fields and requires the mark on nested classes.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), options); }
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, options); }
    }

    /// <summary>
    /// Only these keys exist, and their numbers differ from the engine's (where Space is 32), so
    /// key codes stored as integers don't carry over.
    /// </summary>
    public enum KeyCode { None, Space, UpArrow, DownArrow, LeftArrow, RightArrow, A, D, S, W, Escape, Return }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId;
        public Vector2 position;
        public TouchPhase phase;
    }

    /// <summary>Fed by the example's console (keys, mouse, touches); edges are per frame.</summary>
    public static class Input
    {
        private static readonly object inputLock = new object();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly Queue<Action> pending = new Queue<Action>();
        private static bool mouseHeld, mouseDown, mouseUp, mouseDownNext, mouseUpNext;
        private static readonly HashSet<KeyCode> downNext = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> upNext = new HashSet<KeyCode>();
        private static Touch[] currentTouches = new Touch[0];
        private static readonly List<Touch> nextTouches = new List<Touch>();

        public static Vector3 mousePosition { get; private set; }
        public static Touch[] touches { get { return currentTouches; } }

        public static bool GetKey(KeyCode key) { return held.Contains(key) || down.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        /// <summary>
        /// Only button 0 is tracked; other buttons always read false, unlike the engine.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && (mouseHeld || mouseDown); }
        public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
        public static bool GetMouseButtonUp(int button) { return button == 0 && mouseUp; }

        public static void pressKey(KeyCode key) { lock (inputLock) { downNext.Add(key); } }
        public static void releaseKey(KeyCode key) { lock (inputLock) { upNext.Add(key); } }
        public static void pressMouse(Vector2 position) { lock (inputLock) { mousePosition = position; mouseDownNext = true; } }
        public static void releaseMouse(Vector2 position) { lock (inputLock) { mousePosition = position; mouseUpNext = true; } }
        public static void touch(TouchPhase phase, Vector2 position) { lock (inputLock) { nextTouches.Add(new Touch { position = position, phase = phase }); } }

        internal static void reset()
        {
            lock (inputLock)
            {
                held.Clear(); down.Clear(); up.Clear(); downNext.Clear(); upNext.Clear(); nextTouches.Clear();
                mouseHeld = mouseDown = mouseUp = mouseDownNext = mouseUpNext = false;
                currentTouches = new Touch[0];
            }
        }

        internal static void beginFrame()
        {
            lock (inputLock)
            {
                held.UnionWith(down);
                down.Clear();
                held.ExceptWith(up);
                up.Clear();
                foreach (KeyCode key in downNext) { if (!held.Contains(key)) { down.Add(key); } }
                downNext.Clear();
                // A release queued with its press waits one frame, so the press is seen.
                foreach (KeyCode key in upNext.ToArrayList()) { if (held.Contains(key)) { up.Add(key); upNext.Remove(key); } }
                if (mouseDown) { mouseHeld = true; }
                if (mouseUp) { mouseHeld = false; }
                mouseDown = mouseUp = false;
                if (mouseDownNext) { mouseDown = true; mouseDownNext = false; }
                else if (mouseUpNext && mouseHeld) { mouseUp = true; mouseUpNext = false; }
                // One touch event a frame; a held touch stays Stationary until the next event.
                List<Touch> touchList = new List<Touch>();
                if (nextTouches.Count > 0)
                {
                    touchList.Add(nextTouches[0]);
                    nextTouches.RemoveAt(0);
                }
                else if (currentTouches.Length > 0 && currentTouches[0].phase != TouchPhase.Ended && currentTouches[0].phase != TouchPhase.Canceled)
                {
                    Touch touch = currentTouches[0];
                    touch.phase = TouchPhase.Stationary;
                    touchList.Add(touch);
                }
                currentTouches = touchList.ToArray();
                if (currentTouches.Length > 0) { mousePosition = currentTouches[0].position; }
            }
        }

        private static List<KeyCode> ToArrayList(this HashSet<KeyCode> set) { return new List<KeyCode>(set); }
    }
}
