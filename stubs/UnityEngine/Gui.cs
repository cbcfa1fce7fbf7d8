// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event); TextGui records what it draws as text.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { Repaint = 7, Layout = 8 }
    public enum FontStyle { Normal, Bold, BoldAndItalic = 3 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter, MiddleRight }

    public class Event
    {
        /// <summary>The event being handled by the current OnGUI pass; null outside the GUI pass.</summary>
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>A full copy: later edits to either style or its states do not reach the other.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; fixedHeight = other.fixedHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding);
        }
        private static RectOffset Copy(RectOffset r) => r == null ? null : new RectOffset(r.left, r.right, r.top, r.bottom);

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = Color.white;
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUISettings settings { get; private set; } = new GUISettings();

        /// <summary>Instantiate copies every style and the settings, so edits to the copy leave this skin alone.</summary>
        protected internal override Object CloneObject()
        {
            var copy = (GUISkin)base.CloneObject();
            GUIStyle Copy(GUIStyle s) => s == null ? null : new GUIStyle(s);
            copy.box = Copy(box); copy.button = Copy(button); copy.label = Copy(label); copy.textField = Copy(textField); copy.toggle = Copy(toggle); copy.window = Copy(window);
            copy.settings = new GUISettings { cursorColor = settings.cursorColor, selectionColor = settings.selectionColor };
            return copy;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        private static GUISkin current, standard;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>Controls drawn while this is false are shown as disabled and ignore the host's input.</summary>
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        /// <summary>The active skin; null or a destroyed skin gives the built-in one.</summary>
        public static GUISkin skin
        {
            get => current ? current : standard ? standard : standard = new GUISkin { name = "BuiltinSkin", hideFlags = HideFlags.HideAndDontSave };
            set => current = value;
        }

        /// <summary>Puts the GUI state back to its defaults before each pass.</summary>
        internal static void Reset()
        {
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity;
            enabled = true;
            depth = 0;
            current = null;
        }

        /// <summary>Draws the window's contents at once, in order, as a vertical group headed by its title.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            int level = TextGui.Begin(false);
            try { TextGui.Emit(text); func?.Invoke(id); }
            finally { TextGui.EndTo(level); }
            return clientRect;
        }

        /// <summary>A texture has no text, so nothing is recorded.</summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>Labels placed at the same height share a line.</summary>
        public static void Label(Rect position, string text, GUIStyle style) => TextGui.Emit(text, position.y);
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => TextGui.Emit(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => TextGui.Emit(text);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, null, options);
        /// <summary>True in the one pass that takes the host's queued click on this control. A button drawn bold (a selected choice) shows a trailing "*".</summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            FontStyle font = (style ?? GUI.skin.button).fontStyle;
            var input = TextGui.Control("(" + text + ")" + (font == FontStyle.Bold || font == FontStyle.BoldAndItalic ? "*" : ""));
            return input != null && TextGui.Accept(input, input.text == null, "a button takes a click");
        }

        /// <summary>Returns the host's typed text in the pass that takes it; otherwise the text given.</summary>
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            text = text ?? "";
            var input = TextGui.Control("[" + text + "]");
            return input != null && TextGui.Accept(input, input.text != null, "a text field takes typed text") ? input.text : text;
        }

        /// <summary>A click or typed input flips the value.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            var input = TextGui.Control((value ? "[x] " : "[ ] ") + text);
            return input != null ? !value : value;
        }

        /// <summary>Typed text is read as a number and kept between the two ends.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            var input = TextGui.Control("<" + value.ToString("0.##", CultureInfo.InvariantCulture) + ">");
            float typed = 0;
            bool number = input?.text != null && float.TryParse(input.text, NumberStyles.Float, CultureInfo.InvariantCulture, out typed);
            if (input == null || !TextGui.Accept(input, number, "a slider takes a number")) return value;
            return Mathf.Clamp(typed, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => TextGui.Begin(true);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => TextGui.Begin(true);
        public static void EndHorizontal() => TextGui.End();
        public static void BeginVertical(params GUILayoutOption[] options) => TextGui.Begin(false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => TextGui.Begin(false);
        public static void EndVertical() => TextGui.End();
        /// <summary>The whole content is shown, so the scroll position given is returned unchanged.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { TextGui.Begin(false); return scrollPosition; }
        public static void EndScrollView() => TextGui.End();
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1 : 0);
    }
}
