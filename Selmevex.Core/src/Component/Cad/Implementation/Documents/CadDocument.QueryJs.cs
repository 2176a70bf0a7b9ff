/*
 * Static helpers connect CAD dynamic objects to the QueryJs script layer. They resolve an entity
 * to the related object of a requested type, map script type names to type ids, turn attribute
 * values into script-friendly types, and split templated field text into its expression and
 * trailing directives. One method builds a caching function that renders Gdt annotation images.
 * That function scans the product's views once, on its first call, to choose a view for each
 * annotation id, and it keeps each rendered bitmap by annotation id.
 */
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Component.Cad.Interfaces;
using Selmevex.Core.Framework.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Globalization;
using Selmevex.Core.Framework.Interfaces.QueryJs.QueryJsModel;
using System.Drawing;
using Selmevex.Core.Framework.Interfaces.Utility;
using System.Data;
using Selmevex.Core.Component.Cad.Implementation.Query.ModelBasedCad;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public static class QueryJsHelpers
    {
        /// <summary>
        /// Resolves the entity to the related object of the requested type, or returns null when no
        /// such link exists. For example, a component occurrence asked for ComponentType yields its
        /// instance's referenced entity, or null if it has no instance.
        /// </summary>
        public static IDynamicObject GetQueryJsSourceObject(IDynamicObject entity, DynamicObjectTypeId desiredObjectTypeId)
        {
            if (entity == null)
                return null;

            // An exact type match returns the entity unchanged, before any conversion is tried.
            if (entity.ObjectType.Id == desiredObjectTypeId)
                return entity;

            var dag = entity as ICadDagComponent;
            // A component that did not match above converts to nothing else.
            if (dag != null && dag.ObjectType == StandardDynamicObjectTypes.ComponentType)
                return null;

            var instance = entity as ICadInstance;
            if (instance != null)
            {
                // An instance converts only to the component it references.
                if (desiredObjectTypeId == StandardDynamicObjectTypes.ComponentType.Id)
                    return instance.ReferencedEntity;
                return null;
            }

            // This branch is checked before the general ICadOccurrence branch, so an object
            // implementing both interfaces takes this path.
            var occ = entity as ICadComponentOccurrence;
            if (occ != null)
            {
                // Requests for either the component occurrence type or the generic occurrence type
                // return the occurrence itself.
                if (desiredObjectTypeId == StandardDynamicObjectTypes.ComponentOccurrenceType.Id || 
                    desiredObjectTypeId == StandardDynamicObjectTypes.OccurrenceType.Id)
                    return occ;
                if (desiredObjectTypeId == StandardDynamicObjectTypes.InstanceType.Id)
                    return occ.Instance;
                if (desiredObjectTypeId == StandardDynamicObjectTypes.ComponentType.Id)
                    return occ.Instance == null ? null : occ.Instance.ReferencedEntity;
                return null;
            }

            var baseOcc = entity as ICadOccurrence;
            if (baseOcc != null)
            {
                if (desiredObjectTypeId == StandardDynamicObjectTypes.OccurrenceType.Id)
                    return baseOcc;
                // For a child occurrence, a request for any of these three types yields the same
                // referenced entity.
                var childOcc = baseOcc as ICadChildOccurrence;
                if (childOcc != null)
                {
                    if (desiredObjectTypeId == StandardDynamicObjectTypes.GdtType.Id ||
                        desiredObjectTypeId == StandardDynamicObjectTypes.SupplementalGeometryType.Id ||
                        desiredObjectTypeId == StandardDynamicObjectTypes.ViewType.Id)
                        return childOcc.ReferencedEntity;
                }
                return null;
            }

            return null; // Unsupported conversion.
        }

        /// <summary>
        /// Each row groups related type ids. The generic occurrence id leads the first four rows
        /// alongside component, Gdt, view and supplemental geometry ids, and each of the last six
        /// rows holds a single id.
        /// </summary>
        private static readonly DynamicObjectTypeId[][] CompatibleObjectTypes = 
        {
            new [] { StandardDynamicObjectTypes.OccurrenceType.Id, StandardDynamicObjectTypes.ComponentOccurrenceType.Id, StandardDynamicObjectTypes.InstanceType.Id, StandardDynamicObjectTypes.ComponentType.Id },
            new [] { StandardDynamicObjectTypes.OccurrenceType.Id, StandardDynamicObjectTypes.GdtType.Id },
            new [] { StandardDynamicObjectTypes.OccurrenceType.Id, StandardDynamicObjectTypes.ViewType.Id },
            new [] { StandardDynamicObjectTypes.OccurrenceType.Id, StandardDynamicObjectTypes.SupplementalGeometryType.Id },
            new [] { StandardDynamicObjectTypes.InspectionCharacteristicType.Id },
            new [] { StandardDynamicObjectTypes.ProcessStepType.Id },
            new [] { StandardDynamicObjectTypes.WorkspaceType.Id },
            new [] { StandardDynamicObjectTypes.DocumentType.Id },
            new [] { StandardDynamicObjectTypes.DocumentPageType.Id },
            new [] { DynamicObjectTypeId.CustomCollection }
        };

        /// <summary>
        /// The match is exact and case-sensitive, so unknown, differently cased or null names fall
        /// to InvalidId.
        /// </summary>
        public static DynamicObjectTypeId GetObjectTypeId(string objectTypeName)
        {
            switch (objectTypeName)
            {
                case "component":
                    return StandardDynamicObjectTypes.ComponentType.Id;
                case "componentInstance":
                    return StandardDynamicObjectTypes.InstanceType.Id;
                case "componentOccurrence":
                    return StandardDynamicObjectTypes.ComponentOccurrenceType.Id;
                case "gdt":
                    return StandardDynamicObjectTypes.GdtType.Id;
                case "supplementalGeometry":
                    return StandardDynamicObjectTypes.SupplementalGeometryType.Id;
                case "view":
                    return StandardDynamicObjectTypes.ViewType.Id;
                case "inspectionCharacteristic":
                    return StandardDynamicObjectTypes.InspectionCharacteristicType.Id;
                case "processStep":
                    return StandardDynamicObjectTypes.ProcessStepType.Id;
                case "workspace":
                    return StandardDynamicObjectTypes.WorkspaceType.Id;
                case "entity":
                    return StandardDynamicObjectTypes.OccurrenceType.Id; // Setting "generic" DynamicObjectTypeId value as this gets converted into a compatible DynamicObjectTypeId using i-th element of CompatibleObjectTypes (if desired).
                case "document":
                    return StandardDynamicObjectTypes.DocumentType.Id;
                case "documentPage":
                    return StandardDynamicObjectTypes.DocumentPageType.Id;	
                case "item":
                    return DynamicObjectTypeId.CustomCollection;   
                default:
                    return DynamicObjectTypeId.InvalidId;
            }
        }

        /// <summary>
        /// Produces a value the script side can consume. Types it handles natively pass through,
        /// integer types are widened to double (an Int64 of 42 becomes 42.0), and everything else,
        /// including a null value, falls back to the attribute's text form.
        /// </summary>
        public static object GetAttributeValue(IDynamicObject context, DynamicAttributeId attributeId)
        {
            if (context == null)
                return null;

            // The deleted check comes first, so a deleted attribute yields a marker object instead
            // of whatever value is still stored.
            if (context.IsAttributeDeleted(attributeId))
                return new DeletedAttributeValue();

            var value = context.GetAttributeValue(attributeId);

            if (value is String || value is Double || value is Boolean || value is Image || value is DataTable || value is SimpleTree)
                return value;

            if (value is Int32 || value is UInt32 || value is Int16 || value is UInt16 || value is Int64 || value is UInt64)
            {
                try
                {
                    // If the conversion throws, the catches let control fall through to the text
                    // fallback below.
                    return Convert.ToDouble(value);
                }
                catch (FormatException)
                {
                }
                catch (InvalidCastException)
                {
                }
                catch (OverflowException)
                {
                }
            }
            return context.GetAttributeValueAsText(attributeId);
        }

        public static string[] GetAttributeNames(DynamicObjectTypeId objectTypeId)
        {
            // Names come back in the order of the type's attribute list, as display names rather
            // than ids.
            return StandardDynamicObjectTypes.TypeById(objectTypeId).Attributes.Select(a => a.DisplayName).ToArray();
        }

        /// <summary>
        /// The returned function shares the captured maps across all its calls, so views are
        /// scanned at most once and each annotation is rendered at most once when a view is found.
        /// </summary>
        public static Func<ICadGdtAnnotation, Bitmap> GetGenerateAnnotationImageFunction(IGdtImageGenerator gdtImageGenerator, ICadProduct product)
        {
            // Stays null until the first image request, when the lazy initializer assigns it.
            Dictionary<int, INamedView> gdtIdToCameraSettingsMap = null;
            // Shared by every EvaluatedNamedView built during the scan.
            var occurrenceIdToSubTreeMap = new Dictionary<int, ICadOccurrence[]>();
            Action lazyInitGdtIdToCameraSettingsMapFunc = () =>
            {
                if (gdtIdToCameraSettingsMap != null)
                    return;
                gdtIdToCameraSettingsMap = new Dictionary<int, INamedView>();
                foreach (var c in product.Views)
                {
                    var view = new EvaluatedNamedView(c, product, occurrenceIdToSubTreeMap);
                    foreach (var gdtCad in view.GetAllVisibleOccurrences().OfType<ICadGdtOccurrence>().Select(o => o.Gdt))
                    {
                        var gdtId = gdtCad.Id;
                        INamedView currView;
                        // If the id is not mapped yet, currView stays null. The first view showing
                        // the annotation is kept unless a view whose name contains "default" in
                        // any case comes later, and each such view overwrites the entry. With
                        // views "Top", "Default A" and "Default B" all showing annotation 7,
                        // annotation 7 maps to "Default B".
                        gdtIdToCameraSettingsMap.TryGetValue(gdtId, out currView);
                        // Prefer views that are named "Default" or "Default*Something*"
                        if (currView == null || (c.PublishedName != null && c.PublishedName.ToLower(CultureInfo.InvariantCulture).Contains("default")))
                            gdtIdToCameraSettingsMap[gdtId] = c;
                    }
                }
            };
            // Only successfully rendered bitmaps are stored, so an annotation with no view returns
            // null again on every call.
            var gdtIdToImageMap = new Dictionary<int, Bitmap>();
            // The map is passed by ref so the callee reads the dictionary the initializer assigns,
            // not the null value held at the time the lambda was created.
            return gdt => GenerateAnnotationImage(gdt, gdtImageGenerator, lazyInitGdtIdToCameraSettingsMapFunc, ref gdtIdToCameraSettingsMap, product, gdtIdToImageMap);
        }

        /// <summary>
        /// Returns the cached bitmap if there is one. Otherwise it builds the view map, looks up
        /// the annotation's view and renders with the product's text height for that annotation. It
        /// returns null when no view shows the annotation.
        /// </summary>
        private static Bitmap GenerateAnnotationImage(ICadGdtAnnotation gdt, IGdtImageGenerator gdtImageGenerator, Action lazyInitGdtIdToCameraSettingsMapFunc, ref Dictionary<int, INamedView> gdtIdToCameraSettingsMap, ICadProduct product, Dictionary<int, Bitmap> gdtIdToImageMap)
        {
            var gdtId = gdt.Id;
            if (gdtIdToImageMap.ContainsKey(gdtId))
                return gdtIdToImageMap[gdtId];

            lazyInitGdtIdToCameraSettingsMapFunc();

            INamedView view;
            gdtIdToCameraSettingsMap.TryGetValue(gdtId, out view);
            if (view == null)
                return null;

            // The image is cached before returning, so later calls for the same id skip rendering.
            var image = gdtImageGenerator.GenerateImage(view, product.GdtTextHeightInMeters(gdt), new GdtImageAnnotation(gdt, -1));
            gdtIdToImageMap[gdtId] = image.Bitmap;
            return image.Bitmap;
        }

        /// <summary>
        /// Example: "{{{x.name}}} AUTOSIZE_COLUMN GROUPWITH_view" has its closing marker at index
        /// 9, so directives start at 12. The result sets autosize, takes the ViewType id as the
        /// grouping type, and keeps "{{{x.name}}}" as the field expression.
        /// </summary>
        public static TemplatedMScriptFieldInfo GetTemplatedFieldInfo(string rawFieldValue, QueryJsExpressionValueParser itemsParser)
        {

            bool autosize = false;
            bool preserveField = false;
            string groupingItemObjectTypeName = null;
            string itemsExpression = null;

            if (!rawFieldValue.StartsWith("{{{")) 
            {
                return null; // not a templated field 
            }   

            int indexOfEndingWhitespaceBeforeFormattingDirectives = rawFieldValue.IndexOf("}}}", StringComparison.InvariantCulture);
            // Because the text starts with "{{{", the closing marker cannot sit at index 0. In
            // practice this rejects only text with no closing marker.
            if (indexOfEndingWhitespaceBeforeFormattingDirectives <= 0)
            {
                return null; // not a templated field, expression cannot be empty
            }   

            int offsetToPropertyIndicatorDirectives  = indexOfEndingWhitespaceBeforeFormattingDirectives + ("}}}").Length;

            // When nothing follows the marker, all flags keep their defaults and there is no items
            // expression.
            if (offsetToPropertyIndicatorDirectives < rawFieldValue.Length)
            {
                string formattedDirectives = rawFieldValue.Substring(offsetToPropertyIndicatorDirectives);

                if (itemsParser != null)
                {
                    int itemsStartPosition;
                    int itemsLength;
                    // The parser reports where the items expression sits, so that span can be cut
                    // out before the remaining directives are split.
                    itemsExpression = itemsParser.Parse(formattedDirectives, out itemsStartPosition, out itemsLength);
                    if (itemsExpression != null)
                    {
                        formattedDirectives = (formattedDirectives.Substring(0, itemsStartPosition) + formattedDirectives.Substring(itemsStartPosition + itemsLength)).Trim();
                    }
                }

                // Splitting is on spaces only, and Contains below matches whole tokens exactly,
                // including case.
                var mscriptFormattingDirectives = formattedDirectives.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                if (mscriptFormattingDirectives.Length != 0)
                {
                    autosize = mscriptFormattingDirectives.Contains("AUTOSIZE_COLUMN");
                    preserveField = mscriptFormattingDirectives.Contains("PRESERVE_FIELD");

                    // Only the first GROUPWITH_ token is used. An unknown suffix resolves to
                    // InvalidId, the same as having no directive.
                    string groupingItemsMscriptFormattingDirective = mscriptFormattingDirectives.FirstOrDefault(o => o.StartsWith("GROUPWITH_"));
                    if (groupingItemsMscriptFormattingDirective != null)
                    {
                        groupingItemObjectTypeName = groupingItemsMscriptFormattingDirective.Substring("GROUPWITH_".Length);
                    }
                }
            }
            
            // The field expression keeps its surrounding triple braces.
            String fieldExpression = rawFieldValue.Substring(0, offsetToPropertyIndicatorDirectives);
            DynamicObjectTypeId groupingItemObjectTypeId = groupingItemObjectTypeName == null ? 
                                                    DynamicObjectTypeId.InvalidId 
                                                    : QueryJsHelpers.GetObjectTypeId(groupingItemObjectTypeName);

            return new TemplatedMScriptFieldInfo(fieldExpression, autosize, groupingItemObjectTypeId, itemsExpression, preserveField);
        }
    }
}
