// Stand-in for the Unity engine's platform services (time, input, screen, preferences, logging,
// resources, device, cameras and physics queries), written from the calls of this project's
// scripts; not Unity's code. The host feeds input through EngineHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Reset()
        {
            time = deltaTime = realtimeSinceStartup = 0f;
            timeScale = 1f;
        }

        /// <summary>
        /// Time grows by any step given, with no cap at Time.maximumDeltaTime, unlike Unity, which
        /// limits each frame's deltaTime to that value.
        /// </summary>
        internal static void Advance(float seconds)
        {
            realtimeSinceStartup += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public enum KeyCode { None = 0, Space = 32 }

    public struct Touch
    {
        public int fingerId;
        public Vector2 position;
        public Vector2 deltaPosition;
        public float deltaTime;
        public TouchPhase phase;
    }

    public static class Input
    {
        sealed class Finger { public Vector2 position, last; public bool began = true, lifted; }

        static readonly SortedDictionary<int, Finger> _fingers = new SortedDictionary<int, Finger>();
        static Touch[] _touches = new Touch[0];
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _frameKeys = new HashSet<KeyCode>();
        static bool _mouseHeld, _mouseWasHeld, _mouseDown, _mouseUp;

        public static bool touchSupported { get; set; }
        public static int touchCount { get { return _touches.Length; } }
        public static bool mousePresent { get; set; }
        public static Vector3 mousePosition { get; private set; }

        public static Touch GetTouch(int index) { return _touches[index]; }
        public static bool GetKeyDown(KeyCode key) { return _frameKeys.Contains(key); }
        /// <summary>
        /// Only button 0 is tracked; buttons 1 and 2 always give false here, unlike Unity, which
        /// reports the right and middle mouse buttons.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && _mouseHeld; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && _mouseDown; }
        public static bool GetMouseButtonUp(int button) { return button == 0 && _mouseUp; }

        internal static void Reset()
        {
            _fingers.Clear();
            _touches = new Touch[0];
            keysDown.Clear();
            _frameKeys.Clear();
            _mouseHeld = _mouseWasHeld = _mouseDown = _mouseUp = false;
            touchSupported = true;
            mousePresent = false;
            mousePosition = Vector3.zero;
        }

        internal static void TouchDown(int fingerId, Vector2 position) { _fingers[fingerId] = new Finger { position = position, last = position }; }

        internal static void TouchUp(int fingerId)
        {
            Finger finger;
            if (_fingers.TryGetValue(fingerId, out finger)) finger.lifted = true;
        }

        internal static void MouseButton(bool down, Vector2 position)
        {
            mousePresent = true;
            mousePosition = position;
            _mouseHeld = down;
        }

        internal static void BeginFrame()
        {
            _touches = _fingers.Select(pair => new Touch
            {
                fingerId = pair.Key,
                position = pair.Value.position,
                deltaPosition = pair.Value.position - pair.Value.last,
                deltaTime = Time.deltaTime,
                phase = pair.Value.began ? TouchPhase.Began : pair.Value.lifted ? TouchPhase.Ended
                    : pair.Value.position != pair.Value.last ? TouchPhase.Moved : TouchPhase.Stationary
            }).ToArray();
            _frameKeys.UnionWith(keysDown);
            keysDown.Clear();
            _mouseDown = _mouseHeld && !_mouseWasHeld;
            _mouseUp = !_mouseHeld && _mouseWasHeld;
            _mouseWasHeld = _mouseHeld;
        }

        internal static void EndFrame()
        {
            foreach (var pair in _fingers.ToArray())
            {
                if (pair.Value.lifted && !pair.Value.began) _fingers.Remove(pair.Key);
                pair.Value.began = false;
                pair.Value.last = pair.Value.position;
            }
            _frameKeys.Clear();
        }
    }

    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    /// <summary>Kept in a file in Application.persistentDataPath: read at first use, written by Save.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

        static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath).Where(l => l.Contains('\t')))
                    {
                        var parts = line.Split('\t');
                        _values[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1]);
                    }
                return _values;
            }
        }

        internal static void Unload() { _values = null; }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static string GetString(string key, string defaultValue = "")
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value) { Values[key] = value; }
        public static void DeleteKey(string key) { Values.Remove(key); }
        public static void DeleteAll() { Values.Clear(); }

        /// <summary>
        /// Preferences reach the file only through Save, unlike Unity, which also writes them to
        /// disk when the application quits; after Unload, unsaved values are lost.
        /// </summary>
        public static void Save()
        {
            File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static string dataPath { get; private set; }
        public static string persistentDataPath { get; private set; }

        internal static void Reset(string data, string persistent)
        {
            logMessageReceived = null;
            dataPath = Directory.CreateDirectory(data).FullName;
            persistentDataPath = Directory.CreateDirectory(persistent).FullName;
        }

        internal static void Log(string message, string stackTrace, LogType type)
        {
            Console.WriteLine("[{0,7:0.00}] {1}{2}", Time.time, type == LogType.Log ? string.Empty : type + ": ", message);
            var handler = logMessageReceived;
            if (handler != null) handler(message, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Log(Convert.ToString(message), string.Empty, LogType.Log); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Application.Log(Convert.ToString(message), string.Empty, LogType.Warning); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Application.Log(Convert.ToString(message), string.Empty, LogType.Error); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception); }
    }

    public static class Resources
    {
        /// <summary>What the host registered under that path, else null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            return EngineHost.resources.TryGetValue(path, out asset) ? asset as T : null;
        }
    }

    /// <summary>The device: vibrating prints a line.</summary>
    public static class Handheld
    {
        public static void Vibrate() { Console.WriteLine("[{0,7:0.00}] (the device vibrates)", Time.time); }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        public static Camera main
        {
            get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera"); }
        }

        /// <summary>
        /// Divides by the whole screen size and ignores the camera's viewport rect, unlike Unity,
        /// which maps through that rect.
        /// </summary>
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / Screen.width, position.y / Screen.height, position.z);
        }

        /// <summary>An orthographic camera looking along z.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            var viewport = ScreenToViewportPoint(position);
            var aspect = Screen.width / (float)Screen.height;
            var offset = new Vector3((viewport.x - 0.5f) * 2f * orthographicSize * aspect, (viewport.y - 0.5f) * 2f * orthographicSize, 0f);
            // The ray always points along world z and the offset ignores the camera's rotation,
            // unlike Unity, which follows the camera's orientation and projection.
            return new Ray(transform.position + offset, Vector3.forward);
        }
    }

    public class Collider : Component
    {
        public Bounds bounds { get; set; }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            float distance;
            var hit = bounds.IntersectRay(ray, out distance) && distance <= maxDistance;
            hitInfo = new RaycastHit { distance = distance, collider = hit ? this : null };
            return hit;
        }
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                RaycastHit hit;
                if (collider.Raycast(ray, out hit, maxDistance)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }
}
