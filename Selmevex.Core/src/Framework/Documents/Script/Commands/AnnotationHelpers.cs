/*
 * Builds GD&T annotations on a component. GenerateGdt creates one under the given id, tags it with
 * the action id and attaches it to the owner. SetGdtDisplayData then sets its published names and
 * the polylines drawn for it.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;


namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public static class AnnotationHelpers
    {
        public static ICadGdtAnnotation GenerateGdt(ICadDagComponent ownerComponent, GdtType type, string guidId, int actionId)
        {
            ICadGdtAnnotation generatedGdt = ownerComponent.CreateCadGdtAnnotation(guidId, type);
            generatedGdt.ActionId = actionId;
            // The same id serves as both the creation id and the annotation's Name.
            generatedGdt.Name = guidId;
            ownerComponent.AddGdt(generatedGdt);

            return generatedGdt;
        }
        
        /// <summary>
        /// Overwrites any earlier names and visual representation outright; nothing is merged.
        /// </summary>
        public static void SetGdtDisplayData(ICadGdtAnnotation generatedGdt, string publishedName, string originalPublishedName, Primitives.Primitives polylines)
        {
            generatedGdt.PublishedName = publishedName;
            generatedGdt.OriginalPublishedName = originalPublishedName;
            generatedGdt.VisualRepresentation = polylines;
        }
    }
}
