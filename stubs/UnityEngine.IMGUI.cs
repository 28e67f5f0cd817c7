/*
 * Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle). Not a renderer: a recorder.
 * Each OnGUI pass writes its labels and buttons as text lines in draw order; a button returns true
 * when a click on its label is pending; a pending drag moves the window through GUI.DragWindow and
 * the next pass reports MouseUp. The host program reads LastPass to print the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum EventType { Repaint, MouseUp }

    public sealed class Event
    {
        public static Event current { get; } = new Event();
        public EventType rawType { get; internal set; }
    }

    public sealed class RectOffset
    {
        public RectOffset() { }
        /// <summary>
        /// The four offsets are dropped here, while Unity's RectOffset keeps left, right, top and
        /// bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public GUIStyle() { }
        /// <summary>
        /// Only font, size and normal text colour are copied here; Unity's copy constructor copies
        /// every style setting.
        /// </summary>
        public GUIStyle(GUIStyle other) { font = other.font; fontSize = other.fontSize; normal.textColor = other.normal.textColor; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
    }

    public sealed class GUISkin { public GUIStyle verticalScrollbar { get; } = new GUIStyle(); }
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static readonly List<string> lines = new();
        static bool row, rowStart, released;
        static string click;
        static Vector2? drag;
        static Rect window;
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static Color color { get; set; }
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// The text of the last OnGUI pass that drew anything, one line a control.
        /// </summary>
        public static IReadOnlyList<string> LastPass { get; private set; } = Array.Empty<string>();
        /// <summary>
        /// The next pass clicks the button with this label.
        /// </summary>
        public static void Click(string label) => click = label;
        /// <summary>
        /// The next pass drags the window's header by this much and lets go.
        /// </summary>
        public static void Drag(float dx, float dy) => drag = new Vector2 { x = dx, y = dy };
        internal static void BeginPass() { lines.Clear(); row = false; }
        internal static void EndPass()
        {
            if (lines.Count > 0) LastPass = lines.ToArray();
            Event.current.rawType = released ? EventType.MouseUp : EventType.Repaint;
            released = false;
        }
        internal static void Add(string text)
        {
            if (row && !rowStart) lines[lines.Count - 1] += "  " + text; else lines.Add(text);
            rowStart = false;
        }
        internal static void Row(bool on) { row = rowStart = on; }
        internal static bool Pressed(string label)
        {
            Add("[" + label + "]");
            if (click != label) return false;
            click = null; return true;
        }
        public static void Label(Rect position, string text, GUIStyle style) => Add(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Pressed(text);
        /// <summary>
        /// Draws nothing here, unlike Unity, which renders the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            window = clientRect;
            func(id);
            return window;
        }
        public static void DragWindow(Rect position)
        {
            if (drag == null) return;
            window.x += drag.Value.x; window.y += drag.Value.y;
            drag = null; released = true;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect area) { }
        public static void EndArea() { }
        /// <summary>
        /// The scroll position comes back unchanged, as nothing scrolls here; Unity returns it as
        /// moved by the user.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, GUIStyle horizontal, GUIStyle vertical) => position;
        public static void EndScrollView() { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Add(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal() => GUI.Row(true);
        public static void EndHorizontal() => GUI.Row(false);
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rectangle always sits at the origin here, while Unity places it by the current
        /// layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
}
