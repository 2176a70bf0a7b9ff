using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// An immutable RGBA colour with channels from 0 to 1. The text form is "r g b" for an opaque
    /// colour and "r g b a" otherwise, culture-neutral, so readers that expect three channels keep
    /// working for opaque colours.
    /// </summary>
    [Serializable]
    public class Color4f
    {
        public static readonly Color4f Black = new Color4f(0f, 0f, 0f);
        public static readonly Color4f White = new Color4f(1f, 1f, 1f);
        public static readonly Color4f Red = new Color4f(1f, 0f, 0f);
        public static readonly Color4f Green = new Color4f(0f, 1f, 0f);
        public static readonly Color4f Blue = new Color4f(0f, 0f, 1f);

        /// <summary>
        /// The neutral grey given to parts and faces that carry no colour of their own.
        /// </summary>
        public static readonly Color4f DefaultColor = new Color4f(0.7f, 0.7f, 0.7f);

        /// <summary>
        /// The grey given to imported parts that bring no colour of their own.
        /// </summary>
        public static readonly Color4f GunMetalGray = new Color4f(0.553f, 0.569f, 0.553f);

        public Color4f(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public Color4f(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public Color4f(double r, double g, double b)
            : this((float)r, (float)g, (float)b, 1f)
        {
        }

        public Color4f(double r, double g, double b, double a)
            : this((float)r, (float)g, (float)b, (float)a)
        {
        }

        /// <summary>
        /// Unpacks the value made by ToUint32.
        /// </summary>
        public Color4f(uint packed)
            : this(((packed >> 16) & 0xFF) / 255f, ((packed >> 8) & 0xFF) / 255f, (packed & 0xFF) / 255f,
                (255 - ((packed >> 24) & 0xFF)) / 255f)
        {
        }

        public float R { get; }

        public float G { get; }

        public float B { get; }

        public float A { get; }

        /// <summary>
        /// Packs the colour into 32 bits: red, green and blue in bits 16-23, 8-15 and 0-7 and the
        /// transparency (255 minus alpha) in bits 24-31, so an opaque colour has a zero top byte.
        /// </summary>
        public uint ToUint32()
        {
            return ((uint)(255 - ToByte(A)) << 24) | ((uint)ToByte(R) << 16) | ((uint)ToByte(G) << 8) | ToByte(B);
        }

        public override string ToString()
        {
            string text = Format(R) + " " + Format(G) + " " + Format(B);
            return A == 1f ? text : text + " " + Format(A);
        }

        public bool Equals(Color4f other)
        {
            return other != null && R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Color4f);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = R.GetHashCode();
                hash = (hash * 397) ^ G.GetHashCode();
                hash = (hash * 397) ^ B.GetHashCode();
                return (hash * 397) ^ A.GetHashCode();
            }
        }

        private static byte ToByte(float channel)
        {
            return (byte)System.Math.Round(System.Math.Max(0f, System.Math.Min(1f, channel)) * 255f);
        }

        private static string Format(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>The color t of the way from a to b (each channel, alpha too).</summary>
        public static Color4f Interpolate(Color4f a, Color4f b, double t)
        {
            return new Color4f(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
        }
    }
}
