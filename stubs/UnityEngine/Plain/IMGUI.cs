// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, GUIUtility, GUILayoutUtility,
// GUILayoutOption, Event, EventType): nothing is drawn or clicked. Buttons answer false, fields and toggles hand back
// the value passed in, scroll views their position, windows their rect; layout calls do nothing.
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public sealed class Event
    {
        /// <summary>
        /// A single shared event reports Layout unless a caller sets its type. Unity's
        /// Event.current is the event being processed and changes with each one.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
    }

    public sealed class GUILayoutOption { }

    public class GUIContent
    {
        public string text, tooltip;
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyle() { }
        /// <summary>
        /// Only the name and fixed sizes are copied, so margin, padding and border of the copy are
        /// new empty offsets. Unity's copy constructor takes over all of the other style's
        /// settings.
        /// </summary>
        public GUIStyle(GUIStyle other) { name = other.name; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; }
        /// <summary>
        /// This makes a new style with that name, while Unity looks the name up in the current skin
        /// and logs an error when no style is found.
        /// </summary>
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = ScriptableObject.CreateInstance<GUISkin>()); set => s_skin = value; }
        public static bool enabled { get; set; } = true;
        public static Color backgroundColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";

        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
        public static void Label(Rect position, string text) { }
        public static bool Toggle(Rect position, bool value, string text) => value;
        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Every option call returns this one shared object and ignores its argument, while Unity's
        /// options carry the given size or flag.
        /// </summary>
        static readonly GUILayoutOption s_option = new GUILayoutOption();

        public static GUILayoutOption Width(float width) => s_option;
        public static GUILayoutOption Height(float height) => s_option;
        public static GUILayoutOption MinWidth(float minWidth) => s_option;
        public static GUILayoutOption MaxWidth(float maxWidth) => s_option;
        public static GUILayoutOption ExpandWidth(bool expand) => s_option;
        public static GUILayoutOption ExpandHeight(bool expand) => s_option;

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => value;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static void Space(float pixels) { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => screenRect;
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) => screenRect;
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This is always (0,0,1,1). Unity returns that only during the Layout event and otherwise
        /// the rect of the last layout control.
        /// </summary>
        public static Rect GetLastRect() => new Rect(0f, 0f, 1f, 1f);
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        // An in-memory clipboard: what was copied can be pasted back.
        public static string systemCopyBuffer { get; set; } = "";
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
    }
}
