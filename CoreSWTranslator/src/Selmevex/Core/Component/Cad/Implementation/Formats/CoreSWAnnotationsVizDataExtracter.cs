using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Primitives.TextGeneration;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// Extracts the display geometry and text of SolidWorks annotations into primitives.
	/// </summary>
	public class CoreSWAnnotationsVizDataExtracter
	{
		/// <summary>
		/// Get the dpi
		/// </summary>
		/// <returns>The dpi</returns>
		private static double GetDPI()
		{

			// Get the dpi from the OS if available
			var dpi = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop").GetValue("LogPixels");
			// LogPixels is read from the registry when present. The result is a ratio to 96: 120
			// gives 1.25 and 96 gives 1.0.
			if (dpi is int)
			{
				int realDPI = (int)dpi;
				double dpiInInches = (double)realDPI / 96d;
				return dpiInInches;
			}

			// Otherwise, calculate a screen dpi
			Form form = new Form();
			// Without the registry value, the vertical DPI of a new form's graphics is divided by
			// 96 to give the same ratio.
			double dpiY = form.CreateGraphics().DpiY / DefaultDpi;
			return dpiY;
		}

		/// <summary>
		/// Primitives are keyed by annotation and keep accumulating across calls on this instance.
		/// </summary>
		readonly Dictionary<IAnnotation, IPrimitives> AnnotationPrimitivesLookup = new Dictionary<IAnnotation, IPrimitives>();

		#region Private Members

		/// <summary>
		/// The kinds of primitive groups an annotation is built from.
		/// </summary>
		private enum DrawMode
		{
			None = 0,
			TriangleStrip = 1,
			Lines = 2,
			LineStrip = 3,
			TriangleFan = 4,
			Polygon = 5
		}

		/// <summary>
		/// The side on which a symbol label is placed.
		/// </summary>
		private enum LabelSide
		{
			Neutral = 0,
			Left = 1,
			Right = 2
		}

		private const double InchesPerMeter = 39.3700787;

		private const double DefaultDpi = 96d;

		/// <summary>
		/// PixelsPerMeter is 39.37 inches times 96, which is about 3779.5 pixels per meter at 96
		/// DPI.
		/// </summary>
		private const double PixelsPerMeter = InchesPerMeter * DefaultDpi;

		//The dpi value of the screen
		private static readonly double dpi = GetDPI();

		// The primitives of the annotation currently being extracted
		private IPrimitives AnnotationPrimitives;

		// The model document being processed
		private IModelDoc2 SwModel;

		// The active model view
		private ModelView swActiveModelView;

		// The direction of the annotation pose
		private Vector3d poseDirection;

		// The up vector of the annotation pose
		private Vector3d poseUp;

		// The vertex indices of the current primitive group
		private List<int> groupVertexIndices;

		// The side on which symbol labels are placed
		private LabelSide labelSide;

		/// <summary>
		/// Displaces a symbol point into world coordinates, using the annotation pose.
		/// </summary>
		/// <param name="point">The symbol point</param>
		/// <param name="origin">The world origin of the symbol</param>
		/// <param name="height">The text height</param>
		/// <param name="location">The view location scale</param>
		/// <param name="dpiOffset">The value by which to offset the model to match the text size</param>
		/// <param name="useLocalScale">Flag to indicate whether the local scale is in use</param>
		/// <returns>The displaced world position</returns>
		private double[] MakeDisplacedWorldTransformation(
			double[] point,
			double[] origin,
			double height,
			double location,
			double dpiOffset,
			bool useLocalScale)
		{
			// The symbol point is expressed in the local 2D frame of the symbol. Its x runs along
			// poseDirection and its y along poseUp, and both are added to origin. poseDirection
			// and poseUp must already be set for the current annotation.
			double resultX = origin[0];
			double resultY = origin[1];
			double resultZ = origin[2];

			// With the local scale on, a symbol unit becomes height * PixelsPerMeter / location *
			// 1.3 * dpi in world units. With height 0.0035, location 0.004 and dpi 1.0, that is
			// 0.0035 * 3779.5 / 0.004 * 1.3, which is about 4300 times the point coordinate.
			double pixelScale = height * PixelsPerMeter;
			double symbolFactor = 1.3;
			if (useLocalScale)
			{
				symbolFactor *= dpi;
			}

			double locationScale = 1d / location;
			double neutralOffset;
			double sideOffset;
			if (!useLocalScale)
			{
				// Without the local scale, the pixel and location factors are replaced by height *
				// dpiOffset, and symbolFactor stays at 1.3 because dpi is applied only on the
				// local-scale path.
				pixelScale = 1d;
				locationScale = height * dpiOffset;
				// The label offsets are fractions of height * location * dpiOffset. The neutral
				// offset uses a seventh and the side offset an eighth, each halved. These are
				// multiplied by 1 / location further on, so location cancels and the offset
				// depends only on height and dpiOffset.
				neutralOffset = height * location / 7d * dpiOffset * 0.5;
				sideOffset = height * location / 8d * dpiOffset * 0.5;
			}
			else
			{
				// With the local scale on, the neutral and side offsets are the same value, height
				// * 250. For height 0.0035 that gives 0.875, before the 1 / location factor is
				// applied.
				neutralOffset = height * 500d * 0.5;
				sideOffset = height * 500d * 0.5;
			}

			resultX += poseDirection.X * pixelScale * locationScale * point[0] * symbolFactor;
			resultY += poseDirection.Y * pixelScale * locationScale * point[0] * symbolFactor;
			resultZ += poseDirection.Z * pixelScale * locationScale * point[0] * symbolFactor;
			resultX += poseUp.X * pixelScale * locationScale * point[1] * symbolFactor;
			resultY += poseUp.Y * pixelScale * locationScale * point[1] * symbolFactor;
			resultZ += poseUp.Z * pixelScale * locationScale * point[1] * symbolFactor;

			// locationScale is reset to 1 / location here because the non-local branch above
			// overwrote it with height * dpiOffset for the point scaling.
			locationScale = 1d / location;

			switch (labelSide)
			{
				case LabelSide.Neutral:
				if (!useLocalScale)
				{
					resultX += poseDirection.X * neutralOffset * locationScale;
					resultY += poseDirection.Y * neutralOffset * locationScale;
					resultZ += poseDirection.Z * neutralOffset * locationScale;
				}
				else
				{
					// With the local scale on, the shift along the direction is 1 / location
					// alone, without the offset factor. Only the shift along the up vector grows
					// with the text height.
					resultX += poseDirection.X * locationScale;
					resultY += poseDirection.Y * locationScale;
					resultZ += poseDirection.Z * locationScale;
				}
				resultX += poseUp.X * neutralOffset * locationScale;
				resultY += poseUp.Y * neutralOffset * locationScale;
				resultZ += poseUp.Z * neutralOffset * locationScale;
				break;

				case LabelSide.Left:
				if (!useLocalScale)
				{
					resultX += poseDirection.X * sideOffset * locationScale;
					resultY += poseDirection.Y * sideOffset * locationScale;
					resultZ += poseDirection.Z * sideOffset * locationScale;
				}
				else
				{
					resultX += poseDirection.X * locationScale;
					resultY += poseDirection.Y * locationScale;
					resultZ += poseDirection.Z * locationScale;
				}
				// A Left label moves down along poseUp and a Right label moves up. Neutral moves
				// up by the larger neutral offset. Every side shifts the same way along
				// poseDirection.
				resultX -= poseUp.X * sideOffset * locationScale;
				resultY -= poseUp.Y * sideOffset * locationScale;
				resultZ -= poseUp.Z * sideOffset * locationScale;
				break;

				case LabelSide.Right:
				if (!useLocalScale)
				{
					resultX += poseDirection.X * sideOffset * locationScale;
					resultY += poseDirection.Y * sideOffset * locationScale;
					resultZ += poseDirection.Z * sideOffset * locationScale;
				}
				else
				{
					resultX += poseDirection.X * locationScale;
					resultY += poseDirection.Y * locationScale;
					resultZ += poseDirection.Z * locationScale;
				}
				resultX += poseUp.X * sideOffset * locationScale;
				resultY += poseUp.Y * sideOffset * locationScale;
				resultZ += poseUp.Z * sideOffset * locationScale;
				break;
			}

			return new double[] { resultX, resultY, resultZ };
		}

		/// <summary>
		/// Draws a SolidWorks symbol, such as a GD&amp;T modifier, from its library definition.
		/// </summary>
		/// <param name="symbol">The symbol name</param>
		/// <param name="origin">The symbol position; it is reset to zero while drawing</param>
		/// <param name="font">The font of the symbol text</param>
		/// <param name="height">The text height</param>
		/// <param name="location">The view location scale</param>
		/// <param name="dpiOffset">The value by which to offset the model to match the text size</param>
		/// <param name="useLocalScale">Flag to indicate whether the local scale is in use</param>
		private void DrawGTolSyms(
			string symbol,
			double[] origin,
			string font,
			double height,
			double location,
			double dpiOffset,
			bool useLocalScale)
		{
			// Keep the symbol position and draw the symbol around the origin
			double[] modelPos = new double[3];
			// The vertex count before drawing marks where this symbol's vertices begin. Only
			// vertices from offsetSize to endSize are translated at the end, so geometry already
			// in the primitives is left where it is.
			int offsetSize = AnnotationPrimitives.VertexCount;
			modelPos[0] = origin[0];
			modelPos[1] = origin[1];
			modelPos[2] = origin[2];
			// The caller's origin array is zeroed in place, so the symbol is built around the
			// world origin and then moved to modelPos by one shared offset. Callers must not rely
			// on the array they passed in keeping its value. In ExtractAnnotationPrimitives that
			// array is the text position returned for this entry.
			origin[0] = 0;
			origin[1] = 0;
			origin[2] = 0;

			IEnvironment swEnvironment = (IEnvironment)SWTranslator.SolidWorksApp.GetEnvironment();
			short[] symbolEdgeCounts = (short[])swEnvironment.GetSymEdgeCounts(symbol);
			// GetSymEdgeCounts is read as five counts: lines, arcs, circles, text and triangles,
			// in that order. Any other length skips all drawing, but the final vertex rebuild
			// still runs over an empty range.
			if (symbolEdgeCounts.Length == 5)
			{
				// Obtain the lines
				int symLineCount = symbolEdgeCounts[0];
				if (symLineCount > 0)
				{
					double[] lines = (double[])swEnvironment.GetSymLines(symbol);

					for (int lineIndex = 0; lineIndex < symLineCount; lineIndex++)
					{
						EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

						for (int vertexIndex = 0; vertexIndex < 2; vertexIndex++)
						{

							double[] pos = new double[3];
							// Each symbol line takes six doubles, the start point and then the end
							// point. Line 2 reads indices 12 to 17.
							pos[0] = lines[lineIndex * 6 + 3 * vertexIndex];
							pos[1] = lines[lineIndex * 6 + 1  + 3 * vertexIndex];
							pos[2] = lines[lineIndex * 6 + 2 + 3 * vertexIndex];
							double[] result = MakeDisplacedWorldTransformation(
								pos,
								origin,
								height,
								location,
								dpiOffset,
								useLocalScale);
							AddAnnotationPrimitiveVertex(result[0], result[1], result[2]);
						}
					}
				}

				// Obtain the arcs

				int symArcCount = symbolEdgeCounts[1];

				if (symArcCount > 0)
				{
					double[] arcs = (double[])swEnvironment.GetSymArcs(symbol);

					for (int arcIndex = 0; arcIndex < symArcCount; arcIndex++)
					{
						double[] center = new double[3];
						double[] startPoint = new double[3];
						double[] endPoint = new double[3];

						// Each symbol arc takes nine doubles: the center, then the start point,
						// then the end point.
						center[0] = arcs[9 * arcIndex + 0];
						center[1] = arcs[9 * arcIndex + 1];
						center[2] = arcs[9 * arcIndex + 2];

						startPoint[0] = arcs[9 * arcIndex + 3];
						startPoint[1] = arcs[9 * arcIndex + 4];
						startPoint[2] = arcs[9 * arcIndex + 5];

						endPoint[0] = arcs[9 * arcIndex + 6];
						endPoint[1] = arcs[9 * arcIndex + 7];
						endPoint[2] = arcs[9 * arcIndex + 8];

						ProcessCircularArc(
							center,
							startPoint,
							endPoint,
							origin,
							height,
							location,
							dpiOffset,
							useLocalScale);
					}
				}

				// Obtain the circles

				int symCircleCount = symbolEdgeCounts[2];

				if (symCircleCount > 0)
				{
					double[] circles = (double[])swEnvironment.GetSymCircles(symbol);

					for (int circleIndex = 0; circleIndex < symCircleCount; circleIndex++)
					{
						// Each symbol circle takes four doubles: the radius comes first, then the
						// center.
						double curveRadius = circles[4 * circleIndex + 0];
						double[] curveOrigin = new double[3];
						curveOrigin[0] = circles[4 * circleIndex + 1];
						curveOrigin[1] = circles[4 * circleIndex + 2];
						curveOrigin[2] = circles[4 * circleIndex + 3];

						ProcessCircle(
							curveOrigin,
							curveRadius,
							origin,
							height,
							location,
							dpiOffset,
							useLocalScale);
					}
				}


				// Obtain the solid triangles
				int symTriangleCount = symbolEdgeCounts[4];

				if (symTriangleCount > 0)
				{
					for (int triangleIndex = 0; triangleIndex < symTriangleCount; triangleIndex++)
					{
						// The triangle data is fetched again on every pass of the outer loop, and
						// each pass walks every 11-double record in it. That record size and the
						// count from symbolEdgeCounts[4] are used separately here.
						double[] triangles = (double[])swEnvironment.GetSymTriangles(symbol);
						double[] pos = new double[3];

						for (int i = 0; i < (triangles.Length / 11); i++)
						{
							// The closed outline of the triangle
							EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

							// Create the triangle sides
							for (int side = 0; side < 3; side++)
							{
								// Only the first nine doubles of an 11-double record are read, as
								// three points. The remaining two are never used here.
								pos[0] = triangles[i * 11 + side * 3];
								pos[1] = triangles[i * 11 + side * 3 + 1];
								pos[2] = triangles[i * 11 + side * 3 + 2];
								double[] result = MakeDisplacedWorldTransformation(
									pos,
									origin,
									height,
									location,
									dpiOffset,
									useLocalScale);
								AddAnnotationPrimitiveVertex(result[0], result[1], result[2]);
							}
							// The first vertex is repeated so the outline returns to its start.
							// Under DrawMode.Lines that gives four vertices, which pair as two
							// segments.
							pos[0] = triangles[i * 11];
							pos[1] = triangles[i * 11 + 1];
							pos[2] = triangles[i * 11 + 2];
							double[] result2 = MakeDisplacedWorldTransformation(
								pos,
								origin,
								height,
								location,
								dpiOffset,
								useLocalScale);
							AddAnnotationPrimitiveVertex(result2[0], result2[1], result2[2]);

							// The filled triangle
							EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);

							// Create the triangle sides
							for (int side = 0; side < 3; side++)
							{
								pos[0] = triangles[i * 11 + side * 3];
								pos[1] = triangles[i * 11 + side * 3 + 1];
								pos[2] = triangles[i * 11 + side * 3 + 2];
								double[] result = MakeDisplacedWorldTransformation(
									pos,
									origin,
									height,
									location,
									dpiOffset,
									useLocalScale);
								AddAnnotationPrimitiveVertex(result[0], result[1], result[2]);
							}
						}
					} // End -> Obtain the solid triangles

				}

				// Obtain the symbol text
				int symTextCount = symbolEdgeCounts[3];

				if (symTextCount > 0)
				{
					string[] texts = (string[])swEnvironment.GetSymText(symbol);
					double[] textPoints = (double[])swEnvironment.GetSymTextPoints(symbol);
					double[] textPos = new double[3];

					for (int textIndex = 0; textIndex < symTextCount; textIndex++)
					{
						string text = texts[textIndex];
						textPos[0] = textPoints[textIndex * 3];
						textPos[1] = textPoints[textIndex * 3 + 1];
						textPos[2] = textPoints[textIndex * 3 + 2];

						double[] textResult = MakeDisplacedWorldTransformation(
							textPos,
							origin,
							height,
							location,
							dpiOffset,
							useLocalScale);
						Vector3d startPoint = new Vector3d(textResult[0], textResult[1], textResult[2]);

						// Symbol text uses the same font scale as ordinary annotation text below.
						// That is dpiOffset without the local scale, and PixelsPerMeter / location
						// * dpi with it. It is then multiplied by 1.33 to match FONTFACTOR.
						double fontSize = !useLocalScale ? dpiOffset : PixelsPerMeter * (1d / location) * dpi;

						TextGenerator.BuildText(text, font, startPoint, poseDirection, poseUp, height * fontSize * 1.33, AnnotationPrimitives,
							StringAlignment.Center, Color4f.Black, 0.01f, TextGenerator.TextGeneratorMode.Fill, StringAlignment.Center, default(RectangleF), false);
					}
				}
			} // End -> Obtain the symbols

			int endSize = AnnotationPrimitives.VertexCount;

			// Offset of the symbol from its original position
			double[] offset = MakeDisplacedWorldTransformation(origin,
				modelPos,
				height,
				location,
				dpiOffset,
				useLocalScale);

			// Create the return vertex list
			List<Coords3f> newVertex = new List<Coords3f>();

			// The full vertex list is copied first so that ReplaceVertices receives every existing
			// vertex and not just this symbol's. Indices must line up because newVertex[i] is
			// overwritten by position.
			for (int i = 0; i < AnnotationPrimitives.VertexCount; i++)
			{
				Coords3f point = AnnotationPrimitives.GetVertex(i).ToCoords3f();
				newVertex.Add(point);
			}

			for (int i = offsetSize; i < endSize; i++)
			{
				Coords3f point = AnnotationPrimitives.GetVertex(i).ToCoords3f();
				// Coordinates are narrowed to float here, matching how
				// AddAnnotationPrimitiveVertex stores them.
				point.x += (float)offset[0];
				point.y += (float)offset[1];
				point.z += (float)offset[2];
				newVertex[i] = point;
			}

			AnnotationPrimitives.ReplaceVertices(newVertex);
		}

		/// <summary>
		/// Utilized to return a string used to modify a GD&amp;T
		/// </summary>
		/// <returns>The placeholder text used to locate the annotation pose</returns>
		private string EmptyModificationSymbol()
		{
			// The four placeholder tokens are set as annotation text so that SolidWorks lays them
			// out. Their positions on screen are then read back by CalculatePose(IDisplayData) to
			// find the text axes. The token strings there must match these exactly.
			return "<__1_1__><MOD-DEG><__1_2__>\n<__2_1__><MOD-DEG><__2_2__>";
		}

		/// <summary>
		/// Gets the distance between two points.
		/// </summary>
		/// <param name="first">The first point</param>
		/// <param name="second">The second point</param>
		/// <returns>The distance between the points</returns>
		private double GetDistance(double[] first, double[] second)
		{
			// The three differences are squared and summed, so the order of the axes does not
			// affect the result.
			double dz = second[0] - first[0];
			double dx = second[1] - first[1];
			double dy = second[2] - first[2];
			return Math.Sqrt(dz * dz + dx * dx + dy * dy);
		}

		/// <summary>
		/// Calculates the pose of the given display data.
		/// </summary>
		/// <param name="data">The display data whose pose will be calculated.</param>
		/// <param name="pose1Normal">The first pose vector, updated in place.</param>
		/// <param name="pose1Vector">The second pose vector, updated in place.</param>
		private void CalculatePose(IDisplayData data, ref Vector3d pose1Normal, ref Vector3d pose1Vector)
		{
			// Save the original pose values
			Vector3d originalNormalPose = new Vector3d(pose1Normal);
			Vector3d originalDirectionPose = new Vector3d(pose1Vector);

			// Locate the "<__1_1__> line
			int textCount = data.GetTextCount();

			double[] pos1 = null;
			for (int i = 0; i < textCount; i++)
			{
				// CompareTo here runs under the current culture. A match needs the exact
				// placeholder token laid out by EmptyModificationSymbol.
				if (data.GetTextAtIndex(i).CompareTo("<__1_1__>") == 0)
				{
					pos1 = (double[])data.GetTextPositionAtIndex(i);
					break;
				}
			}

			double[] pos2 = null;
			for (int i = 0; i < textCount; i++)
			{
				if (data.GetTextAtIndex(i).CompareTo("<__1_2__>") == 0)
				{
					pos2 = (double[])data.GetTextPositionAtIndex(i);
					break;
				}
			}

			double[] pos3 = null;
			for (int i = 0; i < textCount; i++)
			{
				if (data.GetTextAtIndex(i).CompareTo("<__2_1__>") == 0)
				{
					pos3 = (double[])data.GetTextPositionAtIndex(i);
					break;
				}
			}

			double[] pos4 = null;
			for (int i = 0; i < textCount; i++)
			{
				if (data.GetTextAtIndex(i).CompareTo("<__2_2__>") == 0)
				{
					pos4 = (double[])data.GetTextPositionAtIndex(i);
					break;
				}
			}

			// All four placeholders must be found before their positions define the frame. The
			// first vector runs from the start of row 2 to its end, and the second from the start
			// of row 2 to the start of row 1.
			if (pos1 != null && pos2 != null && pos3 != null && pos4 != null)
			{
				// The first vector is the diff for pos 4 to pos 3
				pose1Normal.Set(pos4[0] - pos3[0], pos4[1] - pos3[1], pos4[2] - pos3[2]);
				pose1Normal.NormalizeInPlace();

				// The second vector is the diff for pos 1 to pos 3
				pose1Vector.Set(pos1[0] - pos3[0], pos1[1] - pos3[1], pos1[2] - pos3[2]);
				pose1Vector.NormalizeInPlace();
			}
			else if (data.GetLineCount() > 1)
			{
				double[] line0 = (double[])data.GetLineAtIndex3(0);
				double[] line1 = (double[])data.GetLineAtIndex3(1);

				pos1 = new double[3];
				pos1[0] = line1[4];
				pos1[1] = line1[5];
				pos1[2] = line1[6];

				pos2 = new double[3];
				pos2[0] = line1[7];
				pos2[1] = line1[8];
				pos2[2] = line1[9];

				// Determine if our lines are overlapping
				double lineDif = GetDistance(pos1, pos2);

				// A line shorter than 0.00001 is treated as collapsed, so line 0 supplies the
				// direction instead.
				if (lineDif < 0.00001)
				{
					// The rotation axis is the normal of the current pose plane. The rotations
					// below therefore stay in that plane and keep both vectors perpendicular to
					// it.
					Vector3d vecNuN_w = pose1Normal.Cross(pose1Vector);
					vecNuN_w.NormalizeInPlace();
					pos1[0] = line0[4];
					pos1[1] = line0[5];
					pos1[2] = line0[6];

					pos2[0] = line0[7];
					pos2[1] = line0[8];
					pos2[2] = line0[9];

					// This vector gives us the direction the text is going
					// from first point to second, pos1 to pos2
					Vector3d vec1 = new Vector3d(pos2[0] - pos1[0], pos2[1] - pos1[1], pos2[2] - pos1[2]);
					vec1.Normalize();

					// Check if this is the correct rotation
					double angle1 = Angle(pose1Normal, vec1);

					// Get the same values from the other line side
					pos2[0] = line0[4];
					pos2[1] = line0[5];
					pos2[2] = line0[6];

					pos1[0] = line0[7];
					pos1[1] = line0[8];
					pos1[2] = line0[9];

					Vector3d vec2 = new Vector3d(pos2[0] - pos1[0], pos2[1] - pos1[1], pos2[2] - pos1[2]);
					vec2.Normalize();
					double angle2 = Angle(pose1Normal, vec2);

					// Both orientations of line 0 are compared against the current normal. The one
					// that ends in pos1 to pos2 is kept, and the angle to vec3 is measured from
					// it.
					if (angle1 < angle2)
					{
						// This means the direction vector is facing the wrong way, reverse pos1 and pos2
						pos1[0] = line0[4];
						pos1[1] = line0[5];
						pos1[2] = line0[6];

						pos2[0] = line0[7];
						pos2[1] = line0[8];
						pos2[2] = line0[9];
					}
					else
					{
						// Already reversed, leave it as is
						pos2[0] = line0[4];
						pos2[1] = line0[5];
						pos2[2] = line0[6];

						pos1[0] = line0[7];
						pos1[1] = line0[8];
						pos1[2] = line0[9];
					}

					// The direction from pos 1 to pos 2
					Vector3d vec3 = new Vector3d(pos2[0] - pos1[0], pos2[1] - pos1[1], pos2[2] - pos1[2]);
					vec3.Normalize();
					double angle = Angle(pose1Normal, vec3);

					// This is what we plan to rotate
					Vector3d tempVect = new Vector3d(
						pose1Normal.X,
						pose1Normal.Y,
						pose1Normal.Z);

					// Rotate the original normal vector by the calculated angle
					// about the axis vector vecNuN_w
					tempVect.RotateAboutAxisInPlace(angle, vecNuN_w);

					// is the angle between the new temporary vector and the next vector near zero, then we have our direction
					if (Math.Abs(Angle(tempVect, vec3)) > 0.01)
					{
						angle = -angle;
					}

					pose1Normal.RotateAboutAxisInPlace(angle, vecNuN_w);
					pose1Vector.RotateAboutAxisInPlace(angle, vecNuN_w);
				}
			}
			else if (textCount > 1)
			{
				// Get the cross product of normal and direction vectors
				Vector3d normalDirectionCross = pose1Normal.Cross(pose1Vector);
				normalDirectionCross.NormalizeInPlace();

				// The text direction is taken from the first text position to the last. If both
				// positions are the same, vecTan has zero length, Angle returns 0, and no rotation
				// happens.
				pos1 = (double[])data.GetTextPositionAtIndex(0);
				pos2 = (double[])data.GetTextPositionAtIndex(textCount - 1);
				Vector3d vecTan = new Vector3d(pos2[0] - pos1[0], pos2[1] - pos1[1], pos2[2] - pos1[2]);
				vecTan.Normalize();

				// angle between y normal and tangent vector is the angle by which we have to rotate
				double rotAngle = Angle(pose1Normal, vecTan);
				Vector3d tempVect = new Vector3d(pose1Normal.X, pose1Normal.Y, pose1Normal.Z);
				tempVect.RotateAboutAxisInPlace(rotAngle, normalDirectionCross); // rotate y normal by rotangle about z normal axis

				// is the angle between the new temporary vector and the tan vector near zero, then we have our direction
				if (Math.Abs(Angle(tempVect, vecTan)) > 0.01)
				{
					rotAngle = -rotAngle;
				}

				pose1Normal.RotateAboutAxisInPlace(rotAngle, normalDirectionCross);
				pose1Vector.RotateAboutAxisInPlace(rotAngle, normalDirectionCross);
			}

			// Invert the first vector if it should be.
			if (Math.Abs(Angle(originalNormalPose, pose1Normal)) > 3)
			{
				pose1Normal.X = -pose1Normal.X;
				pose1Normal.Y = -pose1Normal.Y;
				pose1Normal.Z = -pose1Normal.Z;
			}

			// Invert the second vector if it should be
			if (Math.Abs(Angle(originalDirectionPose, pose1Vector)) > 3)
			{
				pose1Vector.X = -pose1Vector.X;
				pose1Vector.Y = -pose1Vector.Y;
				pose1Vector.Z = -pose1Vector.Z;
			}

			// Check if the values are orthogonal, they're always supposed to be
			if (pose1Normal.Dot(pose1Vector) != 0)
			{
				Vector3d vec = pose1Normal.Cross(pose1Vector);
				vec.NormalizeInPlace();
				pose1Vector = vec.Cross(pose1Normal);
				pose1Vector.NormalizeInPlace();
			}
		}

		/// <summary>
		/// Strips string of XML tags
		/// </summary>
		/// <param name="xmlString">The XML string</param>
		/// <returns>The string without the XML tags</returns>
		private string StripXMLTags(string xmlString)
		{
			string pattern = @"<.+?>";
			string replacement = @"";
			return Regex.Replace(xmlString, pattern, replacement);
		}

		/// <summary>
		/// Calculates the pose of an annotation by temporarily replacing its text with
		/// placeholder text and reading back the positions of the placeholders.
		/// </summary>
		/// <param name="annotation">The annotation to get the pose of</param>
		/// <param name="normal">The first pose vector, updated in place</param>
		/// <param name="direction">The second pose vector, updated in place</param>
		private void CalculatePose(IAnnotation annotation, ref Vector3d normal, ref Vector3d direction)
		{
			// Each branch writes placeholder text into the live annotation, reads the display
			// data, and puts the old text back. If CalculatePose throws, the document is left with
			// the placeholders.
			object annotationObject = annotation.GetSpecificAnnotation();
			int annotationType = annotation.GetType();
			switch (annotationType)
			{
				// Datum Tag
				case (int)swAnnotationType_e.swDatumTag:
				{
					IDatumTag dtmTag = annotationObject as IDatumTag;

					string oldText = dtmTag.GetTextAtIndex(4);
					dtmTag.SetText(4, EmptyModificationSymbol());

					DisplayData displayData = (DisplayData)annotation.GetDisplayData();

					CalculatePose(displayData, ref normal, ref direction);
					dtmTag.SetText(4, oldText);
				}
				break;

				// Display Dimension
				case (int)swAnnotationType_e.swDisplayDimension:
				{
					IDisplayDimension displayDimension = annotationObject as IDisplayDimension;

					string oldString = displayDimension.GetText(4);
					displayDimension.SetText(4, EmptyModificationSymbol());

					DisplayData displayData = (DisplayData)annotation.GetDisplayData();

					CalculatePose(displayData, ref normal, ref direction);
					displayDimension.SetText(4, oldString);
				}
				break;

				// GTol
				case (int)swAnnotationType_e.swGTol:
				{
					const short frameNumber = 1;
					IGtol GTol = annotationObject as IGtol;
					Array fcValues = (Array)GTol.GetFrameValues(frameNumber);

					// The frame values are stripped of markup tags for the placeholder layout.
					// Restoring them with SetFrameValues writes back the original text with its
					// tags. Only frame 1, value 1 is replaced by the placeholders.
					string ft1 = (StripXMLTags(fcValues.GetValue(0).ToString()));
					string ft2 = (StripXMLTags(fcValues.GetValue(1).ToString()));
					string ft3 = (StripXMLTags(fcValues.GetValue(2).ToString()));
					string ft4 = (StripXMLTags(fcValues.GetValue(3).ToString()));
					string ft5 = (StripXMLTags(fcValues.GetValue(4).ToString()));
					GTol.SetFrameValues(frameNumber, EmptyModificationSymbol(), ft2, ft3, ft4, ft5);

					DisplayData displayData = (DisplayData)annotation.GetDisplayData();

					CalculatePose(displayData, ref normal, ref direction);
					GTol.SetFrameValues(frameNumber, fcValues.GetValue(0).ToString(), fcValues.GetValue(1).ToString(),
						fcValues.GetValue(2).ToString(), fcValues.GetValue(3).ToString(), fcValues.GetValue(4).ToString());
				}
				break;

				// Note
				case (int)swAnnotationType_e.swNote:
				{
					INote noteAnnotation = (annotationObject as INote);
					noteAnnotation.SetText(EmptyModificationSymbol());
					DisplayData displayData = (DisplayData)annotation.GetDisplayData();
					CalculatePose(displayData, ref normal, ref direction);
					// The note's text is not saved here. It is restored by undoing one step, so
					// this relies on SetText being the most recent undoable action in the
					// document.
					SwModel.EditUndo2(1);
					break;
				}

				// Weld Symbol
				case (int)swAnnotationType_e.swWeldSymbol:
				{
					IWeldSymbol weldAnnotation = annotationObject as IWeldSymbol;

					// Keep the old text around
					string oldSide1XText = weldAnnotation.GetText(1);
					string oldSide1YText = weldAnnotation.GetText(2);
					string oldSide1PostText = weldAnnotation.GetText(3);
					string oldSide1Text = weldAnnotation.GetText(4);

					string oldSide2TopText = weldAnnotation.GetText(5);
					string oldSide2BotText = weldAnnotation.GetText(6);
					string oldSide2AllAroundText = weldAnnotation.GetText(7);
					string oldSide2FieldWeldText = weldAnnotation.GetText(8);

					// The contours are saved with the texts because SetText below forces contour 1
					// on both sides. Restoring needs the original values.
					int oldSide1Contour = weldAnnotation.GetContour(true);
					int oldSide2Contour = weldAnnotation.GetContour(false);

					// Set the value to something generic
					weldAnnotation.SetText(true,
						"<__1_1__>",
						"<MOD-DEG>",
						"<__1_2__>",
						"",
						1);

					weldAnnotation.SetText(false,
						"<__2_1__>",
						"<MOD-DEG>",
						"<__2_2__>", "", 1);

					// Get the values
					DisplayData displayData = (DisplayData)annotation.GetDisplayData();

					CalculatePose(displayData, ref normal, ref direction);

					// Reset the values back
					weldAnnotation.SetText(true,
						oldSide1XText,
						oldSide1YText,
						oldSide1PostText,
						oldSide1Text,
						oldSide1Contour);

					weldAnnotation.SetText(false,
						oldSide2TopText,
						oldSide2BotText,
						oldSide2AllAroundText,
						oldSide2FieldWeldText,
						oldSide2Contour);
					break;
				}

				// Datum Target Symbol
				case (int)swAnnotationType_e.swDatumTargetSym:
				{
					IDatumTargetSym datumTarget = annotationObject as IDatumTargetSym;

					// Keep the old datum label around
					string oldDatumLabel = datumTarget.GetDatumReferenceLabel(0);
					datumTarget.SetDatumReferenceLabel(0, EmptyModificationSymbol());

					// Calculate the pose of the annotation
					DisplayData displayData = (DisplayData)annotation.GetDisplayData();
					CalculatePose(displayData, ref normal, ref direction);

					// Set the label back
					datumTarget.SetDatumReferenceLabel(0, oldDatumLabel);
				}
				break;

				// Surface Finish Symbol
				case (int)swAnnotationType_e.swSFSymbol:
				{
					ISFSymbol symbol = annotationObject as ISFSymbol;

					// The text positions to try, in order
					int[] indices = new int[10];
					indices[0] = 1;
					indices[1] = 5;
					indices[2] = 6;
					indices[3] = 4;
					indices[4] = 2;
					indices[5] = 7;
					indices[6] = 8;
					indices[7] = 9;
					indices[8] = 10;
					indices[9] = 3;

					// Attempt to find some text if possible
					bool hasText = false;
					int foundIndex = 0;

					for (int i = 0; i < indices.Length; i++)
					{
						if (symbol.GetText(indices[i]).Length > 0)
						{
							hasText = true;
							foundIndex = i;
							break;
						}
					}

					if (hasText)
					{
						string oldText = symbol.GetText(indices[foundIndex]);
						symbol.SetText(indices[foundIndex], EmptyModificationSymbol());
						DisplayData displayData = (DisplayData)annotation.GetDisplayData();
						CalculatePose(displayData, ref normal, ref direction);
						symbol.SetText(indices[foundIndex], oldText);
					}
				}
				break;
			}
		}

		/// <summary>
		/// Get the location of an annotation
		/// </summary>
		/// <param name="annotation">An annotation</param>
		/// <returns> Location of that annotation </returns>
		private double GetAnnotationLocation(IAnnotation annotation)
		{
			// Get the base offset location
			double[] position = (double[])annotation.GetPosition();
			// The three position components are summed into one number. It is only compared
			// against itself after a small move, to detect whether an annotation changed place. It
			// is not a distance.
			double location = position[0] + position[1] + position[2];

			if (annotation.GetType() == (int)swAnnotationType_e.swDatumTag)
			{
				// Add the text location
				DisplayData displayData = (DisplayData)annotation.GetDisplayData();
				// For datum tags the first text position is added too, so moving the text is also
				// seen as a change.
				if (displayData.GetTextCount() > 0)
				{
					double[] txtPosition = (double[])displayData.GetTextPositionAtIndex(0);
					location += txtPosition[0] + txtPosition[1] + txtPosition[2];
				}
			}

			return location;
		}

		#endregion


		#region Public Members

		/// <summary>
		/// Gets a list of "good" annotation views. The base views as "good" annotation views.
		/// </summary>
		/// <param name="sldWksModelDoc">A SolidWorks model document.</param>
		/// <param name="badAnnotationGroups">A list of bad annotation groups.</param>
		/// <returns>A list of "good" annotation views.</returns>
		public FixedAnnotationViews GetFixedAnnotationViews(
			IModelDoc2 sldWksModelDoc,
			List<List<IAnnotation>> badAnnotationGroups)
		{
			FixedAnnotationViews result = new FixedAnnotationViews();

			IModelDocExtension modelDocExtension = sldWksModelDoc.Extension;
			object[] annotationViewObjs = (object[])modelDocExtension.AnnotationViews;

			if (annotationViewObjs == null)
			{
				return result;
			}

			// These preference values are passed unchanged to GetAllAnnotations to choose which
			// annotations are collected.
			bool swShowGforArrow = modelDocExtension.GetUserPreferenceToggle(32, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
			bool swShowWeldPreview = modelDocExtension.GetUserPreferenceToggle(360, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
			bool swDisplayGAssemblyAnnotations = modelDocExtension.GetUserPreferenceToggle(33, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);

			foreach (IAnnotationView annotationViewElt in annotationViewObjs)
			{
				List<IAnnotation> viewAnnotations = result.AddView(annotationViewElt);

				// Each view is activated before its annotations are gathered, so the visibility
				// test runs with that view oriented.
				annotationViewElt.ActivateAndReorient();

				object[] annotationObjs =
					AnnotationDataImporter.GetAllAnnotations(annotationViewElt, swShowGforArrow, swShowWeldPreview, swDisplayGAssemblyAnnotations);

				if (annotationObjs != null)
				{
					foreach (IAnnotation annotationElt in annotationObjs)
					{
						if (AnnotationDataImporter.IsAnnotationVisible(annotationElt))
						{
							viewAnnotations.Add(annotationElt);
						}
					}
				}
			}

			// If there are no bad annotation views, don't bother doing expensive computations
			if (badAnnotationGroups.Count == 0)
			{
				return result;
			}

			// If there are bad annotation views, check if the base views
			// contain all dimensions.
			foreach (List<IAnnotation> badAnnotationValues in badAnnotationGroups)
			{
				foreach (IAnnotation badAnnotationValueElt in badAnnotationValues)
				{
					// Datum tags are never used as the probe annotation, but they are still
					// checked as members of the group.
					if (badAnnotationValueElt.GetType() != (int)swAnnotationType_e.swDatumTag)
					{
						IAnnotationView annotationView = badAnnotationValueElt.AnnotationView;
						if (!annotationView.ActivateAndReorient())
						{
							annotationView.Orient();
						}

						// The view is rotated and re-oriented twice so the locations recorded
						// below reflect the current layout.
						SwRotateModelView(sldWksModelDoc, annotationView);

						// A fresh baseline is recorded for each probe. Add would throw if the same
						// annotation appeared twice in one group.
						Dictionary<IAnnotation, double> base_views = new Dictionary<IAnnotation, double>();
						foreach (IAnnotation baseAnnotation in badAnnotationValues)
						{
							double location = GetAnnotationLocation(baseAnnotation);
							base_views.Add(baseAnnotation, location);
						}

						// Annotation position
						double[] oldPos = (double[])badAnnotationValueElt.GetPosition();
						// Each coordinate is moved by 0.0001 to trigger a relayout. Any annotation
						// in another view whose location sum then shifts by more than 1e-7 is
						// treated as attached to the probe and moved into the probe's view.
						badAnnotationValueElt.SetPosition(oldPos[0] - 0.0001, oldPos[1] - 0.0001, oldPos[2] - 0.0001);

						SwRotateModelView(sldWksModelDoc, annotationView);

						foreach (IAnnotation badAnnotationValue in badAnnotationValues)
						{
							// If we're not on the annotation itself we should check
							// what has changed so we can move the other one
							if (badAnnotationValueElt != badAnnotationValue &&
								badAnnotationValueElt.AnnotationView != badAnnotationValue.AnnotationView)
							{
								double newLocation = GetAnnotationLocation(badAnnotationValue);

								if (newLocation > base_views[badAnnotationValue] + 0.0000001 ||
									newLocation < base_views[badAnnotationValue] - 0.0000001)
								{
									result.RemoveAnnotationFromView(badAnnotationValue.AnnotationView, badAnnotationValue);
									result.AddAnnotationToView(badAnnotationValueElt.AnnotationView, badAnnotationValue);
								}
							}
						}

						// Reset the position back
						badAnnotationValueElt.SetPosition(oldPos[0], oldPos[1], oldPos[2]);

						SwRotateModelView(sldWksModelDoc, annotationView);

						bool is_all_included = true;

						foreach (IAnnotation prop in badAnnotationValues)
						{
							if (!result.ContainsAnnotation(badAnnotationValueElt.AnnotationView, prop))
							{
								is_all_included = false;
								break;
							}
						}

						// Probing of a group stops as soon as one probe's view holds every member
						// of the group.
						if (is_all_included)
						{
							break;
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Extracts the 3d view annotations of a SolidWorks model.
		/// </summary>
		/// <param name="sldWksModelDoc">A SolidWorks model doc.</param>
		/// <param name="visibleAnnotations">The model's visible annotations.</param>
		public void Extract3DViewAnnotations(
			IModelDoc2 sldWksModelDoc,
			List<IAnnotation> visibleAnnotations)
		{
			SwModel = sldWksModelDoc;
			// These preference ids are read as they stand. dpiOffset is their ratio, and it
			// divides by the second value, so a zero there gives infinity or NaN.
			bool useLocalScale = sldWksModelDoc.GetUserPreferenceToggle(55);
			double screenResolution = sldWksModelDoc.Extension.GetUserPreferenceDouble(62, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
			double resolutionBase = sldWksModelDoc.Extension.GetUserPreferenceDouble(63, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
			double dpiOffset = screenResolution / resolutionBase;

			if (visibleAnnotations.Count == 0)
			{
				return;
			}
			swActiveModelView = (ModelView)sldWksModelDoc.ActiveView;

			if (!useLocalScale)
			{
				// Without the local scale the view is magnified tenfold while the pose is read, so
				// the location returned by GetPose reflects the enlarged view. It is divided back
				// afterwards. This extraction path undoes it through Scale, while
				// ExtractViewAnnotations undoes it through Orient.
				swActiveModelView.Scale *= 10;
			}

			Matrix4x4 mat;
			double location = GetPose(swActiveModelView, ref poseDirection, ref poseUp, out mat);

			bool textRendererUsed = false;
			foreach (Annotation annotation in visibleAnnotations)
			{
				// The pose for each annotation starts from the value left by the previous
				// annotation, because CalculatePose updates the shared fields in place. The flip
				// checks in CalculatePose compare against that carried-over pose.
				ExtractAnnotationPrimitives(annotation, location, mat, false, dpiOffset, useLocalScale, ref textRendererUsed);
			}

			if (!useLocalScale)
			{
				swActiveModelView.Scale /= 10;
			}
		}


		/// <summary>
		/// Extracts annotation primitives.
		/// </summary>
		/// <param name="annotation">An annotation from the model document.</param>
		/// <param name="location">The view location scale.</param>
		/// <param name="xMat">The inverse view orientation.</param>
		/// <param name="in2D">A flag to indicate whether the view and model are in 2D</param>
		/// <param name="dpiOffset">The value by which to offset the model to match the text size.</param>
		/// <param name="usingLocalScale">Flag to indicate whether the local scale is in use.</param>
		/// <param name="textRendererUsed">Set when a table annotation is extracted.</param>
		private void ExtractAnnotationPrimitives(
			Annotation annotation,
			double location,
			Matrix4x4 xMat,
			bool in2D,
			double dpiOffset,
			bool usingLocalScale,
			ref bool textRendererUsed)
		{
			const double FONTFACTOR = 1.33;

			string name = annotation.GetName();

			// Initialize the primitive data needed to extract specific annotation information
			EstablishAnnotationPrimitives(annotation);
			CalculatePose(annotation, ref poseDirection, ref poseUp);

			int type = annotation.GetType();
			if (type == (int)swAnnotationType_e.swTableAnnotation)
			{
				textRendererUsed = true;
			}

			// In a 2D view, notes and tables always use the unit x axis as direction and the unit
			// y axis as up, overriding the computed pose.
			if ((type == (int)swAnnotationType_e.swTableAnnotation || type == (int)swAnnotationType_e.swNote) && in2D)
			{
				poseDirection.X = 1;
				poseDirection.Y = 0;
				poseDirection.Z = 0;

				poseUp.X = 0;
				poseUp.Y = 1;
				poseUp.Z = 0;
			}


			DisplayData displayData = (DisplayData)annotation.GetDisplayData();

			int textCount = displayData.GetTextCount();
			int pointCount = displayData.GetPointCount();
			int lineCount = displayData.GetLineCount();
			int polyLineCount = displayData.GetPolyLineCount();
			int triangleCount = displayData.GetTriangleCount();
			int polygonCount = displayData.GetPolygonCount();
			int arrowheadCount = displayData.GetArrowHeadCount();
			int parabolaCount = displayData.GetParabolaCount();
			int ellipseCount = displayData.GetEllipseCount();
			int arcCount = displayData.GetArcCount();

			// POINTS
			if (pointCount > 0)
			{
				for (int i = 0; i < pointCount; i++)
				{
					double[] pos = (double[])displayData.GetPointAtIndex(i);

					EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

					// A point becomes a zero-length segment. Lines mode needs two vertices per
					// segment.
					AddAnnotationPrimitiveVertex(pos[4], pos[5], pos[6]);

					AddAnnotationPrimitiveVertex(pos[4], pos[5], pos[6]);
				}
			}

			// LINES
			if (lineCount > 0)
			{
				for (int i = 0; i < lineCount; i++)
				{
					// Index 3 line records hold their endpoints at 4-6 and 7-9. Table lines are
					// mapped through the inverse view orientation, while other geometry is used as
					// is.
					double[] line = (double[])displayData.GetLineAtIndex3(i);

					EstablishAnnotationPrimitiveGroup(DrawMode.Lines);
					if (type == (int)swAnnotationType_e.swTableAnnotation)
					{
						Vector3d firstpoint = xMat.TransformPosition(new Vector3d(line[4], line[5], line[6]));
						AddAnnotationPrimitiveVertex(firstpoint.X, firstpoint.Y, firstpoint.Z);
						Vector3d secondpoint = xMat.TransformPosition(new Vector3d(line[7], line[8], line[9]));
						AddAnnotationPrimitiveVertex(secondpoint.X, secondpoint.Y, secondpoint.Z);
					}
					else
					{
						AddAnnotationPrimitiveVertex(line[4], line[5], line[6]);
						AddAnnotationPrimitiveVertex(line[7], line[8], line[9]);
					}
				}
			}

			// POLYLINES
			if (polyLineCount > 0)
			{
				for (int i = 0; i < polyLineCount; i++)
				{
					double[] polyLine = (double[])displayData.GetPolylineAtIndex2(i);
					// Index 6 holds the vertex count and the points follow from index 7. They
					// are drawn as a connected chain: 4 points give 3 segments.
					int vertexCount = (int)polyLine[6];
					EstablishAnnotationPrimitiveGroup(DrawMode.LineStrip);
					for (int j = 0; j < vertexCount; j++)
					{
						AddAnnotationPrimitiveVertex(polyLine[7 + j * 3], polyLine[7 + j * 3 + 1], polyLine[7 + j * 3 + 2]);
					}
				}
			}

			// TRIANGLES
			if (triangleCount > 0)
			{
				for (int i = 0; i < triangleCount; i++)
				{
					double[] triangle = (double[])displayData.GetTriangleAtIndex(i);

					// The tenth element of triangle[] array is a switch (0 = line, 1= Solid Tri)
					bool isSolid = triangle[9] == 1;

					if (isSolid)
					{
						// For a solid triangle the four vertices go into a fan, and a separate
						// Polygon group receives the three corners. For an outline triangle the
						// four vertices pair as two segments, and an empty Polygon group is still
						// created.
						EstablishAnnotationPrimitiveGroup(DrawMode.TriangleFan);
					}
					else
					{
						EstablishAnnotationPrimitiveGroup(DrawMode.Lines);
					}
					AddAnnotationPrimitiveVertex(triangle[0], triangle[1], triangle[2]);
					AddAnnotationPrimitiveVertex(triangle[3], triangle[4], triangle[5]);
					AddAnnotationPrimitiveVertex(triangle[6], triangle[7], triangle[8]);
					AddAnnotationPrimitiveVertex(triangle[0], triangle[1], triangle[2]);

					// The filled inner triangle of a solid triangle
					EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);
					if (isSolid)
					{
						AddAnnotationPrimitiveVertex(triangle[0], triangle[1], triangle[2]);
						AddAnnotationPrimitiveVertex(triangle[3], triangle[4], triangle[5]);
						AddAnnotationPrimitiveVertex(triangle[6], triangle[7], triangle[8]);
					}
				}
			}

			// POLYGONS
			// Closed polylines
			if (polygonCount > 0)
			{
				for (int i = 0; i < polygonCount; i++)
				{
					double[] polygon = (double[])displayData.GetPolygonAtIndex(i);
					// Index 4 holds the vertex count and the points start at 5. The first point is
					// appended again to close the shape, and the vertices are drawn as a connected chain.
					int vertexCount = (int)polygon[4];

					EstablishAnnotationPrimitiveGroup(DrawMode.LineStrip);
					for (int j = 0; j < vertexCount; ++j)
					{
						AddAnnotationPrimitiveVertex(polygon[5 + j * 3], polygon[5 + j * 3 + 1], polygon[5 + j * 3 + 2]);
					}
					AddAnnotationPrimitiveVertex(polygon[5], polygon[6], polygon[7]);
				}
			}

			// ARROWHEADS
			if (arrowheadCount > 0)
			{
				for (int i = 0; i < arrowheadCount; i++)
				{
					double[] data = (double[])displayData.GetArrowHeadAtIndex(i);

					// Positions
					double[] tipPos = new double[3];
					tipPos[0] = data[0];
					tipPos[1] = data[1];
					tipPos[2] = data[2];

					// Normal
					double[] normal = new double[3];
					normal[0] = data[3];
					normal[1] = data[4];
					normal[2] = data[5];

					double length = data[6];
					double width = data[7];
					// Arrow types not listed here, including 10, are skipped and draw nothing.
					int arrowType = (int)data[8];

					switch (arrowType)
					{
						default:
						break;

						// Triangle outline
						case 0:
						DrawTriangle(tipPos, normal, length, width, DrawMode.Lines);
						break;

						// Filled triangle
						case 1:
						DrawArrowFilled(tipPos, normal, length, width);
						break;

						// Slash
						case 2:
						DrawArrowSlash(tipPos, normal, length, width);
						break;

						// Filled dot
						case 3:
						DrawArrowDot(tipPos, normal, width);
						break;

						// Circle
						case 4:
						DrawCircle(tipPos, normal, width, DrawMode.Lines);
						break;

						// Open arrow
						case 5:
						DrawArrowOpen(tipPos, normal, length, width);
						break;

						// Wide open arrow
						case 6:
						DrawArrowWide(tipPos, normal, length, width);
						break;

						// Notched arrow
						case 7:
						DrawArrowNotched(tipPos, normal, length, width);
						break;

						// Upper half of a notched arrow
						case 8:
						DrawArrowUpperHalf(tipPos, normal, length, width);
						break;

						// Lower half of a notched arrow
						case 9:
						DrawArrowLowerHalf(tipPos, normal, length, width);
						break;

						// Datum triangle
						case 11:
						DrawArrowDatum(tipPos, normal, length, width);
						break;
					}
				}
			}

			// PARABOLAS
			if (parabolaCount > 0)
			{
				for (int i = 0; i < parabolaCount; i++)
				{
					double[] data = (double[])displayData.GetParabolaAtIndex(i);

					// Position 1
					double[] pos1 = new double[3];
					// Position 2
					double[] pos2 = new double[3];
					// Position 3
					double[] pos3 = new double[3];
					// Orientation
					double[] orien = new double[3];

					// Sets the data accordingly

					pos1[0] = data[4];
					pos1[1] = data[5];
					pos1[2] = data[6];
					pos2[0] = data[7];
					pos2[1] = data[8];
					pos2[2] = data[9];
					pos3[0] = data[10];
					pos3[1] = data[11];
					pos3[2] = data[12];
					orien[0] = data[13];
					orien[1] = data[14];
					orien[2] = data[15];

					DrawParabola(pos1, pos2, pos3, orien);
				}
			}

			// ELLIPSES
			if (ellipseCount > 0)
			{
				for (int i = 0; i < ellipseCount; i++)
				{
					double[] data = (double[])displayData.GetEllipseAtIndex2(i);

					double[] majorRadius = new double[3];
					double[] minorRadius = new double[3];
					double[] centerPos = new double[3];
					double[] normal = new double[3];

					majorRadius[0] = data[4];
					majorRadius[1] = data[5];
					majorRadius[2] = data[6];

					minorRadius[0] = data[7];
					minorRadius[1] = data[8];
					minorRadius[2] = data[9];

					centerPos[0] = data[10];
					centerPos[1] = data[11];
					centerPos[2] = data[12];

					normal[0] = data[13];
					normal[1] = data[14];
					normal[2] = data[15];

					DrawEllipse(majorRadius,
						minorRadius,
						centerPos,
						normal);
				}
			}

			// ARCs
			if (arcCount > 0)
			{
				for (int i = 0; i < arcCount; i++)
				{
					double[] data = (double[])displayData.GetArcAtIndex2(i);

					double[] centerPos = new double[3];
					double[] startPos = new double[3];
					double[] endPos = new double[3];
					double[] normal = new double[3];

					startPos[0] = data[4];
					startPos[1] = data[5];
					startPos[2] = data[6];

					endPos[0] = data[7];
					endPos[1] = data[8];
					endPos[2] = data[9];

					centerPos[0] = data[10];
					centerPos[1] = data[11];
					centerPos[2] = data[12];

					normal[0] = data[13];
					normal[1] = data[14];
					normal[2] = data[15];

					DrawArc(centerPos, startPos, endPos, normal);
				}
			}

			// TEXT
			if (textCount > 0)
			{
				// Test to see if we actually have a text that is
				// meant to be localized
				bool bLocalizeText = false;

				for (int i = 0; i < textCount; i++)
				{
					string txt = displayData.GetTextAtIndex(i);

					// Loop the text so we can read the characters
					for (int j = 0; j < txt.Length; j++)
					{
						// Hebrew
						if (txt[j] >= 1456 && txt[j] <= 1514)
						{
							bLocalizeText = true;
							break;
						}
					}

					if (bLocalizeText)
					{
						break;
					}
				}

				// Draw the text
				for (int i = 0; i < textCount; i++)
				{
					string txt = displayData.GetTextAtIndex(i);
					string fnt = displayData.GetTextFontAtIndex(i);
					double height = displayData.GetTextHeightAtIndex(i);
					double[] pos = (double[])displayData.GetTextPositionAtIndex(i);
					int invert = displayData.GetTextInvertAtIndex(i);

					// We need to handle background colored text
					if (invert == 1)
					{
						poseUp.X = -poseUp.X;
						poseUp.Y = -poseUp.Y;
						poseUp.Z = -poseUp.Z;
					}

					// Convert coordinate to world coordinates

					if (type == (int)swAnnotationType_e.swTableAnnotation)
					{
						// Table text positions are mapped by the inverse view orientation, the
						// same as table lines.
						double x2 = 0, y2 = 0, z2 = 0;
						xMat.TransformPosition(pos[0], pos[1], pos[2], ref x2, ref y2, ref z2);
						pos[0] = x2;
						pos[1] = y2;
						pos[2] = z2;
					}

					// Text wrapped in angle brackets is treated as a symbol name and drawn from
					// the symbol library. That call zeroes pos as a side effect.
					if (txt.Length > 0 && txt[0] == '<' && txt[txt.Length - 1] == '>')
					{
						if (type == (int)swAnnotationType_e.swWeldSymbol)
						{
							// On weld symbols the invert flag chooses the side of the label. The
							// side is reset to Neutral after each symbol so it does not leak into
							// the next one.
							labelSide = invert == 0 ? LabelSide.Left : LabelSide.Right;
						}

						// Draws the symbol named by the text
						DrawGTolSyms(txt, pos, fnt, height, location, dpiOffset, usingLocalScale);

						labelSide = LabelSide.Neutral;
					}
					else if (txt.Length > 0)
					{
						if (bLocalizeText)
						{
							// A single character is swapped for its mirror bracket instead of
							// gaining an RTL mark. For example "(" becomes ")".
							if (txt.Length == 1)
							{
								txt = CustomParenthesis(txt);
							}
							else
							{
								txt = LocalizeText(txt);
							}
						}

						// Creates a Vector3d to pass into the build text function
						Vector3d startPoint = new Vector3d(pos[0], pos[1], pos[2]);

						// Determines our font size
						double fontSize = 0;
						if (usingLocalScale)
						{
							// Table text uses a font scale of 1 because its positions are already
							// in the mapped frame. Other text is scaled by PixelsPerMeter /
							// location * dpi.
							fontSize = type == (int)swAnnotationType_e.swTableAnnotation ? 1 : (PixelsPerMeter * (1.0 / location) * dpi);
						}
						else
						{
							fontSize = dpiOffset;
						}

						try
						{
							TextGenerator.BuildText(txt, fnt, startPoint, poseDirection, poseUp, height * fontSize * FONTFACTOR, this.AnnotationPrimitives,
								StringAlignment.Near, Color4f.Black, 0.01f, TextGenerator.TextGeneratorMode.Fill, StringAlignment.Far, default(RectangleF), false);
						}
						catch (FontNotFoundException)
						{
							// When the font is missing, the same text is built again in Arial and
							// the missing font is logged with the annotation name. Any other
							// exception propagates.
							TextGenerator.BuildText(txt, "Arial", startPoint, poseDirection, poseUp, height * fontSize * FONTFACTOR, this.AnnotationPrimitives,
								StringAlignment.Near, Color4f.Black, 0.01f, TextGenerator.TextGeneratorMode.Fill, StringAlignment.Far, default(RectangleF), false );
							LoggingDocument.Instance.Log(LoggingLevel.error, "error", "Font \"" + fnt + "\" Not Found for " + name);
						}
					}

					if (invert == 1)
					{
						poseUp.X = -poseUp.X;
						poseUp.Y = -poseUp.Y;
						poseUp.Z = -poseUp.Z;
					}
				}
			} // End -> Text
		}

		/// <summary>
		/// Extracts model view annotations
		/// </summary>
		/// <param name="sldWksModelDoc">A SolidWorks Model Document</param>
		/// <param name="gdtView">A SolidWorks View</param>
		/// <param name="fixedAnnotationsList">The list of viable and visible annotations</param>
		/// <param name="gdtBBox">The GDT Bounding Box</param>
		/// <param name="gdtPrimitives">A group of primitives taken from SolidWorks</param>
		/// <param name="useFullBoundingBox">Whether to use the full bounding box extents for each annotation</param>
		public void ExtractViewAnnotations(
			IModelDoc2 sldWksModelDoc,
			AnnotationView gdtView,
			List<IAnnotation> fixedAnnotationsList,
			BBox gdtBBox,
			List<IPrimitives> gdtPrimitives,
			out bool useFullBoundingBox)
		{
			useFullBoundingBox = false;
			SwModel = sldWksModelDoc;
			bool useLocalScale = sldWksModelDoc.GetUserPreferenceToggle(55);
			double screenResolution = sldWksModelDoc.Extension.GetUserPreferenceDouble(62, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
			double resolutionBase = sldWksModelDoc.Extension.GetUserPreferenceDouble(63, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
			double dpiOffset = screenResolution / resolutionBase;

			if (fixedAnnotationsList.Count == 0)
			{
				return;
			}

			gdtView.ActivateAndReorient();
			// Orient is called after ActivateAndReorient so that the pose read below belongs to
			// gdtView.
			gdtView.Orient();

			swActiveModelView = (ModelView)sldWksModelDoc.ActiveView;

			if (!useLocalScale)
			{
				swActiveModelView.Scale *= 10;
			}

			Matrix4x4 mat;
			double location = GetPose(swActiveModelView, ref poseDirection, ref poseUp, out mat);

			foreach (IAnnotation annotationElt in fixedAnnotationsList)
			{
				if (AnnotationDataImporter.IsAnnotationVisible((Annotation)annotationElt))
				{
					// The table flag is set through the out parameter useFullBoundingBox, so
					// extracting any table asks the caller to use full bounding boxes.
					ExtractAnnotationPrimitives((Annotation)annotationElt, location, mat, gdtView.Always2D, dpiOffset, useLocalScale, ref useFullBoundingBox);
				}
			}

			if (!useLocalScale)
			{
				gdtView.Orient();
			}

			// Every entry in the lookup is added, including annotations extracted by earlier calls
			// on this instance, not only those in fixedAnnotationsList.
			foreach (KeyValuePair<IAnnotation, IPrimitives> kvp in AnnotationPrimitivesLookup)
			{
				IPrimitives primitives = kvp.Value;

				gdtBBox.Add(primitives.GetBBox());
				gdtPrimitives.Add(primitives);
			}
		}

		/// <summary>
		/// Gets the primitives extracted for an annotation.
		/// </summary>
		/// <param name="annotation">The annotation.</param>
		/// <returns>The primitives of the annotation, or null if it was not extracted.</returns>
		public IPrimitives GetAnnotationPrimitives(IAnnotation annotation)
		{
			if (AnnotationPrimitivesLookup.ContainsKey(annotation))
			{
				return AnnotationPrimitivesLookup[annotation];
			}
			return null;
		}

		/// <summary>
		/// Localizes the text.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <returns></returns>
		public static string LocalizeText(string text)
		{
			if (HasRTLText(text))
			{
				return ForceRTLText(text);
			}
			return text;
		}


		/// <summary>
		/// Determines whether [is in range] [the specified code].
		/// </summary>
		/// <param name="code">The code.</param>
		/// <param name="value">The value to match.</param>
		/// <returns></returns>
		private static bool IsInRange(int code, int value)
		{
			// This overload matches a single code exactly.
			return code == value;
		}

		/// <summary>
		/// Determines whether [is in range] [the specified code].
		/// </summary>
		/// <param name="code">The code.</param>
		/// <param name="min">The minimum value.</param>
		/// <param name="max">The maximum value.</param>
		/// <returns></returns>
		private static bool IsInRange(int code, int min, int max)
		{
			// Both bounds are included.
			return code >= min && code <= max;
		}

		/// <summary>
		/// Determines whether [has RTL text] [the specified text].
		/// </summary>
		/// <param name="text">The text.</param>
		/// <returns></returns>
		private static bool HasRTLText(string text)
		{
			for (int i = 0; i < text.Length; i++)
			{
				char character = text[i];
				int code = (int)character;

				// Returns true at the first character that falls in any listed code or range, and
				// false for an empty string.
				if (IsInRange(code, 1470)) return true;
				if (IsInRange(code, 1472)) return true;
				if (IsInRange(code, 1475)) return true;
				if (IsInRange(code, 1488, 1514)) return true;
				if (IsInRange(code, 1520, 1524)) return true;
				if (IsInRange(code, 1563)) return true;
				if (IsInRange(code, 1567)) return true;
				if (IsInRange(code, 1569, 1594)) return true;
				if (IsInRange(code, 1600, 1610)) return true;
				if (IsInRange(code, 1645, 1647)) return true;
				if (IsInRange(code, 1649, 1749)) return true;
				if (IsInRange(code, 1757)) return true;
				if (IsInRange(code, 1765, 1766)) return true;
				if (IsInRange(code, 1786, 1790)) return true;
				if (IsInRange(code, 1792, 1805)) return true;
				if (IsInRange(code, 1808)) return true;
				if (IsInRange(code, 1810, 1836)) return true;
				if (IsInRange(code, 1920, 1957)) return true;
				if (IsInRange(code, 1969)) return true;
				if (IsInRange(code, 8207)) return true;
				if (IsInRange(code, 64285)) return true;
				if (IsInRange(code, 64287, 64296)) return true;
				if (IsInRange(code, 64298, 64310)) return true;
				if (IsInRange(code, 64312, 64316)) return true;
				if (IsInRange(code, 64318)) return true;
				if (IsInRange(code, 64320, 64321)) return true;
				if (IsInRange(code, 64323, 64324)) return true;
				if (IsInRange(code, 64326, 64433)) return true;
				if (IsInRange(code, 64467, 64829)) return true;
				if (IsInRange(code, 64848, 64911)) return true;
				if (IsInRange(code, 64914, 64967)) return true;
				if (IsInRange(code, 65008, 65020)) return true;
				if (IsInRange(code, 65136, 65140)) return true;
				if (IsInRange(code, 65142, 65276)) return true;
			}

			return false;
		}

		/// <summary>
		/// Localizes the text.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <returns></returns>
		private static string ForceRTLText(string text)
		{
			// Repeated string concatenation is used, so the cost grows with the square of the text
			// length.
			string localizedText = "";
			// The right-to-left embedding mark U+202B is placed at the start and after every
			// newline, since each line needs its own mark.
			localizedText += '\u202B';
			for (int i = 0; i < text.Length; i++)
			{
				localizedText += text[i];
				if (text[i] == '\n')
				{
					localizedText += '\u202B';
				}
			}
			return localizedText;
		}

		/// <summary>
		/// Inverts parentheses.
		/// </summary>
		/// <param name="text">The SolidWorks parenthesis as a string</param>
		/// <returns>The appropriately localized parenthesis</returns>
		private string CustomParenthesis(string text)
		{
			string localizedText = text;
			// Each pair of brackets is swapped. Any other single character is returned unchanged.
			if (localizedText.CompareTo("(") == 0)
			{
				localizedText = ")";
			}
			else if (localizedText.CompareTo(")") == 0)
			{
				localizedText = "(";
			}
			if (localizedText.CompareTo("[") == 0)
			{
				localizedText = "]";
			}
			else if (localizedText.CompareTo("]") == 0)
			{
				localizedText = "[";
			}
			if (localizedText.CompareTo("{") == 0)
			{
				localizedText = "}";
			}
			else if (localizedText.CompareTo("}") == 0)
			{
				localizedText = "{";
			}
			if (localizedText.CompareTo("<") == 0)
			{
				localizedText = ">";
			}
			else if (localizedText.CompareTo(">") == 0)
			{
				localizedText = "<";
			}
			return localizedText;
		}

		/// <summary>
		/// Draws a notched arrowhead, filled and outlined.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowNotched(double[] tipPos, double[] normal, double length, double width)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();
			Vector3d argDirection = new Vector3d(normal[0], normal[1], normal[2]);
			// The side vector is the arrow normal turned 90 degrees about the normal of the view
			// plane. It is normalized after the rotation, so the size of the normal has no effect.
			argDirection.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			argDirection.NormalizeInPlace();

			// The fan holds both barbs, each as tip, barb and notch. The Polygon group below
			// repeats the same six vertices.
			EstablishAnnotationPrimitiveGroup(DrawMode.TriangleFan);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance += (argDirection.X * width / 2);
			y_Distance += (argDirection.Y * width / 2);
			z_Distance += (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			// The notch point sits at six sevenths of the length on the axis. For length 7 it is 6
			// from the tip, with the barbs at 7.
			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance -= (argDirection.X * width / 2);
			y_Distance -= (argDirection.Y * width / 2);
			z_Distance -= (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			// Now the outline

			EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance += (argDirection.X * width / 2);
			y_Distance += (argDirection.Y * width / 2);
			z_Distance += (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance -= (argDirection.X * width / 2);
			y_Distance -= (argDirection.Y * width / 2);
			z_Distance -= (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Draws the upper half of a notched arrowhead, filled and outlined.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowUpperHalf(double[] tipPos, double[] normal, double length, double width)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();
			Vector3d argDirection = new Vector3d(normal[0], normal[1], normal[2]);
			argDirection.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			argDirection.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.TriangleFan);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance += (argDirection.X * width / 2);
			y_Distance += (argDirection.Y * width / 2);
			z_Distance += (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			// Now the outline

			EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance += (argDirection.X * width / 2);
			y_Distance += (argDirection.Y * width / 2);
			z_Distance += (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Draws the lower half of a notched arrowhead, filled and outlined.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowLowerHalf(double[] tipPos, double[] normal, double length, double width)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();
			Vector3d argDirection = new Vector3d(normal[0], normal[1], normal[2]);
			argDirection.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			argDirection.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.TriangleFan);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance -= (argDirection.X * width / 2);
			y_Distance -= (argDirection.Y * width / 2);
			z_Distance -= (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			// Now the outline

			EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance -= (argDirection.X * width / 2);
			y_Distance -= (argDirection.Y * width / 2);
			z_Distance -= (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * (length - length / 7));
			y_Distance += (argNormal.Y * (length - length / 7));
			z_Distance += (argNormal.Z * (length - length / 7));

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Draws a wide open arrowhead as two short lines.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowWide(double[] tipPos, double[] normal, double length, double width)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();
			Vector3d argDirection = new Vector3d(normal[0], normal[1], normal[2]);
			argDirection.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			argDirection.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);
			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			// The wide arrow reaches only a fifth of the length along the axis but the full width
			// to each side. With length 5 and width 2 the barb ends sit 1 along and 2 across.
			x_Distance += (argNormal.X * length / 5);
			y_Distance += (argNormal.Y * length / 5);
			z_Distance += (argNormal.Z * length / 5);
			x_Distance += (argDirection.X * width);
			y_Distance += (argDirection.Y * width);
			z_Distance += (argDirection.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);
			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length / 5);
			y_Distance += (argNormal.Y * length / 5);
			z_Distance += (argNormal.Z * length / 5);
			x_Distance -= (argDirection.X * width);
			y_Distance -= (argDirection.Y * width);
			z_Distance -= (argDirection.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Draws an open arrowhead as two lines.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowOpen(double[] tipPos, double[] normal, double length, double width)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();
			Vector3d argDirection = new Vector3d(normal[0], normal[1], normal[2]);
			argDirection.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			argDirection.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);
			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance += (argDirection.X * width / 2);
			y_Distance += (argDirection.Y * width / 2);
			z_Distance += (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);
			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance -= (argDirection.X * width / 2);
			y_Distance -= (argDirection.Y * width / 2);
			z_Distance -= (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Draws a filled dot arrowhead.
		/// </summary>
		/// <param name="tipPos">The center of the dot</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="size">The diameter of the dot</param>
		private void DrawArrowDot(double[] tipPos, double[] normal, double size)
		{
			// The filled dot is made of a fan group plus a Polygon group. For each of the 32 steps
			// the Polygon group gets the center and two consecutive rim points.
			DrawCircle(tipPos, normal, size, DrawMode.TriangleFan);

			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();

			Vector3d cross = poseDirection.Cross(poseUp);
			cross.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);

			Vector3d temp_pt = new Vector3d();
			double angle = 0;

			// The loop runs 32 times, from 0 to 31. Each pass adds the wedge between angle and
			// angle - pi/16, so the wedges cover the full turn.
			for (int i = 0; i <= 31; ++i)
			{
				AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

				temp_pt.X = argNormal.X * size / 2;
				temp_pt.Y = argNormal.Y * size / 2;
				temp_pt.Z = argNormal.Z * size / 2;

				temp_pt.RotateAboutAxisInPlace(angle, cross);

				AddAnnotationPrimitiveVertex(tipPos[0] + temp_pt.X, tipPos[1] + temp_pt.Y, tipPos[2] + temp_pt.Z);

				angle -= Math.PI / 16; // corresponds to the 32 side circle

				temp_pt.X = argNormal.X * size / 2;
				temp_pt.Y = argNormal.Y * size / 2;
				temp_pt.Z = argNormal.Z * size / 2;

				temp_pt.RotateAboutAxisInPlace(angle, cross);

				AddAnnotationPrimitiveVertex(tipPos[0] + temp_pt.X, tipPos[1] + temp_pt.Y, tipPos[2] + temp_pt.Z);
			}
		}

		/// <summary>
		/// Draw a circle, under the constraints for arrow rendering.
		/// </summary>
		/// <param name="tipPos">The circle's center point.</param>
		/// <param name="normal">The circle's normal vector.</param>
		/// <param name="size">The circle's diameter.</param>
		/// <param name="mode">The primitive group to associate with the circle.</param>
		private void DrawCircle(double[] tipPos, double[] normal, double size, DrawMode mode)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();
			Vector3d cross = poseDirection.Cross(poseUp);
			cross.NormalizeInPlace();

			// The group opened first holds only the center vertex. The second group holds the 33
			// rim points, where the last one repeats the first to close the loop.
			EstablishAnnotationPrimitiveGroup(mode);
			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			Vector3d tmpPt = new Vector3d();

			EstablishAnnotationPrimitiveGroup(mode);
			double angle = 0;

			// 32 side circle circumference
			for (int i = 0; i <= 32; ++i)
			{
				// The rim radius is half of size, and the rim starts along the arrow normal. It is
				// rotated about the normal of the view plane in steps of -pi/16.
				tmpPt.X = argNormal.X * size / 2;
				tmpPt.Y = argNormal.Y * size / 2;
				tmpPt.Z = argNormal.Z * size / 2;

				tmpPt.RotateAboutAxisInPlace(angle, cross);

				AddAnnotationPrimitiveVertex(tipPos[0] + tmpPt.X, tipPos[1] + tmpPt.Y, tipPos[2] + tmpPt.Z);

				angle -= Math.PI / 16; // corresponds to the 32 side circle
			}
		}

		/// <summary>
		/// Draws a slash through the arrow tip.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowSlash(double[] tipPos, double[] normal, double length, double width)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();
			Vector3d currVec = new Vector3d(normal[0], normal[1], normal[2]);
			currVec.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			currVec.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			// The slash is two segments from the tip to opposite corners, each a third of the
			// length along the axis and half the width across.
			x_Distance += (argNormal.X * length / 3);
			y_Distance += (argNormal.Y * length / 3);
			z_Distance += (argNormal.Z * length / 3);
			x_Distance -= (currVec.X * width / 2);
			y_Distance -= (currVec.Y * width / 2);
			z_Distance -= (currVec.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance -= (argNormal.X * length / 3);
			y_Distance -= (argNormal.Y * length / 3);
			z_Distance -= (argNormal.Z * length / 3);
			x_Distance += (currVec.X * width / 2);
			y_Distance += (currVec.Y * width / 2);
			z_Distance += (currVec.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Draws a datum triangle arrowhead, filled and outlined.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowDatum(double[] tipPos, double[] normal, double length, double width)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();

			Vector3d currVec = new Vector3d(normal[0], normal[1], normal[2]);
			currVec.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			currVec.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.TriangleFan);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			// The datum triangle has its base across the tip, spanning the width on each side, and
			// its apex at half the length along the axis.
			x_Distance += (currVec.X * width);
			y_Distance += (currVec.Y * width);
			z_Distance += (currVec.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance -= (currVec.X * width);
			y_Distance -= (currVec.Y * width);
			z_Distance -= (currVec.Z * width);
			x_Distance += (argNormal.X * length / 2);
			y_Distance += (argNormal.Y * length / 2);
			z_Distance += (argNormal.Z * length / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance -= (argNormal.X * length / 2);
			y_Distance -= (argNormal.Y * length / 2);
			z_Distance -= (argNormal.Z * length / 2);
			x_Distance -= (currVec.X * width);
			y_Distance -= (currVec.Y * width);
			z_Distance -= (currVec.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			// Now the outline

			EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance += (currVec.X * width);
			y_Distance += (currVec.Y * width);
			z_Distance += (currVec.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance -= (currVec.X * width);
			y_Distance -= (currVec.Y * width);
			z_Distance -= (currVec.Z * width);
			x_Distance += (argNormal.X * length / 2);
			y_Distance += (argNormal.Y * length / 2);
			z_Distance += (argNormal.Z * length / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			x_Distance = tipPos[0];
			y_Distance = tipPos[1];
			z_Distance = tipPos[2];

			x_Distance -= (currVec.X * width);
			y_Distance -= (currVec.Y * width);
			z_Distance -= (currVec.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance += (currVec.X * width);
			y_Distance += (currVec.Y * width);
			z_Distance += (currVec.Z * width);
			x_Distance += (argNormal.X * length / 2);
			y_Distance += (argNormal.Y * length / 2);
			z_Distance += (argNormal.Z * length / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Draws a triangle arrowhead in the given primitive group.
		/// </summary>
		/// <param name="tipPos">The triangle tip position</param>
		/// <param name="normal">The triangle normal vector</param>
		/// <param name="length">The side length</param>
		/// <param name="width">The width of the triangle base</param>
		/// <param name="mode">The primitive group to use</param>
		private void DrawTriangle(double[] tipPos, double[] normal, double length, double width, DrawMode mode)
		{
			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();

			Vector3d argDirection = new Vector3d(normal[0], normal[1], normal[2]);
			argDirection.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			argDirection.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(mode);

			// The tip is repeated at the end, giving four vertices. In Lines mode these pair as
			// tip to barb and barb to barb.
			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance += (argDirection.X * width / 2);
			y_Distance += (argDirection.Y * width / 2);
			z_Distance += (argDirection.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance -= (argDirection.X * width);
			y_Distance -= (argDirection.Y * width);
			z_Distance -= (argDirection.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);
		}

		/// <summary>
		/// Draws a filled triangle arrowhead with its outline.
		/// </summary>
		/// <param name="tipPos">The position of the arrow tip</param>
		/// <param name="normal">The normal vector of the line</param>
		/// <param name="length">The length value of the arrow</param>
		/// <param name="width">The width of the arrow</param>
		private void DrawArrowFilled(double[] tipPos, double[] normal, double length, double width)
		{
			// The fan gives the fill, and the Polygon group adds the three corners of the same
			// triangle.
			DrawTriangle(tipPos, normal, length, width, DrawMode.TriangleFan);

			Vector3d argNormal = new Vector3d(normal[0], normal[1], normal[2]);
			argNormal.NormalizeInPlace();

			Vector3d currVec = new Vector3d(normal[0], normal[1], normal[2]);
			currVec.RotateAboutAxisInPlace(Math.PI / 2, poseDirection.Cross(poseUp));
			currVec.NormalizeInPlace();

			EstablishAnnotationPrimitiveGroup(DrawMode.Polygon);

			AddAnnotationPrimitiveVertex(tipPos[0], tipPos[1], tipPos[2]);

			double x_Distance = tipPos[0];
			double y_Distance = tipPos[1];
			double z_Distance = tipPos[2];

			x_Distance += (argNormal.X * length);
			y_Distance += (argNormal.Y * length);
			z_Distance += (argNormal.Z * length);
			x_Distance += (currVec.X * width / 2);
			y_Distance += (currVec.Y * width / 2);
			z_Distance += (currVec.Z * width / 2);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);

			x_Distance -= (currVec.X * width);
			y_Distance -= (currVec.Y * width);
			z_Distance -= (currVec.Z * width);

			AddAnnotationPrimitiveVertex(x_Distance, y_Distance, z_Distance);
		}

		/// <summary>
		/// Extracts a parabola.
		/// </summary>
		/// <param name="position1">A three coordinate position</param>
		/// <param name="position2">A three coordinate position</param>
		/// <param name="position3">A three coordinate position</param>
		/// <param name="normal">The parabola normal vector</param>
		private void DrawParabola(double[] position1, double[] position2, double[] position3, double[] normal)
		{
			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

			Vector3d startOffset = new Vector3d(position1[0] - position3[0], position1[1] - position3[1], position1[2] - position3[2]);
			Vector3d endOffset = new Vector3d(position2[0] - position3[0], position2[1] - position3[1], position2[2] - position3[2]);

			// Angle is unsigned, so the sweep is at most pi. Any value below 0.01 is treated as a
			// full circle, split into 32 steps with 33 points.
			double sweep = Angle(startOffset, endOffset);
			if (sweep < 0.01)
			{
				sweep = 2 * Math.PI;
			}

			Vector3d rotated = new Vector3d();
			Vector3d pivot = new Vector3d(position3[0], position3[1], position3[2]);
			Vector3d axis = new Vector3d(normal[0], normal[1], normal[2]);

			double angleIncrement = sweep / 32;
			double currRotAngle = 0;

			for (int i = 0; i <= 32; i++)
			{
				rotated.X = startOffset.X;
				rotated.Y = startOffset.Y;
				rotated.Z = startOffset.Z;

				rotated.Subtract(pivot);
				rotated.RotateAboutAxisInPlace(currRotAngle, axis);
				rotated.Add(pivot);

				AddAnnotationPrimitiveVertex(position3[0] + rotated.X, position3[1] + rotated.Y, position3[2] + rotated.Z);

				currRotAngle += angleIncrement;
			}
		}

		/// <summary>
		/// Extracts an ellipse.
		/// </summary>
		/// <param name="majorRadius">The ellipse's major radius</param>
		/// <param name="minorRadius">The ellipse's minor radius</param>
		/// <param name="origin">The ellipse's origin</param>
		/// <param name="normal">The ellipse's normal vector</param>
		private void DrawEllipse(double[] majorRadius, double[] minorRadius, double[] origin, double[] normal)
		{
			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

			Vector3d majorOffset = new Vector3d(majorRadius[0] - origin[0], majorRadius[1] - origin[1], majorRadius[2] - origin[2]);
			Vector3d minorOffset = new Vector3d(minorRadius[0] - origin[0], minorRadius[1] - origin[1], minorRadius[2] - origin[2]);

			double sweep = Angle(majorOffset, minorOffset);
			if (sweep < 0.01)
			{
				sweep = 2 * Math.PI;
			}

			Vector3d rotated = new Vector3d();
			Vector3d center = new Vector3d(origin[0], origin[1], origin[2]);
			Vector3d axis = new Vector3d(normal[0], normal[1], normal[2]);

			double angleIncrement = sweep / 32;
			double currRotAngle = 0;

			for (int i = 0; i <= 32; i++)
			{
				rotated.X = majorOffset.X;
				rotated.Y = majorOffset.Y;
				rotated.Z = majorOffset.Z;

				rotated.Subtract(center);
				rotated.RotateAboutAxisInPlace(currRotAngle, axis);
				rotated.Add(center);

				AddAnnotationPrimitiveVertex(origin[0] + rotated.X, origin[1] + rotated.Y, origin[2] + rotated.Z);

				currRotAngle += angleIncrement;
			}
		}

		/// <summary>
		/// Extracts an arc.
		/// </summary>
		/// <param name="origin">The arc origin</param>
		/// <param name="startPos">The arc start position</param>
		/// <param name="endPos">The arc end position</param>
		/// <param name="normal">The arc normal vector</param>
		private void DrawArc(double[] origin, double[] startPos, double[] endPos, double[] normal)
		{
			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

			Vector3d startOffset = new Vector3d(startPos[0] - origin[0], startPos[1] - origin[1], startPos[2] - origin[2]);
			Vector3d endOffset = new Vector3d(endPos[0] - origin[0], endPos[1] - origin[1], endPos[2] - origin[2]);

			// Here the full-circle cutoff is 0.00001, which is tighter than the 0.01 used for
			// parabolas and ellipses.
			double sweep = Angle(startOffset, endOffset);
			if (sweep < 0.00001)
			{
				sweep = 2 * Math.PI;
			}

			Vector3d rotated = new Vector3d();
			Vector3d center = new Vector3d(origin[0], origin[1], origin[2]);
			Vector3d axis = new Vector3d(normal[0], normal[1], normal[2]);

			double angleIncrement = sweep / 32;
			double currRotAngle = 0;

			for (int i = 0; i <= 32; i++)
			{
				rotated.X = startOffset.X;
				rotated.Y = startOffset.Y;
				rotated.Z = startOffset.Z;

				rotated.Subtract(center);
				rotated.RotateAboutAxisInPlace(currRotAngle, axis);
				rotated.Add(center);

				AddAnnotationPrimitiveVertex(origin[0] + rotated.X, origin[1] + rotated.Y, origin[2] + rotated.Z);

				currRotAngle += angleIncrement;
			}
		}

		/// <summary>
		/// Draws a symbol arc in a circular fashion.
		/// </summary>
		/// <param name="center">The arc center</param>
		/// <param name="startPoint">The arc start point</param>
		/// <param name="endPoint">The arc end point</param>
		/// <param name="origin">The world origin of the symbol</param>
		/// <param name="height">The text height</param>
		/// <param name="location">The view location scale</param>
		/// <param name="dpiOffset">The value by which to offset the model to match the text size</param>
		/// <param name="useLocalScale">Flag to indicate whether the local scale is in use</param>
		private void ProcessCircularArc(
			double[] center,
			double[] startPoint,
			double[] endPoint,
			double[] origin,
			double height,
			double location,
			double dpiOffset,
			bool useLocalScale)
		{
			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

			// The vector from the center to the start point
			Vector3d diffOrg = new Vector3d(startPoint[0] - center[0], startPoint[1] - center[1], startPoint[2] - center[2]);

			// The vector from the center to the end point
			Vector3d diffPos = new Vector3d(endPoint[0] - center[0], endPoint[1] - center[1], endPoint[2] - center[2]);

			// An arc with coincident start and end gets a sweep of 0, and all 33 points land on
			// the start point. The rotation axis is fixed to z, which is the plane of the symbol.
			double arcAngle = Angle(diffOrg, diffPos);

			Vector3d _vec1 = new Vector3d();
			Vector3d _vec0 = new Vector3d(center[0], center[1], center[2]);
			Vector3d ax = new Vector3d(0, 0, 1);

			// This gives us our points to construct the arc line
			double[] d = new double[3];

			// Define the angle increment
			double angleIncrement = arcAngle / 32;

			double currRotAngle = 0;

			for (int i = 0; i <= 32; i++)
			{
				_vec1.X = diffOrg.X;
				_vec1.Y = diffOrg.Y;
				_vec1.Z = diffOrg.Z;

				_vec1.Subtract(_vec0);
				_vec1.RotateAboutAxisInPlace(currRotAngle, ax);
				_vec1.Add(_vec0);

				d[0] = center[0] + _vec1.X;
				d[1] = center[1] + _vec1.Y;
				d[2] = center[2] + _vec1.Z;

				double[] geomCircleVecDispRes = MakeDisplacedWorldTransformation(d, origin, height, location, dpiOffset, useLocalScale);

				AddAnnotationPrimitiveVertex(geomCircleVecDispRes[0], geomCircleVecDispRes[1], geomCircleVecDispRes[2]);

				currRotAngle += angleIncrement;
			}
		}

		/// <summary>
		/// Gets the angle of two vectors.
		/// </summary>
		/// <param name="a">One vector</param>
		/// <param name="b">Another vector</param>
		/// <returns>The angle between the vectors</returns>
		public static double Angle(Vector3d a, Vector3d b)
		{
			double length_a = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
			double length_b = Math.Sqrt(b.X * b.X + b.Y * b.Y + b.Z * b.Z);
			// A zero-length vector gives an angle of 0 instead of NaN. The cosine is clamped so
			// that rounding just past plus or minus 1 does not make Acos return NaN.
			if (length_a == 0 || length_b == 0) return 0.0;
			double dot = (a.X * b.X + a.Y * b.Y + a.Z * b.Z) / (length_a * length_b);
			if (dot > 0.99999999) dot = 1;
			if (dot < -0.99999999) dot = -1;
			return Math.Acos(dot);
		}

		/// <summary>
		/// Draws a symbol circle.
		/// </summary>
		/// <param name="origin">The circle center</param>
		/// <param name="curveRadius">The circle radius</param>
		/// <param name="offsetOrigin">The world origin of the symbol</param>
		/// <param name="height">The text height</param>
		/// <param name="location">The view location scale</param>
		/// <param name="dpiOffset">The value by which to offset the model to match the text size</param>
		/// <param name="useLocalScale">Flag to indicate whether the local scale is in use</param>
		private void ProcessCircle(
			double[] origin,
			double curveRadius,
			double[] offsetOrigin,
			double height,
			double location,
			double dpiOffset,
			bool useLocalScale)
		{
			EstablishAnnotationPrimitiveGroup(DrawMode.Lines);

			double[] d = new double[3];
			double rotAngle = 0;

			// The circle starts at the top, with sin 0 and cos 1, and runs in 32 steps. Point 33
			// repeats the start point, so the loop closes.
			const double ANGLE_INCREMENT = -2 * Math.PI / 32; // corresponds to the 32 side circle

			for (int i = 0; i <= 32; i++)
			{
				d[0] = origin[0] + curveRadius * Math.Sin(rotAngle);
				d[1] = origin[1] + curveRadius * Math.Cos(rotAngle);
				d[2] = origin[2];

				double[] geomCircleVecDispRes = MakeDisplacedWorldTransformation(d, offsetOrigin, height, location, dpiOffset, useLocalScale);

				AddAnnotationPrimitiveVertex(geomCircleVecDispRes[0], geomCircleVecDispRes[1], geomCircleVecDispRes[2]);

				rotAngle += ANGLE_INCREMENT;
			}
		}

		/// <summary>
		/// Calculates the pose of the model view.
		/// </summary>
		/// <param name="modelView">The model view</param>
		/// <param name="direction">Receives the view's horizontal direction in model space</param>
		/// <param name="up">Receives the view's vertical direction in model space</param>
		/// <param name="inverseOrientation">Receives the inverse of the view orientation</param>
		/// <returns>The largest screen displacement of a unit step along the direction</returns>
		private double GetPose(IModelView modelView, ref Vector3d direction, ref Vector3d up, out Matrix4x4 inverseOrientation)
		{
			Matrix4x4 orientation = CreateMatrix((double[])modelView.Orientation3.ArrayData);
			Matrix4x4 transform = CreateMatrix((double[])modelView.Transform.ArrayData);

			Vector3d origin = new Vector3d(0d, 0d, 0d);
			Vector3d xAxis = new Vector3d(1d, 0d, 0d);
			Vector3d yAxis = new Vector3d(0d, 1d, 0d);

			// The view orientation maps model space to view space, so its inverse maps the view's
			// unit x and y axes back into model directions. The inverse is also passed back to the
			// caller so table geometry can be mapped with it.
			inverseOrientation = orientation.Inverse();
			Vector3d modelOrigin = TransformPoint(inverseOrientation, origin);
			Vector3d modelX = TransformPoint(inverseOrientation, xAxis);
			Vector3d modelY = TransformPoint(inverseOrientation, yAxis);

			direction = new Vector3d(modelOrigin, modelX);
			direction.NormalizeInPlace();
			up = new Vector3d(modelOrigin, modelY);
			up.NormalizeInPlace();

			Vector3d screenOrigin = TransformPoint(transform, new Vector3d(0d, 0d, 0d));
			Vector3d screenDirection = TransformPoint(transform, new Vector3d(direction.X, direction.Y, direction.Z));

			// The return value is the largest single-axis displacement on screen of a unit model
			// step along the view direction. It works as a model-to-screen scale: if the unit step
			// lands 0.004 away on x and less on the other axes, this returns 0.004. Later code
			// divides by it, so a zero result would give infinite offsets.
			double dx = Math.Abs(screenDirection.X - screenOrigin.X);
			double dy = Math.Abs(screenDirection.Y - screenOrigin.Y);
			double dz = Math.Abs(screenDirection.Z - screenOrigin.Z);

			double largest = dx;
			if (dy > largest)
			{
				largest = dy;
			}
			if (dz > largest)
			{
				largest = dz;
			}
			return largest;
		}

		/// <summary>
		/// Builds a matrix from SolidWorks transform data.
		/// </summary>
		/// <param name="data">The transform array data</param>
		/// <returns>The matrix</returns>
		private static Matrix4x4 CreateMatrix(double[] data)
		{
			Matrix4x4 matrix = new Matrix4x4();
			matrix.M11 = data[0];
			matrix.M12 = data[1];
			matrix.M13 = data[2];
			// The SolidWorks array stores the 3x3 rotation in entries 0-8, the translation in 9-11
			// and the scale in 12, and entries 13-15 go into the fourth column. Only
			// TransformPoint reads these fields in this file, and it treats row 4 as the
			// translation and M44 as the scale.
			matrix.M14 = data[13];
			matrix.M21 = data[3];
			matrix.M22 = data[4];
			matrix.M23 = data[5];
			matrix.M24 = data[14];
			matrix.M31 = data[6];
			matrix.M32 = data[7];
			matrix.M33 = data[8];
			matrix.M34 = data[15];
			matrix.M41 = data[9];
			matrix.M42 = data[10];
			matrix.M43 = data[11];
			matrix.M44 = data[12];
			return matrix;
		}

		/// <summary>
		/// Transforms a point by a SolidWorks style matrix.
		/// </summary>
		/// <param name="matrix">The matrix</param>
		/// <param name="point">The point</param>
		/// <returns>The transformed point</returns>
		private Vector3d TransformPoint(Matrix4x4 matrix, Vector3d point)
		{
			Vector3d result = new Vector3d();
			double x = point.X * matrix.M44;
			double y = point.Y * matrix.M44;
			// The point is scaled by M44 before the rotation rows and translation row are applied,
			// so M44 acts as a uniform scale factor. With M44 = 2, the point (1,0,0) becomes M11*2
			// + M41 on x.
			double z = point.Z * matrix.M44;
			result.X = matrix.M11 * x + matrix.M21 * y + matrix.M31 * z + matrix.M41;
			result.Y = matrix.M12 * x + matrix.M22 * y + matrix.M32 * z + matrix.M42;
			result.Z = matrix.M13 * x + matrix.M23 * y + matrix.M33 * z + matrix.M43;
			return result;
		}

		/// <summary>
		/// Rotates the active view slightly and re-orients it to the annotation view, twice,
		/// so that annotation positions are refreshed.
		/// </summary>
		/// <param name="modelDoc">The model document</param>
		/// <param name="annotationView">The annotation view to orient to</param>
		private void SwRotateModelView(IModelDoc2 modelDoc, IAnnotationView annotationView)
		{
			ModelView modelView = (ModelView)modelDoc.ActiveView;
			// A zero rotation plus a redraw forces SolidWorks to refresh the view. Orient then
			// restores the annotation view, and the sequence is done twice.
			modelView.RotateAboutCenter(0d, 0d);
			modelView.GraphicsRedraw(null);
			annotationView.Orient();
			modelView.RotateAboutCenter(0d, 0d);
			modelView.GraphicsRedraw(null);
			annotationView.Orient();
		}

		/// <summary>
		/// Creates new primitives for the annotation and registers them.
		/// </summary>
		/// <param name="annotation">The annotation</param>
		private void EstablishAnnotationPrimitives(Annotation annotation)
		{
			AnnotationPrimitives = new Primitives();
			// Replacing an existing entry keeps one primitives object per annotation, and the
			// newest one wins.
			if (!AnnotationPrimitivesLookup.ContainsKey(annotation))
			{
				AnnotationPrimitivesLookup.Add(annotation, AnnotationPrimitives);
				return;
			}
			AnnotationPrimitivesLookup.Remove(annotation);
			AnnotationPrimitivesLookup.Add(annotation, AnnotationPrimitives);
		}

		/// <summary>
		/// Starts a new primitive group in the current annotation primitives.
		/// </summary>
		/// <param name="mode">The kind of primitive group</param>
		private void EstablishAnnotationPrimitiveGroup(DrawMode mode)
		{
			PrimitiveGroup group = null;
			// Each group gets a new index list, which AddAnnotationPrimitiveVertex fills. Vertices
			// added before the first call here would have no list to go into.
			groupVertexIndices = new List<int>();
			Color4f color = Color4f.Black;
			if (mode == DrawMode.TriangleStrip)
			{
				group = new PrimitiveGroup(PrimitiveType.TriangleStrip, color);
			}
			else if (mode == DrawMode.Lines)
			{
				group = new PrimitiveGroup(PrimitiveType.Lines, color);
			}
			else if (mode == DrawMode.LineStrip)
			{
				group = new PrimitiveGroup(PrimitiveType.LineStrip, color);
			}
			else if (mode == DrawMode.TriangleFan)
			{
				group = new PrimitiveGroup(PrimitiveType.TriangleFan, color);
			}
			else if (mode == DrawMode.Polygon)
			{
				group = new PrimitiveGroup(PrimitiveType.Polygon, color);
			}
			AnnotationPrimitives.AddPrimitiveGroup(group);
			AnnotationPrimitives.AddVertexIndexList(group, groupVertexIndices);
		}

		/// <summary>
		/// Adds a vertex to the current primitive group.
		/// </summary>
		/// <param name="x">The x coordinate</param>
		/// <param name="y">The y coordinate</param>
		/// <param name="z">The z coordinate</param>
		private void AddAnnotationPrimitiveVertex(double x, double y, double z)
		{
			// Vertex coordinates are stored as float. AddVertex returns the index of the new
			// vertex, and that index is recorded in the current group.
			groupVertexIndices.Add(AnnotationPrimitives.AddVertex((float)x, (float)y, (float)z));
		}
		#endregion
	}
}
