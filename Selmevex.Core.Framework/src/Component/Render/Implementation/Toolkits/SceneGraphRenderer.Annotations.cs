/*
 * Implements the annotation part of the renderer. It reads an annotation's text box corners and
 * leader anchor from the recipe, chooses the annotation plane, starts the placement tools and sets
 * rich text and text box styles. Most methods end in Send, which builds a script call on the
 * page's scene object and turns each argument into a literal with AppendLiteral. Lookups go from
 * an occurrence id through GetGdtOccurrenceById and the recipe's FindAnnotation3DFromGdtNode to
 * the annotation, and give a zero vector when any step finds nothing. JsNumberArrayReader works in
 * the opposite direction, decoding the page's flat number arrays into layout records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>Annotation tools, the calls to the page and the page's number arrays.</summary>
    public partial class SceneGraphRenderer
    {
        /// <summary>
        /// The annotation plane's normal; it stays the z axis until SetAnnotationPlane replaces it.
        /// </summary>
        private Vector3d annotationPlaneDirection = new Vector3d(0, 0, 1);
        private int annotationStartOccurrenceId;

        public Vector3d GetAnnotationPlaneDirection()
        {
            return new Vector3d(annotationPlaneDirection);
        }

        public int GetAnnotationStartOccurrenceId()
        {
            return annotationStartOccurrenceId;
        }

        public Vector3d GetAnnotation3DTextBox0(int gdtOccurrenceId)
        {
            return TextBoxCorner(gdtOccurrenceId, 0);
        }

        public Vector3d GetAnnotation3DTextBox1(int gdtOccurrenceId)
        {
            return TextBoxCorner(gdtOccurrenceId, 1);
        }

        public Vector3d GetAnnotation3DTextBox2(int gdtOccurrenceId)
        {
            return TextBoxCorner(gdtOccurrenceId, 2);
        }

        public Vector3d GetAnnotation3DTextBox3(int gdtOccurrenceId)
        {
            return TextBoxCorner(gdtOccurrenceId, 3);
        }

        public Vector3d GetAnnotation3DTextLocationLeaderLineAnchor(int gdtOccurrenceId)
        {
            var annotation = AnnotationOf(gdtOccurrenceId);
            // Zero vector when the occurrence has no annotation or the annotation has no leader
            // line end.
            return annotation?.LeaderLineEndLocation == null ? new Vector3d() : new Vector3d(annotation.LeaderLineEndLocation);
        }

        /// <summary>
        /// A corner of an annotation's text box (0 bottom left, then counter-clockwise): the text
        /// location spanned by the outline width across the plane and the text height along its up
        /// direction.
        /// </summary>
        private Vector3d TextBoxCorner(int gdtOccurrenceId, int corner)
        {
            var annotation = AnnotationOf(gdtOccurrenceId);
            // Any missing vector gives the zero vector rather than a partly computed corner.
            if (annotation?.TextLocation == null || annotation.AnnotationPlaneUpDirection == null || annotation.AnnotationPlaneNormal == null)
            {
                return new Vector3d();
            }

            var up = new Vector3d(annotation.AnnotationPlaneUpDirection);
            // The cross product is at right angles to both up and the normal, so it lies in the
            // plane and runs across the text.
            var across = up.Cross(annotation.AnnotationPlaneNormal);
            // Corners 1 and 2 add the outline width and corners 2 and 3 add the text height, so
            // corner 0 is the text location itself. Example: location (1,0,0), up (0,1,0) and
            // normal (0,0,1) give across (1,0,0); with width 0.2 and height 0.05, corner 2 is
            // (1.2,0.05,0).
            double width = (corner == 1 || corner == 2) ? annotation.OutlineWidth : 0;
            double height = (corner == 2 || corner == 3) ? annotation.TextHeightInMeters : 0;
            return new Vector3d(annotation.TextLocation).ScaleAndAdd(across, width).ScaleAndAdd(up, height);
        }

        private IAnnotation3d AnnotationOf(int gdtOccurrenceId)
        {
            // A null GDT occurrence or a null recipe gives null, and each caller turns that into a
            // zero vector.
            var gdt = GetGdtOccurrenceById(gdtOccurrenceId);
            return gdt == null ? null : Recipe()?.FindAnnotation3DFromGdtNode(gdt);
        }

        public void SetToCurrentPrimaryPlane(IAnnotation3d annotation3D)
        {
            // The primary plane's normal is used only when box info exists and the list has an
            // entry at its index; otherwise the z axis is used. Example: with three planes, index
            // 2 picks the third plane and index 3 falls back to (0,0,1).
            SetAnnotationPlane(annotation3D, boxClippingPlaneInfo != null && clippingPlanes.Count > boxClippingPlaneInfo.primaryClippingPlane
                ? clippingPlanes[boxClippingPlaneInfo.primaryClippingPlane].NormalVector
                : new Vector3d(0, 0, 1));
        }

        public void SetToCurrentCameraPlane(IAnnotation3d annotation3D)
        {
            // Reversing the view direction makes the plane face the viewer: a view along (0,0,-1)
            // gives the normal (0,0,1).
            SetAnnotationPlane(annotation3D, new Vector3d(cameraViewDirection).Scale(-1));
        }

        private void SetAnnotationPlane(IAnnotation3d annotation3D, Vector3d normal)
        {
            // The normal is stored before sending, so GetAnnotationPlaneDirection reports it even
            // when no browser exists to receive the call.
            annotationPlaneDirection = new Vector3d(normal);
            // A null annotation sends the literal null as the name; the normal goes as a
            // three-number array such as [0,0,1].
            Send("setAnnotationPlane", annotation3D?.PublishedName, normal);
        }

        public void StartArrowCharmPlacement()
        {
            Send("startArrowCharmPlacement");
        }

        public void StartOverlayTextBoxPlacement()
        {
            Send("startOverlayTextBoxPlacement");
        }

        public void FireAddedOverlayTextBox()
        {
            AddedOverlayTextBox?.Invoke(this, EventArgs.Empty);
        }

        public void SetRichTextStyleFont(string font)
        {
            Send("setRichTextStyle", "font", font);
        }

        public void SetRichTextStyleFontSize(string size)
        {
            Send("setRichTextStyle", "fontSize", size);
        }

        public void SetRichTextStyleColor(string color)
        {
            Send("setRichTextStyle", "color", color);
        }

        public void SetRichTextStyleBold(bool bold)
        {
            // A bool becomes the bare word true or false, for example
            // scene.setRichTextStyle("bold",true);.
            Send("setRichTextStyle", "bold", bold);
        }

        public void SetRichTextStyleItalic(bool italic)
        {
            Send("setRichTextStyle", "italic", italic);
        }

        public void SetRichTextStyleAlignment(string alignment)
        {
            Send("setRichTextStyle", "alignment", alignment);
        }

        public void SetTextBoxStyleBoxType(string boxType)
        {
            Send("setTextBoxStyle", "boxType", boxType);
        }

        public void SetTextBoxStyleLeaderLineType(string leaderLineType)
        {
            Send("setTextBoxStyle", "leaderLineType", leaderLineType);
        }

        public void SetTextBoxStyleBorderWidth(string borderWidth)
        {
            Send("setTextBoxStyle", "borderWidth", borderWidth);
        }

        public void SetTextBoxStyleBorderColor(string borderColor)
        {
            Send("setTextBoxStyle", "borderColor", borderColor);
        }

        public void SetTextBoxStyleBackgroundColor(string backgroundColor)
        {
            Send("setTextBoxStyle", "backgroundColor", backgroundColor);
        }

        /// <summary>Calls a function of the page's scene object with the arguments as script literals.</summary>
        private void Send(string function, params object[] args)
        {
            // Builds scene.function(args); with the literals separated by commas; with no
            // arguments the result is scene.startArrowCharmPlacement();.
            var script = new StringBuilder("scene.").Append(function).Append('(');
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0)
                {
                    script.Append(',');
                }

                AppendLiteral(script, args[i]);
            }

            // Without a browser the script is built and then dropped, so the call has no effect.
            browser?.ExecuteScript(script.Append(");").ToString());
        }

        private static void AppendLiteral(StringBuilder script, object value)
        {
            if (value == null)
            {
                script.Append("null");
            }
            else if (value is string text)
            {
                // Backslashes are doubled first, so the backslashes added for quotes and newlines
                // are not doubled a second time.
                script.Append('"').Append(text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")).Append('"');
            }
            else if (value is bool flag)
            {
                script.Append(flag ? "true" : "false");
            }
            else if (value is IFormattable number && !(value is Enum))
            {
                // The invariant culture keeps a decimal point in every locale; a comma, as in 0,5,
                // would split one argument into two. Enums are kept out of this branch, so they
                // reach the final branch and are sent as their name in quotes.
                script.Append(number.ToString(null, CultureInfo.InvariantCulture));
            }
            else if (value is Vector3d vector)
            {
                // Writes x, y and z with the invariant culture as a three-element array literal.
                script.AppendFormat(CultureInfo.InvariantCulture, "[{0},{1},{2}]", vector.X, vector.Y, vector.Z);
            }
            else if (value is IEnumerable items)
            {
                // Strings are matched earlier and never reach this branch. Other sequences become
                // arrays, and since each item is written by the recursive call, nested lists
                // become nested arrays.
                script.Append('[');
                bool first = true;
                foreach (object item in items)
                {
                    if (!first)
                    {
                        script.Append(',');
                    }

                    AppendLiteral(script, item);
                    first = false;
                }

                script.Append(']');
            }
            else
            {
                // Any other value is sent as its ToString text in quotes, because the recursive
                // call takes the string branch.
                AppendLiteral(script, value.ToString());
            }
        }

        /// <summary>
        /// Reads the flat number arrays the page sends back, field by field in order; a string is
        /// its length followed by its character codes.
        /// </summary>
        public class JsNumberArrayReader
        {
            /// <summary>
            /// Holds the numbers received and the index of the next one. The index only moves
            /// forward, so fields must be read in the order the page wrote them.
            /// </summary>
            private readonly double[] data;
            private int position;

            public JsNumberArrayReader(double[] data)
            {
                // A null array is treated as empty, so the first read throws.
                this.data = data ?? new double[0];
            }

            public double ReadDouble()
            {
                if (position >= data.Length)
                {
                    // Reading past the end throws instead of returning a default, so a short array
                    // is reported rather than read as zeros.
                    throw new InvalidOperationException("The viewer sent " + data.Length + " numbers; more were expected.");
                }

                return data[position++];
            }

            public int ReadInt()
            {
                // The cast truncates toward zero: 3.9 reads as 3 and -3.9 as -3.
                return (int)ReadDouble();
            }

            public bool ReadBool()
            {
                // Any non-zero number counts as true, and so does NaN, since NaN is not equal to
                // 0.
                return ReadDouble() != 0;
            }

            public string ReadString()
            {
                // Example: [2,72,105] reads the length 2 and then the codes 72 and 105, giving
                // "Hi". A negative length makes the StringBuilder constructor throw
                // ArgumentOutOfRangeException.
                int length = ReadInt();
                var text = new StringBuilder(length);
                for (int i = 0; i < length; i++)
                {
                    text.Append((char)ReadInt());
                }

                return text.ToString();
            }

            public Vector3d ReadVector3d()
            {
                // Arguments are evaluated left to right, so the three numbers fill X, Y and Z in
                // that order.
                return new Vector3d(ReadDouble(), ReadDouble(), ReadDouble());
            }

            public Vector2d ReadVector2d()
            {
                return new Vector2d(ReadDouble(), ReadDouble());
            }

            public Annotation3dLayoutData ReadAnnotation3dLayoutData()
            {
                // Initializers run in the order written, so this order is the layout the page must
                // send: 17 numbers in all (1 + 3×4 + 2 + 1 + 1).
                return new Annotation3dLayoutData
                {
                    occurrenceId = ReadInt(),
                    planeNormal = ReadVector3d(),
                    upDirection = ReadVector3d(),
                    textLocation = ReadVector3d(),
                    leaderLineEndLocation = ReadVector3d(),
                    boxBounds = ReadVector2d(),
                    lastManualResizeWidth = (float)ReadDouble(),
                    forceBoxSize = ReadBool(),
                };
            }

            public OverlayTextBoxData ReadOverlayTextBoxData()
            {
                // The fixed fields take 8 numbers (1 + 2 + 1 + 3 + 1), then each of the six
                // strings takes 1 plus its length, so a record whose strings are all empty is 14
                // numbers long. The anchor point is read even when hasLeaderLine3dAnchorPoint is
                // false, which keeps the later fields at fixed positions.
                return new OverlayTextBoxData
                {
                    occurrenceId = ReadInt(),
                    end = ReadVector2d(),
                    hasLeaderLine3dAnchorPoint = ReadBool(),
                    leaderLine3dAnchorPoint = ReadVector3d(),
                    width = (float)ReadDouble(),
                    textBoxBoxType = ReadString(),
                    textBoxLeaderLineType = ReadString(),
                    textBoxBorderWidth = ReadString(),
                    textBoxBorderColor = ReadString(),
                    textBoxBackgroundColor = ReadString(),
                    richText = ReadString(),
                };
            }
        }
    }
}
