using System;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A face colour as carried in brep face data. It converts both ways to and from
    /// <see cref="Color4f"/>, the colour type of faces and parts; null converts to null.
    /// </summary>
    [Serializable]
    public sealed class CadColor
    {
        public CadColor(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public float R { get; }

        public float G { get; }

        public float B { get; }

        public float A { get; }

        public static implicit operator CadColor(Color4f color)
        {
            return color == null ? null : new CadColor(color.R, color.G, color.B, color.A);
        }

        public static implicit operator Color4f(CadColor color)
        {
            return color == null ? null : new Color4f(color.R, color.G, color.B, color.A);
        }

        public override string ToString()
        {
            return ((Color4f)this).ToString();
        }
    }
}
