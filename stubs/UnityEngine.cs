// Stand-in for the Unity engine: only the members QuotaReward.cs calls. There is no screen:
// GUI.Label writes what it would draw as one line to standard output.
using System;
using System.IO;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Only null counts as false in this stub. Unity's operator also gives false for a
        /// destroyed object.
        /// </summary>
        public static implicit operator bool(Object thing) => thing is not null;
    }

    public class MonoBehaviour : Object
    {
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Time
    {
        /// <summary>
        /// Unity's Time.time is read-only and advances every frame. Here it stays put until code
        /// sets it.
        /// </summary>
        public static float time { get; set; } = 0f;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1f, 0f, 0f);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public override string ToString() =>
            FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
    }

    public class GUIStyleState
    {
        public Color textColor = new Color(1f, 1f, 1f);
    }

    public class GUIStyle
    {
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) =>
            Console.WriteLine($"[GUI] {position} size {style.fontSize} {style.normal.textColor} {text}");
    }
}
