/*
 * Merges rectangular split envelopes and filters GD&T annotation geometry against an envelope,
 * working in the envelope's own plane. Each public method builds a frame from envelope corners
 * p[2] (origin), p[3] (along X) and p[0] (along Y), maps points through pointOnPlane, and compares
 * only plane X and Y. RemoveVisDataInEnvelope and KeepVisDataInEnvelope rebuild the annotation's
 * primitives from the triangles and segments outside or inside a slightly enlarged envelope, then
 * replace VisualRepresentation. GetCombinedEnvelope takes the plane bounding box of several
 * envelopes and maps its corners back to 3D. All mapping uses the one float matrix mat, which
 * pointOnPlane resets on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Benchmark;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	/////////////////////////////////////////////////////////////////////////////
    public class GdtSplitTool : IGdtSplitTool
    {
		/// <summary>
		/// Returns the rectangle, in the plane of envelopes[0], that bounds every corner of every
		/// envelope; the list must hold at least one item. Example: plane corners (0,0)-(2,1) and
		/// (1,-1)-(4,3) give (0,-1), (4,-1), (0,3), (4,3). Plane Z of each result corner comes from
		/// the matching corner of the first envelope.
		/// </summary>
		public GdtSplitEnvelope GetCombinedEnvelope(IList<GdtSplitEnvelope> envelopes)
		{
			//get corner points of first envelope
			Vector3d[] p = envelopes[0].p;
			Vector3d a = p[2];
			Vector3d b = p[3];
			Vector3d c = p[0];
			Vector3d d = p[1];

			//compute right-angled axes
			Vector3d xAxis = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z).NormalizeInPlace();
			Vector3d yAxis = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z).NormalizeInPlace();
			Vector3d zAxis = xAxis.Cross(yAxis).NormalizeInPlace();

			//intial coordinates in plane
			Vector3d Min = pointOnPlane(a, xAxis, yAxis, zAxis);
			Vector3d Max = pointOnPlane(b, xAxis, yAxis, zAxis);
			Vector3d Max2 = pointOnPlane(c, xAxis, yAxis, zAxis);
			Vector3d Min2 = pointOnPlane(d, xAxis, yAxis, zAxis);

			//add other envelopes
			for (int env = 0; env < envelopes.Count; env++)
			{
				for(int i = 0; i<4; i++)
				{
					Vector3d p2 = envelopes[env].p[i];
					Vector3d p2_onPlane = pointOnPlane(p2, xAxis, yAxis, zAxis);

					//find min, max on plane
					if (p2_onPlane.X < Min.X)
					{
						Min.X = p2_onPlane.X;
					}
					if (p2_onPlane.Y < Min.Y)
					{
						Min.Y = p2_onPlane.Y;
					}
					if (p2_onPlane.X > Max.X)
					{
						Max.X = p2_onPlane.X;
					}
					if (p2_onPlane.Y < Max.Y)
					{
						Max.Y = p2_onPlane.Y;
					}
					if (p2_onPlane.X < Max2.X)
					{
						Max2.X = p2_onPlane.X;
					}
					if (p2_onPlane.Y > Max2.Y)
					{
						Max2.Y = p2_onPlane.Y;
					}
					if (p2_onPlane.X > Min2.X)
					{
						Min2.X = p2_onPlane.X;
					}
					if (p2_onPlane.Y > Min2.Y)
					{
						Min2.Y = p2_onPlane.Y;
					}
				}
			}

			//transform points back to 3D point
			Matrix4x4 inv_mat = getMatrix().Inverse();
			setMatrix(inv_mat);

			float[] result = new float[3];
			mapVertex((float)Min.X, (float)Min.Y, (float)Min.Z, result);
			Vector3d aa3D = new Vector3d(result[0], result[1], result[2]);

			mapVertex((float)Max.X, (float)Max.Y, (float)Max.Z, result);
			Vector3d bb3D = new Vector3d(result[0], result[1], result[2]);

			mapVertex((float)Max2.X, (float)Max2.Y, (float)Max2.Z, result);
			Vector3d cc3D = new Vector3d(result[0], result[1], result[2]);

			mapVertex((float)Min2.X, (float)Min2.Y, (float)Min2.Z, result);
			Vector3d dd3D = new Vector3d(result[0], result[1], result[2]);

			// Slot order matches the input: slot 2 is the origin corner, slot 3 lies along X, slot
			// 0 along Y and slot 1 is opposite the origin.
			Vector3d[] q2 = new Vector3d[4] { cc3D, dd3D, aa3D, bb3D };
			return new GdtSplitEnvelope(q2);
		}

		/// <summary>
		/// Rebuilds gdt.VisualRepresentation without the geometry inside envelope. Vertices are
		/// copied into a fresh Primitives, and each index list records the indices AddVertex
		/// returns, so old indices are not reused.
		/// </summary>
		public void RemoveVisDataInEnvelope(ICadGdtAnnotation gdt, GdtSplitEnvelope envelope)
		{
			Vector3d[] p = envelope.p;
			Vector3d a = p[2];
			Vector3d b = p[3];
			Vector3d c = p[0];
			Vector3d d = p[1];

			//compute axes
			Vector3d xAxis = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z).NormalizeInPlace();
			Vector3d yAxis = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z).NormalizeInPlace();
			Vector3d zAxis = xAxis.Cross(yAxis).NormalizeInPlace();

			Vector3d Min = pointOnPlane(a, xAxis, yAxis, zAxis);
			Vector3d Max = pointOnPlane(b, xAxis, yAxis, zAxis);
			Vector3d Max2 = pointOnPlane(c, xAxis, yAxis, zAxis);
			Vector3d Min2 = pointOnPlane(d, xAxis, yAxis, zAxis);

			//extend envelope by a fraction of the text height
			double ext = gdt.TextHeightInMeters * 1e-2;
			// Only corners a and d bound the test box, so d must project to larger plane X and Y
			// than a, as it does when a-b and a-c are the rectangle's sides.
			Vector3d Min_ext = new Vector3d(Min.X - ext, Min.Y - ext, Min.Z);
			Vector3d Max_ext = new Vector3d(Min2.X + ext, Min2.Y + ext, Min2.Z);

			Primitives.Primitives oldVis = gdt.VisualRepresentation;
			Primitives.Primitives newVis = new Primitives.Primitives();

			foreach (PrimitiveGroup group in oldVis.PrimitiveGroups)
			{
				// Set once anything in this group survives; groups left with nothing are not added
				// to the result.
				bool hadVis = false;

				// old and new vertex index data
				List<List<int>> ovidata = new List<List<int>>();

				// Indices are read in triples; one or two trailing indices that do not form a
				// whole triangle are skipped.
				if (group.GroupPrimitiveType == PrimitiveType.IndividualTriangles)
				{
					foreach (IList<int> oldiv in group.VertexIndexData)
					{
						List<int> viv = new List<int>();
						ovidata.Add(viv);

						for (int vindIndex = 0; vindIndex < oldiv.Count; vindIndex += 3)
						{
							if ((vindIndex + 2) <= oldiv.Count - 1)
							{
								int i0 = oldiv[vindIndex];
								int i1 = oldiv[vindIndex + 1];
								int i2 = oldiv[vindIndex + 2];

								ImmutablePrimitiveCoord pc0 = oldVis.GetVertex(i0);
								ImmutablePrimitiveCoord pc1 = oldVis.GetVertex(i1);
								ImmutablePrimitiveCoord pc2 = oldVis.GetVertex(i2);

								Vector3d p0 = new Vector3d((double)pc0.X, (double)pc0.Y, (double)pc0.Z);
								Vector3d p1 = new Vector3d((double)pc1.X, (double)pc1.Y, (double)pc1.Z);
								Vector3d p2 = new Vector3d((double)pc2.X, (double)pc2.Y, (double)pc2.Z);

								//transform p0,1,2 to plane-space
								Vector3d p0_t = pointOnPlane(p0, xAxis, yAxis, zAxis);
								Vector3d p1_t = pointOnPlane(p1, xAxis, yAxis, zAxis);
								Vector3d p2_t = pointOnPlane(p2, xAxis, yAxis, zAxis);

								// A triangle is dropped when any one corner is inside, so
								// triangles straddling the edge go whole.
								if (!PointInEnvelope(p0_t, Min_ext, Max_ext) &&
									!PointInEnvelope(p1_t, Min_ext, Max_ext) &&
									!PointInEnvelope(p2_t, Min_ext, Max_ext))
								{
									// create vertices in new list and record their indices
									viv.Add(newVis.AddVertex(pc0));
									viv.Add(newVis.AddVertex(pc1));
									viv.Add(newVis.AddVertex(pc2));
									hadVis = true;
								}
							}
						}
					}
				}
				else
				{
					// Other group types are walked as chains of consecutive vertices, one index
					// list at a time; a list with fewer than two indices yields an empty list.
					foreach (IList<int> oldiv in group.VertexIndexData)
					{
						// create vertex index list per index list
						List<int> viv = new List<int>();
						ovidata.Add(viv);

						if (oldiv.Count > 1)
						{
							// first vertex
							int oldIndex = oldiv[0];     // remember index in old list
							ImmutablePrimitiveCoord pc = oldVis.GetVertex(oldIndex);
							
							Vector3d cur = new Vector3d((double)pc.X, (double)pc.Y, (double)pc.Z);

							// The first vertex is always copied, even when inside, but that alone
							// does not set hadVis.
							viv.Add(newVis.AddVertex(pc));    // create vertex in new list and record its index
							
							// all other vertices
							for (int vindIndex = 1; vindIndex < oldiv.Count; vindIndex++)
							{
								oldIndex = oldiv[vindIndex];
								ImmutablePrimitiveCoord pc1 = oldVis.GetVertex(oldIndex);

								Vector3d cur2 = new Vector3d((double)pc1.X, (double)pc1.Y, (double)pc1.Z);

								//transform cur, cur2 to plane-space
								Vector3d cur_t = pointOnPlane(cur, xAxis, yAxis, zAxis);
								Vector3d cur2_t = pointOnPlane(cur2, xAxis, yAxis, zAxis);

								// A vertex is dropped only when the segment from the preceding
								// original vertex to it is fully inside. Example: A out, B in, C
								// in, D out yields A, B, D, so B is joined directly to D.
								if (!PointInEnvelope(cur_t, Min_ext, Max_ext) ||
									!PointInEnvelope(cur2_t, Min_ext, Max_ext))
								{
									viv.Add(newVis.AddVertex(pc1));
									hadVis = true;
								}
								// cur advances whether or not the vertex was copied, so each test
								// uses the true preceding point.
								cur = cur2;
							}
						}
					}
				}

				if (hadVis)
				{
					// create group and copy vertex index data
					PrimitiveGroup newGroup = new PrimitiveGroup(group.GroupPrimitiveType, group.Color);
					newVis.AddPrimitiveGroup(newGroup);
					// Empty lists are added too, so the new group keeps one list per original
					// list.
					foreach (List<int> viv in ovidata)
						newVis.AddVertexIndexList(newGroup, viv);
				}

			}

			gdt.VisualRepresentation = newVis;
		}

		/// <summary>
		/// Counterpart of RemoveVisDataInEnvelope that keeps only geometry inside the enlarged
		/// envelope. A triangle straddling the edge fails both tests, so it ends up in neither
		/// result.
		/// </summary>
		public void KeepVisDataInEnvelope(ICadGdtAnnotation gdt, GdtSplitEnvelope envelope)
		{
			Vector3d[] p = envelope.p;
			Vector3d a = p[2];
			Vector3d b = p[3];
			Vector3d c = p[0];
			Vector3d d = p[1];

			//compute axes
			Vector3d xAxis = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z).NormalizeInPlace();
			Vector3d yAxis = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z).NormalizeInPlace();
			Vector3d zAxis = xAxis.Cross(yAxis).NormalizeInPlace();

			Vector3d Min = pointOnPlane(a, xAxis, yAxis, zAxis);
			Vector3d Max = pointOnPlane(b, xAxis, yAxis, zAxis);
			Vector3d Max2 = pointOnPlane(c, xAxis, yAxis, zAxis);
			Vector3d Min2 = pointOnPlane(d, xAxis, yAxis, zAxis);

			//extend envelope by a fraction of the text height
			double ext = gdt.TextHeightInMeters * 1e-2;
			Vector3d Min_ext = new Vector3d(Min.X - ext, Min.Y - ext, Min.Z);
			Vector3d Max_ext = new Vector3d(Min2.X + ext, Min2.Y + ext, Min2.Z);

			Primitives.Primitives oldVis = gdt.VisualRepresentation;
			Primitives.Primitives newVis = new Primitives.Primitives();

			foreach (PrimitiveGroup group in oldVis.PrimitiveGroups)
			{
				bool hadVis = false;

				// old and new vertex index data
				List<List<int>> ovidata = new List<List<int>>();

				if (group.GroupPrimitiveType == PrimitiveType.IndividualTriangles)
				{
					foreach (IList<int> oldiv in group.VertexIndexData)
					{
						List<int> viv = new List<int>();
						ovidata.Add(viv);

						for (int vindIndex = 0; vindIndex < oldiv.Count; vindIndex += 3)
						{
							if ((vindIndex + 2) <= oldiv.Count - 1)
							{
								int i0 = oldiv[vindIndex];
								int i1 = oldiv[vindIndex + 1];
								int i2 = oldiv[vindIndex + 2];

								ImmutablePrimitiveCoord pc0 = oldVis.GetVertex(i0);
								ImmutablePrimitiveCoord pc1 = oldVis.GetVertex(i1);
								ImmutablePrimitiveCoord pc2 = oldVis.GetVertex(i2);

								Vector3d p0 = new Vector3d((double)pc0.X, (double)pc0.Y, (double)pc0.Z);
								Vector3d p1 = new Vector3d((double)pc1.X, (double)pc1.Y, (double)pc1.Z);
								Vector3d p2 = new Vector3d((double)pc2.X, (double)pc2.Y, (double)pc2.Z);

								//transform p0,1,2 to plane-space
								Vector3d p0_t = pointOnPlane(p0, xAxis, yAxis, zAxis);
								Vector3d p1_t = pointOnPlane(p1, xAxis, yAxis, zAxis);
								Vector3d p2_t = pointOnPlane(p2, xAxis, yAxis, zAxis);

								if (PointInEnvelope(p0_t, Min_ext, Max_ext) &&
									PointInEnvelope(p1_t, Min_ext, Max_ext) &&
									PointInEnvelope(p2_t, Min_ext, Max_ext))
								{
									// create vertices in new list and record their indices
									viv.Add(newVis.AddVertex(pc0));
									viv.Add(newVis.AddVertex(pc1));
									viv.Add(newVis.AddVertex(pc2));
									hadVis = true;
								}
							}
						}
					}
				}
				else
				{
					foreach (IList<int> oldiv in group.VertexIndexData)
					{
						// create vertex index list per index list
						List<int> viv = new List<int>();
						ovidata.Add(viv);

						if (oldiv.Count > 1)
						{
							// first vertex
							int oldIndex = oldiv[0];     // remember index in old list
							ImmutablePrimitiveCoord pc = oldVis.GetVertex(oldIndex);
							
							Vector3d cur = new Vector3d((double)pc.X, (double)pc.Y, (double)pc.Z);

							// prevPc and prevKept let a run of kept segments share vertices: a
							// segment's start vertex is added only when the segment before it was
							// not kept.
							ImmutablePrimitiveCoord prevPc = pc;    // previous original vertex
							bool prevKept = false;                  // whether the previous vertex was added
							
							// all other vertices
							for (int vindIndex = 1; vindIndex < oldiv.Count; vindIndex++)
							{
								oldIndex = oldiv[vindIndex];
								ImmutablePrimitiveCoord pc1 = oldVis.GetVertex(oldIndex);

								Vector3d cur2 = new Vector3d((double)pc1.X, (double)pc1.Y, (double)pc1.Z);

								//transform cur, cur2 to plane-space
								Vector3d cur_t = pointOnPlane(cur, xAxis, yAxis, zAxis);
								Vector3d cur2_t = pointOnPlane(cur2, xAxis, yAxis, zAxis);

								// A segment is kept only when both ends are inside; its start
								// vertex is added when it was not added already.
								if (PointInEnvelope(cur_t, Min_ext, Max_ext) &&
									PointInEnvelope(cur2_t, Min_ext, Max_ext))
								{
									// Example: A and B inside, C outside, D and E inside gives A,
									// B, D, E in one list; separate runs are not split into
									// separate lists, so B and D become adjacent.
									if (!prevKept)
										viv.Add(newVis.AddVertex(prevPc));    // create vertex in new list and record its index
									viv.Add(newVis.AddVertex(pc1));
									hadVis = true;
									prevKept = true;
								}
								else
								{
									prevKept = false;
								}
								prevPc = pc1;
								cur = cur2;
							}
						}
					}
				}

				if (hadVis)
				{
					// create group and copy vertex index data
					PrimitiveGroup newGroup = new PrimitiveGroup(group.GroupPrimitiveType, group.Color);
					newVis.AddPrimitiveGroup(newGroup);
					foreach (List<int> viv in ovidata)
						newVis.AddVertexIndexList(newGroup, viv);
				}

			}

			gdt.VisualRepresentation = newVis;
		}

		//-------------------------------------------------------
		bool PointInEnvelope(Vector3d pt, Vector3d min, Vector3d max)
        {
			// Compares plane X and Y only; Z, the distance along the normal, is ignored, so points
			// in front of or behind the envelope still count.
			if (pt.X > min.X && pt.X < max.X &&
				pt.Y > min.Y && pt.Y < max.Y)
			{
				return true;
			}
			return false;
		}

		//-------------------------------------------------------
		Vector3d pointOnPlane(Vector3d p, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
			// The view matrix puts the eye at zAxis looking at the origin with yAxis up. Its rows
			// are x', yAxis and zAxis, where x' is xAxis with its yAxis part removed, and the eye
			// is subtracted after rotating, so p maps to (p·x' − zAxis.X, p·yAxis − zAxis.Y,
			// p·zAxis − zAxis.Z). Example: world-aligned axes map (3,4,5) to (3,4,4). The offset
			// is the same for every point in one frame.
			Vector3d plPt = new Vector3d(0, 0, 0);
			Vector3d plPt2 = plPt.Add(zAxis);
			// Reset is needed because lookAt and translate multiply onto whatever mat holds.
			identity();
			lookAt((float)plPt2.X, (float)plPt2.Y, (float)plPt2.Z, (float)plPt.X, (float)plPt.Y, (float)plPt.Z, (float)yAxis.X, (float)yAxis.Y, (float)yAxis.Z);
			float[] result = new float[3];
			mapVertex((float)p.X, (float)p.Y, (float)p.Z, result);

			return new Vector3d(result[0], result[1], result[2]);
		}

		//-------------------------------------------------------
		Matrix4x4 getMatrix()
		{
			// mat is column-major, so each of its columns becomes a row here, giving the
			// transpose. The inverse of a transpose is the transpose of the inverse, so getMatrix,
			// Inverse and setMatrix together leave mat holding the inverse mapping.
			return new Matrix4x4() { M11 = mat[0], M12 = mat[1], M13 = mat[2], M14 = mat[3],
									 M21 = mat[4], M22 = mat[5], M23 = mat[6], M24 = mat[7],
									 M31 = mat[8], M32 = mat[9], M33 = mat[10], M34 = mat[11],
									 M41 = mat[12], M42 = mat[13], M43 = mat[14], M44 = mat[15] };
		}

		//-------------------------------------------------------
		void setMatrix(Matrix4x4 m)
		{
			mat[0] = (float)m.M11; mat[1] = (float)m.M12; mat[2] = (float)m.M13; mat[3] = (float)m.M14;
			mat[4] = (float)m.M21; mat[5] = (float)m.M22; mat[6] = (float)m.M23; mat[7] = (float)m.M24;
			mat[8] = (float)m.M31; mat[9] = (float)m.M32; mat[10] = (float)m.M33; mat[11] = (float)m.M34;
			mat[12] = (float)m.M41; mat[13] = (float)m.M42; mat[14] = (float)m.M43; mat[15] = (float)m.M44;
		}

		//-------------------------------------------------------
		void identity()
		{
			mat[0] = 1; mat[4] = 0; mat[8] = 0; mat[12] = 0;
			mat[1] = 0; mat[5] = 1; mat[9] = 0; mat[13] = 0;
			mat[2] = 0; mat[6] = 0; mat[10] = 1; mat[14] = 0;
			mat[3] = 0; mat[7] = 0; mat[11] = 0; mat[15] = 1;
		}
		
		//-------------------------------------------------------
		void translate(float tx, float ty, float tz)
		{
			// Left-multiplies, so the translation applies after what mat already does; lookAt
			// therefore offsets by the eye after rotating.
			float[] translation = new float[16];
			translation[0] = 1; translation[4] = 0; translation[8] = 0; translation[12] = tx;
			translation[1] = 0; translation[5] = 1; translation[9] = 0; translation[13] = ty;
			translation[2] = 0; translation[6] = 0; translation[10] = 1; translation[14] = tz;
			translation[3] = 0; translation[7] = 0; translation[11] = 0; translation[15] = 1;

			mult(translation, mat, mat);
		}
		
		//-------------------------------------------------------
		void lookAt(float eyeX, float eyeY, float eyeZ, float centerX, float centerY, float centerZ, float upX, float upY, float upZ)
		{
			float[] forward = new float[3];
			float[] side = new float[3];
			float[] up = new float[3];
			float[] matrix2 = new float[16];

			// forward points from eye to center; side is forward × up, and up is recomputed as
			// side × forward so all three are perpendicular even when the given up is not.
			forward[0] = centerX - eyeX; forward[1] = centerY - eyeY; forward[2] = centerZ - eyeZ;

			normalize(forward);

			up[0] = upX;
			up[1] = upY;
			up[2] = upZ;

			normalize(up);

			cross(forward, up, side);
			normalize(side);

			cross(side, forward, up);


			// Column-major storage places side, up and -forward as the rows of the rotation.
			matrix2[0] = side[0];
			matrix2[1] = up[0];
			matrix2[2] = -forward[0];
			matrix2[3] = 0;
			matrix2[4] = side[1];
			matrix2[5] = up[1];
			matrix2[6] = -forward[1];
			matrix2[7] = 0;
			matrix2[8] = side[2];
			matrix2[9] = up[2];
			matrix2[10] = -forward[2];
			matrix2[11] = 0;
			matrix2[12] = 0;
			matrix2[13] = 0;
			matrix2[14] = 0;
			matrix2[15] = 1;
			mult(matrix2, mat, mat);
			translate(-eyeX, -eyeY, -eyeZ);
		}
		
		//-------------------------------------------------------
		void mult(float[] a, float[] b, float[] result)
		{
			float[] aa = a;
			// The product a·b goes into a temporary before copying, so result may be the same
			// array as a or b; lookAt and translate pass mat as both.
			float[] c = new float[]
			{
				aa[0] * b[0] + aa[4] * b[1] + aa[8] * b[2] + aa[12] * b[3],
				aa[1] * b[0] + aa[5] * b[1] + aa[9] * b[2] + aa[13] * b[3],
				aa[2] * b[0] + aa[6] * b[1] + aa[10] * b[2] + aa[14] * b[3],
				aa[3] * b[0] + aa[7] * b[1] + aa[11] * b[2] + aa[15] * b[3],
				aa[0] * b[4] + aa[4] * b[5] + aa[8] * b[6] + aa[12] * b[7],
				aa[1] * b[4] + aa[5] * b[5] + aa[9] * b[6] + aa[13] * b[7],
				aa[2] * b[4] + aa[6] * b[5] + aa[10] * b[6] + aa[14] * b[7],
				aa[3] * b[4] + aa[7] * b[5] + aa[11] * b[6] + aa[15] * b[7],
				aa[0] * b[8] + aa[4] * b[9] + aa[8] * b[10] + aa[12] * b[11],
				aa[1] * b[8] + aa[5] * b[9] + aa[9] * b[10] + aa[13] * b[11],
				aa[2] * b[8] + aa[6] * b[9] + aa[10] * b[10] + aa[14] * b[11],
				aa[3] * b[8] + aa[7] * b[9] + aa[11] * b[10] + aa[15] * b[11],
				aa[0] * b[12] + aa[4] * b[13] + aa[8] * b[14] + aa[12] * b[15],
				aa[1] * b[12] + aa[5] * b[13] + aa[9] * b[14] + aa[13] * b[15],
				aa[2] * b[12] + aa[6] * b[13] + aa[10] * b[14] + aa[14] * b[15],
				aa[3] * b[12] + aa[7] * b[13] + aa[11] * b[14] + aa[15] * b[15]
			};
			for (int i = 0; i < 16; i++)
			{
				result[i] = c[i];
			}
		}
		
		//-------------------------------------------------------
		void mapVertex(float x, float y, float z, float[] result)
		{
			float[] matrix = mat;
			// w comes from the bottom row and is 1 for the affine matrices built here. Values
			// below 1e-4, negatives included, are raised to 1e-4, so the division never uses zero
			// or a negative w.
			float w = matrix[3] * x + matrix[7] * y + matrix[11] * z + matrix[15];
			if (w < 1E-04)
			{
				w = 1E-04f;
			}
			result[0] = (matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12]) / w;
			result[1] = (matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13]) / w;
			result[2] = (matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14]) / w;
		}

		//-------------------------------------------------------
		void normalize(float[] c)
		{
			// A zero vector is left unchanged instead of being divided by zero.
			float norm = (float)System.Math.Sqrt((double)(c[0] * c[0] + c[1] * c[1] + c[2] * c[2]));
			if (norm == 0.0)
			{
				return;
			}
			c[0] /= norm;
			c[1] /= norm;
			c[2] /= norm;
		}
		
		//-------------------------------------------------------
		void cross(float[] c1, float[] c2, float[] result)
		{
			// result must be a separate array from c1 and c2, because the later lines read the
			// inputs after result[0] is written.
			result[0] = c1[1] * c2[2] - c1[2] * c2[1];
			result[1] = c1[2] * c2[0] - c1[0] * c2[2];
			result[2] = c1[0] * c2[1] - c1[1] * c2[0];
		}

		//-------------------------------------------------------
		private float[] mat = new float[16];
	}
}
