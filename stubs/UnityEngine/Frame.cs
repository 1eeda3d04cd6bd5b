// Stand-in for the Unity engine: the player loop, time, input and screen, and StandIn, the small
// public entry through which the console player and the tests boot the game and step its frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        Return = 13, Escape = 27, Space = 32, A = 97, D = 100, P = 112, Q = 113, W = 119, Z = 122,
        KeypadEnter = 271, UpArrow = 273, RightArrow = 275, LeftArrow = 276, Mouse0 = 323, Mouse1 = 324
    }

    // One thing the last frame showed: a GUI text or picture, or a text plate the main camera saw.
    // Positions are in pixels from the top-left corner; a plate has no size.
    public readonly struct ScreenItem
    {
        public readonly string Kind, Text;
        public readonly float X, Y, Width, Height;
        internal ScreenItem(string kind, string text, float x, float y, float width, float height)
        {
            Kind = kind; Text = text; X = x; Y = y; Width = width; Height = height;
        }
        public override string ToString() => Kind == "plate"
            ? $"plate \"{Text}\" at {X:0},{Y:0}"
            : Kind == "picture" && Text == "" ? $"picture at {X:0},{Y:0} size {Width:0}x{Height:0}"
            : $"{Kind} \"{Text}\" at {X:0},{Y:0} size {Width:0}x{Height:0}";
    }

    public static class StandIn
    {
        public const float FrameTime = 1f / 60f;
        public static IReadOnlyList<ScreenItem> Shown => Engine.shown;
        // Names of the clips played since boot, in order.
        public static IReadOnlyList<string> Heard => Engine.heard;

        // Clears what an earlier boot left, runs the start-up methods of the game's assembly and
        // one frame.
        public static void Boot(Assembly game, int width = 1280, int height = 720)
        {
            Engine.Reset(width, height);
            Resources.folder = Path.Combine(Path.GetDirectoryName(game.Location) ?? ".", "Resources");
            foreach (MethodInfo method in game.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(method => method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null))
                method.Invoke(null, null);
            Frame();
        }

        public static void Frame() => Engine.Frame();

        public static void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--) Frame();
        }

        public static void Hold(KeyCode key)
        {
            if (!Engine.held.Add(key)) return;
            if (key == KeyCode.Mouse0 || key == KeyCode.Mouse1) Engine.events.Add((EventType.MouseDown, Engine.mouse));
        }

        public static void Release(KeyCode key)
        {
            if (!Engine.held.Remove(key)) return;
            if (key == KeyCode.Mouse0 || key == KeyCode.Mouse1) Engine.events.Add((EventType.MouseUp, Engine.mouse));
        }

        public static void Press(KeyCode key)
        {
            Hold(key);
            Frame();
            Release(key);
        }

        public static void Mouse(float x, float y) => Engine.mouse = new Vector2(x, y);

        public static void Click(float x, float y)
        {
            Mouse(x, y);
            Engine.events.Add((EventType.MouseDown, Engine.mouse));
            Engine.events.Add((EventType.MouseUp, Engine.mouse));
            Frame();
        }

        public static void Focus(bool focused)
        {
            if (Engine.focused == focused) return;
            Engine.focused = focused;
            foreach (MonoBehaviour script in Engine.scripts.ToArray())
                if (script.Running) script.Send("OnApplicationFocus", focused);
        }

        public static void Resize(int width, int height)
        {
            Engine.width = width;
            Engine.height = height;
        }
    }

    internal static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<TextMesh> plates = new List<TextMesh>();
        internal static readonly HashSet<Object> pendingDestroy = new HashSet<Object>();
        internal static readonly List<ScreenItem> shown = new List<ScreenItem>();
        internal static readonly List<string> heard = new List<string>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> previous = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static readonly List<(EventType, Vector2)> events = new List<(EventType, Vector2)>();
        internal static Vector2 mouse;
        internal static int width = 1280, height = 720, frameCount;
        internal static float time;
        internal static bool focused = true;
        internal static Vector2 pressedAt = new Vector2(-1f, -1f);

        internal static void Reset(int screenWidth, int screenHeight)
        {
            foreach (GameObject item in gameObjects.ToArray()) item.DestroyNow();
            foreach (Object item in pendingDestroy.ToArray()) item.DestroyNow();
            gameObjects.Clear(); scripts.Clear(); cameras.Clear(); plates.Clear(); pendingDestroy.Clear();
            shown.Clear(); heard.Clear(); held.Clear(); previous.Clear(); down.Clear(); events.Clear();
            mouse = Vector2.zero;
            pressedAt = new Vector2(-1f, -1f);
            width = screenWidth;
            height = screenHeight;
            frameCount = 0;
            time = 0f;
            focused = true;
            RenderSettings.sun = null;
        }

        internal static void Register(Component part)
        {
            if (part is Camera camera) cameras.Add(camera);
            if (part is TextMesh plate) plates.Add(plate);
            if (part is not MonoBehaviour script) return;
            script.order = script.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            // Execution order first, then creation order.
            int at = scripts.FindLastIndex(other => other.order <= script.order) + 1;
            scripts.Insert(at, script);
        }

        internal static void Unregister(Component part)
        {
            if (part is Camera camera) cameras.Remove(camera);
            if (part is TextMesh plate) plates.Remove(plate);
            if (part is MonoBehaviour script) scripts.Remove(script);
        }

        internal static void Frame()
        {
            frameCount++;
            time += StandIn.FrameTime;
            down = new HashSet<KeyCode>(held.Where(key => !previous.Contains(key)));
            previous = new HashSet<KeyCode>(held);
            foreach (KeyCode key in down)
                if (key != KeyCode.Mouse0 && key != KeyCode.Mouse1) events.Add((EventType.KeyDown, mouse));
            for (int started = -1; started != 0;)
            {
                started = 0;
                foreach (MonoBehaviour script in scripts.ToArray())
                    if (!script.started && script.awoken && script.Running)
                    {
                        script.started = true;
                        started++;
                        script.Send("Start");
                    }
            }
            Each("Update");
            Each("LateUpdate");
            shown.Clear();
            foreach (Camera camera in cameras.ToArray())
            {
                if (!camera.Running) continue;
                foreach (Component part in camera.gameObject.components.ToArray())
                    if (part is MonoBehaviour script && script.Running && script.started) script.Send("OnPreCull");
                if (camera == Camera.main) SeePlates(camera);
                RenderTexture frame = camera.Frame();
                foreach (Component part in camera.gameObject.components.ToArray())
                    if (part is MonoBehaviour script && script.Running && script.started)
                        script.Send("OnRenderImage", frame, null);
            }
            // No Layout event is sent ahead of these, unlike Unity, which runs OnGUI with a Layout
            // event before each other event.
            foreach ((EventType type, Vector2 at) in events) Gui(type, at);
            events.Clear();
            Gui(EventType.Repaint, mouse);
            while (pendingDestroy.Count > 0)
            {
                Object[] marked = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object item in marked) item.DestroyNow();
            }
        }

        private static void Each(string message)
        {
            foreach (MonoBehaviour script in scripts.ToArray())
                if (script.started && script.Running) script.Send(message);
        }

        private static void SeePlates(Camera camera)
        {
            foreach (TextMesh plate in plates)
            {
                if (!plate.gameObject.activeInHierarchy) continue;
                Vector3 at = camera.WorldToScreenPoint(plate.transform.position);
                if (at.z > camera.nearClipPlane) shown.Add(new ScreenItem("plate", plate.text, at.x, height - at.y, 0f, 0f));
            }
        }

        private static void Gui(EventType type, Vector2 at)
        {
            if (type == EventType.MouseDown) pressedAt = at;
            var current = new Event { type = type, screenPosition = at };
            foreach (MonoBehaviour script in scripts.ToArray())
            {
                if (!script.started || !script.Running || !script.Has("OnGUI")) continue;
                Event.current = current;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                script.Send("OnGUI");
            }
            Event.current = null;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Always one sixtieth of a second in this stub, whatever time a frame really took; Unity
        /// reports the measured frame time, scaled by the time scale.
        /// </summary>
        public static float deltaTime => StandIn.FrameTime;
        public static float time => Engine.time;
        /// <summary>
        /// Always the same value as time here, as this stub has no time scale; in Unity the two
        /// differ when the time scale is not 1.
        /// </summary>
        public static float unscaledTime => Engine.time;
        public static int frameCount => Engine.frameCount;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.down.Contains(key);
        public static bool GetMouseButton(int button) => Engine.held.Contains(KeyCode.Mouse0 + button);
        // Bottom-left origin, as in Unity.
        public static Vector3 mousePosition => new Vector3(Engine.mouse.x, Engine.height - Engine.mouse.y, 0f);
    }

    public static class Screen
    {
        public static int width => Engine.width;
        public static int height => Engine.height;
    }

    public static class Application
    {
        /// <summary>
        /// Only stored in this stub and never read, whereas Unity uses it to pace frames.
        /// </summary>
        public static int targetFrameRate { get; set; }
    }
}
