namespace Selmevex.Core.Framework.Utility
{
    /// <summary>How the user closed an import or export file dialog.</summary>
    public enum ImportExportChoice
    {
        OK,
        Cancel
    }
}
