// Stand-in for the game engine's immediate-mode GUI (the engine is not served here). Drawing
// writes the window as text, one line per control or horizontal group, kept as the last frame's
// screen; a click or slider value queued by the host is returned by the matching control.
using System;
using System.Text;

namespace UnityEngine
{
    public class Font : Object
    {
        // No fonts are rendered here; the font only carries the first name asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font f = new Font();
            f.name = fontnames[0];
            return f;
        }
    }

    public class GUISkin
    {
        public Font font { get; set; }
    }

    // Layout sizes have no part in the text screen.
    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();

        internal static string screen;
        internal static bool missed;
        private static StringBuilder drawn;
        private static StringBuilder line;
        private static string queuedWord;
        private static float? queuedValue;

        // Dragging needs a pointer, which this stand-in has not.
        public static void DragWindow(Rect position) { }

        internal static void Queue(string word, float? value) { queuedWord = word; queuedValue = value; }

        internal static void BeginFrame() { drawn = new StringBuilder(); line = null; }

        internal static void EndFrame()
        {
            screen = drawn.Length > 0 ? drawn.ToString() : null;
            missed = queuedWord != null;
            queuedWord = null;
        }

        internal static void Put(string text)
        {
            if (line == null) drawn.AppendLine(text);
            else line.Append(line.Length > 0 ? "  " : "").Append(text);
        }

        internal static void BeginLine() { line = new StringBuilder(); }

        internal static string CurrentLine { get { return line == null ? "" : line.ToString(); } }

        internal static void EndLine()
        {
            drawn.AppendLine(line.ToString());
            line = null;
        }

        // A queued click is taken by the first button or toggle whose text holds the word, a
        // queued value by the first slider whose line holds it.
        internal static bool Take(string text, bool slider)
        {
            if (queuedWord == null || slider != queuedValue.HasValue) return false;
            if (text.IndexOf(queuedWord, StringComparison.OrdinalIgnoreCase) < 0) return false;
            queuedWord = null;
            return true;
        }

        internal static float TakenValue { get { return queuedValue.Value; } }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Put("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Put(text); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Put((value ? "[x] " : "[ ] ") + text);
            return GUI.Take(text, false) ? !value : value;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Put("[" + text + "]");
            return GUI.Take(text, false);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            bool taken = GUI.Take(GUI.CurrentLine, true);
            GUI.Put(string.Format("<{0} .. {1}: {2}>", leftValue, rightValue, value));
            return taken ? Mathf.Clamp(GUI.TakenValue, leftValue, rightValue) : value;
        }

        // Layout spacing has no text to show.
        public static void Space(float pixels) { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.BeginLine(); }
        public static void EndHorizontal() { GUI.EndLine(); }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    }
}
