// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin): plain, for running the
// plug-in here. It draws nothing: each control adds its text to GUI.Shown, what the pass showed, and a
// Button or Toggle reports a click that the host queued by the control's text with GUI.Click.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();

        /// <summary>Host side: the texts of what the passes since the host last cleared it showed.</summary>
        public static readonly List<string> Shown = new List<string>();
        static readonly List<string> clicks = new List<string>();

        /// <summary>Host side: the next Button or Toggle shown with this text reports a click.</summary>
        public static void Click(string text) => clicks.Add(text);

        internal static bool Show(string text)
        {
            Shown.Add(text);
            return clicks.Remove(text);
        }

        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new GUILayoutOption();

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Shown.Add(text);
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Shown.Add(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Show(text) ? !value : value;

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => option;
        public static GUILayoutOption Height(float height) => option;
    }
}
