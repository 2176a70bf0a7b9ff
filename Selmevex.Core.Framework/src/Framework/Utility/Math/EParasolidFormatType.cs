namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// The encodings a kernel brep can be stored in.
    /// </summary>
    public enum EParasolidFormatType
    {
        XT,
        eParasolidXT,
        e_binary
    }
}
