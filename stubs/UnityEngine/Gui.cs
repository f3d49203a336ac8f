// Stand-in for the Unity engine: immediate-mode GUI that records the text drawn (EngineHost.GuiText) instead of rendering it.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public EventType type { get; set; }
        public static Event current { get; internal set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { normal = new GUIStyleState(); }

        /// <summary>
        /// Copies only text colour, font size and word wrap; Unity copies every style setting.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
        }

        public GUIStyleState normal { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = true };
        public GUIStyle box { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) }, wordWrap = true };
    }

    public static class GUI
    {
        private static GUISkin s_skin;

        public static GUISkin skin
        {
            get => s_skin ?? (s_skin = new GUISkin());
            set => s_skin = value;
        }

        /// <summary>
        /// Records the text and ignores position and style; Unity draws the text in the rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => EngineHost.RecordGui(text);
        public static void Box(Rect position, string text) => EngineHost.RecordGui(text);
        public static void Box(Rect position, string text, GUIStyle style) => EngineHost.RecordGui(text);

        internal static void ResetSkin() => s_skin = null;
    }
}
