// Stand-in for the Unity engine's immediate-mode GUI (not part of the mod): no renderer; the
// controls drawn each frame are recorded, and user clicks, slides and typing are replayed into them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUI
    {
        public delegate void WindowFunction(int id);

        public class Control
        {
            public string Kind;
            public string Text;
            public float Value;
            public bool On;
        }

        internal class UserAction
        {
            public string Kind;
            public string Text;
            public float Value;
        }

        public static readonly List<Control> Drawn = new List<Control>();
        private static readonly List<UserAction> s_actions = new List<UserAction>();
        private static GUISkin s_skin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        public static GUISkin skin => s_skin ??= new GUISkin();

        public static void Click(string text)
        {
            s_actions.Add(new UserAction { Kind = "Click", Text = text });
        }

        public static void Slide(string label, float value)
        {
            s_actions.Add(new UserAction { Kind = "Slide", Text = label, Value = value });
        }

        public static void Type(string text)
        {
            s_actions.Add(new UserAction { Kind = "Type", Text = text });
        }

        internal static void BeginFrame()
        {
            Drawn.Clear();
        }

        internal static void EndFrame()
        {
            s_actions.Clear();
        }

        // Takes out the first pending action of that kind that matches, or returns null.
        internal static UserAction Take(string kind, Func<UserAction, bool> matches)
        {
            int i = s_actions.FindIndex(a => a.Kind == kind && matches(a));
            if (i < 0)
            {
                return null;
            }
            var action = s_actions[i];
            s_actions.RemoveAt(i);
            return action;
        }

        internal static bool TakeClick(string text)
        {
            return text != null && Take("Click", a => text.Contains(a.Text)) != null;
        }

        internal static Control Record(string kind, string text)
        {
            var control = new Control { Kind = kind, Text = text };
            Drawn.Add(control);
            return control;
        }

        /// <summary>
        /// Unity returns the window rectangle as moved by dragging, but this stub always returns
        /// clientRect unchanged.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("Window", text);
            func(id);
            return clientRect;
        }

        /// <summary>
        /// This method is empty here, so no window can be dragged; in Unity it makes the given area
        /// a drag handle for the window.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record("Label", text);
        }

        /// <summary>
        /// Unity returns true on a real click, but here the button returns true when the text of a
        /// pending Click action is part of the button's text, so Click("Save") also hits a button
        /// labelled "Save all".
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            bool clicked = GUI.TakeClick(text);
            GUI.Record("Button", text);
            return clicked;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (GUI.TakeClick(text))
            {
                value = !value;
            }
            GUI.Record("Toggle", text).On = value;
            return value;
        }

        /// <summary>
        /// Unity types keys into the focused field, but here the first pending Type action replaces
        /// the whole text of the first text field drawn, whichever field it was meant for.
        /// </summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var typed = GUI.Take("Type", a => true);
            if (typed != null)
            {
                text = typed.Text ?? "";
                if (maxLength > 0 && text.Length > maxLength)
                {
                    text = text.Substring(0, maxLength);
                }
            }
            GUI.Record("TextField", text);
            return text;
        }

        /// <summary>
        /// There is no mouse in this stub, so a Slide action reaches this slider only when the
        /// control drawn just before it is a label containing the action's label.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            var drawn = GUI.Drawn;
            var before = drawn.Count > 0 ? drawn[drawn.Count - 1] : null;
            if (before != null && before.Kind == "Label" && before.Text != null)
            {
                var slide = GUI.Take("Slide", a => before.Text.Contains(a.Text));
                if (slide != null)
                {
                    value = Mathf.Clamp(slide.Value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
                }
            }
            GUI.Record("Slider", null).Value = value;
            return value;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>
        /// Unity returns the position the user scrolled to, but here scrollPosition always comes
        /// back unchanged.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandHeight(bool expand)
        {
            return new GUILayoutOption();
        }
    }

    public sealed class GUILayoutOption
    {
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            font = other.font;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            alignment = other.alignment;
            richText = other.richText;
        }

        private static GUIStyleState Copy(GUIStyleState state)
        {
            return new GUIStyleState { background = state.background, textColor = state.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
