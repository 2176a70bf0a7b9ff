using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.TextGeneration
{
    /// <summary>
    /// Turns text into 3D line primitives with a built-in single-stroke font, and builds the
    /// drawings of balloons and 3D annotations from it. Glyphs sit on a grid 4 units wide and 6
    /// units high (the capital height), advance 6 units and lines are 10 units apart; each stroke
    /// becomes one polyline (index list) of a LINE group.
    /// </summary>
    public static partial class TextGenerator
    {
        private const double GlyphHeight = 6.0;
        private const double Advance = 6.0;
        private const double LineSpacing = 10.0;
        private const int CircleSegments = 32;

        private static readonly Dictionary<char, string> Glyphs = new Dictionary<char, string>
        {
            { '0', "0,0 4,0 4,6 0,6 0,0|0,0 4,6" },
            { '1', "1,5 2,6 2,0|1,0 3,0" },
            { '2', "0,6 4,6 4,3 0,3 0,0 4,0" },
            { '3', "0,6 4,6 4,0 0,0|1,3 4,3" },
            { '4', "0,6 0,3 4,3|4,6 4,0" },
            { '5', "4,6 0,6 0,3 4,3 4,0 0,0" },
            { '6', "4,6 0,6 0,0 4,0 4,3 0,3" },
            { '7', "0,6 4,6 1,0" },
            { '8', "0,0 4,0 4,6 0,6 0,0|0,3 4,3" },
            { '9', "4,3 0,3 0,6 4,6 4,0 0,0" },
            { 'A', "0,0 0,4 2,6 4,4 4,0|0,3 4,3" },
            { 'B', "0,0 0,6 3,6 4,5 4,4 3,3 0,3|3,3 4,2 4,1 3,0 0,0" },
            { 'C', "4,6 0,6 0,0 4,0" },
            { 'D', "0,0 0,6 3,6 4,5 4,1 3,0 0,0" },
            { 'E', "4,6 0,6 0,0 4,0|0,3 3,3" },
            { 'F', "4,6 0,6 0,0|0,3 3,3" },
            { 'G', "4,6 0,6 0,0 4,0 4,3 2,3" },
            { 'H', "0,0 0,6|4,0 4,6|0,3 4,3" },
            { 'I', "1,6 3,6|2,6 2,0|1,0 3,0" },
            { 'J', "4,6 4,0 0,0 0,2" },
            { 'K', "0,0 0,6|4,6 0,3 4,0" },
            { 'L', "0,6 0,0 4,0" },
            { 'M', "0,0 0,6 2,3 4,6 4,0" },
            { 'N', "0,0 0,6 4,0 4,6" },
            { 'O', "0,0 4,0 4,6 0,6 0,0" },
            { 'P', "0,0 0,6 4,6 4,3 0,3" },
            { 'Q', "0,0 4,0 4,6 0,6 0,0|2,2 4,-1" },
            { 'R', "0,0 0,6 4,6 4,3 0,3 4,0" },
            { 'S', "4,6 0,6 0,3 4,3 4,0 0,0" },
            { 'T', "0,6 4,6|2,6 2,0" },
            { 'U', "0,6 0,0 4,0 4,6" },
            { 'V', "0,6 2,0 4,6" },
            { 'W', "0,6 1,0 2,4 3,0 4,6" },
            { 'X', "0,0 4,6|0,6 4,0" },
            { 'Y', "0,6 2,3 4,6|2,3 2,0" },
            { 'Z', "0,6 4,6 0,0 4,0" },
            { '.', "2,0 2,1" },
            { ',', "2,1 1,-1" },
            { ':', "2,1 2,2|2,4 2,5" },
            { ';', "2,4 2,5|2,2 1,0" },
            { '-', "1,3 3,3" },
            { '_', "0,0 4,0" },
            { '+', "0,3 4,3|2,1 2,5" },
            { '=', "0,2 4,2|0,4 4,4" },
            { '/', "0,0 4,6" },
            { '\\', "0,6 4,0" },
            { '(', "3,6 1,4 1,2 3,0" },
            { ')', "1,6 3,4 3,2 1,0" },
            { '[', "3,6 1,6 1,0 3,0" },
            { ']', "1,6 3,6 3,0 1,0" },
            { '<', "4,6 0,3 4,0" },
            { '>', "0,6 4,3 0,0" },
            { '*', "2,1 2,5|0,2 4,4|0,4 4,2" },
            { '#', "1,0 1,6|3,0 3,6|0,2 4,2|0,4 4,4" },
            { '%', "0,0 4,6|0,6 1,6 1,5 0,5 0,6|3,1 4,1 4,0 3,0 3,1" },
            { '!', "2,6 2,2|2,0 2,1" },
            { '?', "0,5 1,6 3,6 4,5 4,4 2,3 2,2|2,0 2,1" },
            { '\'', "2,6 2,4" },
            { '"', "1,6 1,4|3,6 3,4" },
            { '\u00B0', "1,6 2,6 2,5 1,5 1,6" },
            { '\u00B1', "0,3 4,3|2,1 2,5|0,0 4,0" },
            { '\u00D8', "1,1 3,1 3,5 1,5 1,1|0,0 4,6" },
            { '\u2300', "1,1 3,1 3,5 1,5 1,1|0,0 4,6" }
        };

        /// <summary>
        /// The drawing of a balloon: its text centred on the balloon position in the balloon's
        /// plane, inside a circle. Drawn in <paramref name="color"/>, or black when that is null.
        /// </summary>
        public static Primitives BuildBalloon(IBalloon balloon, Color4f color)
        {
            var primitives = new Primitives();
            var group = new PrimitiveGroup(PrimitiveType.LINE, color ?? Color4f.Black);
            primitives.AddPrimitiveGroup(group);

            var frame = new TextFrame(balloon.Position, balloon.PlaneNormal, balloon.UpVector, ScaleFor(balloon.TextHeightInMeters));
            string text = balloon.Text ?? string.Empty;
            AddText(primitives, group, frame, text, TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);

            double halfWidth = TextWidth(text) * frame.Scale / 2.0;
            double halfHeight = TextHeight(text) * frame.Scale / 2.0;
            double radius = System.Math.Max(System.Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight), frame.Scale * GlyphHeight) * 1.2;
            var circle = new List<int>();
            for (int i = 0; i <= CircleSegments; i++)
            {
                double angle = 2.0 * System.Math.PI * i / CircleSegments;
                circle.Add(primitives.AddVertex(frame.At(radius * System.Math.Cos(angle), radius * System.Math.Sin(angle))));
            }

            primitives.AddVertexIndexList(group, circle);
            return primitives;
        }

        /// <summary>
        /// The drawing of a 3D annotation: its text at the text location with its alignment, a
        /// filled and/or bordered box around the text when it has those colours, and a leader line
        /// from the box to the leader end when there is one.
        /// </summary>
        public static Primitives BuildCoreFormatAnnotation(IAnnotation3d annotation)
        {
            RectangleF textBounds = default(RectangleF);
            return BuildCoreFormatAnnotation(annotation, true, ref textBounds);
        }

        /// <summary>
        /// The drawing of a 3D annotation, with its leader line only when asked for; textBounds
        /// receives the box around the text in the annotation plane, in meters from the text
        /// location (X along the plane's right, Y along its up direction).
        /// </summary>
        public static Primitives BuildCoreFormatAnnotation(IAnnotation3d annotation, bool includeLeaderLine, ref RectangleF textBounds)
        {
            var primitives = new Primitives();
            var frame = new TextFrame(annotation.TextLocation, annotation.AnnotationPlaneNormal, annotation.AnnotationPlaneUpDirection, ScaleFor(annotation.TextHeightInMeters));
            string text = annotation.AnnotationText ?? string.Empty;

            // The box around the text, in text units relative to the text location.
            double width = System.Math.Max(TextWidth(text), annotation.TextBoundsWidth / frame.Scale);
            double height = TextHeight(text);
            double left = annotation.HorizontalAlignment == TextHorizontalAlignment.Left ? 0
                : annotation.HorizontalAlignment == TextHorizontalAlignment.Right ? -width : -width / 2.0;
            double top = annotation.VerticalAlignment == TextVerticalAlignment.Top ? 0
                : annotation.VerticalAlignment == TextVerticalAlignment.Bottom ? height : height / 2.0;
            double margin = GlyphHeight / 3.0;
            double x0 = (left - margin) * frame.Scale, x1 = (left + width + margin) * frame.Scale;
            double y0 = (top - height - margin) * frame.Scale, y1 = (top + margin) * frame.Scale;
            textBounds = new RectangleF((float)x0, (float)y0, (float)(x1 - x0), (float)(y1 - y0));

            if (annotation.HasFillColor)
            {
                var fill = new PrimitiveGroup(PrimitiveType.Quads, ToColor4f(annotation.FillColor));
                primitives.AddPrimitiveGroup(fill);
                primitives.AddVertexIndexList(fill, new List<int>
                {
                    primitives.AddVertex(frame.At(x0, y0)),
                    primitives.AddVertex(frame.At(x1, y0)),
                    primitives.AddVertex(frame.At(x1, y1)),
                    primitives.AddVertex(frame.At(x0, y1))
                });
            }

            if (annotation.HasBorderColor)
            {
                var border = new PrimitiveGroup(PrimitiveType.LINE, ToColor4f(annotation.BorderColor));
                primitives.AddPrimitiveGroup(border);
                int corner = primitives.AddVertex(frame.At(x0, y0));
                primitives.AddVertexIndexList(border, new List<int>
                {
                    corner,
                    primitives.AddVertex(frame.At(x1, y0)),
                    primitives.AddVertex(frame.At(x1, y1)),
                    primitives.AddVertex(frame.At(x0, y1)),
                    corner
                });
            }

            var textGroup = new PrimitiveGroup(PrimitiveType.LINE, ToColor4f(annotation.TextColor));
            primitives.AddPrimitiveGroup(textGroup);
            AddText(primitives, textGroup, frame, text, annotation.HorizontalAlignment, annotation.VerticalAlignment);

            Vector3d leaderEnd = annotation.LeaderLineEndLocation;
            if (includeLeaderLine && leaderEnd != null && !leaderEnd.Equals(annotation.TextLocation))
            {
                // The leader starts at the point of the box outline nearest to its end.
                double u = frame.U(leaderEnd), v = frame.V(leaderEnd);
                double startU = System.Math.Max(x0, System.Math.Min(x1, u));
                double startV = System.Math.Max(y0, System.Math.Min(y1, v));
                if (startU > x0 && startU < x1 && startV > y0 && startV < y1)
                {
                    startV = v >= (y0 + y1) / 2.0 ? y1 : y0;
                }

                var leader = new PrimitiveGroup(PrimitiveType.LINE, ToColor4f(annotation.LeaderLineColor));
                primitives.AddPrimitiveGroup(leader);
                primitives.AddVertexIndexList(leader, new List<int>
                {
                    primitives.AddVertex(frame.At(startU, startV)),
                    primitives.AddVertex(leaderEnd)
                });
            }

            return primitives;
        }

        /// <summary>
        /// Adds the strokes of the text, one polyline per stroke, aligned on the frame's origin.
        /// Lower-case letters are drawn as capitals; characters without a glyph as a box.
        /// </summary>
        private static void AddText(IPrimitives primitives, PrimitiveGroup group, TextFrame frame, string text,
            TextHorizontalAlignment horizontal, TextVerticalAlignment vertical)
        {
            string[] lines = SplitLines(text);
            double height = TextHeight(text);
            double top = vertical == TextVerticalAlignment.Top ? 0
                : vertical == TextVerticalAlignment.Bottom ? height : height / 2.0;
            for (int row = 0; row < lines.Length; row++)
            {
                double lineWidth = TextWidth(lines[row]);
                double x = horizontal == TextHorizontalAlignment.Left ? 0
                    : horizontal == TextHorizontalAlignment.Right ? -lineWidth : -lineWidth / 2.0;
                double baseline = top - GlyphHeight - row * LineSpacing;
                foreach (char c in lines[row])
                {
                    string glyph = Glyph(c);
                    if (glyph.Length == 0)
                    {
                        x += Advance;
                        continue;
                    }

                    foreach (string stroke in glyph.Split('|'))
                    {
                        var indices = new List<int>();
                        foreach (string point in stroke.Split(' '))
                        {
                            string[] xy = point.Split(',');
                            double gx = x + double.Parse(xy[0], CultureInfo.InvariantCulture);
                            double gy = baseline + double.Parse(xy[1], CultureInfo.InvariantCulture);
                            indices.Add(primitives.AddVertex(frame.At(gx * frame.Scale, gy * frame.Scale)));
                        }

                        primitives.AddVertexIndexList(group, indices);
                    }

                    x += Advance;
                }
            }
        }

        /// <summary>
        /// Metres per text unit for a capital height; a missing height counts as one metre.
        /// </summary>
        private static double ScaleFor(double textHeightInMeters)
        {
            return (textHeightInMeters > 0 ? textHeightInMeters : 1.0) / GlyphHeight;
        }

        private static string Glyph(char c)
        {
            if (char.IsWhiteSpace(c))
            {
                return string.Empty;
            }

            return Glyphs.TryGetValue(char.ToUpperInvariant(c), out string glyph) ? glyph : "0,0 4,0 4,6 0,6 0,0";
        }

        private static string[] SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Split('\n');
        }

        /// <summary>
        /// Width of the widest line in text units, without the spacing after the last glyph.
        /// </summary>
        private static double TextWidth(string text)
        {
            return SplitLines(text).Max(line => line.Length == 0 ? 0 : line.Length * Advance - (Advance - 4.0));
        }

        private static double TextHeight(string text)
        {
            return GlyphHeight + (SplitLines(text).Length - 1) * LineSpacing;
        }

        private static Color4f ToColor4f(Color color)
        {
            return new Color4f(color.R / 255.0, color.G / 255.0, color.B / 255.0, color.A / 255.0);
        }
    }
}
