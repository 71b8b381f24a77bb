// Stand-in for Unity's immediate-mode GUI: GUILayout writes each label as a line of text on the
// console, with rich-text tags kept as they are.
using System;

namespace UnityEngine
{
    public class GUIStyle
    {
        public bool richText;
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { richText = other.richText; fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 14 };
    }

    public static class GUI
    {
        static readonly GUISkin skinDefault = new GUISkin();
        public static GUISkin skin
        {
            get
            {
                if (!Loop.inGui) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
                return skinDefault;
            }
        }
    }

    public static class GUILayout
    {
        public static Action<string> Output = Console.WriteLine;
        public static void Label(string text) { Output(text); }
        public static void Label(string text, GUIStyle style) { Output(text); }
    }
}
