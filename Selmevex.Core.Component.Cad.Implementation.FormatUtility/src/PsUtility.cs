namespace Selmevex.Core.Component.Cad.Implementation.FormatUtility
{
using Selmevex.Core.Component.Cad.Implementation.Toolkits;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// This utility class is used to serve as a static library of function.
/// </summary>
public static class PsUtility
{
    #region Public Functions

    public static void TransferAssemblyAttributes(IKernelAssembly inFromKernelAssembly, ICadAssembly inToCadAssembly)
    {
        if (inFromKernelAssembly == null || inToCadAssembly == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(inFromKernelAssembly.GetName()))
        {
            inToCadAssembly.Name = inFromKernelAssembly.GetName();
            // The published name starts as a separate string with the same value as the name.
            inToCadAssembly.ResetPublishedName(string.Copy(inToCadAssembly.Name));
        }
        else
        {
            inToCadAssembly.Name = string.Empty;
            inToCadAssembly.ResetPublishedName(string.Empty);
        }
    }

    public static void TransferAssemblyAttributes(ICadAssembly inFromCadAssembly, IKernelAssembly inToKernelAssembly, ExportOptions inExportOptions)
    {
        if (inFromCadAssembly == null || inToKernelAssembly == null || inExportOptions == null)
        {
            return;
        }

        // With ConcealNames set, an empty name is exported, hiding the document name.
        inToKernelAssembly.SetName(inExportOptions.ConcealNames ? string.Empty : inFromCadAssembly.PublishedName);
    }

    public static void TransferInstanceAttributes(IKernelInstance inFromKernelInstance, ICadInstance inToCadInstance)
    {
        if (inFromKernelInstance == null || inToCadInstance == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(inFromKernelInstance.GetName()))
        {
            inToCadInstance.Name = inFromKernelInstance.GetName();
            inToCadInstance.ResetPublishedName(string.Copy(inToCadInstance.Name));
        }
        else
        {
            inToCadInstance.Name = string.Empty;
            inToCadInstance.ResetPublishedName(string.Empty);
        }

        // The placement is copied whether or not the instance has a name.
        inToCadInstance.SetTransform(inFromKernelInstance.GetPlacement());
    }

    /// <summary>
    /// Transfers the instance name and placement to a kernel instance.
    /// </summary>
    /// <param name="inFromCadInstance">The in from cad instance.</param>
    /// <param name="inToKernelInstance">The in to kernel instance.</param>
    /// <param name="inExportOptions">The in export options.</param>
    public static void TransferInstanceAttributes(ICadInstance inFromCadInstance, IKernelInstance inToKernelInstance, ExportOptions inExportOptions)
    {
        if (inFromCadInstance == null || inToKernelInstance == null || inExportOptions == null)
        {
            return;
        }

        inToKernelInstance.SetName(inExportOptions.ConcealNames ? string.Empty : inFromCadInstance.PublishedName);

        inToKernelInstance.SetPlacement(inFromCadInstance.Transform);
    }

    /// <summary>
    /// Sets name, default colour and mesh, optionally the brep and per-face data, then the part
    /// signature. Faces must exist before the signature, because the signature is built from them.
    /// </summary>
    public static void TransferPartGeometry(IKernelPart sourceKernelPart, ICadPart destinationCadPart, ImportOptions importOptions, bool saveBrep)
    {
        if (sourceKernelPart == null || destinationCadPart == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(sourceKernelPart.GetName()))
        {
            destinationCadPart.Name = sourceKernelPart.GetName();
            destinationCadPart.ResetPublishedName(string.Copy(destinationCadPart.Name));
        }
        else
        {
            destinationCadPart.Name = string.Empty;
            destinationCadPart.ResetPublishedName(string.Empty);
        }

        MeshControls meshSettings = new MeshControls();

        if (importOptions != null)
        {
            destinationCadPart.DefaultColor = GetDefaultPartColor(importOptions);
            meshSettings.ChordHeight = importOptions.MeshChordHeightInMm;
            meshSettings.FacetAngle = importOptions.MeshAngleControl;
            // Zero is passed so the facet size is not limited by the mesh controls; the mesh
            // settings stay at their defaults when options are null.
            meshSettings.MaxFacetSize = 0;
        }

        IPartMesh mesh;

        if (saveBrep)
        {
            byte[] brepData = sourceKernelPart.GetBrepData(out int length);

            // The brep is stored before the faces are built, because BuildBrepFaces writes into
            // the part's brep.
            destinationCadPart.SetBrepData(brepData, length, "");

            mesh = BuildTessellation(sourceKernelPart, destinationCadPart, meshSettings);

            BuildBrepFaces(sourceKernelPart, destinationCadPart, mesh);
        }
        else
        {
            mesh = BuildTessellation(sourceKernelPart, destinationCadPart, meshSettings);
        }

        BuildPartSignature(mesh, sourceKernelPart, destinationCadPart);
    }

    /// <summary>
    /// Transfers the part geometry without brep conversion.
    /// </summary>
    /// <param name="inFromKernelPart">The in from kernel part.</param>
    /// <param name="inToCadPart">The in to cad part.</param>
    /// <param name="importOptions">The in import options.</param>
    public static void TransferPartGeometry(IKernelPart inFromKernelPart, ICadPart inToCadPart, ImportOptions importOptions)
    {
        TransferPartGeometry(inFromKernelPart, inToCadPart, importOptions, false);
    }

    /// <summary>
    /// Adds a new named body to the part. Can be used for sketchy extruded profiles that don't render in viewers.
    /// DOES NOT CHECK FOR SKETCHY GEOMETRY.
    /// </summary>
    /// <param name="sourceKernelPart">The kernel part that holds the data to be applied to the new body.</param>
    /// <param name="destinationCadPart">The Cad part to receive the new body.</param>
    /// <param name="bodyName">The name to be applied to the new body.</param>
    /// <param name="importOptions">The specification for options to be applied to the geometry during import.</param>
    public static void TransferPartGeometryToNewBody(IKernelPart sourceKernelPart, ICadPart destinationCadPart, string bodyName, ImportOptions importOptions)
    {
        if (destinationCadPart == null || sourceKernelPart == null)
        {
            return;
        }

        MeshControls meshSettings = new MeshControls();

        if (importOptions != null)
        {
            destinationCadPart.DefaultColor = GetDefaultPartColor(importOptions);
            meshSettings.ChordHeight = importOptions.MeshChordHeightInMm;
            meshSettings.FacetAngle = importOptions.MeshAngleControl;
            meshSettings.MaxFacetSize = 0;
        }

        destinationCadPart.SetMeshControls(meshSettings);

        PartMesh mesh = new PartMesh();

        // The tessellation error code and re-tessellate flag are not used on this path.
        sourceKernelPart.Tessellate(meshSettings, ref mesh, out uint psErrorCode, out bool isRetessellateRequired);

        destinationCadPart.AddNamedBody(mesh, bodyName);
        destinationCadPart.BuildPartSignatureFromBodies();
    }

    private static void BuildBrepFaces(IKernelPart sourceKernelPart, ICadPart destinationCadPart, IPartMesh mesh)
    {
        ICadSharableBrepData brep = destinationCadPart.GetBrep();
        // Existing faces are cleared so a re-transfer does not keep stale faces.
        brep.ClearFaces();

        foreach (ITriStripFace triStripFace in mesh.TriStripFaceList)
        {
            BuildBrepFace(brep, mesh, triStripFace, sourceKernelPart, destinationCadPart);
        }
    }

    private static IPartMesh BuildTessellation(IKernelPart sourceKernelPart, ICadPart destinationCadPart, MeshControls meshSettings)
    {
        // The active variant key is read before new mesh controls are set, then passed to SetMesh
        // so the same variant stays active.
        int desiredVariantKey = destinationCadPart.ActiveVariantKey;
        destinationCadPart.SetMeshControls(meshSettings);

        PartMesh mesh = new PartMesh();
        sourceKernelPart.Tessellate(meshSettings, ref mesh, out uint psErrorCode, out bool isRetessellateRequired);

        // The argument passed to MakeProcessKey is a fixed value, so every mesh from this path
        // gets a key of the same form.
        string key = meshSettings.MakeProcessKey(1.0E10);

        destinationCadPart.SetMesh(key, mesh, meshSettings, psErrorCode, isRetessellateRequired, desiredVariantKey);

        return mesh;
    }

    /// <summary>
    /// Builds the most extreme vector.
    /// </summary>
    /// <param name="p1">P1 endpoint of vector.</param>
    /// <param name="p2">P2 endpoint of vector.</param>
    /// <returns>Computed vector object.</returns>
    private static Vector3d GetMostExtreme(Vector3d p1, Vector3d p2)
    {
        // Points are ordered by X, then Y, then Z, with a tolerance of 1e-6. For example, (1, 5,
        // 0) beats (1.0000005, 2, 0) because the X values tie and its Y is larger.
        if (p1.X > p2.X + 1E-06)
        {
            return p1;
        }

        if (p1.X < p2.X - 1E-06)
        {
            return p2;
        }

        // X coords are within tolerance
        if (p1.Y > p2.Y + 1E-06)
        {
            return p1;
        }

        if (p1.Y < p2.Y - 1E-06)
        {
            return p2;
        }

        // X and Y are both within tolerance
        return p1.Z > p2.Z + 1E-06 ? p1 : p2;
    }

    private static void BuildPartSignature(IPartMesh mesh, IKernelPart inFromKernelPart, ICadPart inToCadPart)
    {
        ICadSharableBrepData brep = inToCadPart.GetBrep();

        if (brep != null && brep.FaceCount > 0)
        {
            Vector3d centroid = new Vector3d(0, 0, 0);
            Vector3d areaSumVector = new Vector3d(0, 0, 0);

            // Starting from the first face gives the comparison a real point; the FaceCount check
            // above ensures there is a face.
            Vector3d extremePoint = inToCadPart.GetBrep().GetFaces().First().GeometricSignature.PointOn;
            double amount = 0;
            foreach (ICadFace face in inToCadPart.GetBrep().GetFaces())
            {
                extremePoint = GetMostExtreme(face.GeometricSignature.PointOn, extremePoint);

                CadGeometricSignature faceSignature = face.GeometricSignature;
                // The plain sum of centroids is kept as a fallback when the total area is zero.
                areaSumVector.AddInPlace(faceSignature.Centroid);

                if (faceSignature.Amount > 0)
                {
                    amount += faceSignature.Amount;
                    // This is an area-weighted centroid. Faces of area 2 at x=0 and area 6 at x=4
                    // give (2·0 + 6·4)/8 = 3.
                    centroid.AddInPlace(faceSignature.Centroid.Scale(faceSignature.Amount));
                }
            }

            ////
            // Protect against dividing by zero for bad input (zero area).
            if (amount > 1E-8)
            {
                centroid.X /= amount;
                centroid.Y /= amount;
                centroid.Z /= amount;
            }
            else
            {
                // The fallback is a sum, not an average, of the face centroids.
                centroid = areaSumVector;
            }

            CadGeometricSignature geometricSignature = new CadGeometricSignature(amount, centroid, extremePoint);

            inToCadPart.GeometricSignature = geometricSignature;
            inToCadPart.BBox.Set(mesh.GetBBox());
        }
        else
        {
            ////
            // Protect against viewer crashing...  The root cause hasn't been diagnosed.
            BBox boundingBox = inFromKernelPart.GetBoundIngBox();
            // Without faces, the signature uses the kernel bounding box size and centre instead of
            // area and centroid.
            double amount = boundingBox.Size();
            Vector3d centroid = boundingBox.Center();

            Vector3d extremePoint = new Vector3d();
            inFromKernelPart.GetPointOn(extremePoint);

            CadGeometricSignature geometricSignature = new CadGeometricSignature(amount, centroid, extremePoint);

            inToCadPart.GeometricSignature = geometricSignature;
            inToCadPart.BBox.Set(mesh.GetBBox());

            inToCadPart.BuildVizSignaturesLeaveFacePids();
        }
    }

    /// <summary>
    /// Tidies up unsuccessful Part processing into an incoming Document.
    /// </summary>
    /// <param name="inCadPart">The in cad part.</param>
    /// <param name="inException">The in exception.</param>
    /// <param name="inKernel">The in kernel.</param>
    public static void TidySessionAndQuarantinePart(ICadPart inCadPart, Exception inException, ICadKernel inKernel)
    {
        if (inCadPart == null || inException == null || inKernel == null)
        {
            return;
        }

        // Tidy up the Parasolid session, which sometimes has some kind vomiting on malformed brep data for a Part.
        Console.WriteLine(inException.ToString());
        LoggingDocument.Instance.Log(LoggingLevel.ERROR, "kernel", string.Format(CultureInfo.InvariantCulture, "Problem importing part {0} {1}", inCadPart.Name, inException));

        // The session is tidied before quarantine, whether or not the part will be quarantined.
        inKernel.SessionTidy();

        // A part that already received a mesh before the failure is kept, not quarantined.
        if (inCadPart.GetSharableMesh() != null)
        {
            return;
        }

        inCadPart.QuarantineDudPart();
    }

    /// <summary>
    /// Gets the geometric signature of a tessellated face.
    /// </summary>
    /// <param name="kernelPart">The kernel part.</param>
    /// <param name="inMeshFace">The in mesh face.</param>
    /// <param name="inMesh">The in mesh.</param>
    /// <returns><see cref="CadGeometricSignature" />.</returns>
    private static CadGeometricSignature GetGeometricSignature(IKernelPart kernelPart, ITriStripFace inMeshFace, IPartMesh inMesh)
    {
        double area;
        Vector3d centroid = ((PartMesh)inMesh).GetCentroidAndArea((TriStripFace)inMeshFace, out area);

        IKernelFace face = kernelPart.FindFaceByPersistentId(inMeshFace.FacePid);
        Vector3d extremePoint = face.GetExtremePoint();

        // When the kernel face gives no extreme point, the extreme vertex of the mesh face is used
        // instead.
        if (extremePoint == null)
        {
            Coords3f coords = ((PartMesh)inMesh).GetExtremePoint((TriStripFace)inMeshFace);
            extremePoint = new Vector3d(coords.x, coords.y, coords.z);
        }

        return new CadGeometricSignature(area, centroid, extremePoint);
    }

    /// <summary>
    /// Builds the brep face data for a tessellated face.
    /// </summary>
    /// <param name="inBrep">The in brep.</param>
    /// <param name="mesh">The in mesh.</param>
    /// <param name="face">The in mesh face.</param>
    /// <param name="kernelPart">The kernel part object.</param>
    /// <param name="destinationCadPart">The in to cad part.</param>
    private static void BuildBrepFace(
        ICadSharableBrepData inBrep,
        IPartMesh mesh,
        ITriStripFace face,
        IKernelPart kernelPart,
        ICadPart destinationCadPart)
    {
        CadGeometricSignature gs = GetGeometricSignature(kernelPart, face, mesh);
        bool hasColor = face.HasColorAttribute;
        // Faces without their own colour attribute get the default colour, and the hasColor flag
        // is kept so the difference stays visible.
        Color4f color = hasColor ? face.Color : Color4f.DefaultColor;

        BrepFaceData data = new BrepFaceData(face.FacePid, gs, hasColor, color);
        inBrep.SetFaceData(data, destinationCadPart);
    }

    /// <summary>
    /// Transfers the part attributes.
    /// </summary>
    /// <param name="inFromCadPart">The in from cad part.</param>
    /// <param name="inToKernelPart">The in to kernel part.</param>
    /// <param name="inExportOptions">The in export options.</param>
    public static void TransferPartAttributes(ICadPart inFromCadPart, IKernelPart inToKernelPart, ExportOptions inExportOptions)
    {
        if (inFromCadPart == null || inToKernelPart == null || inExportOptions == null)
        {
            return;
        }

        inToKernelPart.SetName(inExportOptions.ConcealNames ? "" : inFromCadPart.PublishedName);

        if (inExportOptions.ConcealColors)
        {
            // Concealed colours replace the part colour with one fixed colour.
            inToKernelPart.SetColor(0.6f, 0.6f, 0.7f);
        }
    }

    private static Color4f GetDefaultPartColor(ImportOptions importOptions)
    {
        return importOptions.DefaultPartColor ?? Color4f.GunMetalGray;
    }

    /// <summary>
    /// Merges every non-deleted leaf part into comboPart, with each part's transform composed down
    /// the tree. It returns the colour of the last leaf visited, or the grey start colour if there
    /// are no leaves.
    /// </summary>
    private static Color4f BuildSuperBrepRecursive(
        ICadKernel psKernel,
        ICadAssembly inAssembly,
        Matrix4x4 inResultantTransform,
        ref IKernelPart comboPart)
    {
        Color4f result = new Color4f(0.6f, 0.6f, 0.6f);

        foreach (ICadInstance instance in inAssembly.Instances)
        {
            if (instance.IsDeleted)
            {
                continue;
            }

            Matrix4x4 n1 = new Matrix4x4();
            n1.Set(instance.Transform);
            // The instance transform is multiplied by the parent result, so nested placements
            // compose from the leaf up toward the root.
            Matrix4x4 xform = n1.Multiply(inResultantTransform);

            if (instance.ReferencedAssembly != null)
            {
                result = BuildSuperBrepRecursive(psKernel, instance.ReferencedAssembly, xform, ref comboPart);
            }
            else
            {
                result = instance.ReferencedPart.DefaultColor;

                instance.ReferencedPart.GetBrepData(out byte[] partBrepData, out int partBrepLength);
                IKernelPart partKernelPart = psKernel.GetFactory().CreateKernelPart(psKernel, partBrepData, partBrepLength, EParasolidFormatType.eParasolidXT);
                List<int> facesNeedingColors = new List<int>();
                foreach (IKernelFace kernelFace in partKernelPart.GetKernelFaces())
                {
                    if (!kernelFace.HasColorAttribute())
                    {
                        facesNeedingColors.Add(kernelFace.FacePersistentId);
                    }
                }

                // Faces without their own colour take the part's default colour, so colour
                // survives the merge.
                partKernelPart.ColorFaces(facesNeedingColors, instance.ReferencedPart.DefaultColor);

                Toolkits.KernelSingleton.Instance.CombineDisjointBodiesInComboPart(comboPart, xform, partKernelPart);
            }
        }

        return result;
    }

    #endregion Private Functions

    #region App Lifetime Functions

    /// <summary>
    /// Initializes the parasolid session.
    /// </summary>
    /// <param name="outPsKernel">The Parasolid Kernel Specifier.</param>
    public static IOutputArgs InitializeParasolidSession(out ICadKernel outPsKernel)
    {
        CoreOutputArgs args = new CoreOutputArgs();
        args.Success = true;

        // Creates the kernel only if it does not yet exist, and always reports success.
        outPsKernel = Toolkits.Kernel.GetSingletonCadKernelCreateIfNeeded();

        return args;
    }

    /// <summary>
    /// Terminates the parasolid session.
    /// </summary>
    /// <param name="inPsKernel">The Parasolid Kernel Instance to be shutdown.</param>
    public static void TerminateParasolidSession(ICadKernel inPsKernel)
    {
        if (inPsKernel == null)
        {
            return;
        }

        // Shuts down the whole session, not only this kernel handle.
        inPsKernel.KernelShutdown(terminateSessionFlag: true);

        return;
    }

    #endregion App Lifetime Functions
}
}
