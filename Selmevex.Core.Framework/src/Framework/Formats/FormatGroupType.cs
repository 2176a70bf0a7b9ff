namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Group types of the formats of the product's own (non-CAD) documents.
    /// </summary>
    public enum FormatGroupType : uint
    {
        /// <summary>Documents of the automation database: recipes, runs, servers, log entries.</summary>
        CoreAutomationDocument = 2
    }
}
