// Stand-in for the Unity engine: immediate-mode GUI. GUI.matrix applies to what is drawn and to the
// mouse; on Repaint each label and each picture other than a plain fill is recorded as shown.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Used = 12 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextClipping { Clip = 1 }
    public enum ScaleMode { ScaleToFit = 2 }

    public sealed class Event
    {
        internal Vector2 screenPosition;
        public static Event current { get; set; }
        public EventType type { get; set; }
        // In GUI space: the screen position taken through the inverse of GUI.matrix.
        public Vector2 mousePosition => GUI.ToGui(screenPosition);
    }

    public static class GUI
    {
        private static GUISkin defaultSkin;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin => defaultSkin ??= new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static Vector2 ToScreen(Vector2 point)
        {
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(point.x, point.y, 0f));
            return new Vector2(p.x, p.y);
        }

        internal static Vector2 ToGui(Vector2 point)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(point.x, point.y, 0f));
            return new Vector2(p.x, p.y);
        }

        private static void Record(string kind, string text, Rect position)
        {
            if (Event.current?.type != EventType.Repaint) return;
            Vector2 a = ToScreen(new Vector2(position.x, position.y));
            Vector2 b = ToScreen(new Vector2(position.x + position.width, position.y + position.height));
            Vector2 min = Vector2.Min(a, b), max = Vector2.Max(a, b);
            Engine.shown.Add(new ScreenItem(kind, text, min.x, min.y, max.x - min.x, max.y - min.y));
        }

        // True on the mouse-up inside the rect of a press that also began inside it.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseUp || !position.Contains(e.mousePosition)) return false;
            if (!position.Contains(ToGui(Engine.pressedAt))) return false;
            e.type = EventType.Used;
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.ScaleToFit, true);

        /// <summary>
        /// This stub ignores scaleMode and alphaBlend.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image && image != Texture2D.whiteTexture) Record("picture", image.name, position);
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("text", text, position);
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text { get; set; } = "";
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        /// <summary>
        /// Internal in this stub; Unity's parameterless constructor is public.
        /// </summary>
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            richText = other.richText; wordWrap = other.wordWrap; font = other.font; fontStyle = other.fontStyle;
            fontSize = other.fontSize; margin = other.margin; padding = other.padding; alignment = other.alignment;
            clipping = other.clipping; normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }

        // Each character is measured as 0.55 of the font size wide; a line is 1.25 of it high.
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : font ? font.size : 13;
            return new Vector2(content.text.Length * size * 0.55f, size * 1.25f);
        }
    }
}
