using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Contains helper functions that can be used with QueryJs.cs.
    /// </summary>
    public static class QueryJsHelpers
    {
        /// <summary>
        /// In order to maximize compatibility with old QueryJs JavaScript plugins, we need to match the object types.
        /// So, we only need to be able to switch from one object type to another if they're compatible. "Compatible", in this
        /// case, will mean that an old QueryJs JavaScript plugin would allow the two types to be switched between. This function will return the
        /// object of the given entity that corresponds to the desired ID (or null if that's impossible).
        /// </summary>
        /// <param name="entity">The IDynamicObject whose QueryJs type is being checked.</param>
        /// <param name="desiredObjectTypeId">The ID of the object type you need to convert to.</param>
        /// <returns>The converted IDynamicObject (or null if it's impossible to convert to the desired object type).</returns>
        public static IDynamicObject GetQueryJsSourceObject(IDynamicObject entity, DynamicObjectTypeId desiredObjectTypeId)
        {
            if (entity == null) return null; // no need to convert it

            if (entity.ObjectType.Id == desiredObjectTypeId) return entity; // no need to convert it

            // workaround for problem with scripts that use a mixture of ComponentType and InstanceType
            if (entity is ICadDagComponent && entity.ObjectType == StandardDynamicObjectTypes.ComponentType)
            {
                return null;
            }

            if (entity is ICadInstance)
            {
                var instance = (ICadInstance) entity;
                switch (desiredObjectTypeId)
                {
                    // An instance converts only to its referenced component. A request for
                    // InstanceType itself was already handled by the identity check.
                    case var v when v == StandardDynamicObjectTypes.ComponentType.Id:
                        return instance.ReferencedEntity;
                    default:
                        return null;
                }
            }

            if (entity is ICadComponentOccurrence)
            {
                var occurrence = (ICadComponentOccurrence) entity;
                switch (desiredObjectTypeId)
                {
                    case var v when v == StandardDynamicObjectTypes.ComponentOccurrenceType.Id:
                        return occurrence;
                    case var v when v == StandardDynamicObjectTypes.OccurrenceType.Id:
                        return occurrence;
                    case var v when v == StandardDynamicObjectTypes.InstanceType.Id:
                        return occurrence.Instance;
                    case var v when v == StandardDynamicObjectTypes.ComponentType.Id:
                        // This yields null when the occurrence has no instance.
                        return occurrence.Instance?.ReferencedEntity;
                    default:
                        return null;
                }
            }

            if (entity is ICadOccurrence)
            {
                var occurrence = (ICadOccurrence) entity;
                switch (desiredObjectTypeId)
                {
                    case var v when v == StandardDynamicObjectTypes.OccurrenceType.Id:
                        return occurrence;
                    // This arm catches every requested id other than OccurrenceType, but only for
                    // child occurrences. Other occurrences get null.
                    case var v when occurrence is ICadChildOccurrence:
                    {
                        var childOccurrence = (ICadChildOccurrence) occurrence;
                        switch (desiredObjectTypeId)
                        {
                            // Only these three kinds resolve to the referenced entity. Any other
                            // requested type gives null.
                            case var _ when desiredObjectTypeId == StandardDynamicObjectTypes.GdtType.Id:
                            case var _ when desiredObjectTypeId == StandardDynamicObjectTypes.SupplementalGeometryType.Id:
                            case var _ when desiredObjectTypeId == StandardDynamicObjectTypes.ViewType.Id:
                                return childOccurrence.ReferencedEntity;
                            default:
                                return null;
                        }
                    }
                    default:
                        return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the appropriate DynamicObjectTypeId based on the object type names that QueryJs uses.
        /// </summary>
        /// <param name="objectTypeName">The object type name that QueryJs uses.</param>
        /// <returns>The appropriate DynamicObjectTypeId that corresponds to the given object type name.</returns>
        public static DynamicObjectTypeId GetObjectTypeId(string objectTypeName)
        {
            // Matching is case-sensitive. "entity" maps to OccurrenceType and "item" maps to the
            // custom collection id. Any other name, including GROUPWITH_ suffixes that are not
            // listed, gives InvalidId.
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
                    return StandardDynamicObjectTypes.OccurrenceType.Id;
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
        /// Returns the attribute value of the given IDynamicObject in the given attribute ID.
        /// </summary>
        /// <param name="context">The IDynamicObject whose attribute you'd like to retrieve.</param>
        /// <param name="attributeId">The ID of the attribute you'd like to retrieve.</param>
        /// <returns>The raw value of that attribute.</returns>
        /// <remarks>
        /// This method will convert certain basic attribute types to a double since everything in QueryJs.js represents numbers
        /// as doubles.
        /// </remarks>
        public static object GetAttributeValue(IDynamicObject context, DynamicAttributeId attributeId)
        {
            if (context == null)
            {
                return null;
            }

            // Deletion is checked before the value is read, so scripts can tell a deleted
            // attribute apart from an empty one.
            if (context.IsAttributeDeleted(attributeId))
            {
                return new DeletedAttributeValue();
            }

            var rawValue = context.GetAttributeValue(attributeId);
            // These types pass through unchanged, because scripts can use them directly.
            if (rawValue is string || rawValue is double || rawValue is bool || rawValue is Image || rawValue is DataTable || rawValue is SimpleTree)
            {
                return rawValue;
            }
            else if (rawValue is int || rawValue is uint || rawValue is short || rawValue is ushort || rawValue is long || rawValue is ulong)
            {
                try
                {
                    return Convert.ToDouble(rawValue);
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

            // Any other kind, such as float, decimal or DateTime, is returned as the object's own
            // text rendering.
            return context.GetAttributeValueAsText(attributeId);
        }

        /// <summary>
        /// Returns the display names of the attributes of the object type with the given ID.
        /// </summary>
        /// <param name="objectTypeId">The ID of the object type whose attribute names are wanted.</param>
        /// <returns>The display names of the object type's attributes.</returns>
        public static string[] GetAttributeNames(DynamicObjectTypeId objectTypeId)
        {
            return StandardDynamicObjectTypes.TypeById(objectTypeId).Attributes
                .Select(a => a.DisplayName)
                .ToArray();
        }

        /// <summary>
        /// Given an ICadDocument, this method will create a function that can be used to generate the annotation image of ICadGdtAnnotations.
        /// </summary>
        /// <param name="gdtImageGenerator">The object that's used to generate the images.</param>
        /// <param name="cadDocument">The product against which the query is being run.</param>
        /// <returns>A function that generates the annotation image of a given ICadGdtAnnotation in the current product.</returns>
        public static Func<ICadGdtAnnotation, Bitmap> GetGenerateAnnotationImageFunction(IGdtImageGenerator gdtImageGenerator, ICadDocument cadDocument)
        {
            Dictionary<int, INamedView> gdtIdToCameraSettingsMap = null;
            var occurrenceIdToSubTreeMap = new Dictionary<int, ICadOccurrence[]>();
            // This is deferred so that building the function costs nothing when no annotation
            // image is ever requested.
            Action lazyInitGdtIdToCameraSettingsMapFunc = () =>
            {
                if (gdtIdToCameraSettingsMap != null)
                {
                    return;
                }

                gdtIdToCameraSettingsMap = new Dictionary<int, INamedView>();
                foreach (var view in cadDocument.GetProduct().Views)
                {
                    // One subtree map is shared by every evaluated view, so subtrees found while
                    // evaluating one view are available to the later ones.
                    var evaluatedView = new EvaluatedNamedView(view, cadDocument, occurrenceIdToSubTreeMap);
                    var annotations = evaluatedView.GetAllVisibleOccurrences()
                        .OfType<ICadGdtOccurrence>()
                        .Select(o => o.Gdt);
                    foreach (var gdt in annotations)
                    {
                        var gdtId = gdt.Id;
                        INamedView currentView;
                        gdtIdToCameraSettingsMap.TryGetValue(gdtId, out currentView);
                        // A GD&T annotation keeps the first view that shows it, unless that view's
                        // published name contains "default" in any letter case. In that case any
                        // later view that shows it replaces it. For example, if views "Default"
                        // and "Top" both show annotation 7, annotation 7 ends up mapped to "Top".
                        if (currentView == null || currentView.PublishedName.ToLower(CultureInfo.InvariantCulture).Contains("default"))
                        {
                            gdtIdToCameraSettingsMap[gdtId] = view;
                        }
                    }
                }
            };

            var gdtIdToImageMap = new Dictionary<int, Bitmap>();
            // The returned function captures both dictionaries. The view map is built at most
            // once, on the first uncached call, and each bitmap is cached by annotation id for as
            // long as the function is kept. The product is fetched again on every call.
            return (ICadGdtAnnotation gdt) => GenerateAnnotationImage(gdt, gdtImageGenerator, lazyInitGdtIdToCameraSettingsMapFunc, ref gdtIdToCameraSettingsMap, cadDocument.GetProduct(), gdtIdToImageMap);
        }

        private static Bitmap GenerateAnnotationImage(ICadGdtAnnotation gdt, IGdtImageGenerator gdtImageGenerator, Action lazyInitGdtIdToCameraSettingsMapFunc, ref Dictionary<int, INamedView> gdtIdToCameraSettingsMap, ICadProduct product, Dictionary<int, Bitmap> gdtIdToImageMap)
        {
            var gdtId = gdt.Id;
            Bitmap bitmap;
            if (gdtIdToImageMap.TryGetValue(gdtId, out bitmap))
            {
                return bitmap;
            }

            // The map is only built after a cache miss, so cached lookups never walk all the
            // product's views.
            lazyInitGdtIdToCameraSettingsMapFunc();

            // find the view that has the best camera settings for this annotation
            INamedView view;
            gdtIdToCameraSettingsMap.TryGetValue(gdtId, out view);
            // Annotations that no view shows get null. The null is not cached, so a repeat call
            // looks the id up again, which is cheap once the map exists.
            if (view == null)
            {
                return null;
            }

            var gdtImage = gdtImageGenerator.GenerateImage(view, product.GdtTextHeightInMeters(gdt), new GdtImageAnnotation(gdt, -1));
            // The cache holds the same Bitmap instance that is returned, so every caller asking
            // for this id shares one object.
            gdtIdToImageMap[gdtId] = gdtImage.Bitmap;
            return gdtImage.Bitmap;
        }

        /// <summary>
        /// Templated fields are something that need to go through several forms of parsing:
        /// [field text] [autosize] [groupwith] [items].
        /// 
        /// To make that easier, this method will pass back TemplatedMScriptFieldInfo which will let you know which parts of the 
        /// string were specified.
        /// </summary>
        /// <param name="rawFieldValue">The raw value of the field as given on the MScript.</param>
        /// <param name="itemsParser">The parser for the "items" MScript expression.</param>
        /// <returns>A TemplatedMScriptFieldInfo object that indicates the properties of the field definition.</returns>
        public static TemplatedMScriptFieldInfo GetTemplatedFieldInfo(string rawFieldValue, QueryJsExpressionValueParser itemsParser)
        {
            var autoSize = false;
            var preserveField = false;
            string groupWithType = null;
            string itemsString = null;

            // A field that is not templated gives null. A null rawFieldValue throws here.
            if (!rawFieldValue.StartsWith("{{{")) return null;

            var firstMarkerEnd = rawFieldValue.IndexOf("}}}", StringComparison.InvariantCulture);
            // A field with no closing marker is not treated as templated.
            if (firstMarkerEnd <= 0) return null;

            var afterFirstMarkerStart = firstMarkerEnd + "}}}".Length;
            // With nothing after the closing marker, every flag keeps its default and no items
            // expression is set.
            if (afterFirstMarkerStart < rawFieldValue.Length)
            {
                var afterFirstMarkerDetails = rawFieldValue.Substring(afterFirstMarkerStart);
                if (itemsParser != null)
                {
                    var remainderStart = 0;
                    var remainderLength = 0;
                    itemsString = itemsParser.Parse(afterFirstMarkerDetails, out remainderStart, out remainderLength);
                    if (itemsString != null)
                    {
                        // The items expression is cut out before the flags are split, so its text
                        // is never read as flag tokens.
                        afterFirstMarkerDetails = (afterFirstMarkerDetails.Substring(0, remainderStart) + afterFirstMarkerDetails.Substring(remainderStart + remainderLength)).Trim();
                    }
                }

                // Flags are separated by spaces and compared exactly, so "autosize_column" is not
                // recognised.
                var flagTokens = afterFirstMarkerDetails.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (flagTokens.Length > 0)
                {
                    autoSize = flagTokens.Contains("AUTOSIZE_COLUMN");
                    preserveField = flagTokens.Contains("PRESERVE_FIELD");
                    // Only the first GROUPWITH_ token counts. For example, "GROUPWITH_view" gives
                    // ViewType's id.
                    var groupWithToken = flagTokens.FirstOrDefault(o => (o.StartsWith("GROUPWITH_")));
                    if (groupWithToken != null)
                    {
                        groupWithType = groupWithToken.Substring("GROUPWITH_".Length);
                    }
                }
            }

            // The field text keeps its markers but drops everything after them. For example,
            // "{{{Name}}} AUTOSIZE_COLUMN" gives "{{{Name}}}" with autoSize set to true.
            var rawFieldValueSubstring = rawFieldValue.Substring(0, afterFirstMarkerStart);
            // When no GROUPWITH_ token is present, the result is InvalidId rather than a lookup.
            var groupWithTypeId = groupWithType == null ? DynamicObjectTypeId.InvalidId : QueryJsHelpers.GetObjectTypeId(groupWithType);

            return new TemplatedMScriptFieldInfo(rawFieldValueSubstring, autoSize, groupWithTypeId, itemsString, preserveField);
        }

        /// <summary>
        /// The different QueryJs object types are "compatible" with each other. In particular, they're compatible in the order
        /// that they appear in these arrays. So, an occurrence can be converted to a component, but not the other way around. Note
        /// that the inverse is also true, so this acts as an equivalence class. The order in which the object types appear are also
        /// important, because a component instance is, for these purposes, more compatible with ComponentType
        /// than ComponentOccurrence.
        /// </summary>
        private static readonly DynamicObjectTypeId[][] CompatibleObjectTypes = new DynamicObjectTypeId[][]
        {
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.OccurrenceType.Id,
                StandardDynamicObjectTypes.ComponentOccurrenceType.Id,
                StandardDynamicObjectTypes.InstanceType.Id,
                StandardDynamicObjectTypes.ComponentType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.OccurrenceType.Id,
                StandardDynamicObjectTypes.GdtType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.OccurrenceType.Id,
                StandardDynamicObjectTypes.ViewType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.OccurrenceType.Id,
                StandardDynamicObjectTypes.SupplementalGeometryType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.InspectionCharacteristicType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.ProcessStepType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.WorkspaceType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.DocumentType.Id
            },
            new DynamicObjectTypeId[]
            {
                StandardDynamicObjectTypes.DocumentPageType.Id
            },
            new DynamicObjectTypeId[]
            {
                DynamicObjectTypeId.CustomCollection
            }
        };
    }
}
