// Stand-in for Unity's immediate-mode GUI (assembly UnityEngine.IMGUIModule), and the screen of the stand-in host:
// each draw call writes one console line with what is drawn and where. CalcSize measures a text from its length,
// rich-text tags left out, and the font size. Not a renderer.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }

    public sealed class GUIContent
    {
        public GUIContent(string text) => this.text = text;

        public string text { get; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            fontSize = other.fontSize;
        }

        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; } = 14;

        /// <summary>
        /// A character is 0.55 of the font size wide, and a line 1.25 of it tall.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2((richText ? Regex.Replace(content.text, "<[^>]*>", "") : content.text).Length * fontSize * 0.55f, fontSize * 1.25f);
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => Console.WriteLine("GUI.Label " + position + " font " + style.fontSize + ": " + text);
        public static void DrawTexture(Rect position, Texture image) => Console.WriteLine("GUI.DrawTexture " + position + " " + image.name + " " + color);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            Console.WriteLine("GUI.DrawTextureWithTexCoords " + position + " " + image.name + " " + texCoords);
    }
}
