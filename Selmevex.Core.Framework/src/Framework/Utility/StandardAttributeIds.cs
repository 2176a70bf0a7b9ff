using System;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Ids of the attributes the application itself reads or sets on document objects; those that
    /// recipes list carry the ids the recipes use.
    /// </summary>
    public static class StandardAttributeIds
    {
        public static readonly DynamicAttributeId PublishedName = Create("B90E70A5-BC1C-451A-9DA5-EB707E768352", "Published Name");
        public static readonly DynamicAttributeId OccurrenceName = Create("D0EF5B6A-C244-437B-A046-3B070E7C7098", "Occurrence Name");
        public static readonly DynamicAttributeId SupplementalName = Create("A683F053-877D-4741-9409-A4F7B4C884F9", "Supplemental Name");
        public static readonly DynamicAttributeId ViewName = Create("FA07C617-072F-4648-9097-591056470FA9", "View Name");
        public static readonly DynamicAttributeId Color = Create("2D4EED95-E208-4040-A12B-287E2E53BE5A", "Color");
        public static readonly DynamicAttributeId DocumentPageImage = Create("0B9C47E2-D15A-4E83-9F26-7C3A8E1D05B4", "Page Image");
        public static readonly DynamicAttributeId ProjectDescription = Create("3BB6C108-1FC4-43C1-BCF8-0A7926FFF754", "Project Description");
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
