// Stand-in for the UnityEngine types the mod touches: plain values, no engine behind them.
using System;

namespace UnityEngine
{
    public struct Rect
    {
        /// <summary>
        /// Only the four plain values: unlike Unity's Rect, there are no derived members such as
        /// xMax or Contains.
        /// </summary>
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public class Texture2D
    {
        public string path;
    }

    public class Event
    {
        public static Event current = new Event();
    }
}
