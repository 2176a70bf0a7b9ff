using System;
using System.Drawing;
using System.IO;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.TextGeneration
{
    public static partial class TextGenerator
    {
        /// <summary>
        /// How the strokes of text built by <see cref="BuildText"/> are drawn.
        /// </summary>
        public enum TextGeneratorMode
        {
            /// <summary>Each stroke as a continuous line of width 1.</summary>
            Fill,

            /// <summary>Each stroke as a continuous line of width 2 (a tube around the stroke).</summary>
            TextWithTubes
        }

        /// <summary>
        /// Adds text to the primitives in the plane spanned by <paramref name="direction"/> (the
        /// baseline) and <paramref name="up"/>, with capital height <paramref name="height"/>,
        /// placed by the alignments on <paramref name="startPoint"/> (Near = left/top, Center,
        /// Far = right/bottom; <paramref name="fullCenter"/> centres it both ways). A non-empty
        /// <paramref name="layoutBox"/> caps the width: wider text is scaled down to fit. The text
        /// is drawn in the built-in stroke font; <paramref name="font"/> must name a font (a font
        /// file must exist) or <see cref="FontNotFoundException"/> is thrown. The stroke font has
        /// no curves, so <paramref name="tolerance"/> needs no flattening.
        /// </summary>
        public static void BuildText(string text, string font, Vector3d startPoint, Vector3d direction, Vector3d up,
            double height, IPrimitives primitives, StringAlignment horizontalAlignment, Color4f color, float tolerance,
            TextGeneratorMode mode, StringAlignment verticalAlignment, RectangleF layoutBox, bool fullCenter)
        {
            if (string.IsNullOrWhiteSpace(font) || IsFontFile(font) && !File.Exists(font))
            {
                throw new FontNotFoundException(font);
            }
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            double scale = ScaleFor(height);
            if (layoutBox.Width > 0 && TextWidth(text) * scale > layoutBox.Width)
            {
                scale = layoutBox.Width / TextWidth(text);
            }

            Vector3d normal = direction.Cross(up);
            var frame = new TextFrame(startPoint, normal, up, scale);
            PrimitiveGroup group = mode == TextGeneratorMode.TextWithTubes
                ? primitives.NewOrReusePrimitiveGroup(PrimitiveType.LINE, color, LineFont.Continuous, 2f)
                : primitives.NewOrReusePrimitiveGroup(PrimitiveType.LINE, color);
            TextHorizontalAlignment horizontal = fullCenter ? TextHorizontalAlignment.Center
                : horizontalAlignment == StringAlignment.Near ? TextHorizontalAlignment.Left
                : horizontalAlignment == StringAlignment.Far ? TextHorizontalAlignment.Right : TextHorizontalAlignment.Center;
            TextVerticalAlignment vertical = fullCenter ? TextVerticalAlignment.Middle
                : verticalAlignment == StringAlignment.Near ? TextVerticalAlignment.Top
                : verticalAlignment == StringAlignment.Far ? TextVerticalAlignment.Bottom : TextVerticalAlignment.Middle;
            AddText(primitives, group, frame, text, horizontal, vertical);
        }

        private static bool IsFontFile(string font)
        {
            string extension = Path.GetExtension(font);
            return font.IndexOfAny(new[] { '\\', '/' }) >= 0
                || string.Equals(extension, ".ttf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".otf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
