// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout) and the two UI components the mod
// touches (UnityEngine.UI). Nothing is rendered: each OnGUI pass records the text it drew, a
// Button returns true when the host clicked that label before the pass, and a TextField returns
// the text the host typed.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft }
    public enum TextClipping { Clip }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public bool richText;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public int fontSize = 14;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            fontSize = other.fontSize;
        }

        // A fixed-pitch measure: each character is 0.55 of the font size wide, each line 1.25 high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.25f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly float Width;
        internal GUILayoutOption(float width) { Width = width; }
    }

    public static class GUI
    {
        /// <summary>What the last OnGUI pass drew, as a player would read it, and where on the screen.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static readonly List<Rect> DrawnAt = new List<Rect>();
        private static readonly List<string> Clicks = new List<string>();
        private static readonly List<string> Typed = new List<string>();
        private static List<string> _clicksNow = new List<string>();
        private static List<string> _typedNow = new List<string>();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1f));
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The host clicks the button with this label in the next OnGUI pass.</summary>
        public static void Click(string label) => Clicks.Add(label);

        /// <summary>The host types this text into the next text field drawn.</summary>
        public static void Type(string text) => Typed.Add(text);

        internal static void BeginPass()
        {
            Drawn.Clear();
            DrawnAt.Clear();
            _clicksNow = new List<string>(Clicks);
            _typedNow = new List<string>(Typed);
            Clicks.Clear();
            Typed.Clear();
        }

        public static void DrawTexture(Rect position, Texture2D image) { }

        public static void Label(Rect position, string text, GUIStyle style = null)
        {
            Vector3 s = matrix.scale;
            Draw(style != null && style.richText ? Regex.Replace(text, "<[^>]+>", "") : text,
                new Rect(position.x * s.x, position.y * s.y, position.width * s.x, position.height * s.y));
        }

        private static void Draw(string text, Rect at)
        {
            Drawn.Add(text);
            DrawnAt.Add(at);
        }

        internal static bool Button(string text)
        {
            Draw("[" + text + "]", default);
            return _clicksNow.Remove(text);
        }

        internal static string TextField(string text)
        {
            if (_typedNow.Count > 0)
            {
                text = _typedNow[0];
                _typedNow.RemoveAt(0);
            }
            Draw("[" + text + "]", default);
            return text;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(default, text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(text);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
