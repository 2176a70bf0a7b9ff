using System;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Ids of the attributes the application itself reads or sets on document objects.
    /// </summary>
    public static class StandardAttributeIds
    {
        public static readonly DynamicAttributeId PublishedName = Create("1E7B3C90-5A24-4D6F-8B0C-2F9E4A71D3B5", "Published Name");
        public static readonly DynamicAttributeId OccurrenceName = Create("8A2D6F41-0C3B-47E9-9D15-B6E0C27F4A83", "Occurrence Name");
        public static readonly DynamicAttributeId SupplementalName = Create("C4F09E2B-7D61-4A38-B5E3-0A9D81C6F27E", "Supplemental Name");
        public static readonly DynamicAttributeId ViewName = Create("5D8E1A07-B39C-4F52-A6D4-E07B2C93F168", "View Name");
        public static readonly DynamicAttributeId Color = Create("F36A0C9D-2E47-4B81-8C5F-D1B74E0A29C6", "Color");
        public static readonly DynamicAttributeId DocumentPageImage = Create("0B9C47E2-D15A-4E83-9F26-7C3A8E1D05B4", "Page Image");
        public static readonly DynamicAttributeId ProjectDescription = Create("72E5B1D8-4C0A-49F3-A78E-3D6C0F92B15A", "Project Description");
        public static readonly DynamicAttributeId GeometrySize = Create("A91F6D3C-8B25-4E07-B4C9-5E2D0A7F3816", "Geometry Size");
        public static readonly DynamicAttributeId TypeOfEntity = Create("3C07E8A5-F92D-4B16-8E4A-9B5D1C60F27D", "Type");

        /// <summary>
        /// The names of the imported views an object is visible in.
        /// </summary>
        public static readonly DynamicAttributeId VisibleInImportedViews = Create("D5B82F1E-6A39-4C07-9E4D-18F3A0C7B26E", "Visible In Imported Views");

        /// <summary>
        /// True for objects shown in at least one imported view.
        /// </summary>
        public static readonly DynamicAttributeId IsShownInAnImportedView = Create("6E4A0D93-1B7F-45C8-A2E6-C09D53B8F741", "Is Shown In An Imported View");

        private static DynamicAttributeId Create(string guid, string name)
        {
            return new DynamicAttributeId(new Guid(guid), name);
        }
    }
}
