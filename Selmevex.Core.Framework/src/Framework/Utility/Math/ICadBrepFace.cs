namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A face of a part's exact (brep) geometry.
    /// </summary>
    public interface ICadBrepFace : ICadFace
    {
    }
}
