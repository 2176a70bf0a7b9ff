/*
 * Turns the line and triangle primitives of one GD&T annotation into a small black-on-white
 * bitmap, plus a model-space position, plane normal and up direction for placing it. GenerateImage
 * runs the steps in order: gather the primitives into a connected-line graph, clear Include flags
 * on arrow, witness, leader, datum-box or out-of-envelope lines, and copy the survivors as scaled
 * image lines and triangles. It then orients them toward the viewer or a given plane, flattens
 * them to 2D, optionally keeps one text line, and draws supersampled before shrinking. All steps
 * share instance fields, notably one 16-float matrix used by every transform helper, so the
 * helpers depend on this call order.
 */
namespace Selmevex.Core.Framework.Documents.Script.Commands
{
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Drawing;
   using System.Linq;
   using Selmevex.Core.Framework.Documents;
   using Selmevex.Core.Framework.Primitives;
   using Selmevex.Core.Framework.Primitives.Mesh;
   using Selmevex.Core.Framework.Utility;
   using Selmevex.Core.Framework.Utility.Math;

   /// <summary>
   ///   Creates a GD&T image for CREO.
   /// </summary>
   public class GdtImageGeneratorCreo
   {
      #region Private data

      /// <summary>
      /// Margin in the scaled image units produced by GetGdtScale, added on each side by
      /// CalcFullBoundingRect(true). At BitmapScale 22100 it adds about 22 pixels per side on the
      /// large bitmap, so even a drawing of zero width gets a 44-pixel-wide canvas, or 11 pixels
      /// after shrinking.
      /// </summary>
      private const float Margin = 0.001f;

      /// <summary>
      /// The large drawing bitmap is this many times wider and taller than the returned one;
      /// DrawImage draws at full size and then shrinks by this factor.
      /// </summary>
      private const int AntialiasFactor = 4; // fudge factor for antialiasing
      private const float BitmapConstantScale = 5525;
      /// <summary>
      /// Pixels per scaled image unit on the large bitmap: 4 × 5525 = 22100. A drawing 0.01 units
      /// wide becomes 221 pixels before shrinking and 55 after integer division by AntialiasFactor.
      /// </summary>
      private const float BitmapScale = 4 * BitmapConstantScale;

      /// <summary>
      /// Primitive data of the annotation being processed; set by Init(gdt) and read by every
      /// method that walks primitive groups or looks up vertices.
      /// </summary>
      private Selmevex.Core.Framework.Primitives.Primitives curPrimitives;
      /// <summary>
      /// Bounding rectangle of the oriented image, held in four Coords3f fields: only x is used on
      /// leftFull and rightFull, and only y on topFull and bottomFull. CalcFullBoundingRect fills
      /// them, and they feed the per-line band filters and DrawImage.
      /// </summary>
      private Selmevex.Core.Framework.Primitives.Mesh.Coords3f leftFull;
      private Selmevex.Core.Framework.Primitives.Mesh.Coords3f rightFull;
      private Selmevex.Core.Framework.Primitives.Mesh.Coords3f topFull;
      private Selmevex.Core.Framework.Primitives.Mesh.Coords3f bottomFull;
      /// <summary>
      /// Index into the four connected-* lists for the current GenerateImage call. Init appends a
      /// new entry to each list and points this at it, so entries from earlier calls remain in the
      /// lists but the per-call methods read only this one.
      /// </summary>
      private int curGdtIndex;

      /// <summary>
      /// A 4x4 transform stored column-major: MapVertex combines mat[0], mat[4] and mat[8] for x
      /// and adds mat[12] as the x translation. Identity, Translate, Rotate, LookAt, SetupTransform
      /// and SetMatrix all overwrite it, so whichever helper ran last decides what MapVertex and
      /// PointOnPlane compute.
      /// </summary>
      private readonly float[] mat = new float[16];

      /// <summary>
      /// Placement returned with the image. DrawImage replaces position with the result of
      /// Calc3DPositionCreo. planeNormal is the normal of the plane the text lies in and upVector
      /// its up direction; OrientNote or OrientGdt set both, and DrawImage makes upVector
      /// perpendicular to planeNormal before returning them.
      /// </summary>
      private Vector3d position = new Vector3d();
      private readonly Vector3d planeNormal = new Vector3d();
      private Vector3d upVector = new Vector3d();

      /// <summary>
      /// Names the coordinate plane that a snapped normal lies along. None covers any normal
      /// without two exactly zero components, and it sends OrientGdt down its general
      /// rotate-then-view path.
      /// </summary>
      private enum GdtNormalModelPlane
      {
         None,
         XY,
         ZX,
         YZ,
      };

      /// <summary>
      /// The signed in-plane model axis that should point up in the image; GetNormalModelPlaneUp
      /// picks one for the XY, ZX or YZ plane.
      /// </summary>
      private enum GdtNormalModelPlaneUp
      {
         X_POS,
         X_NEG,
         Y_POS,
         Y_NEG,
         Z_POS,
         Z_NEG,
      };

      /// <summary>
      /// Per-call line graph, one entry per GenerateImage call, selected by curGdtIndex. The
      /// ConnectedIndex nodes in connectedLineIndex list the lines touching each vertex index, and
      /// the flood removal walks them. connectedLineVertex maps a primitive vertex index to its
      /// first-seen coordinates.
      /// </summary>
      private readonly IList<List<ConnectedLine>> connectedLines = new List<List<ConnectedLine>>();
      /// <summary>
      /// Triangles are kept by raw primitive vertex index, and their coordinates are looked up in
      /// connectedLineVertex when the image is built.
      /// </summary>
      private readonly IList<List<ConnectedTriangle>> connectedTriangles = new List<List<ConnectedTriangle>>();
      private readonly IList<Dictionary<int, ConnectedIndex>> connectedLineIndex = new List<Dictionary<int, ConnectedIndex>>();
      private readonly IList<Dictionary<int, Coords3f>> connectedLineVertex = new List<Dictionary<int, Coords3f>>();

      /// <summary>
      /// Image-space copy of the surviving geometry, cleared at the start of each call.
      /// imageLineVertex gets two fresh entries per line and three per triangle, with no sharing,
      /// so two lines meeting at a point use different vertex indices. Code that must match
      /// geometry across lines therefore compares coordinates with CoordsAreSame.
      /// </summary>
      private readonly IList<ImageLine> imageLines = new List<ImageLine>();
      private readonly IList<ImageTriangle> imageTriangles = new List<ImageTriangle>();
      /// <summary>
      /// Grows in step with imageLineVertex and holds each entry's own position, so
      /// GetImageLineIndex returns the index of the vertex just added.
      /// </summary>
      private readonly IList<int> imageLineIndex = new List<int>();
      private readonly IList<Coords3f> imageLineVertex = new List<Coords3f>();

      /// <summary>
      /// View frame built by InitViewVectors. dir points from the scene toward the camera, up is
      /// the camera up made perpendicular to dir, xAxis completes the frame, and lookAtPoint is the
      /// camera target.
      /// </summary>
      private Vector3d dir;
      private Vector3d up;
      private Vector3d xAxis;
      private Vector3d lookAtPoint;
      /// <summary>
      /// Text height in metres from the caller. It sets the image scale in GetGdtScale, the
      /// envelope widening, and the placement offset in Calc3DPositionCreo.
      /// </summary>
      private float textHeightInMeters;
      /// <summary>
      /// State for drawing one line of a multi-line annotation. dimensionLineNumber is the
      /// zero-based line counted from the top and dimensionTotalLineNumber is the line count.
      /// Calc3DPositionCreo uses them to anchor the image at that line's height.
      /// </summary>
      private bool isDimensionLineImage;
      private int dimensionLineNumber;
      private int dimensionTotalLineNumber;

      /// <summary>
      /// Shared output buffer for PointOnPlane; each call overwrites it, so its values are copied
      /// out at once.
      /// </summary>
      private float[] mappedVertex = new float[3];
      /// <summary>
      /// Work stack of ConnectedIndex nodes for the flood removal; RemoveConnectedLines pops it
      /// until empty, so it is empty whenever that method returns.
      /// </summary>
      private readonly Stack connectedLinesStack = new Stack();

      #endregion

      /// <summary>
      ///   Create an image for a GD&T string.
      /// </summary>
      /// <param name="cameraSettings">Contains camera information for screen </param>
      /// <param name="textHeightInMeters"> Assumed text height when generating the document </param>
      /// <param name="gdtImageAnnotation"> The Gdt set </param>
      /// <returns>An image and orientation for the string.</returns>
      public GdtImage GenerateImage(ICameraSettings cameraSettings, float textHeightInMeters, GdtImageAnnotation gdtImageAnnotation)
      {
         var gdt = gdtImageAnnotation.Gdt;
         // Init must run first: it starts this call's connected containers, clears the image
         // lists, takes the primitives and sets up the view frame that later steps read.
         this.Init(cameraSettings, gdt, textHeightInMeters);

         // Reference and surface points take every line strip and triangle, optionally limited to
         // the envelope, and keep triangle edges as hidden lines. Other types take only strip
         // lines here and link triangles to them later.
         if (gdt.GdtType == GdtType.ReferencePoint || gdt.GdtType == GdtType.SurfacePoint)
         {
            this.AddAllLinesAndTriangles(gdt);
         }
         else
         {
            this.GenerateConnectedLines(gdt);
         }

         // Line removal clears Include flags in the connected graph and runs only for 2D
         // annotations. Dimension and surface finish lose leaders, arrows and witness lines, and
         // cached data text loses lines outside its envelope.
         if (!gdt.IsAnnotation3D)
         {
            switch (gdt.GdtType)
            {
               case GdtType.Dimension:
               case GdtType.SurfaceFinish:
                  this.RemoveUnwantedLines(gdt);
                  break;
               case GdtType.CachedDataText:
                  this.RemoveLinesNotInEnvelope(gdt);
                  break;
            }
         }

         // Triangles are matched against lines still included after removal, so this step must
         // follow the removal; a triangle touching no surviving line is left out.
         if (gdt.GdtType != GdtType.ReferencePoint && gdt.GdtType != GdtType.SurfacePoint)
         {
            this.GenerateConnectedTriangles(gdt);
         }

         // Builds, orients and flattens the image. False means no line survived, and control falls
         // through to the 1x1 placeholder.
         if (this.GenerateImageLinesAndTriangles(gdt, cameraSettings))
         {
            // This first pass runs without margin and gives the raw top and bottom used to cut the
            // image into text lines.
            this.CalcFullBoundingRect(false);
            this.isDimensionLineImage = false;
            this.dimensionLineNumber = gdtImageAnnotation.LineNumber;
            // A negative LineNumber requests the whole annotation. A non-negative one, with more
            // than one line, keeps only that line's band, and cached data text uses the
            // envelope-aware filter.
            if (this.dimensionLineNumber >= 0)
            {
               this.dimensionTotalLineNumber = gdt.NumberOfLines;
               if (this.dimensionTotalLineNumber > 1)
               {
                  this.isDimensionLineImage = true;
                  if (gdt.GdtType == GdtType.CachedDataText)
                  {
                     this.IncludeOnlyDataInEnvelope(this.dimensionLineNumber, this.dimensionTotalLineNumber, this.topFull, this.bottomFull);
                  }
                  else
                  {
                     this.IncludeOnlyDataOnLine(this.dimensionLineNumber, this.dimensionTotalLineNumber, this.topFull, this.bottomFull);
                  }
               }
            }

            // Recomputed from the lines still on the chosen line, now with Margin, so the bitmap
            // fits just that line.
            this.CalcFullBoundingRect(true);
            // Drawing needs at least one kept line; otherwise the band held nothing and the
            // placeholder is returned.
            if (this.imageLines.Any(ln => ln.OnLine))
               return this.DrawImage(this.leftFull, this.rightFull, this.topFull, this.bottomFull);
         }

         // Placeholder: a 1x1 bitmap at the origin facing +Z with +Y up.
         return new GdtImage(new Bitmap(1, 1), new Vector3d(0, 0, 0), new Vector3d(0, 0, 1), new Vector3d(0, 1, 0));
      }

      private GdtNormalModelPlane GetNormalModelPlane(Vector3d normal)
      {
         // Exact zero tests work because ModelPlaneNormal returns exact unit axes for near-axis
         // normals; an unsnapped normal seldom has two exact zeros and gives None. Example:
         // (0,0,-1) gives XY and (0,1,0) gives ZX.
         if (normal.X == 0 && normal.Y == 0)
         {
            return GdtNormalModelPlane.XY;
         }

         if (normal.Z == 0 && normal.X == 0)
         {
            return GdtNormalModelPlane.ZX;
         }

         if (normal.Y == 0 && normal.Z == 0)
         {
            return GdtNormalModelPlane.YZ;
         }

         return GdtNormalModelPlane.None;
      }

      private double AngleWithUp(double x, double y, double z, ICameraSettings cameraSettings)
      {
         float[] result = new float[3];

         // Builds the camera view rotation: identity, then LookAt from the camera position to its
         // target with the orthogonalised up vector.
         this.Identity();
         var lookat = cameraSettings.Position.ScaleAndAdd(cameraSettings.ViewDirection, cameraSettings.TargetDistance);
         this.LookAt((float)cameraSettings.Position.X, (float)cameraSettings.Position.Y, (float)cameraSettings.Position.Z, (float)lookat.X, (float)lookat.Y, (float)lookat.Z, (float)this.up.X, (float)this.up.Y, (float)this.up.Z);
         // Zeroing the translation column leaves a pure rotation, so direction vectors such as the
         // axis and up map without being shifted by the camera position.
         this.mat[12] = 0;
         this.mat[13] = 0;
         this.mat[14] = 0;

         // Only the screen x and y of each mapped direction are kept, so the result is the
         // on-screen angle between the axis and screen up, from 0 to 180 degrees. Example: an axis
         // that appears pointing straight right gives 90.
         this.MapVertex((float)x, (float)y, (float)z, result);

         var vertex1 = new Vector3d(result[0], result[1], 0);

         // Mapping up itself gives (0,1) on screen, up to rounding, because LookAt's second row is
         // the up vector made perpendicular to the view.
         this.MapVertex((float)this.up.X, (float)this.up.Y, (float)this.up.Z, result);

         var vertex2 = new Vector3d(result[0], result[1], 0);

         return Angle(vertex1, vertex2);
      }

      private GdtNormalModelPlaneUp GetNormalModelPlaneUp(GdtNormalModelPlane normalModelPlane, ICameraSettings cameraSettings)
      {
         // Y_POS is returned only when the plane is None. For the three axis planes, each branch
         // starts with its first candidate and replaces it only on a strictly smaller angle, so a
         // tie keeps the candidate tested earlier.
         GdtNormalModelPlaneUp retVal = GdtNormalModelPlaneUp.Y_POS;

         if (normalModelPlane == GdtNormalModelPlane.XY)
         {
            // Example: if +X shows 10° from screen up, -X 170°, +Y 80° and -Y 100°, the result is
            // X_POS, and +X will be drawn pointing up.
            double xAngle = this.AngleWithUp(1, 0, 0, cameraSettings);
            double xNegAngle = this.AngleWithUp(-1, 0, 0, cameraSettings);
            double yAngle = this.AngleWithUp(0, 1, 0, cameraSettings);
            double yNegAngle = this.AngleWithUp(0, -1, 0, cameraSettings);

            double angle = xAngle;
            retVal = GdtNormalModelPlaneUp.X_POS;
            if (xNegAngle < angle)
            {
               angle = xNegAngle;
               retVal = GdtNormalModelPlaneUp.X_NEG;
            }

            if (yAngle < angle)
            {
               angle = yAngle;
               retVal = GdtNormalModelPlaneUp.Y_POS;
            }

            if (yNegAngle < angle)
            {
               retVal = GdtNormalModelPlaneUp.Y_NEG;
            }
         }
         else if (normalModelPlane == GdtNormalModelPlane.ZX)
         {
            double zAngle = this.AngleWithUp(0, 0, 1, cameraSettings);
            double zNegAngle = this.AngleWithUp(0, 0, -1, cameraSettings);
            double xAngle = this.AngleWithUp(1, 0, 0, cameraSettings);
            double xNegAngle = this.AngleWithUp(-1, 0, 0, cameraSettings);

            double angle = zAngle;
            retVal = GdtNormalModelPlaneUp.Z_POS;
            if (zNegAngle < angle)
            {
               angle = zNegAngle;
               retVal = GdtNormalModelPlaneUp.Z_NEG;
            }

            if (xAngle < angle)
            {
               angle = xAngle;
               retVal = GdtNormalModelPlaneUp.X_POS;
            }

            if (xNegAngle < angle)
            {
               retVal = GdtNormalModelPlaneUp.X_NEG;
            }
         }
         else if (normalModelPlane == GdtNormalModelPlane.YZ)
         {
            double yAngle = this.AngleWithUp(0, 1, 0, cameraSettings);
            double yNegAngle = this.AngleWithUp(0, -1, 0, cameraSettings);
            double zAngle = this.AngleWithUp(0, 0, 1, cameraSettings);
            double zNegAngle = this.AngleWithUp(0, 0, -1, cameraSettings);

            double angle = yAngle;
            retVal = GdtNormalModelPlaneUp.Y_POS;
            if (yNegAngle < angle)
            {
               angle = yNegAngle;
               retVal = GdtNormalModelPlaneUp.Y_NEG;
            }

            if (zAngle < angle)
            {
               angle = zAngle;
               retVal = GdtNormalModelPlaneUp.Z_POS;
            }

            if (zNegAngle < angle)
            {
               retVal = GdtNormalModelPlaneUp.Z_NEG;
            }
         }

         return retVal;
      }

      /// <summary>
      /// Utility function. Adds the vertex to the image list.
      /// </summary>
      /// <param name="vertex">GD&T vertice</param>
      /// <returns>index to image line</returns>
      private int GetImageLineIndex(Coords3f vertex)
      {
         // Every call appends a new vertex, even for coordinates already stored, so the returned
         // index is always the new last position of imageLineVertex.
         var newVertex = new Coords3f(vertex.x, vertex.y, vertex.z);
         this.imageLineVertex.Add(newVertex);
         int index = this.imageLineVertex.Count - 1;
         this.imageLineIndex.Add(index);
         // imageLineIndex[k] equals k for every entry, so this returns the same value as index.
         return this.imageLineIndex[this.imageLineVertex.Count - 1];
      }

      private static double Angle(Vector3d a, Vector3d b)
      {
         // Returns the angle between a and b in degrees, from 0 to 180. A zero-length input gives
         // 0 instead of dividing by zero.
         double aLen = Math.Sqrt((a.X * a.X) + (a.Y * a.Y) + (a.Z * a.Z));
         double bLen = Math.Sqrt((b.X * b.X) + (b.Y * b.Y) + (b.Z * b.Z));
         if (aLen == 0 || bLen == 0)
            return 0;

         double dot = ((a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z)) / (aLen * bLen);
         // Rounding can push the cosine just past ±1, where Math.Acos returns NaN; clamping keeps
         // parallel vectors at exactly 0 or 180.
         if (dot > 0.99999999)
            dot = 1;
         if (dot < -0.99999999)
            dot = -1;
         // Math.Atan(1) * 4 is π, so this converts radians to degrees. Example: (1,0,0) and
         // (0,1,0) give cosine 0, which becomes 90.
         return Math.Acos(dot) * (180.0 / (Math.Atan(1) * 4));
      }

      private Matrix4x4 GetMatrix()
      {
         // Copies mat in storage order, mat[0..3] into M11..M14, so M41..M43 hold the translation
         // MapVertex adds. SetMatrix copies back in the same order. Inversion commutes with
         // transposition, so a plain inverse of this copy, stored back, is the inverse of mat's
         // own transform; Calc3DPositionCreo relies on this.
         return new Matrix4x4(){M11 = this.mat[0], M12 = this.mat[1], M13 = this.mat[2], M14 = this.mat[3], M21 = this.mat[4], M22 = this.mat[5], M23 = this.mat[6], M24 = this.mat[7], M31 = this.mat[8], M32 = this.mat[9], M33 = this.mat[10], M34 = this.mat[11], M41 = this.mat[12], M42 = this.mat[13], M43 = this.mat[14], M44 = this.mat[15]};
      }

      private void SetMatrix(Matrix4x4 m)
      {
         this.mat[0] = (float)m.M11;
         this.mat[1] = (float)m.M12;
         this.mat[2] = (float)m.M13;
         this.mat[3] = (float)m.M14;
         this.mat[4] = (float)m.M21;
         this.mat[5] = (float)m.M22;
         this.mat[6] = (float)m.M23;
         this.mat[7] = (float)m.M24;
         this.mat[8] = (float)m.M31;
         this.mat[9] = (float)m.M32;
         this.mat[10] = (float)m.M33;
         this.mat[11] = (float)m.M34;
         this.mat[12] = (float)m.M41;
         this.mat[13] = (float)m.M42;
         this.mat[14] = (float)m.M43;
         this.mat[15] = (float)m.M44;
      }

      private void Identity()
      {
         // Resets mat to identity. Every transform chain here starts with this, because Translate,
         // Rotate and LookAt multiply onto whatever mat already holds.
         this.mat[0] = 1;
         this.mat[4] = 0;
         this.mat[8] = 0;
         this.mat[12] = 0;

         this.mat[1] = 0;
         this.mat[5] = 1;
         this.mat[9] = 0;
         this.mat[13] = 0;

         this.mat[2] = 0;
         this.mat[6] = 0;
         this.mat[10] = 1;
         this.mat[14] = 0;

         this.mat[3] = 0;
         this.mat[7] = 0;
         this.mat[11] = 0;
         this.mat[15] = 1;
      }

      private void mult(float[] a, float[] b, float[] result)
      {
         var c = a;
         // Computes a × b for column-major 4x4 arrays into a temporary first. Translate, Rotate
         // and LookAt pass this.mat as both b and result, and writing straight into result would
         // overwrite entries of b still needed by later sums.
         var res = new float[16];

         res[0] = (c[0] * b[0]) + (c[4] * b[1]) + (c[8] * b[2]) + (c[12] * b[3]);
         res[1] = (c[1] * b[0]) + (c[5] * b[1]) + (c[9] * b[2]) + (c[13] * b[3]);
         res[2] = (c[2] * b[0]) + (c[6] * b[1]) + (c[10] * b[2]) + (c[14] * b[3]);
         res[3] = (c[3] * b[0]) + (c[7] * b[1]) + (c[11] * b[2]) + (c[15] * b[3]);

         res[4] = (c[0] * b[4]) + (c[4] * b[5]) + (c[8] * b[6]) + (c[12] * b[7]);
         res[5] = (c[1] * b[4]) + (c[5] * b[5]) + (c[9] * b[6]) + (c[13] * b[7]);
         res[6] = (c[2] * b[4]) + (c[6] * b[5]) + (c[10] * b[6]) + (c[14] * b[7]);
         res[7] = (c[3] * b[4]) + (c[7] * b[5]) + (c[11] * b[6]) + (c[15] * b[7]);

         res[8] = (c[0] * b[8]) + (c[4] * b[9]) + (c[8] * b[10]) + (c[12] * b[11]);
         res[9] = (c[1] * b[8]) + (c[5] * b[9]) + (c[9] * b[10]) + (c[13] * b[11]);
         res[10] = (c[2] * b[8]) + (c[6] * b[9]) + (c[10] * b[10]) + (c[14] * b[11]);
         res[11] = (c[3] * b[8]) + (c[7] * b[9]) + (c[11] * b[10]) + (c[15] * b[11]);

         res[12] = (c[0] * b[12]) + (c[4] * b[13]) + (c[8] * b[14]) + (c[12] * b[15]);
         res[13] = (c[1] * b[12]) + (c[5] * b[13]) + (c[9] * b[14]) + (c[13] * b[15]);
         res[14] = (c[2] * b[12]) + (c[6] * b[13]) + (c[10] * b[14]) + (c[14] * b[15]);
         res[15] = (c[3] * b[12]) + (c[7] * b[13]) + (c[11] * b[14]) + (c[15] * b[15]);

         // Copying only at the end is what lets result be the same array as b.
         for (int i = 0; i < 16; i++)
         {
            result[i] = res[i];
         }
      }

      private void Translate(float tx, float ty, float tz)
      {
         // Builds a translation matrix with (tx, ty, tz) in entries 12 to 14 and premultiplies it.
         // mat becomes T × mat, so the shift is applied after the transforms already in mat.
         var tempMatrix = new float[16];
         tempMatrix[0] = 1;
         tempMatrix[4] = 0;
         tempMatrix[8] = 0;
         tempMatrix[12] = tx;

         tempMatrix[1] = 0;
         tempMatrix[5] = 1;
         tempMatrix[9] = 0;
         tempMatrix[13] = ty;

         tempMatrix[2] = 0;
         tempMatrix[6] = 0;
         tempMatrix[10] = 1;
         tempMatrix[14] = tz;

         tempMatrix[3] = 0;
         tempMatrix[7] = 0;
         tempMatrix[11] = 0;
         tempMatrix[15] = 1;

         this.mult(tempMatrix, this.mat, this.mat);
      }

      private void Rotate(float angle, float rx, float ry, float rz)
      {
         var tempMatrix = new float[16];
         // The angle arrives in degrees and is converted to radians. The axis is normalised so the
         // matrix below is a pure rotation. Like Translate, it is premultiplied, so the rotation
         // follows the transforms already in mat.
         angle = angle * 3.1415927f / 180;
         float mag = (float)Math.Sqrt((rx * rx) + (ry * ry) + (rz * rz));
         rx /= mag;
         ry /= mag;
         rz /= mag;

         float cosAngle = (float)Math.Cos(angle);
         float sinAngle = (float)Math.Sin(angle);
         float oneMinusCosAngle = 1 - cosAngle;

         // Axis-angle rotation written column by column: entries 0–2 are the image of the x axis.
         // Example: 90 degrees about (0,0,1) puts (0,1,0) in entries 0–2 and (-1,0,0) in entries
         // 4–6, turning x into y.
         tempMatrix[0] = (rx * rx * oneMinusCosAngle) + cosAngle;
         tempMatrix[1] = (ry * rx * oneMinusCosAngle) + (rz * sinAngle);
         tempMatrix[2] = (rx * rz * oneMinusCosAngle) - (ry * sinAngle);
         tempMatrix[3] = 0;

         tempMatrix[4] = (rx * ry * oneMinusCosAngle) - (rz * sinAngle);
         tempMatrix[5] = (ry * ry * oneMinusCosAngle) + cosAngle;
         tempMatrix[6] = (ry * rz * oneMinusCosAngle) + (rx * sinAngle);
         tempMatrix[7] = 0;

         tempMatrix[8] = (rx * rz * oneMinusCosAngle) + (ry * sinAngle);
         tempMatrix[9] = (ry * rz * oneMinusCosAngle) - (rx * sinAngle);
         tempMatrix[10] = (rz * rz * oneMinusCosAngle) + cosAngle;
         tempMatrix[11] = 0;

         tempMatrix[12] = 0;
         tempMatrix[13] = 0;
         tempMatrix[14] = 0;
         tempMatrix[15] = 1;

         this.mult(tempMatrix, this.mat, this.mat);
      }

      private void normalize(float[] c)
      {
         // Scales the first three entries to unit length. A zero vector is left unchanged rather
         // than divided by zero.
         float d = (float)Math.Sqrt((c[0] * c[0]) + (c[1] * c[1]) + (c[2] * c[2]));
         if (d == 0.0)
         {
            return;
         }

         c[0] /= d;
         c[1] /= d;
         c[2] /= d;
      }

      private void cross(float[] c1, float[] c2, float[] result)
      {
         // Writes c1 × c2 one component at a time, so result must be a different array from c1 and
         // c2, or later components would read overwritten values.
         result[0] = (c1[1] * c2[2]) - (c1[2] * c2[1]);
         result[1] = (c1[2] * c2[0]) - (c1[0] * c2[2]);
         result[2] = (c1[0] * c2[1]) - (c1[1] * c2[0]);
      }

      private void LookAt(float eyeX, float eyeY, float eyeZ, float centerX, float centerY, float centerZ, float upX, float upY, float upZ)
      {
         float[] forward = new float[3];
         float[] side = new float[3];
         float[] u = new float[3];

         // forward runs from the eye to the centre, and the camera looks along it. It is stored
         // negated below so that forward maps to -z.
         forward[0] = centerX - eyeX;
         forward[1] = centerY - eyeY;
         forward[2] = centerZ - eyeZ;

         this.normalize(forward);

         u[0] = upX;
         u[1] = upY;
         u[2] = upZ;

         this.normalize(u);

         // side = forward × up is the camera's right direction. Recomputing u as side × forward
         // makes up exactly perpendicular to forward even when the given up was not. If the given
         // up is parallel to forward, side is zero and normalize leaves it zero.
         this.cross(forward, u, side);
         this.normalize(side);

         this.cross(side, forward, u);

         var tempMatrix = new float[16];

         // The rows of the rotation are side, u and -forward, so MapVertex gives x = side·v, y =
         // u·v and z = -forward·v. Example: eye (0,0,1), centre at the origin and up (0,1,0) leave
         // directions unchanged.
         tempMatrix[0] = side[0];
         tempMatrix[1] = u[0];
         tempMatrix[2] = -forward[0];
         tempMatrix[3] = 0;

         tempMatrix[4] = side[1];
         tempMatrix[5] = u[1];
         tempMatrix[6] = -forward[1];
         tempMatrix[7] = 0;

         tempMatrix[8] = side[2];
         tempMatrix[9] = u[2];
         tempMatrix[10] = -forward[2];
         tempMatrix[11] = 0;

         tempMatrix[12] = 0;
         tempMatrix[13] = 0;
         tempMatrix[14] = 0;
         tempMatrix[15] = 1;

         this.mult(tempMatrix, this.mat, this.mat);
         // The eye shift is premultiplied after the rotation, so a point v maps to R·v − eye.
         // Callers zero this translation, remove it later through MoveTo2DOrigin and
         // DropZForDrawing, apply it equally to both sides of a comparison, or undo it with the
         // inverse matrix.
         this.Translate(-eyeX, -eyeY, -eyeZ);
      }

      private void MapVertex(float x, float y, float z, float[] result)
      {
         float[] m = this.mat;
         // w is the homogeneous weight, which is 1 for the affine matrices built here. Clamping it
         // to at least 0.0001 keeps the division finite and positive.
         float w = (m[3] * x) + (m[7] * y) + (m[11] * z) + m[15];
         if (w < 0.0001)
         {
            w = 0.0001f;
         }

         result[0] = ((m[0] * x) + (m[4] * y) + (m[8] * z) + m[12]) / w;
         result[1] = ((m[1] * x) + (m[5] * y) + (m[9] * z) + m[13]) / w;
         result[2] = ((m[2] * x) + (m[6] * y) + (m[10] * z) + m[14]) / w;
      }

      private Vector3d CalcNormal(Coords3f c0, Coords3f c1, Coords3f c2, ICameraSettings cameraSettings)
      {
         var u = new Vector3d();
         var v = new Vector3d();
         var result = new Vector3d();

         // Both edges from c0 are made unit length before the cross product, so the normal's
         // direction does not depend on which edge is longer. Its length is the sine of the angle
         // between them, hence the final normalise.
         u.X = c1.x - c0.x;
         u.Y = c1.y - c0.y;
         u.Z = c1.z - c0.z;
         u.NormalizeInPlace();

         v.X = c2.x - c0.x;
         v.Y = c2.y - c0.y;
         v.Z = c2.z - c0.z;
         v.NormalizeInPlace();

         result = u.Cross(v);
         // The normal is flipped when it points more than 90° away from the viewer, so the plane
         // normal always faces the camera. Example: with view direction (0,0,-1), a computed
         // (0,0,-1) is flipped to (0,0,1).
         var reverseViewDirection = new Vector3d(cameraSettings.ViewDirection);
         reverseViewDirection.X *= -1.0;
         reverseViewDirection.Y *= -1.0;
         reverseViewDirection.Z *= -1.0;

         if (Angle(reverseViewDirection, result) > 90)
         {
            result.X *= -1.0;
            result.Y *= -1.0;
            result.Z *= -1.0;
         }

         result.NormalizeInPlace();

         return result;
      }

      private Vector3d ModelPlaneNormal(Vector3d normal)
      {
         // Snaps a normal within 0.01 of a signed axis to that exact axis, testing X, then Y, then
         // Z; any other normal is returned unchanged. GetNormalModelPlane and the normal.Z == 1
         // style tests in OrientGdt compare against these exact axes. Example: (0.995, 0.05, 0)
         // becomes (1, 0, 0).
         if (Math.Abs(normal.X - 1) < .01)
            return new Vector3d(1, 0, 0);
         if (Math.Abs(normal.X + 1) < .01)
            return new Vector3d(-1, 0, 0);
         if (Math.Abs(normal.Y - 1) < .01)
            return new Vector3d(0, 1, 0);
         if (Math.Abs(normal.Y + 1) < .01)
            return new Vector3d(0, -1, 0);
         if (Math.Abs(normal.Z - 1) < .01)
            return new Vector3d(0, 0, 1);
         if (Math.Abs(normal.Z + 1) < .01)
            return new Vector3d(0, 0, -1);

         return normal;
      }

      private bool PointsDefinePlane(Coords3f c0, Coords3f c1, Coords3f c2)
      {
         var u = new Vector3d();
         var v = new Vector3d();

         // Measures the angle at c2 between the directions to c0 and c1. Only angles strictly
         // between 1° and 179° count, so near-collinear triples, whose cross product would give an
         // unreliable normal, are rejected. Example: three points on one line give 0° or 180° and
         // return false.
         u.X = c0.x - c2.x;
         u.Y = c0.y - c2.y;
         u.Z = c0.z - c2.z;
         u.NormalizeInPlace();

         v.X = c1.x - c2.x;
         v.Y = c1.y - c2.y;
         v.Z = c1.z - c2.z;
         v.NormalizeInPlace();

         double angle = Angle(u, v);
         if (angle > 1 && angle < 179)
            return true;

         return false;
      }

      private void Init(ICameraSettings cameraSettings, ICadGdtAnnotation gdt, float textHeightInMeters)
      {
         // Adds one new entry per container for this call, and curGdtIndex then points at it. The
         // containers are appended to, never cleared here, so they hold one entry for every
         // GenerateImage call made on this instance.
         this.connectedLines.Add(new List<ConnectedLine>());
         this.connectedTriangles.Add(new List<ConnectedTriangle>());
         this.connectedLineIndex.Add(new Dictionary<int, ConnectedIndex>());
         this.connectedLineVertex.Add(new Dictionary<int, Coords3f>());
         this.curGdtIndex = this.connectedLines.Count - 1;
         this.Init(gdt);
         // textHeightInMeters must be set before GetGdtScale is used in the image-building step.
         this.textHeightInMeters = textHeightInMeters;
         this.InitViewVectors(cameraSettings);
      }

      private void SetupTransform(Vector3d yAxis, Vector3d zAxis)
      {
         // Places the eye at the tip of zAxis looking at the origin with yAxis as up. After
         // MapVertex, a point's x and y are its coordinates in the plane perpendicular to zAxis
         // and z is its depth along zAxis; the x direction is yAxis × zAxis. The eye shift adds
         // the same offset to every mapped point, so bounds and envelope tests built with this
         // transform stay consistent.
         var zeroPoint = new Vector3d(0, 0, 0);
         var tempvale = zeroPoint.Add(zAxis);
         this.Identity();
         this.LookAt((float)tempvale.X, (float)tempvale.Y, (float)tempvale.Z, (float)zeroPoint.X, (float)zeroPoint.Y, (float)zeroPoint.Z, (float)yAxis.X, (float)yAxis.Y, (float)yAxis.Z);
      }

      private Vector3d PointOnPlane(Vector3d p)
      {
         // Uses whatever matrix is in mat, so SetupTransform must already have been called for the
         // intended plane.
         this.MapVertex((float)p.X, (float)p.Y, (float)p.Z, this.mappedVertex);
         return new Vector3d(this.mappedVertex[0], this.mappedVertex[1], this.mappedVertex[2]);
      }

      private Vector3d Calc3DPositionCreo()
      {
         // temp = upVector × planeNormal is the plane's x direction in model space, the same axis
         // that SetupTransform maps to screen x.
         var temp = this.upVector.Cross(this.planeNormal);
         var min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
         var max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);

         // Projects the included lines into the image plane to get their extent in plane
         // coordinates: x along temp, y along upVector and z along planeNormal.
         this.SetupTransform(this.upVector, this.planeNormal);

         // This walks only the connected-line list of the current GenerateImage call.
         for (int index = this.curGdtIndex; index < this.connectedLines.Count; index++)
         {
            foreach (var curLine in this.connectedLines[index])
            {
               if (!curLine.Include)
                  continue;
               Coords3f c0 = this.GetConnectedLineVertex(curLine.I0.Index, index);
               Coords3f c1 = this.GetConnectedLineVertex(curLine.I1.Index, index);
               var point0 = new Vector3d(c0.x, c0.y, c0.z);
               var point1 = new Vector3d(c1.x, c1.y, c1.z);
               Vector3d newPoint0 = this.PointOnPlane(point0);
               Vector3d newPoint1 = this.PointOnPlane(point1);
               if (newPoint0.X < min.X)
                  min.X = newPoint0.X;
               if (newPoint0.Y < min.Y)
                  min.Y = newPoint0.Y;
               if (newPoint0.Z < min.Z)
                  min.Z = newPoint0.Z;
               if (newPoint0.X > max.X)
                  max.X = newPoint0.X;
               if (newPoint0.Y > max.Y)
                  max.Y = newPoint0.Y;
               if (newPoint0.Z > max.Z)
                  max.Z = newPoint0.Z;
               if (newPoint1.X < min.X)
                  min.X = newPoint1.X;
               if (newPoint1.Y < min.Y)
                  min.Y = newPoint1.Y;
               if (newPoint1.Z < min.Z)
                  min.Z = newPoint1.Z;
               if (newPoint1.X > max.X)
                  max.X = newPoint1.X;
               if (newPoint1.Y > max.Y)
                  max.Y = newPoint1.Y;
               if (newPoint1.Z > max.Z)
                  max.Z = newPoint1.Z;
            }
         }


         // The two anchor points sit at the left and right ends of the extent, at its smallest z,
         // at a height chosen below.
         Vector3d minFarLeft;
         Vector3d minFarRight;
         if (this.isDimensionLineImage)
         {
            double heightDelta = (max.Y - min.Y) / this.dimensionTotalLineNumber;
            double yVal = max.Y;
            yVal -= heightDelta * this.dimensionLineNumber;
            yVal -= heightDelta / 2;
            minFarLeft = new Vector3d(min.X, yVal, min.Z);
            minFarRight = new Vector3d(max.X, yVal, min.Z);
         }
         else
         {
            // A whole image is anchored at the vertical middle of its extent.
            minFarLeft = new Vector3d(min.X, (min.Y + max.Y) / 2, min.Z);
            minFarRight = new Vector3d(max.X, (min.Y + max.Y) / 2, min.Z);
         }

         // Inverting the plane transform maps the two anchors back to model coordinates.
         var inversePlaneTransformMatrix = this.GetMatrix().Inverse();
         this.SetMatrix(inversePlaneTransformMatrix);
         var outPt = new float[3];

         this.MapVertex((float)minFarLeft.X, (float)minFarLeft.Y, (float)minFarLeft.Z, outPt);
         var modMinFarLeft = new Vector3d(outPt[0], outPt[1], outPt[2]);
         this.MapVertex((float)minFarRight.X, (float)minFarRight.Y, (float)minFarRight.Z, outPt);
         var modMinFarRight = new Vector3d(outPt[0], outPt[1], outPt[2]);

         // (a, b, c, d) describes the plane through the camera target whose normal is the image's
         // x direction.
         double a = temp.X;
         double b = temp.Y;
         double c = temp.Z;

         double d = -a * this.lookAtPoint.X - b * this.lookAtPoint.Y - c * this.lookAtPoint.Z;

         // Each value is an anchor's distance from that plane; the anchor lying farther from the
         // camera target along the image's x direction is chosen.
         double distanceM = Math.Abs((a * modMinFarLeft.X + b * modMinFarLeft.Y + c * modMinFarLeft.Z + d) / Math.Sqrt(a * a + b * b + c * c));
         double distanceP = Math.Abs((a * modMinFarRight.X + b * modMinFarRight.Y + c * modMinFarRight.Z + d) / Math.Sqrt(a * a + b * b + c * c));

         var bestPos = modMinFarLeft;
         // The chosen anchor is then pushed 1.6 text heights further outward along x: leftward
         // from the left end, or rightward from the right end. Example: a text height of 0.005 m
         // moves the point 0.008 m.
         double offset = -this.textHeightInMeters * 1.6;
         if (distanceP > distanceM)
         {
            bestPos = modMinFarRight;
            offset *= -1.0;
         }

         return bestPos.ScaleAndAdd(temp, offset);
      }

      private List<Coords3f> GetDatumBoxVerts(List<List<int>> datumControlIndicesList)
      {
         // Uses only the first candidate from FindDatumControlIndices. Its last four indices are
         // the box corners, in the order that method left them.
         var primitives = this.curPrimitives;

         int ndx = datumControlIndicesList[0][datumControlIndicesList[0].Count - 4];
         int ndx1 = datumControlIndicesList[0][datumControlIndicesList[0].Count - 3];
         int ndx2 = datumControlIndicesList[0][datumControlIndicesList[0].Count - 2];
         int ndx3 = datumControlIndicesList[0][datumControlIndicesList[0].Count - 1];


         var coords0 = primitives.GetVertex(ndx);
         var coords1 = primitives.GetVertex(ndx1);
         var coords2 = primitives.GetVertex(ndx2);
         var coords3 = primitives.GetVertex(ndx3);
         var p0 = new Vector3d(coords0.X, coords0.Y, coords0.Z);
         var p1 = new Vector3d(coords1.X, coords1.Y, coords1.Z);
         var p2 = new Vector3d(coords2.X, coords2.Y, coords2.Z);
         var p3 = new Vector3d(coords3.X, coords3.Y, coords3.Z);

         // The normal of the box outline comes from the two edges at corner 1, and the length of
         // edge 0–1 serves as the box side.
         var a12 = new Vector3d(coords0.X - coords1.X, coords0.Y - coords1.Y, coords0.Z - coords1.Z);
         var b12 = new Vector3d(coords2.X - coords1.X, coords2.Y - coords1.Y, coords2.Z - coords1.Z);
         a12.NormalizeInPlace();
         b12.NormalizeInPlace();

         var normal = a12.Cross(b12);
         normal.NormalizeInPlace();

         double dx = coords1.X - coords0.X;
         double dy = coords1.Y - coords0.Y;
         double dz = coords1.Z - coords0.Z;
         double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

         // The corners are pushed half a side length to each side of the outline's plane, turning
         // the flat outline into a solid. The axis-aligned bounds below therefore have thickness
         // even when the outline lies in a coordinate plane. Example: a 2-unit square in the XY
         // plane gives a box from z −1 to z +1.
         var p0Up = p0.ScaleAndAdd(normal, -distance / 2);
         var p1Up = p1.ScaleAndAdd(normal, -distance / 2);
         var p2Up = p2.ScaleAndAdd(normal, -distance / 2);
         var p3Up = p3.ScaleAndAdd(normal, -distance / 2);
         var p0Down = p0.ScaleAndAdd(normal, distance / 2);
         var p1Down = p1.ScaleAndAdd(normal, distance / 2);
         var p2Down = p2.ScaleAndAdd(normal, distance / 2);
         var p3Down = p3.ScaleAndAdd(normal, distance / 2);

         var verts = new List<Coords3f>() {new Coords3f(p0Up), new Coords3f(p1Up), new Coords3f(p2Up), new Coords3f(p3Up), new Coords3f(p0Down), new Coords3f(p1Down), new Coords3f(p2Down), new Coords3f(p3Down)};

         float xMin = verts[0].x;
         float yMin = verts[0].y;
         float zMin = verts[0].z;
         float xMax = verts[0].x;
         float yMax = verts[0].y;
         float zMax = verts[0].z;
         for (int i = 0; i < verts.Count; i++)
         {
            float x = verts[i].x;
            float y = verts[i].y;
            float z = verts[i].z;
            if (x < xMin)
               xMin = x;
            if (y < yMin)
               yMin = y;
            if (z < zMin)
               zMin = z;
            if (x > xMax)
               xMax = x;
            if (y > yMax)
               yMax = y;
            if (z > zMax)
               zMax = z;
         }

         // Returns two points, the minimum and maximum corners of the axis-aligned box around all
         // eight points; RemoveLinesInBox expects exactly this layout.
         verts.Clear();
         verts.Add(new Coords3f(xMin, yMin, zMin));
         verts.Add(new Coords3f(xMax, yMax, zMax));
         return verts;
      }

      private bool isDataumBaseAngle(Coords3f v0, Coords3f v1, Coords3f v2)
      {
         // True when the angle at v0 between the directions to v1 and v2 is 60° within 0.001°.
         var vL = new Vector3d(v0.x - v1.x, v0.y - v1.y, v0.z - v1.z);
         var vR = new Vector3d(v0.x - v2.x, v0.y - v2.y, v0.z - v2.z);

         if (Math.Abs(Angle(vL, vR) - 60) < .001)
            return true;
         return false;
      }

      private List<List<int>> FindDatumControlIndices()
      {
         // Looks for a datum symbol outline through a chain of searches over every LineStrip and
         // MultipleLineStrip group. Each stage extends the index lists from the stage before, and
         // if any stage finds nothing the result is null.
         var vertexIndicesList = new List<List<int>>();
         var primitives = this.curPrimitives;

         foreach (var group in primitives.PrimitiveGroups)
         {
            if (group.GroupPrimitiveType == PrimitiveType.MultipleLineStrip || group.GroupPrimitiveType == PrimitiveType.LineStrip)
            {
               foreach (var indices in group.VertexIndexData)
               {
                  if (indices.Count == 4) // min number to make a pair of 60 degree triangles
                  {
                     // The angles tested are at indices[0] between 1 and 2, at 1 between 2 and 3,
                     // and at 2 between 3 and 1. A match therefore needs triangle 1–2–3 to be
                     // equilateral plus a 60° angle at the first point, which a closed equilateral
                     // triangle drawn as four points satisfies.
                     bool isDatum = true;
                     var v0 = primitives.GetVertex(indices[0]);
                     var v1 = primitives.GetVertex(indices[1]);
                     Coords3f v2;
                     var v0Coords = new Coords3f(v0.X, v0.Y, v0.Z);
                     var v1Coords = new Coords3f(v1.X, v1.Y, v1.Z);
                     for (int i = 2; i < indices.Count; i++)
                     {
                        v2 = primitives.GetVertex(indices[i]).ToCoords3f();
                        if (!this.isDataumBaseAngle(v0Coords, v1Coords, v2))
                        {
                           isDatum = false;
                           break;
                        }

                        // Slides the window one point along the strip, so the next test puts its
                        // angle at the following vertex.
                        v0Coords.x = v1Coords.x;
                        v0Coords.y = v1Coords.y;
                        v0Coords.z = v1Coords.z;
                        v1Coords.x = v2.x;
                        v1Coords.y = v2.y;
                        v1Coords.z = v2.z;
                     }

                     // do a last check, just looking at the ends

                     v2 = primitives.GetVertex(indices[1]).ToCoords3f();
                     if (!this.isDataumBaseAngle(v0Coords, v1Coords, v2))
                     {
                        isDatum = false;
                     }

                     // Only the first three indices are kept; the walk below starts from
                     // indices[1].
                     if (isDatum)
                        vertexIndicesList.Add(new List<int>() {indices[0], indices[1], indices[2]});
                  }
               }
            }
         }

         if (vertexIndicesList.Count > 0)
         {
            var datumVertexIndicesList = new List<List<int>>();
            foreach (var vertexIndices in vertexIndicesList)
            {
               // Follows two-point segments outward from the candidate's second vertex. Each
               // segment with an end at lastIndex adds its other end and moves lastIndex there.
               int lastIndex = vertexIndices[1];
               bool addIt = false;
               bool continueSearch = true;
               var lastNdx = new List<int>();

               while (continueSearch)
               {
                  // The body sets continueSearch only to false, so the while runs once: a single
                  // pass over every group in order, chaining through segments that appear later in
                  // that order.
                  continueSearch = false;
                  foreach (var group in primitives.PrimitiveGroups)
                  {
                     if (group.GroupPrimitiveType == PrimitiveType.MultipleLineStrip || group.GroupPrimitiveType == PrimitiveType.LineStrip)
                     {
                        foreach (var indices in group.VertexIndexData)
                        {
                           if (indices.Count == 2)
                           {
                              int ndx0 = indices[0];
                              int ndx1 = indices[1];
                              int newNdx = -1;
                              if (ndx0 == lastIndex)
                                 newNdx = ndx1;
                              else if (ndx1 == lastIndex)
                                 newNdx = ndx0;
                              if (newNdx > -1)
                              {
                                 addIt = true;
                                 lastNdx.Add(newNdx);
                                 lastIndex = newNdx;
                              }
                              else
                              {
                                 continueSearch = false;
                              }
                           }
                        }
                     }
                  }
               }

               // Candidates with no attached segment are dropped. The others keep the three
               // triangle indices followed by the chain.
               if (addIt)
               {
                  var newVertexIndices = vertexIndices.ToList();
                  newVertexIndices.AddRange(lastNdx);
                  datumVertexIndicesList.Add(newVertexIndices);
               }
            }

            if (datumVertexIndicesList.Count > 0)
            {
               // For each chain, finds every two-point segment whose ends lie on opposite sides of
               // the chain's last point (180° within 0.05°), that is, a segment passing through
               // it. Both ends are appended as a new candidate, so one chain can yield several.
               var find180 = new List<List<int>>();
               foreach (var vertexIndices in datumVertexIndicesList)
               {
                  foreach (var group in primitives.PrimitiveGroups)
                  {
                     if (group.GroupPrimitiveType == PrimitiveType.MultipleLineStrip || group.GroupPrimitiveType == PrimitiveType.LineStrip)
                     {
                        foreach (var indices in group.VertexIndexData)
                        {
                           if (indices.Count == 2)
                           {
                              int ndx0 = indices[0];
                              int ndx1 = indices[1];
                              var v0 = primitives.GetVertex(ndx0);
                              var v1 = primitives.GetVertex(ndx1);
                              int lastNdx = vertexIndices[vertexIndices.Count - 1];
                              var v2 = primitives.GetVertex(lastNdx);
                              var a12 = new Vector3d(v0.X - v2.X, v0.Y - v2.Y, v0.Z - v2.Z);
                              var b12 = new Vector3d(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z);
                              if (Math.Abs(Angle(a12, b12) - 180) < .05)
                              {
                                 var valArray = vertexIndices.ToList();
                                 valArray.Add(ndx0);
                                 valArray.Add(ndx1);
                                 find180.Add(valArray);
                              }
                           }
                        }
                     }
                  }
               }

               if (find180.Count > 0)
               {
                  // Extends each candidate from the first end of that segment, now second to last,
                  // through any segment that does not lead to the other end, and appends the far
                  // point.
                  var makeBox = new List<List<int>>();
                  foreach (var vertexIndices in find180)
                  {
                     foreach (var group in primitives.PrimitiveGroups)
                     {
                        if (group.GroupPrimitiveType == PrimitiveType.MultipleLineStrip || group.GroupPrimitiveType == PrimitiveType.LineStrip)
                        {
                           foreach (var indices in group.VertexIndexData)
                           {
                              if (indices.Count == 2)
                              {
                                 int ndx0 = indices[0];
                                 int ndx1 = indices[1];
                                 int newNdx = -1;
                                 int lastNdx = vertexIndices[vertexIndices.Count - 2];
                                 int lastNdx2 = vertexIndices[vertexIndices.Count - 1];
                                 if (ndx0 == lastNdx && ndx1 != lastNdx2)
                                    newNdx = ndx1;
                                 else if (ndx1 == lastNdx && ndx0 != lastNdx2)
                                    newNdx = ndx0;
                                 if (newNdx > -1)
                                 {
                                    var valArray = vertexIndices.ToList();
                                    valArray.Add(newNdx);
                                    makeBox.Add(valArray);
                                 }
                              }
                           }
                        }
                     }
                  }

                  if (makeBox.Count > 0)
                  {
                     // Same step from the segment's second end, now second to last, skipping
                     // segments that lead back to its first end.
                     var resetLast = new List<List<int>>();
                     foreach (var vertexIndices in makeBox)
                     {
                        foreach (var group in primitives.PrimitiveGroups)
                        {
                           if (group.GroupPrimitiveType == PrimitiveType.MultipleLineStrip || group.GroupPrimitiveType == PrimitiveType.LineStrip)
                           {
                              foreach (var indices in group.VertexIndexData)
                              {
                                 if (indices.Count == 2)
                                 {
                                    int ndx0 = indices[0];
                                    int ndx1 = indices[1];
                                    int newNdx = -1;
                                    int lastNdx = vertexIndices[vertexIndices.Count - 2];
                                    int lastNdx2 = vertexIndices[vertexIndices.Count - 3];
                                    if (ndx0 == lastNdx && ndx1 != lastNdx2)
                                       newNdx = ndx1;
                                    else if (ndx1 == lastNdx && ndx0 != lastNdx2)
                                       newNdx = ndx0;
                                    if (newNdx > -1)
                                    {
                                       var valArray = vertexIndices.ToList();
                                       valArray.Add(newNdx);
                                       resetLast.Add(valArray);
                                    }
                                 }
                              }
                           }
                        }
                     }

                     if (resetLast.Count > 0)
                     {
                        foreach (var vertexIndices in resetLast)
                        {
                           // The last four indices are e0, e1, the point reached from e0, and the
                           // point reached from e1. If the angle at e1 between e0 and the third
                           // index is not 90° within 0.05°, the last two are swapped;
                           // GetDatumBoxVerts reads these four in this order.
                           int ndx = vertexIndices[vertexIndices.Count - 4];
                           int ndx1 = vertexIndices[vertexIndices.Count - 3];
                           int ndx2 = vertexIndices[vertexIndices.Count - 2];
                           int ndx3 = vertexIndices[vertexIndices.Count - 1];

                           var v0 = primitives.GetVertex(ndx);
                           var v1 = primitives.GetVertex(ndx1);
                           var v2 = primitives.GetVertex(ndx2);

                           var d0 = new Vector3d(v0.X - v1.X, v0.Y - v1.Y, v0.Z - v1.Z);
                           var d1 = new Vector3d(v2.X - v1.X, v2.Y - v1.Y, v2.Z - v1.Z);

                           if (Math.Abs(Angle(d0, d1) - 90) < .05)
                           {
                              // it is fine the way it is
                           }
                           else
                           {
                              vertexIndices[vertexIndices.Count - 2] = ndx3;
                              vertexIndices[vertexIndices.Count - 1] = ndx2;
                           }
                        }

                        // Returns every candidate that reached this stage, though GetDatumBoxVerts
                        // uses only the first.
                        return resetLast;
                     }
                  }
               }
            }
         }

         return null;
      }

      private void RemoveConnectedLines()
      {
         // Flood removal. For each popped node, every included line touching it is excluded and
         // both of its ends are pushed, so the whole piece reachable through included lines is
         // excluded. Lines already excluded stop the walk, which is why it ends.
         var removePoints = new List<int>();
         while (this.connectedLinesStack.Count > 0)
         {
            var point = (ConnectedIndex)this.connectedLinesStack.Pop();
            foreach (var line in point.GdtLines)
            {
               if (line.Include)
               {
                  this.connectedLinesStack.Push(line.I0);
                  this.connectedLinesStack.Push(line.I1);
                  removePoints.Add(line.I0.Index);
                  removePoints.Add(line.I1.Index);
                  line.Include = false;
               }
            }
         }

         // Lines that pass straight through any removed point, without sharing its vertex index,
         // are then removed together with their own connected pieces. That call can come back
         // here, but each round excludes at least one more line, so the recursion ends.
         this.RemoveLinesIntersectingPoints(removePoints);
      }

      private void RemoveLine(IEnumerable<int> removePoints, ConnectedLine line)
      {
         // For each point that matches one of the line's end indices, floods from that end. Once
         // the line is excluded, the remaining points are skipped.
         foreach (int index in removePoints)
         {
            if (!line.Include)
            {
               continue;
            }

            if (index == line.I0.Index)
            {
               this.connectedLinesStack.Push(line.I0);
               this.RemoveConnectedLines();
            }

            if (index == line.I1.Index)
            {
               this.connectedLinesStack.Push(line.I1);
               this.RemoveConnectedLines();
            }
         }
      }

      private void RemoveLinesOnPoints(List<int> removePoints)
      {
         // Every included line of this call with an end on one of the points is flood-removed
         // along with everything connected to it. Only Include flags change, so enumerating the
         // list during removal does not alter it.
         foreach (var curLine in this.connectedLines[this.curGdtIndex])
         {
            if (curLine.Include)
            {
               this.RemoveLine(removePoints, curLine);
            }
         }
      }

      private void RemoveIntersectingLine(IEnumerable<int> removePoints, ConnectedLine line)
      {
         foreach (int index in removePoints)
         {
            if (!line.Include)
            {
               continue;
            }

            // rm lies on the segment between the line's ends when the angle at rm between them
            // exceeds 179°. An end that coincides with rm gives a zero vector and an angle of 0,
            // so it does not count here.
            var i0 = this.GetConnectedLineVertex(line.I0.Index, this.curGdtIndex);
            var i1 = this.GetConnectedLineVertex(line.I1.Index, this.curGdtIndex);
            var rm = this.GetConnectedLineVertex(index, this.curGdtIndex);
            var a0 = new Vector3d(i0.x - rm.x, i0.y - rm.y, i0.z - rm.z);
            var a1 = new Vector3d(i1.x - rm.x, i1.y - rm.y, i1.z - rm.z);
            // Example: ends (0,0,0) and (2,0,0) with rm at (1,0,0) give 180°, and the line and its
            // connected piece are removed.
            if (Angle(a0, a1) > 179)
            {
               this.connectedLinesStack.Push(line.I0);
               this.RemoveConnectedLines();
               this.connectedLinesStack.Push(line.I1);
               this.RemoveConnectedLines();
            }
         }
      }

      private void RemoveLinesIntersectingPoints(List<int> removePoints)
      {
         foreach (var curLine in this.connectedLines[this.curGdtIndex])
         {
            if (curLine.Include)
            {
               this.RemoveIntersectingLine(removePoints, curLine);
            }
         }
      }

      private int GetGdtLineVertexIndexCreo(Vector3d point, bool includeAllLines)
      {
         // Returns the vertex index of the line end nearest to point, searching included lines, or
         // all lines when includeAllLines is set. A tie keeps the first end found, and -1 means no
         // line was searched.
         double minDist = double.MaxValue;
         int retVal = -1;

         foreach (var line in this.connectedLines[this.curGdtIndex])
         {
            if (!line.Include && !includeAllLines)
               continue;
            var c0 = this.GetConnectedLineVertex(line.I0.Index, this.curGdtIndex);
            var c1 = this.GetConnectedLineVertex(line.I1.Index, this.curGdtIndex);

            double dx = point.X - c0.x;
            double dy = point.Y - c0.y;
            double dz = point.Z - c0.z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            if (distance < minDist)
            {
               retVal = line.I0.Index;
               minDist = distance;
            }

            dx = point.X - c1.x;
            dy = point.Y - c1.y;
            dz = point.Z - c1.z;
            distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (distance < minDist)
            {
               retVal = line.I1.Index;
               minDist = distance;
            }
         }

         return retVal;
      }

      private int GetCircleStyleArrowIndex(Vector3d point, bool includeAllLines)
      {
         // Counts how many line ends lie at each distance from point, with distances rounded to 6
         // decimals; an end shared by two lines is counted twice.
         int retVal = -1;

         // find all indices along with count of indices that include that distance
         var distanceDictionary = new Dictionary<double, int>();
         var valueDictionary = new Dictionary<double, int>();
         foreach (var line in this.connectedLines[this.curGdtIndex])
         {
            if (!line.Include && !includeAllLines)
               continue;
            var c0 = this.GetConnectedLineVertex(line.I0.Index, this.curGdtIndex);
            var c1 = this.GetConnectedLineVertex(line.I1.Index, this.curGdtIndex);

            double dx = point.X - c0.x;
            double dy = point.Y - c0.y;
            double dz = point.Z - c0.z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            distance = Math.Round(distance, 6);
            if (!distanceDictionary.ContainsKey(distance))
            {
               distanceDictionary.Add(distance, 1);
               valueDictionary.Add(distance, line.I0.Index);
            }
            else
            {
               distanceDictionary[distance]++;
            }

            dx = point.X - c1.x;
            dy = point.Y - c1.y;
            dz = point.Z - c1.z;
            distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            distance = Math.Round(distance, 6);
            if (!distanceDictionary.ContainsKey(distance))
            {
               distanceDictionary.Add(distance, 1);
               valueDictionary.Add(distance, line.I1.Index);
            }
            else
            {
               distanceDictionary[distance]++;
            }
         }

         // find the one that appears most often and is greater than the threshold 

         double retDist = -1;
         int count = 0;
         foreach (var distVal in distanceDictionary)
         {
            double dist = distVal.Key;
            int val = distVal.Value;
            if (val > count)
            {
               retDist = dist;
               count = val;
            }
         }

         // Requires more than 10 ends at one non-zero distance, which means many points on a
         // circle or sphere around point. Example: a 12-segment circle centred on the arrow tip
         // gives 24 ends at its radius, and the index of the first end seen at that radius is
         // returned; otherwise the result is -1.
         if (count > 10 && retDist > 0)
         {
            retVal = valueDictionary[retDist];
         }

         return retVal;
      }

      private void AddConnectedLineVertex(int index, Coords3f coord)
      {
         // The first coordinate stored for a vertex index is kept, and later adds for the same
         // index are ignored.
         if (!this.connectedLineVertex[this.curGdtIndex].ContainsKey(index))
            this.connectedLineVertex[this.curGdtIndex].Add(index, coord);
      }

      private Coords3f GetConnectedLineVertex(int index, int gdtIndex)
      {
         // Throws KeyNotFoundException for an index never registered in that call's dictionary.
         return this.connectedLineVertex[gdtIndex][index];
      }

      private void AddAllLinesAndTriangles(ICadGdtAnnotation gdt)
      {
         var primitives = this.curPrimitives;

         bool isCacheEnvelopeEnabled = false;

         // The envelope filter applies only when QipEnvelope has entries.
         if (gdt.QipEnvelope != null)
         {
            isCacheEnvelopeEnabled = gdt.QipEnvelope.Count > 0;
         }

         Vector3d cacheMin = null, cacheMax = null;
         if (isCacheEnvelopeEnabled)
         {
            // The combined envelope's corner points define a plane. start-to-startCorner becomes
            // the up axis passed to SetupTransform, and the cross product of the two edge
            // directions is the normal, so mapped points have start-to-end along x and
            // start-to-startCorner along y.
            var splitTool = new GdtSplitTool();
            var envelopeList = new List<GdtSplitEnvelope>(gdt.QipEnvelope.Select(x => new GdtSplitEnvelope(x)));
            var combinedEnvelope = splitTool.GetCombinedEnvelope(envelopeList);
            var points = combinedEnvelope.p;
            var start = points[2];
            var end = points[3];
            var startCorner = points[0];
            var endCorner = points[1];

            var Y_Axis = new Vector3d(end.X - start.X, end.Y - start.Y, end.Z - start.Z).NormalizeInPlace();
            var X_Axis = new Vector3d(startCorner.X - start.X, startCorner.Y - start.Y, startCorner.Z - start.Z).NormalizeInPlace();
            var Z_Axis = Y_Axis.Cross(X_Axis).NormalizeInPlace();
            this.SetupTransform(X_Axis, Z_Axis);

            // start and endCorner, once mapped, are used as the lower and upper corners of the
            // envelope rectangle.
            var minCorner = this.PointOnPlane(start);
            var maxCorner = this.PointOnPlane(endCorner);

            var epsilon = this.textHeightInMeters * .4; // extent the envelope little more.
            // The rectangle grows by 0.4 text heights in x and y; its z is ignored by
            // PointInEnvelope.
            cacheMin = new Vector3d(minCorner.X - epsilon, minCorner.Y - epsilon, minCorner.Z);
            cacheMax = new Vector3d(maxCorner.X + epsilon, maxCorner.Y + epsilon, maxCorner.Z);
         }


         // First get all of the lines

         foreach (var group in primitives.PrimitiveGroups)
         {
            var vertexIndexData = group.VertexIndexData;
            // Only LineStrip groups supply lines here; MultipleLineStrip groups are skipped.
            if (group.GroupPrimitiveType == PrimitiveType.LineStrip)
            {
               foreach (var lineNdxArray in vertexIndexData)
               {
                  if (lineNdxArray.Count > 1)
                  {
                     int prevNdx = lineNdxArray[0];
                     for (int i = 1; i < lineNdxArray.Count; i++)
                     {
                        int currNdx = lineNdxArray[i];
                        // A repeated index produces no zero-length line.
                        if (prevNdx != currNdx)
                        {
                           var ci0 = this.GetConnectedLineIndex(prevNdx);
                           var ci1 = this.GetConnectedLineIndex(currNdx);
                           var newLine = new ConnectedLine(ci0, ci1);
                           var c0 = primitives.GetVertex(prevNdx).ToCoords3f();
                           var c1 = primitives.GetVertex(currNdx).ToCoords3f();

                           var point0 = new Vector3d(c0.x, c0.y, c0.z);
                           var point1 = new Vector3d(c1.x, c1.y, c1.z);
                           var newPoint0 = this.PointOnPlane(point0);
                           var newPoint1 = this.PointOnPlane(point1);
                           // A line is stored only when both of its ends fall inside the envelope
                           // rectangle.
                           if (!isCacheEnvelopeEnabled || (this.PointInEnvelope(newPoint0, cacheMin, cacheMax) && this.PointInEnvelope(newPoint1, cacheMin, cacheMax)))
                           {
                              this.connectedLines[this.curGdtIndex].Add(newLine);
                              this.AddConnectedLineVertex(prevNdx, c0);
                              this.AddConnectedLineVertex(currNdx, c1);
                           }
                        }

                        prevNdx = currNdx;
                     }
                  }
               }
            }
            else if (group.GroupPrimitiveType == PrimitiveType.Triangle)
            {
               foreach (var ndxArray in vertexIndexData)
               {
                  if (ndxArray.Count > 2)
                  {
                     // Triangle lists are read three indices at a time, and leftover indices that
                     // do not fill a triangle are ignored. Example: 7 indices give triangles from
                     // entries 0–2 and 3–5.
                     for (int arrayIdx = 0; arrayIdx + 2 < ndxArray.Count; arrayIdx += 3)
                     {
                        int ndx0 = ndxArray[arrayIdx];
                        int ndx1 = ndxArray[(arrayIdx + 1)];
                        int ndx2 = ndxArray[arrayIdx + 2];
                        
                        var c0 = primitives.GetVertex(ndx0).ToCoords3f();
                        var c1 = primitives.GetVertex(ndx1).ToCoords3f();
                        var c2 = primitives.GetVertex(ndx2).ToCoords3f();
                        var point0 = new Vector3d(c0.x, c0.y, c0.z);
                        var point1 = new Vector3d(c1.x, c1.y, c1.z);
                        var point2 = new Vector3d(c2.x, c2.y, c2.z);
                        var newPoint0 = this.PointOnPlane(point0);
                        var newPoint1 = this.PointOnPlane(point1);
                        var newPoint2 = this.PointOnPlane(point2);

                        if (!isCacheEnvelopeEnabled || (this.PointInEnvelope(newPoint0, cacheMin, cacheMax) && this.PointInEnvelope(newPoint1, cacheMin, cacheMax) && this.PointInEnvelope(newPoint2, cacheMin, cacheMax)))
                        {
                           this.AddConnectedLineVertex(ndx0, c0);
                           this.AddConnectedLineVertex(ndx1, c1);
                           this.AddConnectedLineVertex(ndx2, c2);

                           var newTriangle = new ConnectedTriangle(ndx0, ndx1, ndx2);
                           this.connectedTriangles[this.curGdtIndex].Add(newTriangle);

                           var p0Index = this.GetConnectedLineIndex(ndx0);
                           var p1Index = this.GetConnectedLineIndex(ndx1);
                           var p2Index = this.GetConnectedLineIndex(ndx2);

                           // Two edges per triangle are stored as hidden lines. They are never
                           // drawn, but they carry the triangle's vertices into the image lines,
                           // which CalcFullBoundingRect, the band filters and GenerateImage's
                           // final check examine, so a mark made only of triangles still gets an
                           // image.
                           var newLine = new ConnectedLine(p0Index, p1Index);
                           var newLine2 = new ConnectedLine(p1Index, p2Index);
                           newLine.IncludeInImage = false;
                           newLine2.IncludeInImage = false;
                           this.connectedLines[this.curGdtIndex].Add(newLine);
                           this.connectedLines[this.curGdtIndex].Add(newLine2);
                        }
                     }
                  }
               }
            }
         }
      }

      private void GenerateConnectedLines(ICadGdtAnnotation gdt)
      {
         var primitives = this.curPrimitives;
         foreach (var group in primitives.PrimitiveGroups)
         {
            // 3D annotations use only MultipleLineStrip groups, while 2D ones also use LineStrip
            // groups. Each strip adds a line for each consecutive pair of differing indices, so a
            // strip of n points gives at most n − 1 lines.
            if (gdt.IsAnnotation3D)
            {
               if (group.GroupPrimitiveType != PrimitiveType.MultipleLineStrip)
                  continue;
            }
            else
            {
               if (group.GroupPrimitiveType != PrimitiveType.MultipleLineStrip && group.GroupPrimitiveType != PrimitiveType.LineStrip)
                  continue;
            }

            foreach (var lineNdxArray in group.VertexIndexData)
            {
               if (lineNdxArray.Count > 1)
               {
                  int prevNdx = lineNdxArray[0];
                  for (int i = 1; i < lineNdxArray.Count; i++)
                  {
                     int currNdx = lineNdxArray[i];
                     if (prevNdx != currNdx)
                     {
                        var ci0 = this.GetConnectedLineIndex(prevNdx);
                        var ci1 = this.GetConnectedLineIndex(currNdx);
                        var newLine = new ConnectedLine(ci0, ci1);
                        this.connectedLines[this.curGdtIndex].Add(newLine);
                        var c0 = primitives.GetVertex(prevNdx).ToCoords3f();
                        var c1 = primitives.GetVertex(currNdx).ToCoords3f();
                        this.AddConnectedLineVertex(prevNdx, c0);
                        this.AddConnectedLineVertex(currNdx, c1);
                     }

                     prevNdx = currNdx;
                  }
               }
            }
         }
      }

      private void GenerateConnectedTriangles(ICadGdtAnnotation gdt)
      {
         var primitives = this.curPrimitives;
         bool compressed = gdt.VisualRepresentation.Compressed;
         Console.WriteLine("comp = " + compressed);
         foreach (var group in primitives.PrimitiveGroups)
         {
            if (group.GroupPrimitiveType != PrimitiveType.Triangle)
               continue;
            foreach (var ndxArray in group.VertexIndexData)
            {
               if (ndxArray.Count > 2)
               {
                  // Triangles are read three indices at a time, as in AddAllLinesAndTriangles.
                  for (int arrayIdx = 0; arrayIdx + 2 < ndxArray.Count; arrayIdx += 3)
                  {
                     int ndx0 = ndxArray[arrayIdx];
                     int ndx1 = ndxArray[(arrayIdx + 1)];
                     int ndx2 = ndxArray[arrayIdx + 2];
                     // now parse the lines to find the corresponding line
                     int ndxCount = this.connectedLines[this.curGdtIndex].Count;
                     // A triangle is recorded once for each included line sharing any of its three
                     // vertex indices: a triangle touching three lines is stored three times, and
                     // one touching none is not stored. Each such line is hidden from drawing but
                     // still counts for bounds.
                     for (var lineCount = 0; lineCount < ndxCount; lineCount++)
                     {
                        var line = this.connectedLines[this.curGdtIndex][lineCount];
                        if (!line.Include)
                           continue;
                        var index0 = line.I0;
                        var index1 = line.I1;
                        if (index0.Index == ndx0 || index0.Index == ndx1 || index0.Index == ndx2 || index1.Index == ndx0 || index1.Index == ndx1 || index1.Index == ndx2)
                        {
                           var newTriangle = new ConnectedTriangle(ndx0, ndx1, ndx2);
                           this.connectedTriangles[this.curGdtIndex].Add(newTriangle);
                           line.IncludeInImage = false;
                        }
                     }
                  }
               }
            }
         }
      }

      private bool PointInEnvelope(Vector3d pt, Vector3d min, Vector3d max)
      {
         // Strict x and y test only: z is ignored, and a point exactly on an edge counts as
         // outside. min must lie below max on both axes, or no point is inside.
         if (pt.X > min.X && pt.X < max.X && pt.Y > min.Y && pt.Y < max.Y)
            return true;
         return false;
      }

      private void IncludeConnectedLines()
      {
         // Repeats full passes until one re-includes nothing, re-including any excluded line that
         // shares an end index with an included line. In the end every connected piece with at
         // least one included line is wholly included. Each pass compares all pairs of lines.
         bool includeMore = true;
         while (includeMore)
         {
            includeMore = false;
            foreach (var line0 in this.connectedLines[this.curGdtIndex])
            {
               if (!line0.Include)
                  continue;
               int ndx0 = line0.I0.Index;
               int ndx1 = line0.I1.Index;
               foreach (var line1 in this.connectedLines[this.curGdtIndex])
               {
                  if (line0 == line1)
                     continue;
                  int ndx2 = line1.I0.Index;
                  int ndx3 = line1.I1.Index;
                  if (ndx0 == ndx2 || ndx0 == ndx3 || ndx1 == ndx2 || ndx1 == ndx3)
                  {
                     if (!line1.Include)
                     {
                        line1.Include = true;
                        includeMore = true;
                     }
                  }
               }
            }
         }
      }

      private void RemoveLinesNotInEnvelope(ICadGdtAnnotation gdt)
      {
         // Builds the envelope rectangle the same way as AddAllLinesAndTriangles, but widened by
         // only 0.01 text heights.
         if (gdt.QipEnvelope != null && gdt.QipEnvelope.Count > 0)
         {
            var splitTool = new GdtSplitTool();
            var envelopeList = new List<GdtSplitEnvelope>(gdt.QipEnvelope.Select(x => new GdtSplitEnvelope(x)));
            var combinedEnvelope = splitTool.GetCombinedEnvelope(envelopeList);
            var points = combinedEnvelope.p;
            var start = points[2];
            var end = points[3];
            var startCorner = points[0];
            var endCorner = points[1];

            var Y_Axis = new Vector3d(end.X - start.X, end.Y - start.Y, end.Z - start.Z).NormalizeInPlace();
            var X_Axis = new Vector3d(startCorner.X - start.X, startCorner.Y - start.Y, startCorner.Z - start.Z).NormalizeInPlace();
            var Z_Axis = Y_Axis.Cross(X_Axis).NormalizeInPlace();
            this.SetupTransform(X_Axis, Z_Axis);

            var minCorner = this.PointOnPlane(start);
            var maxCorner = this.PointOnPlane(endCorner);

            var epsilon = this.textHeightInMeters * .01; // extent the envelope little more.
            var min = new Vector3d(minCorner.X - epsilon, minCorner.Y - epsilon, minCorner.Z);
            var max = new Vector3d(maxCorner.X + epsilon, maxCorner.Y + epsilon, maxCorner.Z);

            foreach (var curLine in this.connectedLines[this.curGdtIndex])
            {
               if (!curLine.Include)
                  continue;
               Coords3f c0 = this.GetConnectedLineVertex(curLine.I0.Index, this.curGdtIndex);
               Coords3f c1 = this.GetConnectedLineVertex(curLine.I1.Index, this.curGdtIndex);
               var point0 = new Vector3d(c0.x, c0.y, c0.z);
               var point1 = new Vector3d(c1.x, c1.y, c1.z);
               var newPoint0 = this.PointOnPlane(point0);
               var newPoint1 = this.PointOnPlane(point1);
               var centerPoint = new Vector3d((newPoint0.X + newPoint1.X) / 2, (newPoint0.Y + newPoint1.Y) / 2, (newPoint0.Z + newPoint1.Z) / 2);
               // A line is excluded only when one of its ends is outside and its midpoint is
               // outside too. Example: a line with one end just past the edge but its midpoint
               // inside stays.
               if (!this.PointInEnvelope(newPoint0, min, max) || !this.PointInEnvelope(newPoint1, min, max))
               {
                  if (!this.PointInEnvelope(centerPoint, min, max))
                     curLine.Include = false;
               }
            }

            // Restoring connected lines afterwards means a symbol survives whole if any one of its
            // lines passed.
            this.IncludeConnectedLines();
         }
      }

      private void RemoveUnwantedDimensionLines(ICadGdtAnnotation gdt)
      {
         List<Coords3f> datumNdxVertList = null;

         // The datum outline is searched in the raw primitives before any line is removed, and its
         // box is applied last.
         var datumNdx = this.FindDatumControlIndices();
         if (datumNdx != null)
         {
            datumNdxVertList = this.GetDatumBoxVerts(datumNdx);
         }

         // first remove the dimension lines at end points
         if (gdt.QipZExtLineEnd1 != null)
         {
            // Each Z extension end is matched to the nearest end of an included line. Lines along
            // the dimension normal, or in line with that end, are then excluded.
            int ndx0 = this.GetGdtLineVertexIndexCreo(gdt.QipZExtLineEnd1, false);
            if (ndx0 >= 0)
               this.RemoveZExtLines(ndx0, gdt.QipDimensionNormal);
         }

         if (gdt.QipZExtLineEnd2 != null)
         {
            int ndx0 = this.GetGdtLineVertexIndexCreo(gdt.QipZExtLineEnd2, false);
            if (ndx0 >= 0)
               this.RemoveZExtLines(ndx0, gdt.QipDimensionNormal);
         }

         // remove arrow points

         var removePoints = new List<int>();

         // An arrow tip is matched to the nearest included line end, and a ring of equidistant
         // ends around the tip adds one of its points as well.
         if (gdt.QipArrow1Location != null)
         {
            int ndx = this.GetGdtLineVertexIndexCreo(gdt.QipArrow1Location, false);
            if (ndx >= 0)
            {
               removePoints.Add(ndx);
               var c = this.GetConnectedLineVertex(ndx, this.curGdtIndex);
               var c0 = new Vector3d(c.x, c.y, c.z);
               int circleNdx = this.GetCircleStyleArrowIndex(c0, false);
               if (circleNdx >= 0)
               {
                  removePoints.Add(circleNdx);
               }
            }
         }

         if (gdt.QipArrow2Location != null)
         {
            int ndx = this.GetGdtLineVertexIndexCreo(gdt.QipArrow2Location, false);
            if (ndx >= 0)
            {
               removePoints.Add(ndx);
               Coords3f c = this.GetConnectedLineVertex(ndx, this.curGdtIndex);
               var c0 = new Vector3d(c.x, c.y, c.z);
               int circleNdx = this.GetCircleStyleArrowIndex(c0, false);
               if (circleNdx >= 0)
               {
                  removePoints.Add(circleNdx);
               }
            }
         }

         // The witness locations and Z extension ends are matched after the Z extension lines were
         // excluded, so these searches see only the lines that remain.
         if (gdt.QipWitness1Location != null)
         {
            int ndx = this.GetGdtLineVertexIndexCreo(gdt.QipWitness1Location, false);
            if (ndx >= 0)
            {
               removePoints.Add(ndx);
            }
         }

         if (gdt.QipWitness2Location != null)
         {
            int ndx = this.GetGdtLineVertexIndexCreo(gdt.QipWitness2Location, false);
            if (ndx >= 0)
            {
               removePoints.Add(ndx);
            }
         }

         if (gdt.QipZExtLineEnd1 != null)
         {
            int ndx = this.GetGdtLineVertexIndexCreo(gdt.QipZExtLineEnd1, false);
            if (ndx >= 0)
            {
               removePoints.Add(ndx);
            }
         }

         if (gdt.QipZExtLineEnd2 != null)
         {
            int ndx = this.GetGdtLineVertexIndexCreo(gdt.QipZExtLineEnd2, false);
            if (ndx >= 0)
            {
               removePoints.Add(ndx);
            }
         }

         // All matched points are flood-removed together, taking the lines connected to them and
         // the lines passing through them.
         if (removePoints.Count > 0)
         {
            this.RemoveLinesOnPoints(removePoints);
         }

         if (datumNdxVertList != null)
         {
            this.RemoveLinesInBox(datumNdxVertList);
         }
      }


      private void RemoveLinesOnPoint(int index)
      {
         // Excludes only lines with an end at index. Unlike RemoveLinesOnPoints there is no flood,
         // so lines connected to them stay.
         foreach (var curLine in this.connectedLines[this.curGdtIndex])
         {
            if (!curLine.Include)
               continue;
            if (curLine.I0.Index == index || curLine.I1.Index == index)
            {
               curLine.Include = false;
            }
         }
      }

      private void RemoveUnwantedSurfaceFinishLines(ICadGdtAnnotation gdt)
      {
         if (gdt.QipSurfaceFinishLeaders != null && gdt.QipSurfaceFinishLeaders.Count > 0)
         {
            // The symbol's location is matched to the nearest end among all lines, including
            // excluded ones, and only the lines touching that end are excluded.
            var point = gdt.QipSurfaceFinishLocation;
            int ndx = this.GetGdtLineVertexIndexCreo(point, true);
            this.RemoveLinesOnPoint(ndx);
            if (gdt.QipSurfaceFinishLeaders != null)
            {
               // Each leader point is matched to the nearest included line end. Misses (-1) are
               // dropped, and the rest are flood-removed.
               var points = new List<int>(gdt.QipSurfaceFinishLeaders.Select(leader => this.GetGdtLineVertexIndexCreo(leader, false)).Where(index => index >= 0));
               if (points.Count > 0)
               {
                  this.RemoveLinesOnPoints(points);
               }
            }
         }
      }

      private void RemoveUnwantedLines(ICadGdtAnnotation gdt)
      {
         // Dispatches by annotation type; any other type leaves the lines unchanged.
         switch (gdt.GdtType)
         {
            case GdtType.Dimension:
               this.RemoveUnwantedDimensionLines(gdt);
               break;
            case GdtType.SurfaceFinish:
               this.RemoveUnwantedSurfaceFinishLines(gdt);
               break;
         }
      }

      private void RemoveLinesInBox(List<Coords3f> boxPoints)
      {
         // boxPoints holds the minimum and maximum corners from GetDatumBoxVerts.
         float xMin = boxPoints[0].x;
         float yMin = boxPoints[0].y;
         float zMin = boxPoints[0].z;
         float xMax = boxPoints[1].x;
         float yMax = boxPoints[1].y;
         float zMax = boxPoints[1].z;

         // A line is excluded when its first end lies strictly inside the box; its second end is
         // not tested.
         foreach (var curLine in this.connectedLines[this.curGdtIndex])
         {
            if (!curLine.Include)
               continue;

            var v0 = this.GetConnectedLineVertex(curLine.I0.Index, this.curGdtIndex);

            if (v0.x < xMax && v0.x > xMin && v0.y < yMax && v0.y > yMin && v0.z < zMax && v0.z > zMin)
            {
               curLine.Include = false;
            }
         }

         var removePoints = new List<int>();
         var boxVector1 = new Vector3d(boxPoints[0].x, boxPoints[0].y, boxPoints[0].z);
         var boxVector2 = new Vector3d(boxPoints[1].x, boxPoints[1].y, boxPoints[1].z);

         // The line ends nearest the two box corners, searched among all lines, are then
         // flood-removed, taking the lines connected to them and the lines passing through them.
         int ptIndex = this.GetGdtLineVertexIndexCreo(boxVector1, true);
         if (ptIndex >= 0)
            removePoints.Add(ptIndex);
         ptIndex = this.GetGdtLineVertexIndexCreo(boxVector2, true);
         if (ptIndex >= 0)
            removePoints.Add(ptIndex);

         this.RemoveLinesOnPoints(removePoints);
      }

      private void RemoveZExtLines(int zExtIndex, Vector3d normal)
      {
         // c0 is the Z extension end point.
         var c0 = this.GetConnectedLineVertex(zExtIndex, this.curGdtIndex);

         foreach (var curLine in this.connectedLines[this.curGdtIndex])
         {
            if (!curLine.Include)
               continue;

            // With a dimension normal, the test depends only on direction. Any included line whose
            // unit direction, in either sense, matches the normalised normal within 0.001 per
            // component is excluded, wherever it lies.
            if (normal != null)
            {
               var dimNorm = normal.Normalize();
               var v0 = this.GetConnectedLineVertex(curLine.I0.Index, this.curGdtIndex);
               var v1 = this.GetConnectedLineVertex(curLine.I1.Index, this.curGdtIndex);
               var d0 = new Vector3d(v1.x - v0.x, v1.y - v0.y, v1.z - v0.z);
               var d1 = new Vector3d(v0.x - v1.x, v0.y - v1.y, v0.z - v1.z);
               d0.NormalizeInPlace();
               d1.NormalizeInPlace();
               double xDiff0 = Math.Abs(d0.X - dimNorm.X);
               double yDiff0 = Math.Abs(d0.Y - dimNorm.Y);
               double zDiff0 = Math.Abs(d0.Z - dimNorm.Z);
               double xDiff1 = Math.Abs(d1.X - dimNorm.X);
               double yDiff1 = Math.Abs(d1.Y - dimNorm.Y);
               double zDiff1 = Math.Abs(d1.Z - dimNorm.Z);

               if (xDiff0 < .001 && yDiff0 < .001 && zDiff0 < .001)
               {
                  curLine.Include = false;
               }

               if (xDiff1 < .001 && yDiff1 < .001 && zDiff1 < .001)
               {
                  curLine.Include = false;
               }
            }
            else
            {
               // Without a normal, a line is excluded when the Z extension end lies on its
               // infinite extension, that is, when the directions from v0 to v1 and from v0 to c0
               // are parallel or opposite within 0.001°.
               var v0 = this.GetConnectedLineVertex(curLine.I0.Index, this.curGdtIndex);
               var v1 = this.GetConnectedLineVertex(curLine.I1.Index, this.curGdtIndex);
               var d0 = new Vector3d(v1.x - v0.x, v1.y - v0.y, v1.z - v0.z);
               var d1 = new Vector3d(c0.x - v0.x, c0.y - v0.y, c0.z - v0.z);
               d0.NormalizeInPlace();
               d1.NormalizeInPlace();
               double angle = Angle(d0, d1);
               if (angle < .001 || angle > 179.999)
               {
                  curLine.Include = false;
               }
            }
         }
      }

      /// <summary>
      /// Clears the image data and takes the primitives of the GD&T.
      /// </summary>
      /// <param name="gdt">The GD&T annotation</param>
      private void Init(ICadGdtAnnotation gdt)
      {
         // The image lists start empty on each call; the connected lists are handled by the other
         // Init overload.
         this.imageLineVertex.Clear();
         this.imageLines.Clear();
         this.imageLineIndex.Clear();
         this.imageTriangles.Clear();
         this.curPrimitives = gdt.VisualRepresentation;
      }

      private void InitViewVectors(ICameraSettings cameraSettings)
      {
         // dir is the reversed view direction, so it points toward the camera.
         this.dir = new Vector3d(cameraSettings.ViewDirection);
         this.up = new Vector3d(cameraSettings.UpVector);
         this.dir.X *= -1.0;
         this.dir.Y *= -1.0;
         this.dir.Z *= -1.0;
         this.dir.NormalizeInPlace();
         this.up.NormalizeInPlace();
         // Re-deriving up as dir × xAxis makes it exactly perpendicular to dir even when the
         // camera's up vector is not. Example: view (0,0,-1) with up (0,1,0.2) yields up (0,1,0).
         this.xAxis = this.up.Cross(this.dir);
         this.xAxis.NormalizeInPlace();
         this.up = this.dir.Cross(this.xAxis);
         this.up.NormalizeInPlace();
         // The target point lies TargetDistance along the view direction from the camera position;
         // Calc3DPositionCreo measures from it.
         this.lookAtPoint = cameraSettings.Position.ScaleAndAdd(cameraSettings.ViewDirection, cameraSettings.TargetDistance);
      }

      private float GetGdtScale()
      {
         // The scale is inversely proportional to text height, so text of any size maps to the
         // same image size. Example: a text height of 0.00303283 m gives scale 1, and twice that
         // height gives 0.5.
         return 0.00303283f / this.textHeightInMeters;
      }

      private ConnectedIndex GetConnectedLineIndex(int index)
      {
         // There is one ConnectedIndex per primitive vertex index per call. All lines meeting at a
         // vertex share that node, which is what lets the flood removal walk from line to line.
         if (this.connectedLineIndex[this.curGdtIndex].ContainsKey(index))
         {
            return this.connectedLineIndex[this.curGdtIndex][index];
         }

         var connIndex = new ConnectedIndex(index);
         this.connectedLineIndex[this.curGdtIndex].Add(index, connIndex);
         return connIndex;
      }

      private void GetImageLinesAndTriangles()
      {
         // Copies this call's included lines and all of its triangles into the image lists, with
         // coordinates multiplied by the text-height scale. Each line gets two new image vertices
         // and each triangle three.
         float scale = this.GetGdtScale();
         for (int i = this.curGdtIndex; i < this.connectedLines.Count; i++)
         {
            foreach (var conLine in this.connectedLines[i])
            {
               if (!conLine.Include)
                  continue;
               var c0 = this.GetConnectedLineVertex(conLine.I0.Index, i);
               c0.x *= scale;
               c0.y *= scale;
               c0.z *= scale;

               int im0 = this.GetImageLineIndex(c0);
               var c1 = this.GetConnectedLineVertex(conLine.I1.Index, i);
               c1.x *= scale;
               c1.y *= scale;
               c1.z *= scale;
               int im1 = this.GetImageLineIndex(c1);
               // The line's IncludeInImage becomes the image line's Draw flag, so hidden triangle
               // edges count for bounds but are not drawn.
               var line = new ImageLine(im0, im1, conLine.IncludeInImage);
               this.imageLines.Add(line);
            }

            // Triangles have no Include flag, so every recorded triangle is copied regardless of
            // line removal.
            foreach (var conTri in this.connectedTriangles[i])
            {
               var c0 = this.GetConnectedLineVertex(conTri.I0, i);
               c0.x *= scale;
               c0.y *= scale;
               c0.z *= scale;

               int im0 = this.GetImageLineIndex(c0);
               var c1 = this.GetConnectedLineVertex(conTri.I1, i);
               c1.x *= scale;
               c1.y *= scale;
               c1.z *= scale;
               int im1 = this.GetImageLineIndex(c1);
               var c2 = this.GetConnectedLineVertex(conTri.I2, i);
               c2.x *= scale;
               c2.y *= scale;
               c2.z *= scale;
               int im2 = this.GetImageLineIndex(c2);
               var triangle = new ImageTriangle(im0, im1, im2);
               this.imageTriangles.Add(triangle);
            }
         }
      }

      private bool GenerateImageLinesAndTriangles(ICadGdtAnnotation gdt, ICameraSettings cameraSettings)
      {
         this.GetImageLinesAndTriangles();

         // A given orientation places the image in that plane. Without one, OrientGdt derives the
         // plane from the geometry and the camera.
         var orientation = gdt.Orientation;
         if (orientation != null)
         {
            this.OrientNote(orientation);
         }
         else
         {
            this.OrientGdt(cameraSettings);
         }

         // After orienting, the image is shifted so its lowest x and y are 0 and then flattened;
         // only x and y matter from here on.
         this.MoveTo2DOrigin();
         this.DropZForDrawing();

         return this.imageLines.Count > 0;
      }

      private void OrientNote(IGdtOrientation orientation)
      {
         float[] outPt = new float[3];
         var zeroPoint = new Vector3d(0, 0, 0);
         this.Identity();
         // Looking from the origin toward −PlaneNormal maps PlaneNormal to +z and PlaneUpDirection
         // to +y. With the eye at the origin, no translation is added.
         var revDir = zeroPoint.ScaleAndAdd(orientation.PlaneNormal, -1.0);
         this.LookAt((float)zeroPoint.X, (float)zeroPoint.Y, (float)zeroPoint.Z, (float)revDir.X, (float)revDir.Y, (float)revDir.Z, (float)orientation.PlaneUpDirection.X, (float)orientation.PlaneUpDirection.Y, (float)orientation.PlaneUpDirection.Z);
         // upVector and planeNormal record the placement for DrawImage and Calc3DPositionCreo.
         this.upVector.Set(orientation.PlaneUpDirection.X, orientation.PlaneUpDirection.Y, orientation.PlaneUpDirection.Z);
         this.planeNormal.Set(orientation.PlaneNormal);
         this.planeNormal.NormalizeInPlace();
         for (int i = 0; i < this.imageLineVertex.Count; i++)
         {
            var vert = this.imageLineVertex[i];
            this.MapVertex(vert.x, vert.y, vert.z, outPt);
            this.imageLineVertex[i] = new Coords3f(outPt[0], outPt[1], outPt[2]);
         }
      }

      private void OrientGdt(ICameraSettings cameraSettings)
      {
         float[] outPt = new float[3];
         bool foundPlane = false;
         // Searches ordered triples of image vertices for the first that is not nearly collinear,
         // and that triple alone sets the plane. The search is cubic in the vertex count. If no
         // triple qualifies, the vertices are left as they are and planeNormal and upVector keep
         // their previous values.
         for (int i0 = 0; i0 < this.imageLineVertex.Count; ++i0)
         {
            var c0 = this.imageLineVertex[i0];
            for (int i1 = 0; i1 < this.imageLineVertex.Count; ++i1)
            {
               if (i1 == i0)
                  continue;
               var c1 = this.imageLineVertex[i1];
               for (int i2 = 0; i2 < this.imageLineVertex.Count; ++i2)
               {
                  if (i2 == i1 || i2 == i0)
                     continue;
                  var c2 = this.imageLineVertex[i2];

                  bool isDefined = this.PointsDefinePlane(c0, c1, c2);

                  if (isDefined)
                  {
                     var normal = this.CalcNormal(c0, c1, c2, cameraSettings);

                     // planeNormal keeps the unsnapped, camera-facing normal; the snapped copy
                     // drives the branch choice and the rotation below.
                     this.planeNormal.Set(normal);
                     this.planeNormal.NormalizeInPlace();

                     normal = this.ModelPlaneNormal(normal);

                     // position is provisional here; DrawImage replaces it with
                     // Calc3DPositionCreo's result.
                     this.position.Set(c0.x / this.GetGdtScale(), c0.y / this.GetGdtScale(), c0.z / this.GetGdtScale());

                     this.upVector.Set(this.up.X, this.up.Y, this.up.Z);
                     var reverseView = new Vector3d(cameraSettings.ViewDirection);
                     reverseView.X *= -1.0;
                     reverseView.Y *= -1.0;
                     reverseView.Z *= -1.0;
                     reverseView.NormalizeInPlace();
                     // If the snapped normal is within 0.01° of the direction toward the camera,
                     // the text already faces the viewer and the plain camera view is used.
                     double angle = Angle(reverseView, normal);
                     if (Math.Abs(angle) > .01)
                     {
                        // Rotating by angle about normal × reverseView turns the normal onto the
                        // direction toward the camera, laying the text flat toward the viewer.
                        // Rotate is applied before LookAt, so the rotation acts first on each
                        // vertex.
                        var axis = normal.Cross(reverseView);
                        axis.NormalizeInPlace();

                        var modelPlane = this.GetNormalModelPlane(normal);

                        if (modelPlane == GdtNormalModelPlane.None)
                        {
                           this.Identity();
                           var lookat = cameraSettings.Position.ScaleAndAdd(cameraSettings.ViewDirection, cameraSettings.TargetDistance);
                           this.Rotate((float)angle, (float)axis.X, (float)axis.Y, (float)axis.Z);
                           this.LookAt((float)cameraSettings.Position.X, (float)cameraSettings.Position.Y, (float)cameraSettings.Position.Z, (float)lookat.X, (float)lookat.Y, (float)lookat.Z, (float)this.up.X, (float)this.up.Y, (float)this.up.Z);
                           this.upVector.Set(this.up.X, this.up.Y, this.up.Z);
                           for (int i = 0; i < this.imageLineVertex.Count; i++)
                           {
                              var vert = this.imageLineVertex[i];
                              this.MapVertex(vert.x, vert.y, vert.z, outPt);
                              this.imageLineVertex[i] = new Coords3f(outPt[0], outPt[1], outPt[2]);
                           }
                        }
                        else if (modelPlane == GdtNormalModelPlane.XY)
                        {
                           // For an axis plane, the text is rewritten from model coordinates: the
                           // in-plane axis closest to screen up becomes image +y, and upVector
                           // records that axis.
                           var modPlaneUp = this.GetNormalModelPlaneUp(GdtNormalModelPlane.XY, cameraSettings);
                           if (modPlaneUp == GdtNormalModelPlaneUp.Y_POS)
                           {
                              this.upVector.Set(0, 1, 0);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.Y_NEG)
                           {
                              this.upVector.Set(0, -1, 0);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.X_POS)
                           {
                              this.upVector.Set(1, 0, 0);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.X_NEG)
                           {
                              this.upVector.Set(-1, 0, 0);
                           }

                           // Each case drops the normal's coordinate and swaps or negates the
                           // other two so the chosen axis points up. The sign depends on whether
                           // the normal is +Z or −Z, so the text reads unmirrored from the side
                           // the normal faces. Example: Y_POS with normal +Z keeps (x, y), and
                           // with −Z negates x.
                           for (int i = 0; i < this.imageLineVertex.Count; i++)
                           {
                              var vert = this.imageLineVertex[i];
                              if (modPlaneUp == GdtNormalModelPlaneUp.Y_POS)
                              {
                                 if (normal.Z == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.x, vert.y, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.x, vert.y, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.Y_NEG)
                              {
                                 if (normal.Z == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.x, -vert.y, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.x, -vert.y, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.X_POS)
                              {
                                 // Example: X_POS with normal +Z sends model +x to image +y and
                                 // model +y to image −x, a quarter turn.
                                 if (normal.Z == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.y, vert.x, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.y, vert.x, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.X_NEG)
                              {
                                 if (normal.Z == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.y, -vert.x, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.y, -vert.x, 0);
                                 }
                              }
                           }
                        }
                        else if (modelPlane == GdtNormalModelPlane.ZX)
                        {
                           // ZX plane, normal ±Y: the same scheme, with x and z as the in-plane
                           // axes.
                           var modPlaneUp = this.GetNormalModelPlaneUp(GdtNormalModelPlane.ZX, cameraSettings);
                           if (modPlaneUp == GdtNormalModelPlaneUp.X_POS)
                           {
                              this.upVector.Set(1, 0, 0);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.X_NEG)
                           {
                              this.upVector.Set(-1, 0, 0);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.Z_POS)
                           {
                              this.upVector.Set(0, 0, 1);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.Z_NEG)
                           {
                              this.upVector.Set(0, 0, -1);
                           }

                           for (int i = 0; i < this.imageLineVertex.Count; i++)
                           {
                              var vert = this.imageLineVertex[i];
                              if (modPlaneUp == GdtNormalModelPlaneUp.X_POS)
                              {
                                 if (normal.Y == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.z, vert.x, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.z, vert.x, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.X_NEG)
                              {
                                 if (normal.Y == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.z, -vert.x, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.z, -vert.x, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.Z_POS)
                              {
                                 if (normal.Y == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.x, vert.z, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.x, vert.z, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.Z_NEG)
                              {
                                 if (normal.Y == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.x, -vert.z, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.x, -vert.z, 0);
                                 }
                              }
                           }
                        }
                        else if (modelPlane == GdtNormalModelPlane.YZ)
                        {
                           // YZ plane, normal ±X: the same scheme, with y and z as the in-plane
                           // axes.
                           var modPlaneUp = this.GetNormalModelPlaneUp(GdtNormalModelPlane.YZ, cameraSettings);
                           if (modPlaneUp == GdtNormalModelPlaneUp.Z_POS)
                           {
                              this.upVector.Set(0, 0, 1);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.Z_NEG)
                           {
                              this.upVector.Set(0, 0, -1);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.Y_POS)
                           {
                              this.upVector.Set(0, 1, 0);
                           }
                           else if (modPlaneUp == GdtNormalModelPlaneUp.Y_NEG)
                           {
                              this.upVector.Set(0, -1, 0);
                           }

                           for (int i = 0; i < this.imageLineVertex.Count; i++)
                           {
                              var vert = this.imageLineVertex[i];
                              if (modPlaneUp == GdtNormalModelPlaneUp.Z_POS)
                              {
                                 if (normal.X == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.y, vert.z, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.y, vert.z, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.Z_NEG)
                              {
                                 if (normal.X == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.y, -vert.z, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.y, -vert.z, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.Y_POS)
                              {
                                 if (normal.X == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.z, vert.y, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.z, vert.y, 0);
                                 }
                              }
                              else if (modPlaneUp == GdtNormalModelPlaneUp.Y_NEG)
                              {
                                 if (normal.X == 1)
                                 {
                                    this.imageLineVertex[i] = new Coords3f(vert.z, -vert.y, 0);
                                 }
                                 else
                                 {
                                    this.imageLineVertex[i] = new Coords3f(-vert.z, -vert.y, 0);
                                 }
                              }
                           }
                        }
                     }
                     else
                     {
                        // Text that already faces the camera is simply viewed through the camera.
                        // The translation this adds is removed later by MoveTo2DOrigin and
                        // DropZForDrawing.
                        this.Identity();
                        var lookat = cameraSettings.Position.ScaleAndAdd(cameraSettings.ViewDirection, cameraSettings.TargetDistance);
                        this.LookAt((float)cameraSettings.Position.X, (float)cameraSettings.Position.Y, (float)cameraSettings.Position.Z, (float)lookat.X, (float)lookat.Y, (float)lookat.Z, (float)this.up.X, (float)this.up.Y, (float)this.up.Z);
                        this.upVector.Set(this.up.X, this.up.Y, this.up.Z);
                        for (int i = 0; i < this.imageLineVertex.Count; i++)
                        {
                           var vert = this.imageLineVertex[i];
                           this.MapVertex(vert.x, vert.y, vert.z, outPt);
                           this.imageLineVertex[i] = new Coords3f(outPt[0], outPt[1], outPt[2]);
                        }
                     }

                     // Stops all three loops after the first usable triple.
                     foundPlane = true;
                  }

                  if (foundPlane)
                     break;
               }

               if (foundPlane)
                  break;
            }

            if (foundPlane)
               break;
         }
      }

      private void CalcFullBoundingRect(bool addMargin)
      {
         // Starts from inverted extremes so the first vertex sets all four values. Lines off the
         // current text line are skipped, but hidden lines are not. With no qualifying line, the
         // extremes stay at float.MaxValue and float.MinValue.
         this.leftFull.x = float.MaxValue;
         this.rightFull.x = float.MinValue;
         this.topFull.y = float.MinValue;
         this.bottomFull.y = float.MaxValue;
         foreach (var imageLn in this.imageLines)
         {
            if (!imageLn.OnLine)
               continue;
            int ndx0 = imageLn.I0;
            int ndx1 = imageLn.I1;
            var c0 = this.imageLineVertex[ndx0];
            var c1 = this.imageLineVertex[ndx1];
            var v = c0;
            if (v.x < this.leftFull.x)
               this.leftFull.x = v.x;
            if (v.x > this.rightFull.x)
               this.rightFull.x = v.x;
            if (v.y > this.topFull.y)
               this.topFull.y = v.y;
            if (v.y < this.bottomFull.y)
               this.bottomFull.y = v.y;
            v = c1;
            if (v.x < this.leftFull.x)
               this.leftFull.x = v.x;
            if (v.x > this.rightFull.x)
               this.rightFull.x = v.x;
            if (v.y > this.topFull.y)
               this.topFull.y = v.y;
            if (v.y < this.bottomFull.y)
               this.bottomFull.y = v.y;
         }

         // The margin is added only for the final rectangle, after the line split has used the raw
         // one.
         if (addMargin)
         {
            this.leftFull.x -= Margin;
            this.rightFull.x += Margin;
            this.bottomFull.y -= Margin;
            this.topFull.y += Margin;
         }
      }

      private void MoveTo2DOrigin()
      {
         // Takes the minimum over every image vertex, triangle vertices included, so after the
         // shift no x or y is negative. Example: vertices (−2, 5) and (3, 1) become (0, 4) and (5,
         // 0).
         float minX = float.MaxValue;
         float minY = float.MaxValue;
         foreach (var vert in this.imageLineVertex)
         {
            float x = vert.x;
            float y = vert.y;
            if (x < minX)
               minX = x;
            if (y < minY)
               minY = y;
         }

         for (int i = 0; i < this.imageLineVertex.Count; i++)
         {
            var vert = this.imageLineVertex[i];
            this.imageLineVertex[i] = new Coords3f(vert.x - minX, vert.y - minY, vert.z);
         }
      }

      private void DropZForDrawing()
      {
         // From here the image is 2D; z is read again only by CoordsAreSame, where it is now
         // always 0.
         for (int i = 0; i < this.imageLineVertex.Count; i++)
         {
            var vert = this.imageLineVertex[i];
            this.imageLineVertex[i] = new Coords3f(vert.x, vert.y, 0);
         }
      }

      private bool CoordsAreSame(Coords3f c0, Coords3f c1)
      {
         // Coordinates count as equal within 0.000001 on every axis. Coordinates are compared
         // rather than indices because image vertices are never shared between lines and
         // triangles.
         if (Math.Abs(c1.x - c0.x) < .000001f && Math.Abs(c1.y - c0.y) < .000001f && Math.Abs(c1.z - c0.z) < .000001f)
         {
            return true;
         }
         return false;
      }

      private void IncludeOnlyDataOnLine(int lineNumber, int totalLineNumber, Coords3f top, Coords3f bottom)
      {
         float height = top.y - bottom.y;
         float oneLineHeight = height / totalLineNumber;
         float lineHeightMax = height - ((lineNumber + 1) * oneLineHeight) + .000001f;
         float lineHeightMin = height - ((lineNumber * oneLineHeight));
         foreach (var ln in this.imageLines)
         {
            int ndx0 = ln.I0;
            int ndx1 = ln.I1;
            var c0 = this.imageLineVertex[ndx0];
            var c1 = this.imageLineVertex[ndx1];
            float avgHeight = (c0.y + c1.y) / 2;
            // A line whose average y falls outside the band is turned off, and nothing here turns
            // it back on. A stroke centred exactly on a band boundary goes to the band below.
            if (avgHeight < lineHeightMax || avgHeight > lineHeightMin)
               ln.OnLine = false;
         }

         // A triangle stays on only if one of its corners coincides with an end of a line still
         // on. Hidden triangle edges and lines touching triangles share the triangles'
         // coordinates, so each triangle follows the strokes of its own line.
         foreach (var tri in this.imageTriangles)
         {
            tri.OnLine = false;
            int ndx0 = tri.I0;
            int ndx1 = tri.I1;
            int ndx2 = tri.I2;
            Coords3f c0 = this.imageLineVertex[ndx0];
            Coords3f c1 = this.imageLineVertex[ndx1];
            Coords3f c2 = this.imageLineVertex[ndx2];

            for (int i = 0; i < this.imageLines.Count; i++)
            {
               var ln = this.imageLines[i];
               if (!ln.OnLine)
                  continue;
               int n0 = ln.I0;
               int n1 = ln.I1;
               var d0 = this.imageLineVertex[n0];
               var d1 = this.imageLineVertex[n1];
               if (this.CoordsAreSame(c0, d0) || this.CoordsAreSame(c1, d0) || this.CoordsAreSame(c2, d0) || this.CoordsAreSame(c0, d1) || this.CoordsAreSame(c1, d1) || this.CoordsAreSame(c2, d1))
               {
                  tri.OnLine = true;
                  break;
               }
            }
         }
      }

      private void AppendImageLine(Coords3f v0, Coords3f v1)
      {
         // Adds a drawn, on-line segment with two new vertices, in the final 2D coordinates, for
         // frame edges.
         int ndx0 = this.GetImageLineIndex(v0);
         int ndx1 = this.GetImageLineIndex(v1);
         var newLine = new ImageLine(ndx0, ndx1, true);
         this.imageLines.Add(newLine);
      }

      private MultiLineEnvelopeData MultiLineEnvelope(int lineNumber, int totalLineNumber, Coords3f top, Coords3f bottom)
      {
         // Uses the same band as IncludeOnlyDataOnLine; here lineHeightMin is the lower edge and
         // lineHeightMax the upper one. The band is then shrunk by a tenth of its height at each
         // edge.
         float height = top.y - bottom.y;
         float oneLineHeight = height / totalLineNumber;
         float lineHeightMin = height - ((lineNumber + 1) * oneLineHeight);
         float lineHeightMax = height - ((lineNumber * oneLineHeight));
         float heightAdj = (lineHeightMax - lineHeightMin) / 10;
         lineHeightMin += heightAdj;
         lineHeightMax -= heightAdj;

         var envelopeLines = new List<ImageLine>();
         for (int i = 0; i < this.imageLines.Count; i++)
         {
            var ln = this.imageLines[i];
            int ndx0 = ln.I0;
            int ndx1 = ln.I1;
            var c0 = this.imageLineVertex[ndx0];
            var c1 = this.imageLineVertex[ndx1];
            float yMin = c0.y < c1.y ? c0.y : c1.y;
            float yMax = c0.y > c1.y ? c0.y : c1.y;
            if (yMax - yMin > oneLineHeight * 1.1 && yMin < lineHeightMin && yMax > lineHeightMax)
            {
               envelopeLines.Add(ln);
            }
         }

         // With a single such stroke, both lines of the data are the same, so xMin equals xMax and
         // the strict x test in AddLinesInMultiLineEnvelope matches nothing. No frame edges are
         // added and the stroke is not turned on.
         if (envelopeLines.Count == 1)
         {
            envelopeLines.Add(envelopeLines[0]);
            return new MultiLineEnvelopeData(envelopeLines[0], envelopeLines[1], this.imageLineVertex);
         }

         // With exactly two strokes, both are turned on, and horizontal edges at the first
         // stroke's lowest and highest y join them, closing a rectangle. Any other count returns
         // null.
         if (envelopeLines.Count == 2)
         {
            foreach (var imageLn in envelopeLines)
            {
               imageLn.OnLine = true;
            }

            var data = new MultiLineEnvelopeData(envelopeLines[0], envelopeLines[1], this.imageLineVertex);
            var ll = new Coords3f(data.xMin, data.yMin, 0);
            var lr = new Coords3f(data.xMax, data.yMin, 0);
            var ul = new Coords3f(data.xMin, data.yMax, 0);
            var ur = new Coords3f(data.xMax, data.yMax, 0);
            this.AppendImageLine(ll, lr);
            this.AppendImageLine(ul, ur);
            return data;
         }

         return null;
      }

      private void AddLinesInMultiLineEnvelope(MultiLineEnvelopeData multiLineEnvelopeData)
      {
         // Turns on every line with both ends strictly inside the frame rectangle, so content
         // inside the frame on other text lines is drawn too; ends lying on the frame edges do not
         // count.
         for (int i = 0; i < this.imageLines.Count; i++)
         {
            var ln = this.imageLines[i];
            int ndx0 = ln.I0;
            int ndx1 = ln.I1;
            var c0 = this.imageLineVertex[ndx0];
            var c1 = this.imageLineVertex[ndx1];
            if (c0.x > multiLineEnvelopeData.xMin && c0.x < multiLineEnvelopeData.xMax && c0.y > multiLineEnvelopeData.yMin && c0.y < multiLineEnvelopeData.yMax && c1.x > multiLineEnvelopeData.xMin && c1.x < multiLineEnvelopeData.xMax && c1.y > multiLineEnvelopeData.yMin && c1.y < multiLineEnvelopeData.yMax)
            {
               ln.OnLine = true;
            }
         }
      }

      private void AppendGtolBoundingRectangle(MultiLineEnvelopeData multiLineEnvelopeData)
      {
         // Collects the extent of lines still on that have at least one end outside the frame
         // rectangle, that is, this text line's content beside the frame.
         float xMin = float.MaxValue;
         float xMax = float.MinValue;
         float yMin = float.MaxValue;
         float yMax = float.MinValue;
         for (int i = 0; i < this.imageLines.Count; i++)
         {
            var ln = this.imageLines[i];
            if (!ln.OnLine)
               continue;
            int ndx0 = ln.I0;
            int ndx1 = ln.I1;
            var c0 = this.imageLineVertex[ndx0];
            var c1 = this.imageLineVertex[ndx1];
            if (c0.x > multiLineEnvelopeData.xMax || c0.x < multiLineEnvelopeData.xMin || c0.y > multiLineEnvelopeData.yMax || c0.y < multiLineEnvelopeData.yMin || c1.x > multiLineEnvelopeData.xMax || c1.x < multiLineEnvelopeData.xMin || c1.y > multiLineEnvelopeData.yMax || c1.y < multiLineEnvelopeData.yMin)
            {
               if (c0.x < xMin)
                  xMin = c0.x;
               if (c0.x > xMax)
                  xMax = c0.x;
               if (c0.y < yMin)
                  yMin = c0.y;
               if (c0.y > yMax)
                  yMax = c0.y;
               if (c1.x < xMin)
                  xMin = c1.x;
               if (c1.x > xMax)
                  xMax = c1.x;
               if (c1.y < yMin)
                  yMin = c1.y;
               if (c1.y > yMax)
                  yMax = c1.y;
            }
         }

         // If that content lies wholly to the right of the frame, its left edge is pulled to the
         // frame's right edge; if wholly to the left, its right edge is pulled to the frame's left
         // edge. Either way the rectangle drawn next touches the frame.
         if (xMin > multiLineEnvelopeData.xMax)
            xMin = multiLineEnvelopeData.xMax;
         else if (xMax < multiLineEnvelopeData.xMin)
            xMax = multiLineEnvelopeData.xMin;
         // xMin still at float.MaxValue means nothing lay outside the frame. Otherwise a closed
         // four-edge rectangle is appended around the content.
         if (xMin < float.MaxValue)
         {
            var ll = new Coords3f(xMin, yMin, 0);
            var lr = new Coords3f(xMax, yMin, 0);
            var ur = new Coords3f(xMax, yMax, 0);
            var ul = new Coords3f(xMin, yMax, 0);
            this.AppendImageLine(ll, lr);
            this.AppendImageLine(lr, ur);
            this.AppendImageLine(ur, ul);
            this.AppendImageLine(ul, ll);
         }
      }

      private void IncludeOnlyDataInEnvelope(int lineNumber, int totalLineNumber, Coords3f top, Coords3f bottom)
      {
         // Uses the same band split as IncludeOnlyDataOnLine, but both edges move inward by
         // 0.000001, so a stroke centred exactly on a boundary belongs to neither band.
         float height = top.y - bottom.y;
         float oneLineHeight = height / totalLineNumber;
         float lineHeightMax = height - ((lineNumber + 1) * oneLineHeight) + .000001f;
         float lineHeightMin = height - (lineNumber * oneLineHeight) - .000001f;
         foreach (var ln in this.imageLines)
         {
            int ndx0 = ln.I0;
            int ndx1 = ln.I1;
            var c0 = this.imageLineVertex[ndx0];
            var c1 = this.imageLineVertex[ndx1];
            float avgHeight = (c0.y + c1.y) / 2;
            if (avgHeight < lineHeightMax || avgHeight > lineHeightMin)
               ln.OnLine = false;
         }

         // Triangles are matched to kept lines before the frame step, so lines the frame step
         // turns back on do not bring triangles back.
         foreach (var tri in this.imageTriangles)
         {
            tri.OnLine = false;
            int ndx0 = tri.I0;
            int ndx1 = tri.I1;
            int ndx2 = tri.I2;
            Coords3f c0 = this.imageLineVertex[ndx0];
            Coords3f c1 = this.imageLineVertex[ndx1];
            Coords3f c2 = this.imageLineVertex[ndx2];

            for (int i = 0; i < this.imageLines.Count; i++)
            {
               var ln = this.imageLines[i];
               if (!ln.OnLine)
                  continue;
               int n0 = ln.I0;
               int n1 = ln.I1;
               var d0 = this.imageLineVertex[n0];
               var d1 = this.imageLineVertex[n1];
               if (this.CoordsAreSame(c0, d0) || this.CoordsAreSame(c1, d0) || this.CoordsAreSame(c2, d0) || this.CoordsAreSame(c0, d1) || this.CoordsAreSame(c1, d1) || this.CoordsAreSame(c2, d1))
               {
                  tri.OnLine = true;
                  break;
               }
            }
         }

         // for each of the so far unexamined lines, if the line is in the envelope, add it to the image lines
         var data = this.MultiLineEnvelope(lineNumber, totalLineNumber, top, bottom);
         if (data != null)
         {
            this.AddLinesInMultiLineEnvelope(data);
            this.AppendGtolBoundingRectangle(data);
         }
      }

      private GdtImage DrawImage(Coords3f left, Coords3f right, Coords3f top, Coords3f bottom)
      {
         // left, right, top and bottom come from CalcFullBoundingRect(true), and the bitmap covers
         // exactly that rectangle at BitmapScale pixels per unit.
         float width = right.x - left.x;
         float height = top.y - bottom.y;

         int intWidth = (int)(width * BitmapScale);
         int intHeight = (int)(height * BitmapScale);

         // The returned bitmap is the large size divided by AntialiasFactor with integer division,
         // so a 221-pixel width gives 55.
         var bmpSmall = new Bitmap(intWidth / AntialiasFactor, intHeight / AntialiasFactor);
         var gSmall = Graphics.FromImage(bmpSmall);

         // To antialias, we'll make the bitmap bigger, draw on it, then scale image down
         var bmp = new Bitmap(intWidth, intHeight);
         var g = Graphics.FromImage(bmp);
         var pen = new Pen(Color.Black, 3);
         var penWhite = new Pen(Color.Black, 1);
         pen.SetLineCap(System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.DashCap.Round);
         penWhite.SetLineCap(System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.DashCap.Round);
         var brushWhite = new SolidBrush(Color.White);
         var brushBlack = new SolidBrush(Color.Black);
         // The background is filled white before the black strokes are drawn.
         g.FillRectangle(brushWhite, 0, 0, intWidth, intHeight);
         foreach (var ln in this.imageLines)
         {
            // Only lines that are both drawable and on the chosen text line are stroked, so hidden
            // triangle edges are skipped.
            if (!ln.Draw || !ln.OnLine)
               continue;

            int ndx0 = ln.I0;
            int ndx1 = ln.I1;
            var c0 = this.imageLineVertex[ndx0];
            var c1 = this.imageLineVertex[ndx1];
            c0 = new Coords3f(c0.x, c0.y, c0.z);
            c1 = new Coords3f(c1.x, c1.y, c1.z);
            // Coordinates are truncated to pixels and made relative to the rectangle's left and
            // bottom edges. y is flipped with intHeight − y because bitmap rows grow downward.
            int bitmapLeft = (int)(left.x * BitmapScale);
            int bitmapBottom = (int)(bottom.y * BitmapScale);
            int x0 = ((int)(c0.x * BitmapScale)) - bitmapLeft;
            int y0 = ((int)(c0.y * BitmapScale)) - bitmapBottom;
            int x1 = ((int)(c1.x * BitmapScale)) - bitmapLeft;
            int y1 = ((int)(c1.y * BitmapScale)) - bitmapBottom;
            g.DrawLine(pen, x0, intHeight - y0, x1, intHeight - y1);
         }

         int num = this.imageTriangles.Count;
         for (int i = 0; i < num; i++)
         {
            var tri = this.imageTriangles[i];
            // Triangles still on the chosen line are filled solid black, using the same pixel
            // mapping.
            if (!tri.OnLine)
               continue;

            int ndx0 = tri.I0;
            int ndx1 = tri.I1;
            int ndx2 = tri.I2;
            Coords3f c0 = this.imageLineVertex[ndx0];
            Coords3f c1 = this.imageLineVertex[ndx1];
            Coords3f c2 = this.imageLineVertex[ndx2];
            c0 = new Coords3f(c0.x, c0.y, c0.z);
            c1 = new Coords3f(c1.x, c1.y, c1.z);
            c2 = new Coords3f(c2.x, c2.y, c2.z);
            int bitmapLeft = (int)(left.x * BitmapScale);
            int bitmapBottom = (int)(bottom.y * BitmapScale);
            int x0 = ((int)(c0.x * BitmapScale)) - bitmapLeft;
            int y0 = ((int)(c0.y * BitmapScale)) - bitmapBottom;
            int x1 = ((int)(c1.x * BitmapScale)) - bitmapLeft;
            int y1 = ((int)(c1.y * BitmapScale)) - bitmapBottom;
            int x2 = ((int)(c2.x * BitmapScale)) - bitmapLeft;
            int y2 = ((int)(c2.y * BitmapScale)) - bitmapBottom;
            var parr = new Point[3];
            parr[0] = new Point(x0, intHeight - y0);
            parr[1] = new Point(x1, intHeight - y1);
            parr[2] = new Point(x2, intHeight - y2);
            g.FillPolygon(brushBlack, parr);
         }

         // so we can have smoothing, scale it down with bilinear interpolation
         gSmall.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
         gSmall.DrawImage(bmp, 0, 0, (intWidth / AntialiasFactor), (intHeight / AntialiasFactor));

         // The large bitmap is released once its shrunk copy has been drawn.
         bmp.Dispose();
         // Makes upVector perpendicular to planeNormal: ytemp = up × n is the plane's horizontal,
         // and n × ytemp is the in-plane up. Example: n (0,0,1) and up (0,1,0.5) give ytemp
         // (1,0,0) and up (0,1,0).
         this.planeNormal.NormalizeInPlace();
         this.upVector.NormalizeInPlace();
         var ytemp = this.upVector.Cross(this.planeNormal);
         this.upVector = this.planeNormal.Cross(ytemp);
         this.upVector.NormalizeInPlace();

         // The placement point is computed last because Calc3DPositionCreo reads the corrected
         // upVector and planeNormal and overwrites mat.
         this.position = this.Calc3DPositionCreo();
         return new GdtImage(bmpSmall, this.position, this.planeNormal, this.upVector);
      }

      private class ConnectedIndex
      {
         /// <summary>
         /// Index is the primitive vertex index. GdtLines collects every ConnectedLine created with
         /// this node as an end, and the flood removal walks it.
         /// </summary>
         public readonly int Index;
         public readonly IList<ConnectedLine> GdtLines = new List<ConnectedLine>();

         /// <summary>
         ///   Initializes a new instance of the <see cref="ConnectedIndex" /> class.
         /// </summary>
         /// <param name="index">index of vertex</param>
         public ConnectedIndex(int index)
         {
            this.Index = index;
         }
      }

      private class ConnectedLine
      {
         public readonly ConnectedIndex I0;
         public readonly ConnectedIndex I1;
         /// <summary>
         /// Include marks whether the line survives removal and is copied to the image.
         /// IncludeInImage marks whether it is drawn, and is cleared for triangle edges and for
         /// lines touching triangles.
         /// </summary>
         public bool Include = true;
         public bool IncludeInImage = true;

         /// <summary>
         ///   Initializes a new instance of the <see cref="ConnectedLine" /> class.
         /// </summary>
         /// <param name="i0">First point on line</param>
         /// <param name="i1">Second point on line</param>
         public ConnectedLine(ConnectedIndex i0, ConnectedIndex i1)
         {
            this.I0 = i0;
            this.I1 = i1;
            // Creating a line registers it on both end nodes, forming the graph edges that
            // RemoveConnectedLines follows.
            this.I0.GdtLines.Add(this);
            this.I1.GdtLines.Add(this);
         }
      }

      private class ConnectedTriangle
      {
         /// <summary>
         /// Raw primitive vertex indices; the coordinates are looked up in connectedLineVertex when
         /// the image is built.
         /// </summary>
         public readonly int I0;
         public readonly int I1;
         public readonly int I2;

         /// <summary>
         ///   Initializes a new instance of the <see cref="ConnectedTriangle" /> class.
         /// </summary>
         /// <param name="i0">index of first vertex</param>
         /// <param name="i1">index of second vertex</param>
         /// <param name="i2">index of third vertex</param>
         public ConnectedTriangle(int i0, int i1, int i2)
         {
            this.I0 = i0;
            this.I1 = i1;
            this.I2 = i2;
         }
      }

      private class ImageLine
      {
         /// <summary>
         /// I0 and I1 index imageLineVertex. Draw comes from IncludeInImage and never changes.
         /// OnLine starts true, is cleared by the band filters and is set again by the frame steps.
         /// </summary>
         public readonly int I0;
         public readonly int I1;
         public readonly bool Draw = true;
         public bool OnLine = true;

         /// <summary>
         ///   Initializes a new instance of the <see cref="ImageLine" /> class.
         /// </summary>
         /// <param name="i0">index of first image vertex</param>
         /// <param name="i1">index of second image vertex</param>
         /// <param name="draw">whether to draw the line</param>
         public ImageLine(int i0, int i1, bool draw)
         {
            this.I0 = i0;
            this.I1 = i1;
            this.Draw = draw;
         }
      }

      private class ImageTriangle
      {
         public readonly int I0;
         public readonly int I1;
         public readonly int I2;
         /// <summary>
         /// OnLine is reset by the band filters and set again only when a corner matches an end of
         /// a kept line.
         /// </summary>
         public bool OnLine = true;

         /// <summary>
         ///   Initializes a new instance of the <see cref="ImageTriangle" /> class.
         /// </summary>
         /// <param name="i0">index of first image vertex</param>
         /// <param name="i1">index of second image vertex</param>
         /// <param name="i2">index of third image vertex</param>
         public ImageTriangle(int i0, int i1, int i2)
         {
            this.I0 = i0;
            this.I1 = i1;
            this.I2 = i2;
         }
      }

      private class MultiLineEnvelopeData
      {
         public readonly float xMin;
         public readonly float xMax;
         public readonly float yMin;
         public readonly float yMax;

         /// <summary>
         ///   Initializes a new instance of the <see cref="MultiLineEnvelopeData" /> class.
         /// </summary>
         /// <param name="line0">The line0.</param>
         /// <param name="line1">The line1.</param>
         /// <param name="imageLineVertex">Image Vertex Array</param>
         public MultiLineEnvelopeData(ImageLine line0, ImageLine line1, IList<Coords3f> imageLineVertex)
         {
            // The x range spans the first ends of the two lines, and the y range spans the two
            // ends of the first line only. Example: lines from (1,0) to (1,3) and from (5,0) to
            // (5,3) give x from 1 to 5 and y from 0 to 3.
            var v00 = imageLineVertex[line0.I0];
            var v01 = imageLineVertex[line0.I1];
            var v10 = imageLineVertex[line1.I0];
            this.xMin = v00.x < v10.x ? v00.x : v10.x;
            this.xMax = v00.x > v10.x ? v00.x : v10.x;
            this.yMin = v00.y < v01.y ? v00.y : v01.y;
            this.yMax = v00.y > v01.y ? v00.y : v01.y;
         }
      }
   }
}
