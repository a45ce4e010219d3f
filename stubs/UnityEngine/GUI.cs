// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event, GUIUtility).
// Nothing is rendered: each OnGUI pass records what it draws (windows, boxes with their text colour,
// labels, buttons with whether GUI.enabled let them take clicks, fields, toggles) in GUIRecord, and
// the host's queued actions act in the next pass: a button or toggle by label is clicked, a text
// field showing some text returns new text, a mouse event becomes Event.current. Windows move by
// GUI.DragWindow.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        /// <summary>
        /// The four values are ignored and nothing is stored, unlike Unity's RectOffset, which
        /// keeps left, right, top and bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        /// <summary>
        /// Unlike Unity's copy constructor, this one does not copy border and padding, so the copy
        /// keeps its own fresh empty RectOffsets.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box = new GUIStyle(), window = new GUIStyle();
        public GUIStyle textField = new GUIStyle(), toggle = new GUIStyle();
        public GUIStyle scrollView = new GUIStyle(), verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle();
        public GUIStyle horizontalScrollbar = new GUIStyle(), horizontalScrollbarThumb = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUIUtility
    {
        static int nextId = 1;
        public static int hotControl { get; set; }
        /// <summary>
        /// Ids only count up and are never reset between passes, so a control gets a new id on
        /// every pass. In Unity, the same control gets the same id in each event of a frame when
        /// controls are drawn in the same order.
        /// </summary>
        public static int GetControlID(FocusType focus) => nextId++;
    }

    /// <summary>What the last OnGUI pass drew, and the actions queued for the next one. Not part of Unity's API.</summary>
    public static class GUIRecord
    {
        public class Item
        {
            public string Kind, Text;
            public bool Enabled = true, On;
            public Rect? Rect;
            public int Depth;
            /// <summary>The text colour a box with text is drawn in (its style's normal state).</summary>
            public Color? TextColor;
            public override string ToString() =>
                new string(' ', Depth * 2) + Kind + (Rect.HasValue ? " " + Rect.Value : "") + (Text != null ? $" \"{Text}\"" : "")
                + (Kind == "toggle" ? (On ? " [on]" : " [off]") : "") + (Enabled ? "" : " (disabled)")
                + (TextColor.HasValue ? " text " + TextColor.Value : "");
        }

        public static List<Item> LastPass = new List<Item>();
        internal static List<Item> current = new List<Item>();
        internal static int depth;
        /// <summary>Button, toggle or toolbar label to click, and which occurrence (1-based).</summary>
        public static readonly List<(string label, int nth)> PendingClicks = new List<(string, int)>();
        public static readonly List<(string oldText, string newText)> PendingTypes = new List<(string, string)>();
        public static readonly Queue<Event> PendingEvents = new Queue<Event>();
        /// <summary>Messages about clicks and typing that found their control, or did not.</summary>
        public static readonly List<string> Outcomes = new List<string>();
        static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        static List<(string label, int nth)> clicks;
        static List<(string oldText, string newText)> types;

        /// <summary>Runs one OnGUI pass with the pending actions.</summary>
        public static void Pass(Action pass)
        {
            current = new List<Item>();
            depth = 0;
            seen.Clear();
            clicks = PendingClicks.ToList(); PendingClicks.Clear();
            types = PendingTypes.ToList(); PendingTypes.Clear();
            Event.current = PendingEvents.Count > 0 ? PendingEvents.Dequeue() : new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.windowOffset = Vector2.zero;
            pass();
            foreach (var c in clicks) Outcomes.Add($"gui: no button \"{c.label}\"" + (c.nth > 1 ? $" #{c.nth}" : "") + " was drawn");
            foreach (var t in types) Outcomes.Add($"type: no text field showing \"{t.oldText}\" was drawn");
            LastPass = current;
            Event.current = null;
        }

        internal static void Add(string kind, string text, Rect? rect = null, bool on = false) =>
            current.Add(new Item { Kind = kind, Text = text, Rect = rect, Depth = depth, Enabled = GUI.enabled, On = on });

        internal static void AddBox(string text, GUIStyle style, Rect? rect = null)
        {
            Add("box", text, rect);
            if (!string.IsNullOrEmpty(text) && style != null) current[current.Count - 1].TextColor = style.normal.textColor;
        }

        /// <summary>True when this control is the one a queued click names, and GUI.enabled lets it take it.</summary>
        internal static bool Clicked(string kind, string text, Rect? rect = null, bool on = false)
        {
            Add(kind, text, rect, on);
            if (text == null) return false;
            seen.TryGetValue(text, out int n);
            seen[text] = ++n;
            int i = clicks.FindIndex(c => c.label == text && c.nth == n);
            if (i < 0) return false;
            clicks.RemoveAt(i);
            if (!GUI.enabled) { Outcomes.Add($"gui: \"{text}\" is disabled"); return false; }
            return true;
        }

        internal static string Typed(string text, Rect? rect = null)
        {
            Add("field", text, rect);
            int i = types.FindIndex(t => t.oldText == (text ?? ""));
            if (i < 0) return text;
            string result = types[i].newText;
            types.RemoveAt(i);
            if (!GUI.enabled) { Outcomes.Add($"type: the field \"{text}\" is disabled"); return text; }
            return result;
        }
    }

    public static class GUI
    {
        static GUISkin skinValue = new GUISkin();
        static int draggingWindow = -1;
        internal static Vector2 windowOffset;
        public static GUISkin skin => skinValue;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        static string focusedControl = "";

        public delegate void WindowFunction(int id);

        /// <summary>
        /// This always gives an empty string, because nothing here sets the focused name. Unity
        /// returns the name of the focused control.
        /// </summary>
        public static string GetNameOfFocusedControl() => focusedControl;

        public static void Box(Rect position, string text, GUIStyle style) => GUIRecord.AddBox(text, style, position);
        public static void Label(Rect position, string text, GUIStyle style) => GUIRecord.Add("label", text, position);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Event e = Event.current;
            if (e != null && draggingWindow == id)
            {
                if (e.type == EventType.MouseDrag) { clientRect.x += e.delta.x; clientRect.y += e.delta.y; e.Use(); }
                else if (e.type == EventType.MouseUp) { draggingWindow = -1; e.Use(); }
            }
            GUIRecord.Add("window", text, clientRect);
            GUIRecord.depth++;
            Vector2 outerOffset = windowOffset;
            windowOffset = new Vector2(clientRect.x, clientRect.y);
            bool wasEnabled = enabled;
            if (e != null) e.mousePosition -= windowOffset;
            windowRectForDrag = clientRect;
            draggingCandidate = id;
            // The window function runs at once, inside this call, whereas Unity queues window
            // functions and runs them later in the frame.
            try { func(id); }
            finally
            {
                if (e != null) e.mousePosition += windowOffset;
                windowOffset = outerOffset;
                enabled = wasEnabled;
                GUIRecord.depth--;
            }
            return clientRect;
        }
        static Rect windowRectForDrag;
        static int draggingCandidate;

        public static void DragWindow() => DragWindow(new Rect(0f, 0f, 10000f, 10000f));
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            var local = new Rect(0f, 0f, windowRectForDrag.width, windowRectForDrag.height);
            if (e != null && e.type == EventType.MouseDown && position.Contains(e.mousePosition) && local.Contains(e.mousePosition))
            {
                draggingWindow = draggingCandidate;
                e.Use();
            }
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Layout options ignore their values and no layout is computed, so layout controls are
        /// recorded with no rect, unlike Unity, which sizes and places them.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GUIRecord.Add("label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecord.Add("label", text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecord.AddBox(text, style);
        public static bool Button(string text, params GUILayoutOption[] options) => GUIRecord.Clicked("button", text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecord.Clicked("button", text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecord.Typed(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUIRecord.Clicked("toggle", text, null, value) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text, options);
        /// <summary>
        /// Does nothing, while Unity inserts blank space into the layout.
        /// </summary>
        public static void Space(float pixels) { }

        public static void BeginArea(Rect screenRect) { GUIRecord.Add("area", null, screenRect); GUIRecord.depth++; }
        public static void EndArea() => GUIRecord.depth--;
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Returns the scroll position unchanged, whereas Unity returns it moved by scrolling
        /// input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUIRecord.Add("scroll", null); GUIRecord.depth++; return scrollPosition; }
        public static void EndScrollView() => GUIRecord.depth--;
    }
}
