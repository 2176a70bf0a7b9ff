/*
 * Draws and picks GDT annotations over one SolidWorks model view. OnBufferSwap does the drawing:
 * when this view's model is the active document and the addin wants annotations drawn, it builds
 * screen and model transforms from the view's SolidWorks matrices and passes them to
 * OpenGL.DrawGDT. A left-button press stores the cursor point and sets selectGdt. The next
 * OnBufferSwap then also gathers every face's triangles with their placement matrices, lets
 * DrawGDT pick the annotation under the point and keeps its id in currentSelection. On button
 * release, the addin is asked to highlight that annotation's faces and open its property page.
 */
using Selmevex.Core.Solidworks.Addin.Support;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Drawing;
using Selmevex.Core.Framework.XmlSerializationModel;

namespace Selmevex.Core.Solidworks.Addin
{
    public partial class DocView
    {
        private readonly ISldWorks iSwApp;
        private readonly QuasaRix userAddin;
        /// <summary>
        /// Id of the annotation found by the last picking pass, or -1 for none. It persists across
        /// ordinary redraws until the next left-button press resets it.
        /// </summary>
        private int currentSelection = -1;
        private readonly ModelView mView;
        private readonly DocumentEventHandler parent;
        /// <summary>
        /// Set by OnMouseLBtnDown and cleared at the end of OnBufferSwap, so only one draw pass
        /// after a press performs picking.
        /// </summary>
        private bool selectGdt;
        private Point mouseSelectPoint;
        private Mouse mouse;
        private ModelDoc2 swModel;
        private PartDoc pDoc;
        private IComponent2 rootComponent;
        /// <summary>
        /// Scratch 4x4 matrix for whatever is being tessellated, in the layout mapVertex reads: x,
        /// y and z contributions in slots 0-2, 4-6 and 8-10, offset in 12-14 and scale in 15. It is
        /// shared by the whole walk, so each FaceTriangles takes its own copy.
        /// </summary>
        private readonly double[] curMat = new double[16];
        /// <summary>
        /// True while a picked annotation exists; OnMouseSelectNotify uses it to clear the
        /// SolidWorks selection once.
        /// </summary>
        private bool foundGdt;
        /// <summary>
        /// Refilled only on a picking pass and set to null on ordinary draws; DrawGDT receives it
        /// either way.
        /// </summary>
        private List<FaceTriangles> faceTrianglesList;

        public DocView(QuasaRix addin, IModelView mv, DocumentEventHandler doc)
        {
            userAddin = addin;
            mView = (ModelView)mv;
            iSwApp = userAddin.SwApp;
            parent = doc;
        }

        public int OnDestroy(int destroyType)
        {
            return 0;
        }

        public int OnRepaint(int repaintType)
        {
            return 0;
        }

        public int OnBufferSwap()
        {
            OpenGL.SaveViewport();

            // Nothing is drawn unless this view's model is the active document and the addin
            // reports that annotations need drawing; the method returns 0 in every case.
            if (iSwApp.ActiveDoc == swModel && mView != null && userAddin.NeedToDrawAnnotations())
            {
                var sketchXfrom = new double[16];
                // The inverse orientation is copied into mapVertex's layout. ArrayData slots 0-8
                // fill the three 3-value groups, and slots 9-11 move to 12-14, which mapVertex
                // adds as the offset. Slot 12 moves to 15, which mapVertex multiplies the input
                // by, and slots 13-15 fill places mapVertex never reads.
                if (mView.Orientation3 is MathTransform kSketchXform)
                {
                    var dArrayTrans = (double[])((MathTransform)kSketchXform.Inverse()).ArrayData;

                    sketchXfrom[0] = dArrayTrans[0];
                    sketchXfrom[1] = dArrayTrans[1];
                    sketchXfrom[2] = dArrayTrans[2];
                    sketchXfrom[3] = dArrayTrans[13];
                    sketchXfrom[4] = dArrayTrans[3];
                    sketchXfrom[5] = dArrayTrans[4];
                    sketchXfrom[6] = dArrayTrans[5];
                    sketchXfrom[7] = dArrayTrans[14];
                    sketchXfrom[8] = dArrayTrans[6];
                    sketchXfrom[9] = dArrayTrans[7];
                    sketchXfrom[10] = dArrayTrans[8];
                    sketchXfrom[11] = dArrayTrans[15];
                    sketchXfrom[12] = dArrayTrans[9];
                    sketchXfrom[13] = dArrayTrans[10];
                    sketchXfrom[14] = dArrayTrans[11];
                    sketchXfrom[15] = dArrayTrans[12];
                }
                var xlate = new double[3];
                var xlateX = new double[3];
                var xlateZ = new double[3];
                var vectX = new double[3];
                var vectZ = new double[3];
                xlate[0] = 0;
                xlate[1] = 0;
                xlate[2] = 0;
                xlateX[0] = 1;
                xlateX[1] = 0;
                xlateX[2] = 0;
                xlateZ[0] = 0;
                xlateZ[1] = 0;
                xlateZ[2] = 1;

                // Mapping the origin and the unit X and Z points, then subtracting, gives the axis
                // directions with the offset cancelled out. For example, if the matrix has m[1]=1,
                // m[4]=-1, m[10]=1, m[15]=1 and zeros elsewhere, (1,0,0) maps to (0,1,0), so vectX
                // becomes (0,1,0).
                var p_Origin = mapVertex(sketchXfrom, xlate);
                var p_X = mapVertex(sketchXfrom, xlateX);
                var p_Z = mapVertex(sketchXfrom, xlateZ);

                vectX[0] = p_X[0] - p_Origin[0];
                vectX[1] = p_X[1] - p_Origin[1];
                vectX[2] = p_X[2] - p_Origin[2];

                vectX = normalize(vectX);

                vectZ[0] = p_Z[0] - p_Origin[0];
                vectZ[1] = p_Z[1] - p_Origin[1];
                vectZ[2] = p_Z[2] - p_Origin[2];

                vectZ = normalize(vectZ);

                // The view transform and its inverse are reordered the same way as sketchXfrom;
                // the inverse is the one used below to carry the mouse point back into the model.
                var skXform = new double[16];
                var skInvXform = new double[16];
                MathTransform xform = mView.Transform;
                MathTransform invXform = (MathTransform)xform.Inverse();
                double[] dArrayXform = (double[])xform.ArrayData;
                skXform[0] = dArrayXform[0];
                skXform[1] = dArrayXform[1];
                skXform[2] = dArrayXform[2];
                skXform[3] = dArrayXform[13];
                skXform[4] = dArrayXform[3];
                skXform[5] = dArrayXform[4];
                skXform[6] = dArrayXform[5];
                skXform[7] = dArrayXform[14];
                skXform[8] = dArrayXform[6];
                skXform[9] = dArrayXform[7];
                skXform[10] = dArrayXform[8];
                skXform[11] = dArrayXform[15];
                skXform[12] = dArrayXform[9];
                skXform[13] = dArrayXform[10];
                skXform[14] = dArrayXform[11];
                skXform[15] = dArrayXform[12];
                dArrayXform = (double[])invXform.ArrayData;
                skInvXform[0] = dArrayXform[0];
                skInvXform[1] = dArrayXform[1];
                skInvXform[2] = dArrayXform[2];
                skInvXform[3] = dArrayXform[13];
                skInvXform[4] = dArrayXform[3];
                skInvXform[5] = dArrayXform[4];
                skInvXform[6] = dArrayXform[5];
                skInvXform[7] = dArrayXform[14];
                skInvXform[8] = dArrayXform[6];
                skInvXform[9] = dArrayXform[7];
                skInvXform[10] = dArrayXform[8];
                skInvXform[11] = dArrayXform[15];
                skInvXform[12] = dArrayXform[9];
                skInvXform[13] = dArrayXform[10];
                skInvXform[14] = dArrayXform[11];
                skInvXform[15] = dArrayXform[12];

                var skOrigin = new double[3];
                skOrigin[0] = 0f;
                skOrigin[1] = 0f;
                skOrigin[2] = 0f;
                var skmOrigin = mapVertex(skXform, skOrigin);
                skOrigin[0] = vectX[0];
                skOrigin[1] = vectX[1];
                skOrigin[2] = vectX[2];
                var skmX = mapVertex(skXform, skOrigin);

                // X-distance between the mapped origin and the mapped tip of vectX under the view
                // transform. With identity rotation, scale 2 and vectX = (1,0,0), the two points
                // differ by (2,0,0), so dimScale is 2.
                double dimScale = skmX[0] - skmOrigin[0];

                double[] screenPos = new double[3];

                screenPos[0] = mouseSelectPoint.X;
                screenPos[1] = mouseSelectPoint.Y;
                screenPos[2] = 0f;
                // The stored press position, at depth 0, is mapped through the inverse view
                // transform to get the model-space point that DrawGDT picks against.
                var screen2Model = mapVertex(skInvXform, screenPos);

                // On a picking pass the triangle list is rebuilt. A part is read directly with
                // identity placement; otherwise the root component tree is walked. With neither
                // set, the list stays empty.
                if (selectGdt)
                {
                    faceTrianglesList = new List<FaceTriangles>();
                    if (pDoc != null)
                    {
                        DisplayPartTessellation(pDoc);
                    }
                    else if (rootComponent != null)
                    {
                        DisplayComponentTessellation(rootComponent);
                    }
                }
                else
                {
                    faceTrianglesList = null;
                }

                List<int> gdtList = null;
                bool showAssociatedGdts = true;
                // When the addin reports a selected annotation view for the active document, only
                // that view's annotation ids are passed, and its show mode decides whether
                // associated GDTs are shown. Otherwise gdtList stays null and showAssociatedGdts
                // stays true.
                string selectedViewName = userAddin.GetSelectedView(iSwApp.ActiveDoc as IModelDoc2);
                if (!string.IsNullOrEmpty(selectedViewName))
                {
                    gdtList = userAddin.GetAnnotationsInView(selectedViewName);
                    showAssociatedGdts = userAddin.IsViewShowMode(selectedViewName);
                }
                int idReturn = OpenGL.DrawGDT(selectGdt, screen2Model[0], screen2Model[1], screen2Model[2], vectX[0], vectX[1],
                                              vectX[2], dimScale, faceTrianglesList, gdtList, showAssociatedGdts);
                // DrawGDT's return value is kept only on a picking pass, so ordinary redraws leave
                // the earlier pick untouched. foundGdt is then refreshed from it and the picking
                // request is cleared.
                if (selectGdt)
                {
                    currentSelection = idReturn;
                }
                foundGdt = currentSelection > -1;
                selectGdt = false;
            }
            return 0;
        }

        private void Redraw()
        {
            long[] InvalidatedWithinArea = { 0, 0, 10000, 10000 };
            mView.GraphicsRedraw(InvalidatedWithinArea);
        }

        public int OnMouseLBtnDown(int x, int y, int wParam)
        {
            mouseSelectPoint.X = x;
            mouseSelectPoint.Y = y;
            // The previous pick is cleared both here and in OpenGL, so a press over empty space
            // leaves nothing selected.
            currentSelection = -1;
            OpenGL.UnselectAllGdtAnnotations();
            selectGdt = true;
            // Asks for a redraw so that a draw pass can run the pick with the stored point.
            Redraw();
            return 0;
        }

        public int OnMouseLBtnUp(int x, int y, int wParam)
        {
            // Acts only if the pick after the press found an annotation; its id goes to the addin
            // to highlight the associated faces and open its property page.
            if (currentSelection > -1)
            {
                userAddin.HighlightAssociatedFaces(currentSelection);
                userAddin.ShowAnnotationPropertyPage(currentSelection);
            }
            return 0;
        }

        public int OnMouseSelectNotify(int Ix, int Iy, double X, double Y, double Z)
        {
            // After an annotation pick, the SolidWorks selection is cleared once so it does not
            // remain alongside the picked annotation. Resetting foundGdt leaves later selections
            // alone.
            if (foundGdt)
            {
                swModel.ClearSelection2(true);
                foundGdt = false;
            }
            return 0;
        }

        private void DisplayPartTessellation(IPartDoc pPart)
        {
            // Part bodies already sit in model space, so every face of a part gets the identity
            // matrix.
            curMat[0] = 1;
            curMat[1] = 0;
            curMat[2] = 0;
            curMat[3] = 0;
            curMat[4] = 0;
            curMat[5] = 1;
            curMat[6] = 0;
            curMat[7] = 0;
            curMat[8] = 0;
            curMat[9] = 0;
            curMat[10] = 1;
            curMat[11] = 0;
            curMat[12] = 0;
            curMat[13] = 0;
            curMat[14] = 0;
            curMat[15] = 1;
            IEnumBodies2 enumBody;
            // Solid bodies and sheet bodies are enumerated separately; an enumerator that comes
            // back null is skipped.
            enumBody = pPart.EnumBodies3((int)swBodyType_e.swSolidBody, true);
            if (enumBody != null)
            {
                DisplayEnumBodiesTessellation(enumBody);
            }
            enumBody = pPart.EnumBodies3((int)swBodyType_e.swSheetBody, true);
            if (enumBody != null)
            {
                DisplayEnumBodiesTessellation(enumBody);
            }
        }

        private void DisplayEnumBodiesTessellation(IEnumBodies2 pEnumBody)
        {
            Body2 swBody;
            EnumFaces2 enumFace;
            try
            {
                Face2 face1;
                // Next writes how many items it fetched into the count, so each loop runs until a
                // fetch returns zero.
                int bodyCount = -1; // -1 signifies that the value is unset.
                int faceCount = -1;
                pEnumBody.Reset();
                pEnumBody.Next(1, out swBody, ref bodyCount);
                while (bodyCount > 0)
                {
                    enumFace = swBody.EnumFaces();
                    enumFace.Reset();
                    enumFace.Next(1, out face1, ref faceCount);
                    while (faceCount > 0)
                    {
                        int numTessTris = face1.GetTessTriangleCount();
                        // Faces with no tessellation triangles add nothing to the list. The
                        // enumerator is advanced before continue so the loop does not see the same
                        // face again.
                        if (numTessTris == 0)
                        {
                            face1 = null;
                            enumFace.Next(1, out face1, ref faceCount);
                            continue;
                        }
                        float[] tessTris = (float[])face1.GetTessTriangles(true);
                        FaceTriangles faceTriangles = new FaceTriangles
                        {
                            triangleNum = numTessTris,
                            triangles = tessTris,
                            transform = new double[16]
                        };
                        // Copies curMat instead of sharing it, because curMat is overwritten for
                        // every component walked later.
                        for (int i = 0; i < 16; i++)
                        {
                            faceTriangles.transform[i] = curMat[i];
                        }
                        faceTrianglesList.Add(faceTriangles);
                        
                        face1 = null;
                        enumFace.Next(1, out face1, ref faceCount);
                    }
                    enumFace = null;
                    swBody = null;
                    pEnumBody.Next(1, out swBody, ref bodyCount);
                }
            }
            catch (Exception)
            {
                throw new Exception();
            }
        }

        private void DisplayComponentTessellation(IComponent2 component)
        {
            // A hidden component is skipped together with all of its children.
            if (component.IsHidden(true))
            {
                return;
            }
            var doc = component.GetModelDoc2() as IModelDoc2;
            // Children are walked before this component sets curMat. Each call overwrites the
            // shared matrix, so the reverse order would leave this component's bodies with the
            // last child's transform.
            if (doc is IAssemblyDoc)
            {
                foreach (IComponent2 swChildComp in (object[])component.GetChildren())
                {
                    DisplayComponentTessellation(swChildComp);
                }
            }
            MathTransform xForm;
            // Transform2 is reordered into mapVertex's layout in the same way as the view
            // matrices; a component without a transform gets the identity matrix.
            xForm = component.Transform2;
            if (xForm != null)
            {
                double[] elements = (double[])xForm.ArrayData;
                curMat[0] = elements[0];
                curMat[1] = elements[1];
                curMat[2] = elements[2];
                curMat[3] = elements[13];
                curMat[4] = elements[3];
                curMat[5] = elements[4];
                curMat[6] = elements[5];
                curMat[7] = elements[14];
                curMat[8] = elements[6];
                curMat[9] = elements[7];
                curMat[10] = elements[8];
                curMat[11] = elements[15];
                curMat[12] = elements[9];
                curMat[13] = elements[10];
                curMat[14] = elements[11];
                curMat[15] = elements[12];
            }
            else
            {
                curMat[0] = 1;
                curMat[1] = 0;
                curMat[2] = 0;
                curMat[3] = 0;
                curMat[4] = 0;
                curMat[5] = 1;
                curMat[6] = 0;
                curMat[7] = 0;
                curMat[8] = 0;
                curMat[9] = 0;
                curMat[10] = 1;
                curMat[11] = 0;
                curMat[12] = 0;
                curMat[13] = 0;
                curMat[14] = 0;
                curMat[15] = 1;
            }
            IEnumBodies2 enumBody;
            // The component's solid and sheet bodies are fetched in turn, and each is skipped when
            // null.
            enumBody = component.EnumBodies2((int)swBodyType_e.swSolidBody);
            if (enumBody != null)
            {
                DisplayEnumBodiesTessellation(enumBody);
            }
            enumBody = component.EnumBodies2((int)swBodyType_e.swSheetBody);
            if (enumBody != null)
            {
                DisplayEnumBodiesTessellation(enumBody);
            }
        }

        /// <summary>
        /// Applies a matrix in the layout above to a point. The point is first scaled by m[15],
        /// then combined using slots 0-2 for x, 4-6 for y and 8-10 for z, then offset by m[12..14].
        /// Example: with m[0]=m[5]=m[10]=1, m[15]=2, m[12]=5 and zeros elsewhere, (1,0,0) becomes
        /// (7,0,0).
        /// </summary>
        public double[] mapVertex(double[] m, double[] v)
        {
            var r = new double[3];
            double vx = v[0] * m[15];
            double vy = v[1] * m[15];
            double vz = v[2] * m[15];

            r[0] = m[0] * vx + m[4] * vy + m[8] * vz + m[12];
            r[1] = m[1] * vx + m[5] * vy + m[9] * vz + m[13];
            r[2] = m[2] * vx + m[6] * vy + m[10] * vz + m[14];

            return r;
        }

        /// <summary>
        /// Scales the vector to unit length in place and returns the same array; a zero vector is
        /// returned unchanged. Example: (3,0,4) has length 5 and becomes (0.6,0,0.8).
        /// </summary>
        public double[] normalize(double[] v)
        {
            double length = Math.Sqrt((v[0] * v[0]) + (v[1] * v[1]) + (v[2] * v[2]));

            if (length == 0d)
            {
                return v;
            }

            v[0] /= length;
            v[1] /= length;
            v[2] /= length;

            return v;
        }
    }
}
