/*
 * Export helpers: a face's color falls back to the part default, meshes of leaves on the "_2sided"
 * layer are doubled, and radians are converted to degrees.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

internal class MeshExportUtil
{
  internal static Color4f GetFaceColor(ICadPart cadPart, ITriStripFace face) => !face.HasColorAttribute ? cadPart.DefaultColor : face.Color;

  internal static IPartMesh GetLeafMesh(ICadPartOccurrence theLeaf)
  {
    if (((ICadDagComponent)theLeaf.ReferencedPart).Layer != "_2sided")
      return theLeaf.GetMesh();
    // A copy with flipped normals comes first, then a plain copy is appended, so one mesh carries
    // both orientations.
    IPartMesh partMesh = theLeaf.GetMesh().CopyWithFlippedNormals();
    partMesh.Append(theLeaf.GetMesh().Copy());
    return partMesh;
  }

  /// <summary>
  /// Example: 1.5707964 gives 90.
  /// </summary>
  internal static float RadToDeg(float val) => (float) ((double) val * 180.0 / 3.1415927410125732);
}
