// Stand-in for the Unity Editor's IMGUI (GUILayout, EditorGUILayout, GUI.skin): drawing returns
// the editor host's scripted input and records what was drawn, so the host can print a window.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    /// <summary>Input scripted by the editor host for the next draw, and the record of the last draw.</summary>
    internal static class ImGuiScript
    {
        internal static readonly Dictionary<int, string> TypedText = new Dictionary<int, string>();
        internal static readonly List<string> Clicks = new List<string>();
        internal static readonly List<string> Toggles = new List<string>();
        internal static readonly List<string> Drawn = new List<string>();
        private static int _textFieldIndex;

        internal static void BeginDraw()
        {
            Drawn.Clear();
            _textFieldIndex = 0;
        }

        internal static void EndDraw()
        {
            TypedText.Clear();
            Clicks.Clear();
            Toggles.Clear();
        }

        internal static string TextField(string kind, string text)
        {
            int index = _textFieldIndex++;
            string typed;
            if (TypedText.TryGetValue(index, out typed))
            {
                TypedText.Remove(index);
                text = typed;
            }
            Drawn.Add(kind + "[" + index + "]: " + text);
            return text;
        }

        internal static bool Take(List<string> pending, string label)
        {
            return pending.Remove(label);
        }
    }

    public sealed class GUILayoutOption
    {
    }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
    }

    public static class GUILayout
    {
        /// <summary>
        /// Drops the width: the option holds nothing, and every layout call here ignores its
        /// options, unlike Unity, which caps the control's width.
        /// </summary>
        public static GUILayoutOption MaxWidth(float maxWidth)
        {
            return new GUILayoutOption();
        }

        public static void Space(float pixels)
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        /// <summary>
        /// Returns the position it was given, unlike Unity, which returns it moved by the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            ImGuiScript.Drawn.Add("Label: " + text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            ImGuiScript.Drawn.Add("Button: " + text);
            return ImGuiScript.Take(ImGuiScript.Clicks, text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (ImGuiScript.Take(ImGuiScript.Toggles, text))
                value = !value;
            ImGuiScript.Drawn.Add("Toggle: [" + (value ? "x" : " ") + "] " + text);
            return value;
        }
    }
}

namespace UnityEditor
{
    public static class EditorGUILayout
    {
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return ImGuiScript.TextField("TextField", text);
        }

        /// <summary>
        /// Returns the text as given and takes no scripted typing, unlike Unity, which returns the
        /// edited text.
        /// </summary>
        public static string TextArea(string text, params GUILayoutOption[] options)
        {
            ImGuiScript.Drawn.Add("TextArea: " + text);
            return text;
        }
    }
}
