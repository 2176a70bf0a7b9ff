/*
 * Turns the annotations of SolidWorks part and assembly documents into gdt annotations of the CAD
 * document model, with their imported attributes, face attachments, visual primitives and named
 * views. GetPartAnnotationsAndViews and GetAssemblyAnnotationsAndViews set the shared
 * cadDagComponent and send each visible annotation through ProcessAnnotation, whose type-specific
 * handlers all start from CreateGdtAnnotationAndAddAnnotationProperties. They record face
 * attachments in SWImporter's maps, where assembly attachments wait until the owning part is
 * imported. They then build one named view per annotation view from fixedAnnotationViews, and
 * finally add synthetic annotations read from the document's third-party storage.
 * ProcessAnnotationViews3D does the same for 3D views, using cadDagComponentForView3D and the
 * dimension lists filled beforehand by CollectKnownFeatureAnnotations. All state is static, so
 * these calls share it and must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using DimXpertImport;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Every member is static and most keep working state in the fields below, so the component,
    /// DimXpert manager and counters a method sees are whatever the last entry point set.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal static class AnnotationDataImporter
    {
        /// <summary>
        /// Finds the tag that SetFaceName appends to a face's model name;
        /// ProcessAnnotationAttachments uses it to tell faces that already got a name from faces
        /// that still need one.
        /// </summary>
        private static readonly Regex selmevexIdFinder = new Regex("SELMEVEX-");
        /// <summary>
        /// Synthetic annotations read from the document's third-party storage, keyed by their
        /// stored id. Each of the three Handle…Read callbacks fills one part of an entry, and
        /// ProcessThirdPartyData turns every entry into a gdt and empties the dictionary in its
        /// finally block.
        /// </summary>
        private static readonly Dictionary<int, AnnotationInfo> annotationInfos = new Dictionary<int, AnnotationInfo>();
        /// <summary>
        /// View records from the same storage, keyed by view name; only the first record for a name
        /// is kept, and AddSyntheticAnnotationsToViews looks the view up under that name plus the
        /// annotation-view suffix.
        /// </summary>
        private static readonly Dictionary<string, CoreSWTranslator.ViewInfo> viewInfos = new Dictionary<string, CoreSWTranslator.ViewInfo>();
        /// <summary>
        /// Links a stored synthetic annotation id to the gdt created for it, so
        /// AddSyntheticAnnotationsToViews can show those gdts in views; filled by
        /// CreateGdtAnnotationForSyntheticAnnotation and cleared with the other synthetic data.
        /// </summary>
        private static readonly Dictionary<int, ICadGdtAnnotation> syntheticAnnotationIdToGdtAnnotation = new Dictionary<int, ICadGdtAnnotation>();
        /// <summary>
        /// This list and the two below are filled by CollectKnownFeatureAnnotations and read per
        /// annotation view by GetAllAnnotations; every add is guarded by Contains, so each list
        /// holds an annotation at most once.
        /// </summary>
        private static readonly List<Annotation> allKnownFeatureDimensionsList = new List<Annotation>();
        private static readonly List<Annotation> allKnownDimXpertDimensionsList = new List<Annotation>();
        private static readonly List<Annotation> allKnownReferenceDimensionsList = new List<Annotation>();
        /// <summary>
        /// DimXpert manager of the part being imported; GetPartAnnotationsAndViews sets it for the
        /// requested configuration before ProcessPartAnnotations and FixAnnotationsInWrongViews
        /// read its DimXpertPart.
        /// </summary>
        private static IDimXpertManager swDimXpertManager;
        /// <summary>
        /// Component that receives the created gdts, views and face-attachment records;
        /// GetPartAnnotationsAndViews, GetAssemblyAnnotationsAndViews and ProcessAnnotationViews3D
        /// set it before any annotation is processed, and nearly every helper reads it.
        /// </summary>
        private static ICadDagComponent cadDagComponent;
        /// <summary>
        /// Component that owns the 3D named views; the caller must assign it before
        /// ProcessAnnotationViews3D, which copies it into cadDagComponent and passes it as the
        /// parent assembly when creating subcomponents.
        /// </summary>
        public static ICadDagComponent cadDagComponentForView3D;
        /// <summary>
        /// Source of gdt ids; it is only ever incremented, so ids stay unique across every
        /// component and document handled while the class is loaded.
        /// </summary>
        private static int gdtCounter;
        /// <summary>
        /// Numbers faces that get a new tag; ProcessPartAnnotations resets it at the start of each
        /// part to a range derived from the component id.
        /// </summary>
        private static int faceIdCounter;
        /// <summary>
        /// Maps each annotation view to the annotations that belong in it.
        /// FixAnnotationsInWrongViews or GetAssemblyAnnotationsAndViews must compute it before
        /// ProcessAnnotationViews, since that method reads whatever value is stored.
        /// </summary>
        private static FixedAnnotationViews fixedAnnotationViews;

        #region Annotation Data Creators

        /// <summary>
        /// Common first step of every Process… handler. It creates a gdt of the given type on
        /// cadDagComponent, copies the SolidWorks annotation name into both Name and PublishedName,
        /// records whether the annotation is DimXpert, and registers the gdt with the component,
        /// leaving the handler to add only its type-specific attributes.
        /// </summary>
        private static ICadGdtAnnotation CreateGdtAnnotationAndAddAnnotationProperties(IAnnotation swAnnotation, GdtType gdtType)
        {
            ICadDagComponent innerCadDagComponent = cadDagComponent;
            // The id string is the counter value before incrementing: with gdtCounter at 5 this
            // gdt gets "5" and the next one "6". Invariant culture keeps the digits free of
            // culture-specific formatting.
            ICadGdtAnnotation gdt = innerCadDagComponent.CreateCadGdtAnnotation((gdtCounter++).ToString(CultureInfo.InvariantCulture), gdtType);

            gdt.PublishedName = gdt.Name = swAnnotation.GetName();
            SWImporter.AddImportedAttribute(gdt, "Is DimXpert", swAnnotation.IsDimXpert());
            // Registration comes before any type-specific attribute is added, so the gdt is
            // already attached to the component even if a later SolidWorks call in the handler
            // throws.
            cadDagComponent.AddGdt(gdt);
            return gdt;
        }

        /// <summary>
        /// Beyond the common properties, a cosmetic thread carries only the text of its callout
        /// note.
        /// </summary>
        private static ICadGdtAnnotation ProcessCosmeticThread(ICThread swCosmeticThread, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.CosmeticThread);

            INote swNote = swCosmeticThread.ThreadCallout;
            // A thread without a callout note gets no Text attribute at all, not an empty one.
            if (swNote != null)
            {
                SWImporter.AddImportedAttribute(gdt, "Text", swNote.GetText());
            }
            return gdt;
        }

        /// <summary>
        /// A datum feature symbol stores all its text pieces joined by commas and, when it is not
        /// DimXpert, also its datum label.
        /// </summary>
        private static ICadGdtAnnotation ProcessDatumFeatureSymbol(IDatumTag swDatumTag, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.DatumFeatureSymbol);

            StringBuilder text = new StringBuilder();
            // A separator goes before every piece after the first, so pieces "A" and "B" give "A,
            // B". With zero pieces the Text attribute is still added, with an empty string.
            for (int i = 0; i < swDatumTag.GetTextCount(); ++i)
            {
                if (i != 0)
                {
                    text.Append(", ");
                }
                text.Append(swDatumTag.GetTextAtIndex(i));
            }

            SWImporter.AddImportedAttribute(gdt, "Text", text.ToString());

            if (swAnnotation.IsDimXpert())
            {
                // Label property does not exist for DimXpert datums
                return gdt;
            }

            SWImporter.AddImportedAttribute(gdt, "Label", swDatumTag.GetLabel());
            return gdt;
        }

        /// <summary>
        /// A datum target symbol records up to three datum references, a target area size whose
        /// format depends on the target shape, and its joined text pieces.
        /// </summary>
        private static ICadGdtAnnotation ProcessDatumTargetSymbol(IDatumTargetSym swDatumTargetSymbol, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.DatumTargetSymbol);

            StringBuilder datumRefLabel = new StringBuilder();
            // Indices 0 to 2 are queried; empty labels are skipped and a separator is written only
            // once text exists, so labels "A", "" and "C" give "A, C".
            for (int i = 0; i < 3; ++i)
            {
                var label = swDatumTargetSymbol.GetDatumReferenceLabel(i);
                if (string.IsNullOrEmpty(label))
                {
                    continue;
                }
                if (datumRefLabel.Length != 0)
                {
                    datumRefLabel.Append(", ");
                }
                datumRefLabel.Append(label);
            }

            SWImporter.AddImportedAttribute(gdt, "Datum Reference(s)", datumRefLabel.ToString());

            // The integer shape code is cast to the SolidWorks enum so the switch below can pick
            // the size format.
            var shape = (swDatumTargetShape_e)swDatumTargetSymbol.GetTargetShape();

            switch (shape)
            {
                // A rectangle target adds its size only when the size is non-empty, while a circle
                // target adds it even when empty.
                case swDatumTargetShape_e.swDatumTargetRectangle:
                    var targetAreaSize = swDatumTargetSymbol.GetTargetAreaSize(0);
                    if (!string.IsNullOrEmpty(targetAreaSize))
                    {
                        SWImporter.AddImportedAttribute(gdt, "Target Area Size", targetAreaSize);
                    }
                    break;

                case swDatumTargetShape_e.swDatumTargetCircle:
                    SWImporter.AddImportedAttribute(gdt, "Target Area Size", swDatumTargetSymbol.GetTargetAreaSize(0));
                    break;

                // A line target combines sizes 0 and 1 as "first x second", for example "10 x 2",
                // using current-culture formatting.
                case swDatumTargetShape_e.swDatumTargetLine:
                    SWImporter.AddImportedAttribute(gdt, "Target Area Size", string.Format(CultureInfo.CurrentCulture, "{0} x {1}", swDatumTargetSymbol.GetTargetAreaSize(0), swDatumTargetSymbol.GetTargetAreaSize(1)));
                    break;
                case swDatumTargetShape_e.swDatumTargetInvalid:
                default:
                    break;
            }

            // Unlike the datum labels above, empty text pieces are kept here, so pieces "X" and ""
            // give "X, ".
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < swDatumTargetSymbol.GetTextCount(); ++i)
            {
                if (i != 0)
                {
                    text.Append(", ");
                }
                text.Append(swDatumTargetSymbol.GetTextAtIndex(i));
            }

            SWImporter.AddImportedAttribute(gdt, "Text", text.ToString());
            return gdt;
        }

        /// <summary>
        /// Translates the SolidWorks dimension type code into the text DimensionTypeHelpers gives
        /// for the matching DimensionType; any code not listed gets the text for
        /// DimensionType.None.
        /// </summary>
        private static string GetDisplayDimensionType(IDisplayDimension displayDimension)
        {
            switch (displayDimension.Type2)
            {
                case (int)swDimensionType_e.swAngularDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.Angular);
                case (int)swDimensionType_e.swOrdinateDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.Ordinate);
                case (int)swDimensionType_e.swLinearDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.Linear);
                case (int)swDimensionType_e.swArcLengthDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.ArcLength);
                case (int)swDimensionType_e.swRadialDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.Radial);
                case (int)swDimensionType_e.swDiameterDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.Diameter);
                case (int)swDimensionType_e.swHorOrdinateDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.HorizontalOrdinate);
                case (int)swDimensionType_e.swVertOrdinateDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.VerticalOrdinate);
                case (int)swDimensionType_e.swZAxisDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.ZAxis);
                case (int)swDimensionType_e.swChamferDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.Chamfer);
                case (int)swDimensionType_e.swHorLinearDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.HorizontalLinear);
                case (int)swDimensionType_e.swVertLinearDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.VerticalLinear);
                case (int)swDimensionType_e.swScalarDimension:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.Scalar);
                default:
                    return DimensionTypeHelpers.GetTextForDimensionType(DimensionType.None);
            }
        }

        /// <summary>
        /// Turns a SolidWorks tolerance type into a display name; a value not in the switch keeps
        /// the initial "None".
        /// </summary>
        private static string GetToleranceType(swTolType_e toleranceTypeIndex)
        {
            string toleranceType = "None";
            switch (toleranceTypeIndex)
            {
                case swTolType_e.swTolNONE:
                    toleranceType = "None";
                    break;
                case swTolType_e.swTolBASIC:
                    toleranceType = "Basic";
                    break;
                case swTolType_e.swTolBILAT:
                    toleranceType = "Bilateral";
                    break;
                case swTolType_e.swTolLIMIT:
                    toleranceType = "Limit";
                    break;
                case swTolType_e.swTolSYMMETRIC:
                    toleranceType = "Symmetric";
                    break;
                case swTolType_e.swTolMIN:
                    toleranceType = "Minimum";
                    break;
                case swTolType_e.swTolMAX:
                    toleranceType = "Maximum";
                    break;
                case swTolType_e.swTolFIT:
                    toleranceType = "Fit";
                    break;
                case swTolType_e.swTolFITWITHTOL:
                    toleranceType = "Fit With Tolerance";
                    break;
                case swTolType_e.swTolFITTOLONLY:
                    toleranceType = "Fit(ToleranceOnly)";
                    break;
                case swTolType_e.swTolBLOCK:
                    toleranceType = "Block";
                    break;
                case swTolType_e.swTolGENERAL:
                    toleranceType = "General";
                    break;
            }

            return toleranceType;
        }

        /// <summary>
        /// Adds the attributes of one underlying model dimension: driven state, reference and
        /// read-only flags, dimension type with a unit suffix, the value in this configuration and
        /// the tolerance data. A null dimension adds nothing, so a display dimension with nothing
        /// at the requested index is simply skipped.
        /// </summary>
        private static void AddDisplayDimensionProperties(IDimension swDimension, ICadGdtAnnotation gdtAnnotation)
        {
            if (swDimension == null)
            {
                return;
            }

            const int LinearDimension = 0;
            const int AngularDimension = 1;

            // Only the two listed states add a Driven State attribute; any other state code leaves
            // it out.
            switch (swDimension.DrivenState)
            {
                case (int)swDimensionDrivenState_e.swDimensionDriven:
                    SWImporter.AddImportedAttribute(gdtAnnotation, "Driven State", "Driven");
                    break;
                case (int)swDimensionDrivenState_e.swDimensionDriving:
                    SWImporter.AddImportedAttribute(gdtAnnotation, "Driven State", "Driving");
                    break;
            }

            SWImporter.AddImportedAttribute(gdtAnnotation, "Is Reference", swDimension.IsReference());
            SWImporter.AddImportedAttribute(gdtAnnotation, "Is Read Only", swDimension.ReadOnly);

            var units = "";

            // The unit suffix depends on the dimension kind: 0 is linear with "m", 1 is angular
            // with "rad", and any other kind adds no Dimension Type and uses an empty suffix. The
            // suffix is appended to the value and to both tolerance limits below.
            switch (swDimension.GetType())
            {
                case LinearDimension:
                    SWImporter.AddImportedAttribute(gdtAnnotation, "Dimension Type", "Linear");
                    units = "m";
                    break;
                case AngularDimension:
                    SWImporter.AddImportedAttribute(gdtAnnotation, "Dimension Type", "Angular");
                    units = "rad";
                    break;
            }

            // The system value is requested for this configuration only; when SolidWorks returns
            // null, no Dimension Value attribute is added.
            double[] swValue = (double[])swDimension.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null);
            if (swValue != null)
            {
                string value;
                // One value gives, for example, "0.025m"; several values are joined with ", " and
                // each carries the suffix, as in "0.01m, 0.02m". Both forms use current-culture
                // number formatting.
                if (swValue.Length == 1)
                {
                    value = string.Format(CultureInfo.CurrentCulture, "{0}{1}", swValue[0], units);
                }
                else
                {
                    StringBuilder valueText = new StringBuilder();
                    for (int i = 0; i < swValue.Length; ++i)
                    {
                        if (i != 0)
                        {
                            valueText.Append(", ");
                        }

                        valueText.Append(swValue[i]);
                        valueText.Append(units);
                    }
                    value = valueText.ToString();
                }

                SWImporter.AddImportedAttribute(gdtAnnotation, "Dimension Value", value);
            }

            // The tolerance attributes are written for every dimension that reaches here, even
            // with tolerance type None. The limits get the same unit suffix, so a linear maximum
            // of 0.0001 becomes "0.0001m".
            IDimensionTolerance swTolerance = swDimension.Tolerance;
            SWImporter.AddImportedAttribute(gdtAnnotation, "Tolerance Type", GetToleranceType((swTolType_e)swTolerance.Type));
            SWImporter.AddImportedAttribute(gdtAnnotation, "Maximum Tolerance Value", string.Format(CultureInfo.CurrentCulture, "{0}{1}", swTolerance.GetMaxValue(), units));
            SWImporter.AddImportedAttribute(gdtAnnotation, "Minimum Tolerance Value", string.Format(CultureInfo.CurrentCulture, "{0}{1}", swTolerance.GetMinValue(), units));
            SWImporter.AddImportedAttribute(gdtAnnotation, "HoleFit Value", swTolerance.GetHoleFitValue());
            SWImporter.AddImportedAttribute(gdtAnnotation, "ShaftFit Value", swTolerance.GetShaftFitValue());
        }

        /// <summary>
        /// A display dimension records its type text and four text parts; the underlying model
        /// dimension properties are added only when it is not DimXpert.
        /// </summary>
        private static ICadGdtAnnotation ProcessDisplayDimension(IDisplayDimension displayDimension, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.DisplayDimension);

            SWImporter.AddImportedAttribute(gdt, "Display Dimension Type", GetDisplayDimensionType(displayDimension));
            SWImporter.AddImportedAttribute(gdt, "Text Prefix", displayDimension.GetText((int)swDimensionTextParts_e.swDimensionTextPrefix));
            SWImporter.AddImportedAttribute(gdt, "Text Suffix", displayDimension.GetText((int)swDimensionTextParts_e.swDimensionTextSuffix));
            SWImporter.AddImportedAttribute(gdt, "Text Callout Above", displayDimension.GetText((int)swDimensionTextParts_e.swDimensionTextCalloutAbove));
            SWImporter.AddImportedAttribute(gdt, "Text Callout Below", displayDimension.GetText((int)swDimensionTextParts_e.swDimensionTextCalloutBelow));
            // DimXpert display dimensions stop after the text parts, so they never carry value,
            // tolerance or driven-state attributes.
            if (swAnnotation.IsDimXpert())
            {
                return gdt;
            }

            AddDisplayDimensionProperties(displayDimension.GetDimension2(0), gdt);

            // A chamfer display dimension has a second dimension at index 1. Its properties go
            // under the same attribute names as the first, and SWImporter.AddImportedAttribute
            // decides how a repeated name is stored.
            if (displayDimension.Type2 == (int)swDimensionType_e.swChamferDimension)
            {
                AddDisplayDimensionProperties(displayDimension.GetDimension2(1), gdt);
            }
            return gdt;
        }

        /// <summary>
        /// A feature control frame records frame-level properties and joined text for every gtol,
        /// and per-frame tolerances, datums and symbols only when it is not DimXpert.
        /// </summary>
        private static ICadGdtAnnotation ProcessGtol(IGtol swGtol, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.FeatureControlFrame);

            SWImporter.AddImportedAttribute(gdt, "Composite Frame", swGtol.GetCompositeFrame());
            SWImporter.AddImportedAttribute(gdt, "Datum Identifier", swGtol.GetDatumIdentifier());
            SWImporter.AddImportedAttribute(gdt, "Projected Tolerance Zone Height", swGtol.GetPTZHeight());

            // The frame count is stored as an attribute and also bounds the per-frame loop below.
            int numberOfFrames = swGtol.GetFrameCount();
            SWImporter.AddImportedAttribute(gdt, "Frame Count", numberOfFrames);

            StringBuilder text = new StringBuilder();
            for (int i = 0; i < swGtol.GetTextCount(); ++i)
            {
                if (i != 0)
                {
                    text.Append(", ");
                }
                text.Append(swGtol.GetTextAtIndex(i));
            }

            SWImporter.AddImportedAttribute(gdt, "Text", text.ToString());

            if (swAnnotation.IsDimXpert())
            {
                // Below properties do not exist for DimXpert geometric tolerances
                return gdt;
            }

            // Frames are numbered from 1, here and in the attribute names, so a two-frame gtol
            // produces keys from "Frame1:Tolerance1" through "Frame2:Datum3".
            for (int i = 1; i <= numberOfFrames; ++i)
            {
#pragma warning disable SA1305 // Field names should not use Hungarian notation
                // The array is read by position: elements 0 and 1 are the two tolerances and 2 to
                // 4 the three datums. An element that is not a string is stored as null.
                object[] frameValues = (object[])swGtol.GetFrameValues((short)i);

#pragma warning restore SA1305 // Field names should not use Hungarian notation
                if (frameValues != null)
                {
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Tolerance1", i), frameValues[0] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Tolerance2", i), frameValues[1] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Datum1", i), frameValues[2] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Datum2", i), frameValues[3] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Datum3", i), frameValues[4] as string);
                }

                // The symbol array is read by position too: element 0 is the geometric
                // characteristic and 1 to 5 are the material condition symbols for the two
                // tolerances and the three datums.
                object[] symbols = (object[])swGtol.GetFrameSymbols2((short)i);
                if (symbols != null)
                {
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Geometric Characteristic Symbol", i), symbols[0] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Material Condition Symbol For Tolerance1", i), symbols[1] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Material Condition Symbol For Tolerance2", i), symbols[2] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Material Condition Symbol For Datum1", i), symbols[3] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Material Condition Symbol For Datum2", i), symbols[4] as string);
                    SWImporter.AddImportedAttribute(gdt, string.Format(CultureInfo.CurrentCulture, "Frame{0}:Material Condition Symbol For Datum3", i), symbols[5] as string);
                }
            }

            return gdt;
        }

        /// <summary>
        /// A note is classified in a fixed order: stacked balloon, then BOM balloon, then compound
        /// note. The first match alone decides which attributes are written, and a plain note
        /// stores just its text.
        /// </summary>
        private static ICadGdtAnnotation ProcessNote(INote swNote, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.Note);
#pragma warning disable SA1306 // Field names should begin with lower-case letter
            const string Text = "Text";
#pragma warning restore SA1306 // Field names should begin with lower-case letter

            if (swNote.IsStackedBalloon())
            {
                SWImporter.AddImportedAttribute(gdt, "Note Type", "Stacked Balloon");
                IBalloonStack balloonStack = swNote.GetBalloonStack();
                // The master note text is added before the stack is checked, so a balloon stack
                // with no stacked notes still keeps it.
                SWImporter.AddImportedAttribute(gdt, "Stacked Balloon Master Note Text", ((INote)balloonStack.Master).GetText());

                if (balloonStack.Stack == null)
                {
                    return gdt;
                }

                StringBuilder stackNoteText = new StringBuilder();
                // Stack texts are joined with ", " and empty ones are skipped, so stack texts "2",
                // "" and "3" give "2, 3".
                foreach (INote stackNote in (object[])balloonStack.Stack)
                {
                    var text = stackNote.GetText();
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }
                    if (stackNoteText.Length != 0)
                    {
                        stackNoteText.Append(", ");
                    }
                    stackNoteText.Append(text);
                }

                SWImporter.AddImportedAttribute(gdt, "Stacked Balloon Stack Note Text", stackNoteText.ToString());
            }
            else if (swNote.IsBomBalloon())
            {
                SWImporter.AddImportedAttribute(gdt, "Note Type", "BOMBallon");
                // Passing true asks for the upper text and false for the lower one.
                SWImporter.AddImportedAttribute(gdt, "BOM Balloon UpperText", swNote.GetBomBalloonText(true));
                SWImporter.AddImportedAttribute(gdt, "BOM Balloon LowerText", swNote.GetBomBalloonText(false));
            }
            else if (swNote.IsCompoundNote())
            {
                SWImporter.AddImportedAttribute(gdt, "Note Type", "Compound Note");

                StringBuilder compoundNoteText = new StringBuilder();
                // The loop runs to GetCompoundTextCount but reads each text with GetTextAtIndex;
                // empty texts are kept, with a separator before each one after the first.
                for (int i = 0; i < swNote.GetCompoundTextCount(); ++i)
                {
                    if (i != 0)
                    {
                        compoundNoteText.Append(", ");
                    }
                    compoundNoteText.Append(swNote.GetTextAtIndex(i));
                }

                SWImporter.AddImportedAttribute(gdt, "Compound Note Text", compoundNoteText.ToString());
            }
            else
            {
                SWImporter.AddImportedAttribute(gdt, Text, swNote.GetText());
            }

            return gdt;
        }

        /// <summary>
        /// Maps the lay symbol of a surface finish to a display name; any symbol not listed gives
        /// "None".
        /// </summary>
        private static string GetDirectionOfLay(swSFLaySym_e layIndex)
        {
            string directionOfLay = "None";
            switch (layIndex)
            {
                case swSFLaySym_e.swLayCircular:
                    directionOfLay = "Circular";
                    break;
                case swSFLaySym_e.swLayCross:
                    directionOfLay = "Cross";
                    break;
                case swSFLaySym_e.swLayMultiDirect:
                    directionOfLay = "MultiDirection";
                    break;
                case swSFLaySym_e.swLayParallel:
                    directionOfLay = "Parallel";
                    break;
                case swSFLaySym_e.swLayParticulate:
                    directionOfLay = "Particulate";
                    break;
                case swSFLaySym_e.swLayPerpendicular:
                    directionOfLay = "Perpendicular";
                    break;
                case swSFLaySym_e.swLayRadial:
                    directionOfLay = "Radial";
                    break;
            }

            return directionOfLay;
        }

        /// <summary>
        /// A surface finish symbol records its direction of lay and symbol type, a texture for two
        /// of the JIS symbols, the all-around flag for the three ISO symbols, and its joined text
        /// pieces.
        /// </summary>
        private static ICadGdtAnnotation ProcessSurfaceFinish(ISFSymbol swSurfaceFinish, IAnnotation swAnnotation)
        {
            const string SymbolType = "Symbol Type";
#pragma warning disable SA1306 // Field names should begin with lower-case letter
            const string Text = "Text";
#pragma warning restore SA1306 // Field names should begin with lower-case letter

            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.SurfaceFinishSymbol);

            SWImporter.AddImportedAttribute(gdt, "Direction Of Lay", GetDirectionOfLay((swSFLaySym_e)swSurfaceFinish.GetDirectionOfLay()));

            bool isJIS = false;
            bool isBasicLocalISO = false;

            // Besides naming the symbol, the switch decides which follow-up block runs: isJIS for
            // JIS Machining Prohibited and JIS Basic, and isBasicLocalISO for the three ISO
            // symbols.
            switch (swSurfaceFinish.GetSymbol())
            {
                case (int)swSFSymbols_e.swSFJISMACHINING_PROHIBITED:
                    SWImporter.AddImportedAttribute(gdt, SymbolType, "JIS Machining Prohibited");
                    isJIS = true;
                    break;

                case (int)swSFSymbols_e.swSFJIS_BASIC:
                    SWImporter.AddImportedAttribute(gdt, SymbolType, "JIS Basic");
                    isJIS = true;
                    break;

                case (int)swSFSymbols_e.swSFISOBASIC:
                    SWImporter.AddImportedAttribute(gdt, SymbolType, "Basic");
                    isBasicLocalISO = true;
                    break;

                case (int)swSFSymbols_e.swSFISOMACHINING_REQUIRED:
                    SWImporter.AddImportedAttribute(gdt, SymbolType, "Machining Required");
                    isBasicLocalISO = true;
                    break;

                case (int)swSFSymbols_e.swSFISOMACHINING_PROHIBITED:
                    SWImporter.AddImportedAttribute(gdt, SymbolType, "Machining Prohibited");
                    isBasicLocalISO = true;
                    break;

                // JIS Machining Required sets neither flag, so it gets only its symbol type, with
                // no texture and no all-around attribute.
                case (int)swSFSymbols_e.swSFJISMACHINING_REQUIRED:
                    SWImporter.AddImportedAttribute(gdt, SymbolType, "JIS Machining Required");
                    break;
                default:
                    break;
            }

            if (isJIS)
            {
                // Only the four JIS texture codes add an attribute; any other code adds nothing.
                switch (swSurfaceFinish.GetSymbolSurfaceTexture())
                {
                    case (int)swSurfaceFinishSymbolTextures_e.swSFJIS_TEXTURE1:
                        SWImporter.AddImportedAttribute(gdt, "Surface Texture Type", "Texture1");
                        break;
                    case (int)swSurfaceFinishSymbolTextures_e.swSFJIS_TEXTURE2:
                        SWImporter.AddImportedAttribute(gdt, "Surface Texture Type", "Texture2");
                        break;
                    case (int)swSurfaceFinishSymbolTextures_e.swSFJIS_TEXTURE3:
                        SWImporter.AddImportedAttribute(gdt, "Surface Texture Type", "Texture3");
                        break;
                    case (int)swSurfaceFinishSymbolTextures_e.swSFJIS_TEXTURE4:
                        SWImporter.AddImportedAttribute(gdt, "Surface Texture Type", "Texture4");
                        break;
                    default:
                        break;
                }
            }

            if (isBasicLocalISO)
            {
                // Records "All Around" when the symbol applies all around and "Local" otherwise.
                SWImporter.AddImportedAttribute(gdt, "Symbol", swSurfaceFinish.GetSymbolAllAround() ? "All Around" : "Local");
            }

            // Empty text pieces are kept, with ", " between pieces.
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < swSurfaceFinish.GetTextCount(); ++i)
            {
                if (i != 0)
                {
                    text.Append(", ");
                }
                text.Append(swSurfaceFinish.GetTextAtIndex(i));
            }

            SWImporter.AddImportedAttribute(gdt, Text, text.ToString());

            return gdt;
        }

        /// <summary>
        /// A weld symbol records its field-weld direction, three flags, its symmetry and nine
        /// positional text fields.
        /// </summary>
        private static ICadGdtAnnotation ProcessWeldSymbol(IWeldSymbol swWeldSymbol, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.WeldSymbol);

            // Only the three listed field-weld codes add an attribute.
            switch (swWeldSymbol.GetFieldWeld())
            {
                case (int)swWeldSymbolFieldWelds_e.swWeldSymbolFieldWeldsNone:
                    SWImporter.AddImportedAttribute(gdt, "Field Or Site Weld", "No");
                    break;
                case (int)swWeldSymbolFieldWelds_e.swWeldSymbolFieldWeldUp:
                    SWImporter.AddImportedAttribute(gdt, "Field Or Site Weld", "Up");
                    break;
                case (int)swWeldSymbolFieldWelds_e.swWeldSymbolFieldWeldDown:
                    SWImporter.AddImportedAttribute(gdt, "Field Or Site Weld", "Down");
                    break;
                default:
                    break;
            }

            SWImporter.AddImportedAttribute(gdt, "Peripheral Weld", swWeldSymbol.GetPeripheral());

            SWImporter.AddImportedAttribute(gdt, "Is Process Flag Set", swWeldSymbol.GetProcess());

            SWImporter.AddImportedAttribute(gdt, "Stagger Weld", swWeldSymbol.GetStagger());

            // Only a return value of exactly 1 counts as symmetric; every other value becomes
            // "False".
            SWImporter.AddImportedAttribute(gdt, "Symmetric Weld", swWeldSymbol.GetSymmetric() == 1 ? "True" : "False");

            SWImporter.AddImportedAttribute(gdt, "Left Text Above", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swLeftTopDim));

            SWImporter.AddImportedAttribute(gdt, "Left Text Below", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swLeftBottomDim));

            SWImporter.AddImportedAttribute(gdt, "Process Text", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swProcessDim));

            SWImporter.AddImportedAttribute(gdt, "Right Text Above", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swRightTopDim));

            SWImporter.AddImportedAttribute(gdt, "Right Text Below", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swRightBottomDim));

            SWImporter.AddImportedAttribute(gdt, "Stagger Text Above", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swStaggerTopDim));

            SWImporter.AddImportedAttribute(gdt, "Stagger Text Below", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swStaggerBottomDim));

            SWImporter.AddImportedAttribute(gdt, "Symbol Text Above", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swSymbolTopDim));

            SWImporter.AddImportedAttribute(gdt, "Symbol Text Below", swWeldSymbol.GetText((int)swWeldSymbolTextDimensions_e.swSymbolBottomDim));

            return gdt;
        }

        /// <summary>
        /// Maps the table annotation type to a display name; unlisted types give "None".
        /// </summary>
        private static string GetTableType(ITableAnnotation swTableAnnotation)
        {
            string tableType = "None";
            switch (swTableAnnotation.Type)
            {
                case (int)swTableAnnotationType_e.swTableAnnotation_BendTable:
                    tableType = "Bend Table";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_BillOfMaterials:
                    tableType = "Bill Of Materials";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_General:
                    tableType = "General";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_HoleChart:
                    tableType = "Hole Chart";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_PunchTable:
                    tableType = "Punch Table";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_RevisionBlock:
                    tableType = "Revision Block";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_TitleBlock:
                    tableType = "Title Block";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_WeldmentCutList:
                    tableType = "Weldment Cut List";
                    break;
                case (int)swTableAnnotationType_e.swTableAnnotation_WeldTable:
                    tableType = "Weld Table";
                    break;
            }

            return tableType;
        }

        /// <summary>
        /// A table annotation stores its title, its type, and its body as a DataTable of strings,
        /// with one column per table column and one row per body row, leaving header rows out.
        /// </summary>
        private static ICadGdtAnnotation ProcessTableAnnotation(ITableAnnotation swTableAnnotation, IAnnotation swAnnotation)
        {
            ICadGdtAnnotation gdt = CreateGdtAnnotationAndAddAnnotationProperties(swAnnotation, GdtType.TableAnnotation);

            SWImporter.AddImportedAttribute(gdt, "Title", swTableAnnotation.Title);
            SWImporter.AddImportedAttribute(gdt, "Table Type", GetTableType(swTableAnnotation));

            // The body range depends on where the headers sit. With RowCount 10 and one header
            // row, no header gives rows 0 to 9, a bottom header rows 0 to 8, and a top header rows
            // 1 to 9. A header style not listed leaves both bounds at 0, so the DataTable has
            // columns but no rows.
            int rowStart = 0;
            int rowEnd = 0;
            int headerCount = swTableAnnotation.GetHeaderCount();

            switch (swTableAnnotation.GetHeaderStyle())
            {
                case (int)swTableHeaderPosition_e.swTableHeader_None:
                    rowStart = 0;
                    rowEnd = swTableAnnotation.RowCount;
                    break;

                case (int)swTableHeaderPosition_e.swTableHeader_Bottom:
                    rowStart = 0;
                    rowEnd = swTableAnnotation.RowCount - headerCount;
                    break;

                case (int)swTableHeaderPosition_e.swTableHeader_Top:
                    rowStart = headerCount;
                    rowEnd = swTableAnnotation.RowCount;
                    break;
            }

            DataTable table = new DataTable("Table");

            // Columns
            for (int j = 0; j < swTableAnnotation.ColumnCount; ++j)
            {
                // Column titles become the DataTable column names, while the cells below are
                // filled by column position.
                table.Columns.Add(swTableAnnotation.GetColumnTitle(j), typeof(string));
            }

            // Rows
            for (int i = rowStart; i < rowEnd; ++i)
            {
                // Each body row i becomes one DataRow, and cell j takes the text the table shows
                // at row i, column j.
                DataRow row = table.NewRow();
                for (int j = 0; j < swTableAnnotation.ColumnCount; ++j)
                {
                    row[j] = swTableAnnotation.get_DisplayedText(i, j);
                }
                table.Rows.Add(row);
            }

            SWImporter.AddImportedAttribute(gdt, "Table Data", table);

            return gdt;
        }

        /// <summary>
        /// Central dispatch used by every import path: it picks the handler for the annotation's
        /// type and passes it the type-specific object. It returns null for center lines, datum
        /// origins, weld bead symbols and any other type, and callers treat null as an unsupported
        /// annotation that gets no gdt.
        /// </summary>
        private static ICadGdtAnnotation ProcessAnnotation(IAnnotation swAnnotation)
        {
            // Fetched once up front; each branch casts it with as, so an object of the wrong kind
            // reaches the handler as null.
            var specificAnnotation = swAnnotation.GetSpecificAnnotation();

            switch (swAnnotation.GetType())
            {
                case (int)swAnnotationType_e.swCThread:
                    return ProcessCosmeticThread(specificAnnotation as ICThread, swAnnotation);

                case (int)swAnnotationType_e.swDatumTag:
                    return ProcessDatumFeatureSymbol(specificAnnotation as IDatumTag, swAnnotation);

                case (int)swAnnotationType_e.swDatumTargetSym:
                    return ProcessDatumTargetSymbol(specificAnnotation as IDatumTargetSym, swAnnotation);

                case (int)swAnnotationType_e.swDisplayDimension:
                    return ProcessDisplayDimension(specificAnnotation as IDisplayDimension, swAnnotation);

                case (int)swAnnotationType_e.swGTol:
                    return ProcessGtol(specificAnnotation as IGtol, swAnnotation);

                case (int)swAnnotationType_e.swNote:
                    return ProcessNote(specificAnnotation as INote, swAnnotation);

                case (int)swAnnotationType_e.swSFSymbol:
                    return ProcessSurfaceFinish(specificAnnotation as ISFSymbol, swAnnotation);

                case (int)swAnnotationType_e.swWeldSymbol:
                    return ProcessWeldSymbol(specificAnnotation as IWeldSymbol, swAnnotation);

                case (int)swAnnotationType_e.swTableAnnotation:
                    return ProcessTableAnnotation(specificAnnotation as ITableAnnotation, swAnnotation);

                case (int)swAnnotationType_e.swCenterLine:
                case (int)swAnnotationType_e.swDatumOrigin:
                case (int)swAnnotationType_e.swWeldBeadSymbol:
                default:
                    break;
            }

            return null;
        }
        #endregion Annotation Data Creators

        #region Annotation Attachment Handlers
        /// <summary>
        /// Appends one face attachment (gdt id, owning component id and face name) to the list that
        /// SWImporter.cadDocIdToGdtAttachmentMap keeps for a CAD part id, creating the list on
        /// first use. Duplicates are not filtered, so attaching the same face twice records it
        /// twice.
        /// </summary>
        internal static void AddAnnotationAttachmentNameInfo(int annotationId, int cadPartId, string faceName, int annotationOwnerId)
        {
            if (!SWImporter.cadDocIdToGdtAttachmentMap.ContainsKey(cadPartId))
            {
                SWImporter.cadDocIdToGdtAttachmentMap.Add(cadPartId, new List<AnnotationAttachmentNameInfo>()
                {
                    new AnnotationAttachmentNameInfo()
                    {
                        gdtId = annotationId,
                        annotationOwnerId = annotationOwnerId,
                        faceName = faceName,
                    },
                });
            }
            else
            {
                SWImporter.cadDocIdToGdtAttachmentMap[cadPartId].Add(new AnnotationAttachmentNameInfo()
                {
                    gdtId = annotationId,
                    annotationOwnerId = annotationOwnerId,
                    faceName = faceName,
                });
            }
        }

        /// <summary>
        /// Appends the tag and number to the face's existing model name instead of replacing it,
        /// and returns the name as read back from SolidWorks; that string is what the attachment
        /// record stores. A face named "Top" with id 7000001 ends up with "Top" followed by the tag
        /// and 7000001.
        /// </summary>
        private static string SetFaceName(IEntity swFaceEnt, int uniqueId)
        {
            string name = "SELMEVEX-" + uniqueId.ToString();
            swFaceEnt.ModelName += name;
            return swFaceEnt.ModelName;
        }

        /// <summary>
        /// Names one attached face, records it for the gdt under the given CAD part id, and adds it
        /// to the caller's collection, which GetPartAnnotationsAndViews returns as the associated
        /// faces. A null face, such as a failed correspondence lookup, is ignored.
        /// </summary>
        private static void ProcessAnnotationAttachments(IFace2 swFace, int gdtId, int cadPartId, int ownerAnnotationId, ICollection<IFace2> attachedFaces)
        {
            if (swFace == null)
            {
                return;
            }

            IEntity swFaceEnt = swFace as IEntity;

            // The current name is read first so an existing tag can be reused; the counter
            // advances only when a new tag is written.
            string faceName = swFaceEnt.ModelName;

            // Faces that already carry a "SELMEVEX-" tag keep their name, so a face shared by
            // several annotations is named only once. Only untagged faces use up a counter value.
            if (string.IsNullOrEmpty(faceName) || !selmevexIdFinder.IsMatch(faceName))
            {
                faceName = SetFaceName(swFaceEnt, ++faceIdCounter);
            }

            AddAnnotationAttachmentNameInfo(gdtId, cadPartId, faceName, ownerAnnotationId);
            attachedFaces.Add(swFace);
        }

        /// <summary>
        /// Records every face among the annotation's attached entities; edges, vertices and other
        /// entity types are ignored.
        /// </summary>
        private static void ProcessPartAnnotationAttachments(IAnnotation annotation, ICadGdtAnnotation gdtAnnotation, ICollection<IFace2> attachedFaces)
        {
            object[] attachedEnt = (object[])annotation.GetAttachedEntities3();
            int[] attachedEntType = (int[])annotation.GetAttachedEntityTypes();

            // The entity and type arrays are read once and indexed in parallel up to the
            // attached-entity count, so position i in both describes the same entity.
            for (int i = 0; i < annotation.GetAttachedEntityCount3(); i++)
            {
                if (attachedEntType[i] == (int)swAttachableEntityTypes_e.swAttachEnt_Face)
                {
                    ProcessAnnotationAttachments(attachedEnt[i] as IFace2, gdtAnnotation.Id, cadDagComponent.Id, gdtAnnotation.OwnerComponentId, attachedFaces);
                }
            }
        }

        /// <summary>
        /// A DimXpert annotation can be reached more than once. The first visit creates and maps a
        /// gdt and returns it, so the caller adds face attachments. Later visits import DimXpert
        /// feature data onto the existing gdt and return null, so attachments are not recorded
        /// again.
        /// </summary>
        private static ICadGdtAnnotation ProcessDimXpertAnnotation(IDimXpertAnnotation dimXpertAnnotation, IAnnotation swAnnotation)
        {
            if (!AnnotationExistsInAnnotationToGdtMap(swAnnotation))
            {
                ICadGdtAnnotation gdt = ProcessAnnotation(swAnnotation);
                // An unsupported type gets no map entry and no DimXpert data.
                if (gdt == null)
                {
                    return null;
                }

                AddAnnotationToGdtMap(swAnnotation, gdt);
                DimXpertImporter.ImportDimXpertFeature(gdt, dimXpertAnnotation, swDimXpertManager);
                return gdt;
            }

            // On a repeat visit the DimXpert feature data is imported onto the gdt already mapped
            // for this annotation.
            ICadGdtAnnotation cadDocGdtAnnotation = GetCadDocGdtAnnotation(swAnnotation);
            DimXpertImporter.ImportDimXpertFeature(cadDocGdtAnnotation, dimXpertAnnotation, swDimXpertManager);

            return null;
        }
        #endregion Annotation Attachment Handlers

        /// <summary>
        /// Resolves face attachments that assembly annotations recorded against this part (see
        /// ProcessAssemblyAnnotationAttachments) into faces of the part being imported, and records
        /// them under cadPartId. Only attachments made through the given component, matched by
        /// SolidWorks component name, are used.
        /// </summary>
        private static void HandleAssemblyAnnotationFaceAssociations(IModelDocExtension swModelDocExtension, IPartDoc swTempPart, IPartDoc swOriginalPart, int cadPartId, IComponent2 swComponent, ICollection<IFace2> attachedFaces)
        {
            if (SWImporter.swModelDocToAssemblyAnnotationMap.TryGetValue(swOriginalPart, out IList<AssemblyAnnotationAttachmentInfo> attachmentInfoList))
            {
                foreach (AssemblyAnnotationAttachmentInfo attachmentInfo in attachmentInfoList)
                {
                    // One part document can appear as several components; comparing names keeps
                    // attachments made through other occurrences out of this one.
                    if (SWImporter.GetSolidworksComponentName(swComponent) != attachmentInfo.componentName)
                    {
                        continue;
                    }

                    IFace2 attachedFace = attachmentInfo.associatedFace;
                    // Without a temporary part the face is mapped through the model document
                    // extension; with one, it is mapped through the temporary part. When no
                    // corresponding face is found the result is null, and
                    // ProcessAnnotationAttachments skips it.
                    IFace2 correspondingFace = (swTempPart == null)
                        ? swModelDocExtension.GetCorresponding(attachedFace) as IFace2
                        : swTempPart.GetCorrespondingEntity(attachedFace) as IFace2;

                    ProcessAnnotationAttachments(correspondingFace, attachmentInfo.annotationId, cadPartId, attachmentInfo.annotationOwnerId, attachedFaces);
                }
            }
        }

        /// <summary>
        /// Looks for DimXpert features whose annotations are spread over more than one annotation
        /// view. If any exist, it passes those groups to GetFixedAnnotationViews and replaces
        /// fixedAnnotationViews with the result.
        /// </summary>
        private static void ValidateAnnotationsInDimXpertFeatureBelongToSameAnnotationView(IModelDoc2 swModelDoc)
        {
            List<List<IAnnotation>> distributedAnnotations = new List<List<IAnnotation>>();
            var dimXpertFeatureNameToAnnotationsMap = new Dictionary<string, List<IAnnotation>>();
            var swAnnotationList = (object[])swModelDoc.Extension.GetAnnotations();
            // The first pass groups DimXpert annotations by the name of their DimXpert feature;
            // annotations that are not DimXpert or have no feature are left out.
            foreach (IAnnotation swAnnotation in swAnnotationList)
            {
                var swDimXpertFeature = swAnnotation.GetDimXpertFeature() as IDimXpertFeature;
                if (swAnnotation.IsDimXpert() && swDimXpertFeature != null)
                {
                    string dimxpertFeatureName = swDimXpertFeature.Name;
                    if (!dimXpertFeatureNameToAnnotationsMap.TryGetValue(dimxpertFeatureName, out List<IAnnotation> annotationList))
                    {
                        annotationList = new List<IAnnotation>();
                        dimXpertFeatureNameToAnnotationsMap.Add(dimxpertFeatureName, annotationList);
                    }

                    annotationList.Add(swAnnotation);
                }
            }

            // The second pass compares each annotation's view name with the first one in its
            // group; at the first mismatch the whole group is marked and the scan of that group
            // stops. A feature with annotations in views "Front", "Front" and "Top" is marked
            // once.
            foreach (var keyValuePair in dimXpertFeatureNameToAnnotationsMap)
            {
                var annotationList = keyValuePair.Value;
                var featureName = string.Empty;

                foreach (var annotation in annotationList)
                {
                    var swFeature = annotation.AnnotationView as IFeature;
                    if (string.IsNullOrEmpty(featureName))
                    {
                        featureName = swFeature.Name;
                        continue;
                    }

                    if (swFeature.Name == featureName)
                    {
                        continue;
                    }

                    distributedAnnotations.Add(keyValuePair.Value);
                    break;
                }
            }

            // With no split groups, the mapping computed by FixAnnotationsInWrongViews is kept.
            if (distributedAnnotations.Count == 0)
            {
                return;
            }

            CoreSWAnnotationsVizDataExtracter coreSWAnnotationsVizDataExtracter = new CoreSWAnnotationsVizDataExtracter();
            fixedAnnotationViews = coreSWAnnotationsVizDataExtracter.GetFixedAnnotationViews(swModelDoc, distributedAnnotations);
        }

        /// <summary>
        /// For distance-between DimXpert dimensions, attaches the faces of both the origin feature
        /// and the measured feature; every other DimXpert type returns at once.
        /// </summary>
        private static void FixMissingAssociationsForDistanceBetweenDimTol(IDimXpertAnnotation dimXpertAnnotation, ICadGdtAnnotation gdtAnnotation, ICollection<IFace2> attachedFaces)
        {
            if (dimXpertAnnotation.Type != swDimXpertAnnotationType_e.swDimXpertDimTol_DistanceBetween)
            {
                return;
            }

            DimXpertFeature feature = null;
            swDimXpertDistanceFosUsage_e featureSourceUsage = 0;
            var dimXpertDistanceBetweenDimTol = dimXpertAnnotation as IDimXpertDistanceBetweenDimTol;

            // Each side is handled only when SolidWorks returns its feature and that feature has
            // at least one face. Faces already recorded through the annotation's attached entities
            // are recorded again.
            if (dimXpertDistanceBetweenDimTol.GetOriginFeature(out feature, out featureSourceUsage))
            {
                if (feature.GetFaceCount() > 0)
                {
                    object[] facesArray = (object[])feature.GetFaces();
                    foreach (IFace2 face in facesArray)
                    {
                        ProcessAnnotationAttachments(face, gdtAnnotation.Id, cadDagComponent.Id, gdtAnnotation.OwnerComponentId, attachedFaces);
                    }
                }
            }

            if (dimXpertDistanceBetweenDimTol.GetFeature(out feature, out featureSourceUsage))
            {
                if (feature.GetFaceCount() > 0)
                {
                    object[] facesArray = (object[])feature.GetFaces();
                    foreach (IFace2 face in facesArray)
                    {
                        ProcessAnnotationAttachments(face, gdtAnnotation.Id, cadDagComponent.Id, gdtAnnotation.OwnerComponentId, attachedFaces);
                    }
                }
            }
        }

        /// <summary>
        /// Imports the annotations of one part in three passes and returns every face that received
        /// an attachment: DimXpert annotations first, then the remaining document annotations, then
        /// faces referenced by assembly annotations. When processOnlyAssemblyAnnotation is true,
        /// only the third pass runs.
        /// </summary>
        private static IEnumerable<IFace2> ProcessPartAnnotations(IPartDoc swTempPart, IPartDoc swOriginalPart, bool processOnlyAssemblyAnnotation, IComponent2 swComponent)
        {
            // Each part gets its own block of face numbers: component id 7 starts at 7000000, so
            // its first newly tagged face gets 7000001.
            faceIdCounter = cadDagComponent.Id * 1000000; // range of the face id, to avoid conflicts

            Collection<IFace2> attachedFaces = new Collection<IFace2>();
            var swModelDocExt = ((IModelDoc2)swOriginalPart).Extension;
            var swDimXpertPart = swDimXpertManager.DimXpertPart as IDimXpertPart;

            // When the part has no annotations and no assembly annotation refers to it, the empty
            // collection is returned.
            if (swModelDocExt.GetAnnotationCount() == 0 && !SWImporter.swModelDocToAssemblyAnnotationMap.ContainsKey(swOriginalPart))
            {
                return attachedFaces;
            }

            // DimXpert annotations go first so their gdts are already mapped before the general
            // pass; suppressed annotations and those without a visible display annotation are
            // skipped.
            if (swDimXpertPart != null && !processOnlyAssemblyAnnotation && swDimXpertPart.GetAnnotationCount() > 0)
            {
                var swDimXpertAnnotationList = (object[])swDimXpertPart.GetAnnotations();
                foreach (IDimXpertAnnotation swDimXpertAnnotation in swDimXpertAnnotationList)
                {
                    if (swDimXpertAnnotation.IsSuppressed())
                    {
                        continue;
                    }

                    var swAnnotation = swDimXpertAnnotation.GetDisplayEntity() as IAnnotation;
                    if (swAnnotation == null || !IsAnnotationVisible(swAnnotation))
                    {
                        continue;
                    }

                    var gdtAnnotation = ProcessDimXpertAnnotation(swDimXpertAnnotation, swAnnotation);
                    if (gdtAnnotation != null)
                    {
                        ProcessPartAnnotationAttachments(swAnnotation, gdtAnnotation, attachedFaces);
                        FixMissingAssociationsForDistanceBetweenDimTol(swDimXpertAnnotation, gdtAnnotation, attachedFaces);
                    }
                }
            }

            if (swModelDocExt.GetAnnotationCount() > 0 && !processOnlyAssemblyAnnotation)
            {
                var swAnnotationList = (object[])swModelDocExt.GetAnnotations();
                foreach (IAnnotation swAnnotation in swAnnotationList)
                {
                    if (!IsAnnotationVisible(swAnnotation))
                    {
                        continue;
                    }

                    // DimXpert annotations imported in the first pass are skipped. Other
                    // annotations go through ProcessAnnotation, and AddAnnotationToGdtMap keeps
                    // the first gdt if the annotation is already mapped.
                    if (swAnnotation.IsDimXpert() && AnnotationExistsInAnnotationToGdtMap(swAnnotation))
                    {
                        continue;
                    }

                    var gdtAnnotation = ProcessAnnotation(swAnnotation);
                    if (gdtAnnotation != null)
                    {
                        AddAnnotationToGdtMap(swAnnotation, gdtAnnotation);
                        ProcessPartAnnotationAttachments(swAnnotation, gdtAnnotation, attachedFaces);
                    }
                }
            }

            // Runs even when the document passes are skipped, so assembly annotations attach to
            // this part whenever SWImporter.swModelDocToAssemblyAnnotationMap holds entries for
            // it.
            HandleAssemblyAnnotationFaceAssociations(swModelDocExt, swTempPart, swOriginalPart, cadDagComponent.Id, swComponent, attachedFaces);

            return attachedFaces;
        }
        #region Views

        /// <summary>
        /// Shared visibility test for the annotation-collecting loops in this class.
        /// </summary>
        internal static bool IsAnnotationVisible(IAnnotation swAnnotation)
        {
            // Only visible annotations pass, and every other state is rejected.
            return swAnnotation.Visible == (int)swAnnotationVisibilityState_e.swAnnotationVisible;
        }

        #endregion Views

        /// <summary>
        /// Computes fixedAnnotationViews for a part from scratch and, when the part has DimXpert
        /// annotations, lets the DimXpert grouping check replace it. Must run before
        /// ProcessAnnotationViews.
        /// </summary>
        private static void FixAnnotationsInWrongViews(IModelDoc2 swModelDoc)
        {
            CoreSWAnnotationsVizDataExtracter coreSWAnnotationsVizDataExtracter = new CoreSWAnnotationsVizDataExtracter();
            fixedAnnotationViews = coreSWAnnotationsVizDataExtracter.GetFixedAnnotationViews(swModelDoc, new List<List<IAnnotation>>());

            var swDimXpertPart = swDimXpertManager.DimXpertPart as IDimXpertPart;
            if (swDimXpertPart != null && swDimXpertPart.GetAnnotationCount() > 0)
            {
                ValidateAnnotationsInDimXpertFeatureBelongToSameAnnotationView(swModelDoc);
            }
        }

        /// <summary>
        /// Entry point for one part. It decides whether the part's own annotations and views are
        /// imported or only assembly attachments, sets the shared DimXpert manager and component,
        /// runs the annotation passes, builds annotation views when allowed, and always reads
        /// third-party synthetic annotations. It returns the faces that received attachments, or
        /// null when nothing applies.
        /// </summary>
        internal static IEnumerable<IFace2> GetPartAnnotationsAndViews(IPartDoc swTempPart, IPartDoc swOriginalPart, ICadDagComponent cadComponent, string configurationName, ImportOptions importOptions, bool isTopLevel, bool isNew, CadDocBreadCrumbPath crumbPath, IComponent2 swComponent)
        {
            bool processAllAnnotations = false;
            // The part's own annotations are skipped when the scope is top assembly only, when the
            // part was already imported, or when the scope is current and this is not the top
            // level. In those cases a part with no assembly attachments returns null at once;
            // otherwise the flag limits the work to assembly attachments.
            if (importOptions.ImportPmiScope == EScope.TopAssemblyOnly || !isNew || (importOptions.ImportPmiScope == EScope.Current && !isTopLevel))
            {
                if (!SWImporter.swModelDocToAssemblyAnnotationMap.ContainsKey(swOriginalPart))
                {
                    return null;
                }

                processAllAnnotations = true;
            }

            // Set before ProcessPartAnnotations and FixAnnotationsInWrongViews, which both read
            // it.
            swDimXpertManager = ((IModelDoc2)swOriginalPart).Extension.get_DimXpertManager(configurationName, false);
            cadDagComponent = cadComponent;

            // A temporary part also limits the import to assembly attachments, so the part's own
            // annotations and views are not read in that case.
            if (swTempPart != null)
            {
                processAllAnnotations = true;
            }

            var associatedFaces = ProcessPartAnnotations(swTempPart, swOriginalPart, processAllAnnotations, swComponent);

            // Views are built only when the part's own annotations were imported. The document is
            // activated around that work when it has annotations, and the finally block
            // deactivates it even if view processing throws.
            if (!processAllAnnotations)
            {
                IModelDoc2 swSubComponentDoc = null;

                try
                {
                    if (((IModelDoc2)swOriginalPart).Extension.GetAnnotationCount() > 0)
                    {
                        swSubComponentDoc = SWImporter.ActivateSubComponentDocument((IModelDoc2)swOriginalPart);
                    }

                    // Must run before ProcessAnnotationViews because it sets fixedAnnotationViews,
                    // which that method reads.
                    FixAnnotationsInWrongViews(swOriginalPart as IModelDoc2);
                    ProcessAnnotationViews(swOriginalPart as IModelDoc2, importOptions, crumbPath);
                }
                finally
                {
                    if (swSubComponentDoc != null)
                    {
                        SWImporter.DeActivateSubComponentDocument(swSubComponentDoc);
                    }
                }
            }

            // Runs for every part that reaches this point, including those limited to assembly
            // attachments, and after ProcessAnnotationViews so the named views it looks up can
            // already exist.
            ProcessThirdPartyData(swOriginalPart as IModelDoc2, crumbPath);

            return associatedFaces;
        }
        #region Dictionaries

        /// <summary>
        /// Keeps the first gdt mapped for an annotation; later calls for the same annotation change
        /// nothing.
        /// </summary>
        private static void AddAnnotationToGdtMap(IAnnotation swAnnotation, ICadGdtAnnotation cadGdtAnnotation)
        {
            if (!SWImporter.swAnnotationToCadDocGdtMap.ContainsKey(swAnnotation))
            {
                SWImporter.swAnnotationToCadDocGdtMap.Add(swAnnotation, cadGdtAnnotation);
            }
        }

        /// <summary>
        /// Checks SWImporter.swAnnotationToCadDocGdtMap, which the import paths consult to avoid
        /// creating a second gdt for one annotation.
        /// </summary>
        private static bool AnnotationExistsInAnnotationToGdtMap(IAnnotation swAnnotation)
        {
            return SWImporter.swAnnotationToCadDocGdtMap.ContainsKey(swAnnotation);
        }

        /// <summary>
        /// Returns null when the annotation is not mapped.
        /// </summary>
        private static ICadGdtAnnotation GetCadDocGdtAnnotation(IAnnotation swAnnotation)
        {
            if (!SWImporter.swAnnotationToCadDocGdtMap.TryGetValue(swAnnotation, out ICadGdtAnnotation cadGdtAnnotation))
            {
                return null;
            }

            return cadGdtAnnotation;
        }
        #endregion Dictionaries

        /// <summary>
        /// Builds the clipping plane of a single-plane section view. A reference plane supplies its
        /// local Z axis as the normal, offset along it, with the origin moved to the projection of
        /// the model box centre and the normal rotated by the section's X and Y rotations. A face
        /// supplies its normal and a section-property point. Any other plane object gives null.
        /// </summary>
        private static Plane3d GetSectionPlane(ISectionViewData swSectionViewData, IModelDoc2 swModelDoc)
        {
            object firstPlane = swSectionViewData.FirstPlane;
            if (firstPlane is IRefPlane)
            {
                // The reference plane's transform supplies the local axes and origin used below.
                Matrix4x4 transformMatrix = SWImporter.GetTransform((firstPlane as IRefPlane).Transform);

                Vector3d localAxisZ = transformMatrix.GetZRotation();
                Vector3d localOrigin = transformMatrix.GetTranslate();
                double firstOffset = swSectionViewData.FirstOffset; // The offset distance of the cutting plane from the reference plane.

                // Moves the origin along the normal by the section offset: origin (0,0,0), normal
                // (0,0,1) and offset 0.01 give (0,0,0.01).
                localOrigin.ScaleAndAddInPlace(localAxisZ, firstOffset);

                Plane3d localCuttingPlane = new Plane3d(localOrigin, localAxisZ);

                // Get Model Bounding box to reposition origin
                var bbox = SWImporter.GetModelDocBBox(swModelDoc);
                // Replaces the origin with the model bounding-box centre projected onto the offset
                // plane, so the plane itself is unchanged but its origin lies over the model.
                localCuttingPlane.ProjectPointOntoPlane(bbox.Center(), out localOrigin);

                // Set new plane rotations
                localAxisZ.RotateAboutAxisInPlace(swSectionViewData.FirstRotationX, transformMatrix.GetYRotation());
                // The X rotation has just turned the normal about the plane's local Y axis, and
                // this turns it about the local X axis; reversing the direction afterwards negates
                // the rotated normal.
                localAxisZ.RotateAboutAxisInPlace(swSectionViewData.FirstRotationY, transformMatrix.GetXRotation());
                if (swSectionViewData.FirstReverseDirection)
                {
                    localAxisZ.ScaleInPlace(-1);
                }

                return new Plane3d(localOrigin, localAxisZ);
            }
            else if (firstPlane is IFace2)
            {
                IFace2 face = firstPlane as IFace2;
                var faceNormal = (double[])face.Normal;
                Vector3d localAxisZ = new Vector3d(faceNormal[0], faceNormal[1], faceNormal[2]);

                // Elements 2 to 4 of the face's section properties serve as the plane origin.
                // Face-based sections apply only the offset and the reverse flag, not the X and Y
                // rotations.
                var sectionProps = (double[])swModelDoc.Extension.GetSectionProperties2(face);
                Vector3d localOrigin = new Vector3d(sectionProps[2], sectionProps[3], sectionProps[4]);

                double firstOffset = swSectionViewData.FirstOffset;
                localOrigin.ScaleAndAddInPlace(localAxisZ, firstOffset);

                // Set new plane rotations
                if (swSectionViewData.FirstReverseDirection)
                {
                    localAxisZ.ScaleInPlace(-1);
                }

                return new Plane3d(localOrigin, localAxisZ);
            }

            return null;
        }

        /// <summary>
        /// Creates one named view per annotation view of the document, except the flat pattern
        /// view. Each gets a clipping plane if it is a section view, the gdts of this component's
        /// annotations, all occurrences under crumbPath, visual primitives and camera data. It
        /// expects fixedAnnotationViews to hold an entry for every annotation view.
        /// </summary>
        private static void ProcessAnnotationViews(IModelDoc2 swModelDoc, ImportOptions importOptions, CadDocBreadCrumbPath crumbPath)
        {
            // Get View Annotation Collection
            var swModelDocExt = swModelDoc.Extension;
            if (swModelDocExt.AnnotationViewCount == 0)
            {
                return;
            }

            // Get View Collection, Go over each one of them
            foreach (IAnnotationView swAnnotationView in (object[])swModelDocExt.AnnotationViews)
            {
                IFeature swAnnotationViewFeature = swAnnotationView as IFeature;
                string name = swAnnotationViewFeature.Name;
                // The exact feature name is compared, so only a view with this name is skipped.
                if (name == "Flat pattern")
                {
                    // Skip processing Flat Pattern View
                    continue;
                }

                // NamedView
                string nameToUse = name + " (Annotation View)"; // make sure that we don't clash with anything else. It's possible that that a named view with the same name already exists, as we use the same name for layout viz iteration (e.g. 'Front-ST1' etc).
                // The suffix keeps these names apart from other named views and is the same suffix
                // AddSyntheticAnnotationsToViews appends when it looks the view up again; the
                // plain name is kept as NonUniqueName.
                INamedView namedView = cadDagComponent.OwnerCadDoc.GetProduct().CreateNamedView(nameToUse, RenderMode.Shaded, SWTranslator.ImportActionId, cadDagComponent);
                namedView.AddImportedAttributeValue("SolidWorks View Type", "Annotation View");
                namedView.NonUniqueName = name;
                namedView.NameWasFixed = true;

                // View Dimension rigs; only Section view data is available for AnnotationViews
                if (swAnnotationViewFeature.GetTypeName2() == "SectionAnnotationViewFeat")
                {
                    // The section data is read right after the view is activated, or after it is
                    // oriented when activation returns false.
                    if (!swAnnotationView.Activate())
                    {
                        swAnnotationView.Orient();
                    }

                    var swSectionViewData = (ISectionViewData)swModelDoc.ModelViewManager.GetSectionViewData(string.Empty);
                    // Only sections with exactly one plane become clipping planes; missing data or
                    // a second or third plane logs an error, and the view is created without
                    // clipping.
                    if (swSectionViewData == null || swSectionViewData.SecondPlane != null || swSectionViewData.ThirdPlane != null)
                    {
                        SWTranslator.logger.Log(LogLevel.Error, "Section plane data for " + name + " could not be imported.");
                    }
                    else
                    {
                        var plane = GetSectionPlane(swSectionViewData, swModelDoc);
                        if (plane != null)
                        {
                            namedView.AddClippingPlane(plane);
                        }
                    }
                }

                // Add Entities
                var bbox = new BBox();
                bool isModelPartiallyShown = false;
                List<IPrimitives> viewVizData = new List<IPrimitives>();

                // The annotation list comes from fixedAnnotationViews, not from the SolidWorks
                // view itself.
                var swAnnotations = fixedAnnotationViews.AnnotationViews()[swAnnotationView];
                if (swAnnotations.Count > 0)
                {
                    // Process Annotations
                    var unsupportedAnnotations = new List<IAnnotation>();
                    foreach (IAnnotation swAnnotation in swAnnotations)
                    {
                        ICadGdtAnnotation gdtAnnotation;
                        // Unmapped annotations get a gdt here and are mapped, so later views reuse
                        // it. Unsupported types are remembered so the primitive pass below skips
                        // them.
                        if (!AnnotationExistsInAnnotationToGdtMap(swAnnotation))
                        {
                            gdtAnnotation = ProcessAnnotation(swAnnotation);
                            // ProcessAnnotation returns null for unsupported annotation types.
                            // Those are not stored and are skipped.
                            if (gdtAnnotation == null)
                            {
                                unsupportedAnnotations.Add(swAnnotation);
                                continue;
                            }

                            SWImporter.swAnnotationToCadDocGdtMap.Add(swAnnotation, gdtAnnotation);
                        }
                        else
                        {
                            gdtAnnotation = GetCadDocGdtAnnotation(swAnnotation);
                        }

                        // Only gdts owned by this component are listed in the view, with crumbPath
                        // as their occurrence; mapped gdts of other components are not listed
                        // here.
                        if (gdtAnnotation.OwnerComponentId == cadDagComponent.Id)
                        {
                            TemporaryGdtFingerprint temporaryGdtFingerprint = (TemporaryGdtFingerprint)gdtAnnotation.TemporaryFingerprint;
                            temporaryGdtFingerprint = temporaryGdtFingerprint.WithSpecifiedOccurrence(crumbPath);
                            namedView.AddEntityToShow(temporaryGdtFingerprint);
                        }
                    }

                    CoreSWAnnotationsVizDataExtracter coreSWAnnotationsVizDataExtracter = new CoreSWAnnotationsVizDataExtracter();
                    // Fills bbox and viewVizData for the camera and reports whether the model is
                    // only partly shown. It is called before GetAnnotationPrimitives is asked, on
                    // the same extractor, for each annotation below.
                    coreSWAnnotationsVizDataExtracter.ExtractViewAnnotations(swModelDoc, (AnnotationView)swAnnotationView, swAnnotations, bbox, viewVizData, out isModelPartiallyShown);

                    // Every supported annotation in the view must have an entry in the map by now,
                    // since the loop above adds any that are missing. A missing entry is treated
                    // as a hard error.
                    if (SWImporter.swAnnotationToCadDocGdtMap.Count > 0)
                    {
                        foreach (IAnnotation swAnnotation in swAnnotations)
                        {
                            if (unsupportedAnnotations.Contains(swAnnotation))
                            {
                                continue;
                            }

                            if (!SWImporter.swAnnotationToCadDocGdtMap.ContainsKey(swAnnotation))
                            {
                                throw new ApplicationException("An error occurred while retrieving annotation viz data.");
                            }

                            // Primitives go to the mapped gdt whatever its owner; an annotation
                            // without primitives keeps its previous visual representation.
                            var primitives = coreSWAnnotationsVizDataExtracter.GetAnnotationPrimitives(swAnnotation);
                            if (primitives != null)
                            {
                                ICadDisplayableChild gdt = SWImporter.swAnnotationToCadDocGdtMap[swAnnotation];
                                gdt.VisualRepresentation = (Primitives)primitives;
                            }
                        }
                    }
                }

                // Show all entities
                var temporaryOccurrencesFingerprint = new TemporaryOccurrencesFingerprint(crumbPath);
                // Shows every occurrence under crumbPath in addition to the gdts listed above.
                namedView.AddEntityToShow(temporaryOccurrencesFingerprint);

                // Get ViewRotation and flatness
                SWImporter.AddCameraInformation(importOptions, swAnnotationView.GetViewRotation() as double[], swAnnotationView.Always2D, namedView, swModelDoc, bbox, viewVizData, isModelPartiallyShown);

                // The view is added to the component only after its entities, clipping plane and
                // camera data are set.
                cadDagComponent.AddView(namedView);
            }
        }
        #region Private Static Methods

        /// <summary>
        /// Converts a SolidWorks math transform into a Matrix4x4 using its 16-element layout:
        /// elements 0 to 8 are rotation, 9 to 11 translation, 12 scale. Only the first two rotation
        /// rows are passed to SetRotations. A null transform gives a new Matrix4x4.
        /// </summary>
        private static Matrix4x4 GetTransform(IMathTransform swTransform)
        {
            Matrix4x4 matrix = new Matrix4x4();
            if (swTransform != null)
            {
                double[] data = (double[])swTransform.ArrayData;
                matrix.SetRotations(
                    new Vector3d(data[0], data[1], data[2]),
                    new Vector3d(data[3], data[4], data[5]));

                matrix.SetTranslate(new Vector3d(data[9], data[10], data[11]));

                // M41 to M43 are multiplied by the scale element: with scale 1 they stay
                // unchanged, and with scale 2 a value of 0.1 becomes 0.2.
                double scale = data[12];
                matrix.M41 *= scale;
                matrix.M42 *= scale;
                matrix.M43 *= scale;
            }
            else
            {
                matrix = new Matrix4x4();
            }

            return matrix;
        }

        /// <summary>
        /// Gives a component's transform relative to its parent: its Transform2 times the inverse
        /// of the parent transform. The root component gets a new Matrix4x4 instead.
        /// </summary>
        private static Matrix4x4 GetTransform(IComponent2 swComponent, IMathTransform swParentTransform)
        {
            if (swComponent.IsRoot())
            {
                return new Matrix4x4();
            }

            return GetTransform(swComponent.Transform2.Multiply(swParentTransform.Inverse()) as IMathTransform);
        }
        #endregion Private Static Methods

        #region Component View Methods

        // Collects the dimensions of a feature, sorted into DimXpert, reference and feature dimensions.
        public static void CollectKnownFeatureAnnotations(IFeature swFeature)
        {
            // Walks the feature's display dimension chain from the first entry until
            // GetNextDisplayDimension returns null. Any exception ends the walk and is logged as a
            // warning, and the DimXpert step below still runs.
            var swDisplayDimensionsObj = swFeature.GetFirstDisplayDimension();
            if (swDisplayDimensionsObj != null)
            {
                try
                {
                    DisplayDimension swDisplayDimension = (DisplayDimension)swDisplayDimensionsObj;

                    while (swDisplayDimension != null)
                    {
                        var swDimensionAnnotation = (Annotation)swDisplayDimension.GetAnnotation();

                        // Each display dimension goes to exactly one list, checked in this order:
                        // DimXpert, then reference, then feature dimension.
                        if (swDimensionAnnotation.IsDimXpert())
                        {
                            if (!allKnownDimXpertDimensionsList.Contains(swDimensionAnnotation))
                            {
                                allKnownDimXpertDimensionsList.Add(swDimensionAnnotation);
                            }
                        }
                        else if (swDisplayDimension.IsReferenceDim())
                        {
                            if (!allKnownReferenceDimensionsList.Contains(swDimensionAnnotation))
                            {
                                allKnownReferenceDimensionsList.Add(swDimensionAnnotation);
                            }
                        }
                        else
                        {
                            if (!allKnownFeatureDimensionsList.Contains(swDimensionAnnotation))
                            {
                                allKnownFeatureDimensionsList.Add(swDimensionAnnotation);
                            }
                        }

                        swDisplayDimension = (DisplayDimension)swFeature.GetNextDisplayDimension(swDisplayDimension);
                    }
                }
                catch (Exception ex)
                {
                    SWTranslator.logger.Log(LogLevel.Warning, "Exception encountered: " + ex.Message);
                }
            }

            // Dimxpert now
            if (swFeature.IsDimXpertFeature())
            {
                // A DimXpert feature also adds every applied annotation to the DimXpert list,
                // whatever its annotation type.
                DimXpertFeature swDimXpertFeature = (DimXpertFeature)swFeature;

                if (swDimXpertFeature != null)
                {
                    int appliedAnnotationCount = swDimXpertFeature.GetAppliedAnnotationCount();
                    if (appliedAnnotationCount > 0)
                    {
                        object[] dxAnnotations = (object[])swDimXpertFeature.GetAppliedAnnotations();
                        // The loop runs to the count reported by GetAppliedAnnotationCount and
                        // indexes the returned array with the same positions.
                        for (int i = 0; i < appliedAnnotationCount; i++)
                        {
                            Annotation dxAnn = (Annotation)dxAnnotations[i];
                            if (!allKnownDimXpertDimensionsList.Contains(dxAnn))
                            {
                                allKnownDimXpertDimensionsList.Add(dxAnn);
                            }
                        }
                    }
                }
            }
        }

        // Collects the visible annotations of an annotation view: unassigned views return their own annotations,
        // other views combine the known feature, DimXpert and reference dimensions with the view's own annotations.
        public static object[] GetAllAnnotations(IAnnotationView annotationView, bool displayFeatureDimensions, bool displayDimXpertDimensions, bool displayReferenceDimensions)
        {
            // CanShowInAnnotationView is checked against this feature name below.
            var currentViewName = ((Feature)annotationView).Name;

            // A hidden annotation view returns null, which ProcessAnnotationViews3D treats as a
            // view with no annotations.
            if (!annotationView.IsShown())
            {
                return null;
            }

            // Get unassigned annotations only
            if (annotationView.UnassignedView)
            {
                // The unassigned view returns its own annotations as SolidWorks lists them,
                // without the visibility filter and without the known-dimension lists.
                return (object[])annotationView.GetAnnotations2(false, annotationView.UnassignedView);
            }

            List<Annotation> tempAnnotations = new List<Annotation>();

            // Get feature annotations
            if (displayFeatureDimensions)
            {
                foreach (Annotation swAnnotation in allKnownFeatureDimensionsList)
                {
                    try
                    {
                        // A known dimension is taken only when it belongs to this exact view, is
                        // visible and may be shown in the view by name; a failure on one dimension
                        // is logged and the rest continue.
                        if (annotationView == swAnnotation.AnnotationView && IsAnnotationVisible(swAnnotation))
                        {
                            if (swAnnotation.CanShowInAnnotationView(currentViewName))
                            {
                                tempAnnotations.Add(swAnnotation);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SWTranslator.logger.Log(LogLevel.Warning, "Feature Dimension could not be queried : " + ex.Message);
                    }
                }
            }

            // DimXpert annotations
            if (displayDimXpertDimensions)
            {
                foreach (Annotation swAnnotation in allKnownDimXpertDimensionsList)
                {
                    try
                    {
                        if (annotationView == swAnnotation.AnnotationView && IsAnnotationVisible(swAnnotation))
                        {
                            if (swAnnotation.CanShowInAnnotationView(currentViewName))
                            {
                                tempAnnotations.Add(swAnnotation);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SWTranslator.logger.Log(LogLevel.Warning, "DimXpert Dimension could not be queried : " + ex.Message);
                    }
                }
            }

            // Reference dimensions
            if (displayReferenceDimensions)
            {
                foreach (Annotation swAnnotation in allKnownReferenceDimensionsList)
                {
                    try
                    {
                        if (annotationView == swAnnotation.AnnotationView && IsAnnotationVisible(swAnnotation))
                        {
                            if (swAnnotation.CanShowInAnnotationView(currentViewName))
                            {
                                tempAnnotations.Add(swAnnotation);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SWTranslator.logger.Log(LogLevel.Warning, "Reference Dimension could not be queried : " + ex.Message);
                    }
                }
            }

            // Normal view annotations (including drawn annotations)
            // Do it at the end, as this removes duplicates
            object[] views = (object[])annotationView.GetAnnotations2(false, annotationView.UnassignedView);
            // The view's own visible annotations are appended only when not already collected, so
            // a dimension found through the known lists appears once. The result order is feature,
            // DimXpert and reference dimensions, then the view's own annotations.
            if (views != null && views.Length > 0)
            {
                foreach (Annotation swAnnotation in views)
                {
                    if (!IsAnnotationVisible(swAnnotation))
                    {
                        continue;
                    }

                    if (!tempAnnotations.Contains(swAnnotation))
                    {
                        tempAnnotations.Add(swAnnotation);
                    }
                }
            }

            // Convert to object[]
            var swAnnotations = new object[tempAnnotations.Count];

            // Copies the list into an object array, the same shape the unassigned-view branch
            // returns.
            int count = 0;
            foreach (Annotation swAnnotation in tempAnnotations)
            {
                swAnnotations[count++] = swAnnotation;
            }

            return swAnnotations;
        }

        // Each 3D view is activated and parsed as a whole, collecting the annotations hosted in its annotation views
        // and the components it shows.
        public static void ProcessAnnotationViews3D(IModelDoc2 swModelDoc, ICadDocument cadDocument, ImportOptions importOptions)
        {
            // Collect all annotation views
            var swModelDocExt = swModelDoc.Extension;
            // A document without annotation views gets no 3D named views either.
            if (swModelDocExt.AnnotationViewCount == 0)
            {
                return;
            }

            // assembly will be used to traverse all assembly components to find Ids
            var swAssembly = swModelDoc as AssemblyDoc;

            // Get all named (3d) views
            if (swModelDocExt.Get3DViewCount() > 0)
            {
                // Get the cadDagComponent fo the currently open model (because named views are per model, not assy or part)
                cadDagComponent = cadDagComponentForView3D;
                // cadDagComponent is pointed at the view owner because ProcessAnnotation and the
                // attachment helpers create their gdts and records on cadDagComponent.
                var cadAssembly = cadDagComponentForView3D;
                var swNamedView3DCollection = (string[])swModelDocExt.Get3DViewNames();

                // Collect all named views for the model
                var cadProduct = cadDocument.GetProduct();
                foreach (string viewName in swNamedView3DCollection)
                {
                    // Each 3D view is activated, with the model aligned to it, before its
                    // configuration, display state and annotations are read.
                    var swView = swModelDocExt.Get3DView(viewName);

                    // Activate the named view and align the model to view
                    swView.Activate(true);

                    // Resolve lightweight components. Else, some components will be skipped during import as they are not directly referenced in the anno view components collection.
                    if (swAssembly is not null && swAssembly.GetLightWeightComponentCount() > 0)
                    {
                        // Lightweight components are resolved so that every component the view
                        // refers to has a loaded document.
                        swAssembly.ResolveAllLightWeightComponents(false /*onlySuppressed*/);
                    }

                    // Configuration
                    _ = swModelDoc.ConfigurationManager;

                    // Namedview
                    IConfiguration config;
                    // An exploded model uses its exploded-view configuration; otherwise the
                    // configuration stored with the 3D view is used.
                    bool isModelExploded = swModelDocExt.IsExploded(out string strTemp);
                    if (isModelExploded && swAssembly is not null)
                    {
                        var explodedConfigName = swAssembly.GetExplodedViewConfigurationName(strTemp);
                        config = swModelDoc.GetConfigurationByName(explodedConfigName) as IConfiguration;
                    }
                    else
                    {
                        config = swModelDoc.GetConfigurationByName(swView.ConfigurationName) as IConfiguration;
                    }

                    var displayStateName = swView.DisplayState;
                    // The view's display state is applied to the configuration before its root
                    // component and component visibility are read.
                    config.ApplyDisplayState(displayStateName);
                    var rootComponent = config.GetRootComponent3(true);

                    // Create named view
                    string nameToUse = viewName + " (3D View)"; // make sure that we don't clash with anything else. It's possible that that a named view with the same name already exists, as we use the same name for layout viz iteration (e.g. 'Front-ST1' etc).
                    // The view is owned by the component from cadDagComponentForView3D and gets a
                    // 3D-view suffix, with the plain view name kept as NonUniqueName.
                    INamedView namedView = cadProduct.CreateNamedView(nameToUse, RenderMode.Shaded, SWTranslator.ImportActionId, cadAssembly);
                    namedView.AddImportedAttributeValue("SolidWorks View Type", "3D View");
                    namedView.NonUniqueName = viewName;
                    namedView.NameWasFixed = true;

                    // Dimension Rig
                    var swSectionViewData = swModelDoc.ModelViewManager.GetSectionViewData(string.Empty);
                    // As for annotation views, only single-plane sections become clipping planes,
                    // but other sections are skipped here without logging.
                    if (swSectionViewData != null && swSectionViewData.SecondPlane == null && swSectionViewData.ThirdPlane == null)
                    {
                        var plane = GetSectionPlane(swSectionViewData, swModelDoc);
                        if (plane != null)
                        {
                            namedView.AddClippingPlane(plane);
                        }
                    }

                    // Traverse views
                    var annotationViews = (object[])swView.AnnotationViews2;
                    if (annotationViews is not null)
                    {
                        // These three document preferences decide which known-dimension lists
                        // GetAllAnnotations includes.
                        bool displayFeatureDimensions = swModelDocExt.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swDisplayFeatureDimensions, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                        bool displayDimXpertDimensions = swModelDocExt.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swShowDimXpertDimsInModel, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                        bool displayReferenceDimensions = swModelDocExt.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swDisplayReferenceDimensions, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);

                        foreach (IAnnotationView annotationView in annotationViews)
                        {
                            List<IAnnotation> validAnnotations = new List<IAnnotation>();
                            // Annotations are checked for visibility again because the
                            // unassigned-view branch returns them unfiltered.
                            var annotations = GetAllAnnotations(annotationView, displayFeatureDimensions, displayDimXpertDimensions, displayReferenceDimensions);
                            if (annotations is not null)
                            {
                                foreach (IAnnotation annotation in annotations)
                                {
                                    // Bail out if hidden. Else, some models have hidden annotations that create invisible gdts that hide their data in the UI
                                    if (!IsAnnotationVisible(annotation))
                                    {
                                        continue;
                                    }

                                    validAnnotations.Add(annotation);
                                }
                            }

                            if (validAnnotations.Count > 0)
                            {
                                var attachedFaces = new Collection<IFace2>();
                                CoreSWAnnotationsVizDataExtracter coreSWAnnotationsVizDataExtracter = new CoreSWAnnotationsVizDataExtracter();

                                // Primitives are extracted for all valid annotations at once,
                                // before the loop asks for each annotation's primitives.
                                coreSWAnnotationsVizDataExtracter.Extract3DViewAnnotations(swModelDoc, validAnnotations);

                                // Get GTOL, Entities and associations
                                foreach (IAnnotation swValidAnnotation in validAnnotations)
                                {
                                    // Every annotation of every 3D view gets a new gdt without
                                    // consulting swAnnotationToCadDocGdtMap, so an annotation
                                    // shown in two views yields two gdts.
                                    ICadGdtAnnotation gdt = ProcessAnnotation(swValidAnnotation);
                                    if (gdt == null)
                                    {
                                        continue;
                                    }

                                    var primitives = coreSWAnnotationsVizDataExtracter.GetAnnotationPrimitives(swValidAnnotation);
                                    // The result is assigned even when it is null, which leaves
                                    // the gdt with no visual representation.
                                    gdt.VisualRepresentation = (Primitives)primitives;

                                    // Part documents record face attachments directly; assembly
                                    // documents queue them per part document for
                                    // HandleAssemblyAnnotationFaceAssociations.
                                    if (swModelDoc is IPartDoc)
                                    {
                                        ProcessPartAnnotationAttachments(swValidAnnotation, gdt, attachedFaces);
                                    }
                                    else
                                    {
                                        ProcessAssemblyAnnotationAttachments(swValidAnnotation, gdt);
                                    }

                                    // The fingerprint gets a null occurrence before it is shown in
                                    // the view.
                                    TemporaryGdtFingerprint entFp2 = ((TemporaryGdtFingerprint)gdt.TemporaryFingerprint).WithSpecifiedOccurrence(null);
                                    namedView.AddEntityToShow(entFp2);
                                }
                            }
                        }
                    }

                    // Get component instances
                    if (swModelDoc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                    {
                        ICadAssembly cadAssemblyForView = cadAssembly as ICadAssembly;
                        object[] children = null;
                        // Returns one visibility code per component and, through componentsRef,
                        // the components in the same order; the loop indexes both with i.
                        var boolstatus = (int[])config.GetDisplayStateComponentVisibility(displayStateName, false, true, out object componentsRef);
                        children = (object[])componentsRef;

                        if (children is not null)
                        {
                            for (int i = 0; i < boolstatus.Length; ++i)
                            {
                                // The visibility of the component in the display state. One of the following values:
                                // -1: Hidden, not including children
                                // 0 : Inherited (Not suppressed)
                                // 1 : Shown
                                var componentVisibility = boolstatus[i];

                                var swChild = (Component2)children[i];

                                // Suppressed components and components without a loaded document
                                // are skipped, whatever their visibility.
                                if (config.GetComponentSuppressionState(swChild.Name2))
                                {
                                    continue;
                                }

                                IModelDoc2 swCompModelDoc = swChild.GetModelDoc2() as IModelDoc2;
                                if (swCompModelDoc is null)
                                {
                                    continue;
                                }

                                ICadDagComponent childCadComponent = null;
                                // Identity rotation, zero translation and scale 1, so the child is
                                // handled with no parent offset.
                                IMathTransform parentTransform = SWTranslator.SolidWorksApp.GetMathUtility().CreateTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 }) as IMathTransform;

                                // The child's active configuration is given the display state
                                // named after the 3D view.
                                swCompModelDoc.ConfigurationManager.ActiveConfiguration.ApplyDisplayState(namedView.NonUniqueName);

                                // Different subcomponents => Can't use the GetModelPaths from component API
                                if (swCompModelDoc as IAssemblyDoc != null)
                                {
                                    childCadComponent = SWImporter.HandleAssemblyComponent(swCompModelDoc as IAssemblyDoc, swChild, cadAssemblyForView, parentTransform);
                                }
                                else if (swCompModelDoc as IPartDoc != null)
                                {
                                    childCadComponent = SWImporter.HandlePartComponent(swCompModelDoc as IPartDoc, cadAssemblyForView, parentTransform, null, swChild);
                                }

                                // Add instance
                                if (componentVisibility >= 0)
                                {
                                    // Codes 0 and 1 add the component to the view; -1 still
                                    // creates the CAD component but leaves it out of the view.
                                    SWImporter.AddComponentToView(namedView, swChild, childCadComponent);
                                }
                            }

                            // Put the model back in its state, in case it's exploded
                            if (isModelExploded && swAssembly is not null)
                            {
                                // Re-explodes the assembly after its components are handled, but
                                // only when it was exploded and components were returned.
                                swAssembly.ViewExplodeAssembly();
                            }
                        }

                        // Walks the whole component tree from the root to add gdt bindings and
                        // per-occurrence placements; the null parent transform makes the top-level
                        // placements use each component's own Transform2.
                        AddComponentGdtBindingsAndPlacementsFor3DView(namedView, rootComponent, null /*Initialize parent transform to null*/);
                    }
                    else
                    {
                        ICadDagComponent cadComponent;
                        // For a part document, the root component gives the instance key used to
                        // find or create the part's CAD instance.
                        string instanceKey = SWImporter.GetPartCadInstanceKey(rootComponent, out bool isUnhandledInstanceWithExternalRef);
                        IPartDoc swPartDoc = SWTranslator.ActiveDocument as IPartDoc;
                        // A weldment part becomes an assembly of body parts, and gdt associations
                        // are bound for each of them; any other part gets a single part and
                        // instance under the root assembly.
                        if (swPartDoc.IsWeldment())
                        {
                            IMathTransform weldmentTransform = SWTranslator.SolidWorksApp.GetMathUtility().CreateTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 }) as IMathTransform;
                            SWImporter.HandleWeldmentPart(swPartDoc, cadProduct.RootAssembly, weldmentTransform, SWTranslator.ActiveDocument.FirstFeature() as IFeature, rootComponent, true, out ICadAssembly weldmentAssembly);
                            foreach (var part in weldmentAssembly.Instances.Select(e => e.ReferencedPart))
                            {
                                SWImporter.BindGdtAssociations(part.Id);
                            }

                            cadComponent = weldmentAssembly;
                        }
                        else
                        {
                            cadComponent = SWImporter.FindOrCreateCadPartAndInstance(
                                cadProduct.RootAssembly,
                                null,
                                Path.GetFileNameWithoutExtension(SWTranslator.ActiveDocument.GetPathName()),
                                new Matrix4x4(),
                                SWTranslator.ActiveDocument,
                                instanceKey,
                                true,
                                rootComponent,
                                out var isNewPart);
                            SWImporter.BindGdtAssociations(cadComponent.Id);
                        }

                        SWImporter.AddComponentToView(namedView, rootComponent, cadComponent);
                    }

                    // Add camera
                    var scale = swView.Scale;
                    // Camera data comes from the 3D view's rotation transform, translation vector
                    // and scale.
                    var translation = ((IMathVector)swView.Translation).ArrayData as double[];

                    SWImporter.AddCameraInformationView3D(((IMathTransform)swView.Rotation).ArrayData as double[], translation, scale, namedView, swModelDoc);
                    // Each 3D view is added to the view-owning component once its content is
                    // complete.
                    cadAssembly.AddView(namedView);
                }
            }
        }

        /// <summary>
        /// Recursively binds gdt associations and writes placements for the occurrences of a 3D
        /// named view. Leaf components get a placement; assembly children are always recursed into,
        /// part children only when their occurrence is shown in the view.
        /// </summary>
        private static void AddComponentGdtBindingsAndPlacementsFor3DView(INamedView namedView, IComponent2 component, IMathTransform parentTransform)
        {
            object[] children = (object[])component.GetChildren();
            // A null child array counts as no children, which makes the component a leaf.
            int subComponentsCount = children != null ? children.Count() : 0;

            // Leaf components that are loaded and not suppressed: bind their gdt associations and set their placement in the view.
            if (!component.IsRoot() && subComponentsCount == 0 && !component.IsSuppressed() && component.GetModelDoc2() is not null)
            {
                // Keeps its initial value when no CAD instance or component transform is found.
                Matrix4x4 instanceTransform = new Matrix4x4();
                string instanceKey = SWImporter.GetComponentCadInstanceKey(component, out bool isUnhandledInstanceWithExternalRef);
                ICadInstance cadInstance;
                // The instance can be missing from the map; then bindings are skipped and only the
                // placement is written.
                SWImporter.instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out cadInstance);

                var fingerPrint = SWImporter.GetCrumbPath(component, null);
                if (fingerPrint != null)
                {
                    TemporaryOccurrencesFingerprint temFp = new TemporaryOccurrencesFingerprint(fingerPrint);

                    if (cadInstance != null)
                    {
                        // Check if component has any annotations
                        IPartDoc tempPartDoc = null;
                        // For an instance flagged as unhandled with an external reference, the
                        // temporary part created for it is used to map faces.
                        if (isUnhandledInstanceWithExternalRef)
                        {
                            tempPartDoc = SWImporter.GetTempPartDocFromCadComponentId(cadInstance.ReferencedEntity.Id);
                        }

                        // Face attachments queued by assembly annotations are turned into
                        // attachment records for the referenced entity before the bind calls
                        // below; the returned face list is discarded.
                        HandleAssemblyAnnotationFaceAssociations(((IModelDoc2)component.GetModelDoc2()).Extension, tempPartDoc, component.GetModelDoc2() as IPartDoc, cadInstance.ReferencedEntity.Id, component, new List<IFace2>());
                        // An assembly instance binds each part instance inside it, and a part
                        // instance binds its own part.
                        if (cadInstance.ReferencedAssembly != null)
                        {
                            foreach (var part in cadInstance.ReferencedAssembly.Instances.Select(e => e.ReferencedPart))
                            {
                                SWImporter.BindGdtAssociations(part.Id);
                            }
                        }
                        else
                        {
                            SWImporter.BindGdtAssociations(cadInstance.ReferencedPart.Id);
                        }

                        // Placement relative to the instance transform
                        if (component.Transform2 != null)
                        {
                            Matrix4x4 cadInstanceTransform = cadInstance.Transform;
                            if (cadInstanceTransform != null)
                            {
                                // The placement is the component transform (relative to
                                // parentTransform when one is given) times the inverse of the CAD
                                // instance transform, so it gives the move from the imported
                                // position to the position in the view. If the two transforms are
                                // equal, the product is the identity.
                                instanceTransform = (parentTransform == null ? GetTransform(component.Transform2) : GetTransform(component, parentTransform)).Multiply(cadInstanceTransform.Inverse());
                            }
                        }
                    }

                    // An existing placement for the occurrence is overwritten; otherwise a new one
                    // is added with this transform and three new matrices.
                    var placementInfo = namedView.GetPlacement(temFp);
                    if (placementInfo != null)
                    {
                        placementInfo.Placement.Set(instanceTransform);
                    }
                    else
                    {
                        namedView.AddPlacement(temFp, new Selmevex.Core.Framework.Documents.PlacementInfo(instanceTransform, new Matrix4x4(), new Matrix4x4(), new Matrix4x4()));
                    }
                }
            }

            // Recurse into the children of the current component
            for (int i = 0; i < subComponentsCount; i++)
            {
                IComponent2 subComponent = children[i] as IComponent2;
                if (subComponent is not null)
                {
                    IModelDoc2 subComponentModelDoc = (IModelDoc2)subComponent.GetModelDoc2();

                    // Assembly children are created as CAD components and always recursed into,
                    // with this component's Transform2 as their parent transform.
                    if (subComponentModelDoc as IAssemblyDoc != null)
                    {
                        // Create intermediate assembly cadDagComponent and process its children.
                        SWImporter.HandleAssemblyComponent(subComponentModelDoc as IAssemblyDoc, subComponent, cadDagComponentForView3D as ICadAssembly, component.Transform2);
                        AddComponentGdtBindingsAndPlacementsFor3DView(namedView, subComponent, component.Transform2);
                    }
                    else if (subComponentModelDoc as IPartDoc != null)
                    {
                        // Part children are recursed into only when their occurrence is both in
                        // the view's hide/show collection and among its entities to show.
                        var subCompCadDagComponent = SWImporter.HandlePartComponent(subComponentModelDoc as IPartDoc, cadDagComponentForView3D as ICadAssembly, component.Transform2, null, subComponent);
                        if (subCompCadDagComponent is not null)
                        {
                            // Only handle the part occurrence if it is shown in the named view.
                            var crumbPath = SWImporter.GetCrumbPath(subComponent, null);
                            if (crumbPath is not null)
                            {
                                var tempOccFp = new TemporaryOccurrencesFingerprint(crumbPath);
                                if (namedView.IsEntityInHideShowCollection(tempOccFp) && namedView.EntitiesToShow.Contains(tempOccFp))
                                {
                                    // Add gdt bindings and placement for this component
                                    AddComponentGdtBindingsAndPlacementsFor3DView(namedView, subComponent, component.Transform2);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues the face attachments of an assembly annotation per part document in
        /// SWImporter.swModelDocToAssemblyAnnotationMap, together with the component name, so they
        /// can be resolved when that part is imported. Entities that are not faces, and faces not
        /// on a part component, are skipped.
        /// </summary>
        private static void ProcessAssemblyAnnotationAttachments(IAnnotation annotation, ICadGdtAnnotation gdtAnnotation)
        {
            if (annotation.GetAttachedEntityCount3() == 0)
            {
                return;
            }

            object[] attachedEnt = (object[])annotation.GetAttachedEntities3();
            int[] attachedEntType = (int[])annotation.GetAttachedEntityTypes();

            for (int i = 0; i < annotation.GetAttachedEntityCount3(); i++)
            {
                if (attachedEntType[i] == (int)swAttachableEntityTypes_e.swAttachEnt_Face)
                {
                    IEntity swFace = attachedEnt[i] as IEntity;
                    if (swFace is null)
                    {
                        continue;
                    }

                    // The face's component supplies both the part document used as the key and the
                    // component name used later to filter occurrences.
                    IComponent2 swStartComponent = swFace.GetComponent() as IComponent2;
                    if (swStartComponent is null)
                    {
                        continue;
                    }

                    IPartDoc swPartDoc = swStartComponent.GetModelDoc2() as IPartDoc;
                    if (swPartDoc is null)
                    {
                        continue;
                    }

                    if (!SWImporter.swModelDocToAssemblyAnnotationMap.TryGetValue(swPartDoc, out IList<AssemblyAnnotationAttachmentInfo> attachmentInfoList))
                    {
                        attachmentInfoList = new List<AssemblyAnnotationAttachmentInfo>();
                        SWImporter.swModelDocToAssemblyAnnotationMap.Add(swPartDoc, attachmentInfoList);
                    }

                    // Stores the assembly-level face; HandleAssemblyAnnotationFaceAssociations
                    // later maps it to the corresponding face of the part.
                    attachmentInfoList.Add(new AssemblyAnnotationAttachmentInfo()
                    {
                        annotationId = gdtAnnotation.Id,
                        annotationOwnerId = gdtAnnotation.OwnerComponentId,
                        associatedFace = attachedEnt[i] as IFace2,
                        componentName = SWImporter.GetSolidworksComponentName(swStartComponent),
                    });
                }
            }
        }

        #endregion Component View Methods

        #region SelmevexData

        /// <summary>
        /// Reads one primitives block from the stream into the entry for annotationId, creating the
        /// entry if this is its first piece.
        /// </summary>
        private static void HandlePrimitiveVizDataRead(int annotationId, XmlReader reader)
        {
            Primitives vizData = new Primitives();
            vizData.ReadXml(reader);
            if (annotationInfos.ContainsKey(annotationId))
            {
                annotationInfos[annotationId].vizData = vizData;
            }
            else
            {
                annotationInfos.Add(annotationId, new AnnotationInfo()
                {
                    vizData = vizData,
                });
            }
        }

        /// <summary>
        /// Stores the face ids read for annotationId, creating the entry if this is its first
        /// piece; the map is keyed by CAD id, with a list of face ids for each.
        /// </summary>
        private static void HandleAnnotationAssocFaceIdsRead(int annotationId, Dictionary<int, List<int>> cadIdToFaceIdsMap)
        {
            if (annotationInfos.ContainsKey(annotationId))
            {
                annotationInfos[annotationId].associatedFaceIds = cadIdToFaceIdsMap;
            }
            else
            {
                annotationInfos.Add(annotationId, new AnnotationInfo()
                {
                    associatedFaceIds = cadIdToFaceIdsMap,
                });
            }
        }

        /// <summary>
        /// Stores the property pairs read for annotationId, creating the entry if this is its first
        /// piece.
        /// </summary>
        private static void HandleAnnotationPropertiesRead(int annotationId, IEnumerable<KeyValuePair<string, string>> properties)
        {
            if (annotationInfos.ContainsKey(annotationId))
            {
                annotationInfos[annotationId].semanticDataCollection = properties;
            }
            else
            {
                annotationInfos.Add(annotationId, new AnnotationInfo()
                {
                    semanticDataCollection = properties,
                });
            }
        }

        /// <summary>
        /// The first record for a view name wins; a repeat is logged at debug level and dropped.
        /// </summary>
        private static void HandleViewsRead(string viewName, CoreSWTranslator.ViewInfo viewInfo)
        {
            if (!viewInfos.TryGetValue(viewName, out CoreSWTranslator.ViewInfo info))
            {
                viewInfos.Add(viewName, viewInfo);
            }
            else
            {
                SWTranslator.logger.Log(LogLevel.Debug, "ViewName: " + viewName + " already added to viewInfos ");
            }
        }

        /// <summary>
        /// Opens the document's third-party storage and reads it from the start with
        /// SelmevexThirdPartyStreamReader, which calls back into the four Handle…Read methods. It
        /// returns whether the storage existed, and releases the storage in the finally block in
        /// every case.
        /// </summary>
        private static bool ReadSelmevexData(IModelDoc2 swModelDoc)
        {
            ComStream selmevexDataStream = null;
            try
            {
                if (!(swModelDoc.IGet3rdPartyStorage("SELMEVEX-ANNOTATIONVIZDATA", false) is IStream swThirdPartyDataStream))
                {
                    return false;
                }

                selmevexDataStream = new ComStream(swThirdPartyDataStream);
                // Rewinds the stream so the reader sees it from the beginning.
                selmevexDataStream.Seek(0, SeekOrigin.Begin);

                var oReader = new CoreSWTranslator.SelmevexThirdPartyStreamReader();
                oReader.ReadSelmevexThirdPartyData(selmevexDataStream, HandleAnnotationPropertiesRead, HandlePrimitiveVizDataRead, HandleAnnotationAssocFaceIdsRead, HandleViewsRead);
                return true;
            }
            finally
            {
                if (selmevexDataStream != null)
                {
                    selmevexDataStream.Close();
                }

                // The storage is released after the wrapper is closed, and also when no storage
                // was returned.
                swModelDoc.IRelease3rdPartyStorage("SELMEVEX-ANNOTATIONVIZDATA");
            }
        }

        /// <summary>
        /// Copies the stored key/value pairs onto the gdt as imported attributes; null adds
        /// nothing.
        /// </summary>
        private static void AddSyntheticAnnotationSemanticData(ICadGdtAnnotation gdtAnnotation, IEnumerable<KeyValuePair<string, string>> properties)
        {
            if (properties == null)
            {
                return;
            }

            foreach (var keyValuePair in properties)
            {
                SWImporter.AddImportedAttribute(gdtAnnotation, keyValuePair.Key, keyValuePair.Value);
            }
        }

        /// <summary>
        /// A null primitive block leaves the gdt's visual representation untouched.
        /// </summary>
        private static void AddSyntheticAnnotationVizData(ICadGdtAnnotation gdtAnnotation, IPrimitives vizData)
        {
            if (vizData == null)
            {
                return;
            }

            ICadDisplayableChild gdt = gdtAnnotation;
            gdt.VisualRepresentation = (Primitives)vizData;
        }

        /// <summary>
        /// For an assembly, queues the stored face ids under each key of the face-id map in
        /// swModelDocIdToAssemblySyntheticAnnotationMap, so the document with that id can attach
        /// them when it is imported as a part.
        /// </summary>
        private static void AddSyntheticAssemblyAnnotationFaceAssociations(ICadGdtAnnotation gdtAnnotation, Dictionary<int, List<int>> faceIds)
        {
            if (faceIds == null)
            {
                return;
            }

            foreach (var kv in faceIds)
            {
                var key = kv.Key;
                if (SWImporter.swModelDocIdToAssemblySyntheticAnnotationMap.ContainsKey(key))
                {
                    SWImporter.swModelDocIdToAssemblySyntheticAnnotationMap[key].Add(
                        new AssemblySyntheticAnnotationAttachmentInfo()
                        {
                            annotationId = gdtAnnotation.Id,
                            annotationOwnerId = gdtAnnotation.OwnerComponentId,
                            faceIds = kv.Value,
                        });
                }
                else
                {
                    SWImporter.swModelDocIdToAssemblySyntheticAnnotationMap.Add(key,
                        new List<AssemblySyntheticAnnotationAttachmentInfo>()
                        {
                            new AssemblySyntheticAnnotationAttachmentInfo()
                            {
                                annotationId = gdtAnnotation.Id,
                                annotationOwnerId = gdtAnnotation.OwnerComponentId,
                                faceIds = kv.Value,
                            },
                        });
                }
            }
        }

        /// <summary>
        /// For a part, records the gdt's own stored face ids as attachment names, then adds every
        /// assembly synthetic annotation queued for this document's id. Face ids become names
        /// through ToString, so 42 becomes "42".
        /// </summary>
        private static void AddSyntheticPartAnnotationFaceAssociations(ICadGdtAnnotation gdtAnnotation, Dictionary<int, List<int>> faceIds, int cadPartId, IModelDoc2 swModelDoc)
        {
            if (faceIds != null)
            {
                foreach (var kv in faceIds.Values)
                {
                    foreach (var val in kv)
                    {
                        AddAnnotationAttachmentNameInfo(gdtAnnotation.Id, cadPartId, val.ToString(), gdtAnnotation.OwnerComponentId);
                    }
                }
            }

            // Queued assembly entries are found only if the assembly's third-party data was
            // processed before this part.
            var swModelDocId = SWTranslator.GetCadId(swModelDoc);
            if (!SWImporter.swModelDocIdToAssemblySyntheticAnnotationMap.ContainsKey(swModelDocId))
            {
                return;
            }

            var faceIdsForPartFromAssociatedAnnotations = SWImporter.swModelDocIdToAssemblySyntheticAnnotationMap[swModelDocId];
            foreach (var info in faceIdsForPartFromAssociatedAnnotations)
            {
                if (info.faceIds != null)
                {
                    foreach (var val in info.faceIds)
                    {
                        AddAnnotationAttachmentNameInfo(info.annotationId, cadPartId, val.ToString(), info.annotationOwnerId);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the synthetic gdts listed for a view in the named view of that name, and sets its
        /// window size and camera from the stored position and target distance. Ids without a
        /// created gdt are skipped.
        /// </summary>
        private static void AddSyntheticAnnotationsToViews(string viewName, CoreSWTranslator.ViewInfo viewInfo, CadDocBreadCrumbPath crumbPath, IModelDoc2 swModelDoc)
        {
            if (viewInfo.annotationIds == null)
            {
                return;
            }

            // The view is looked up by its suffixed name, so it has to be one that
            // ProcessAnnotationViews created on this component.
            INamedView namedView = cadDagComponent.GetViewByName(viewName);

            BBox bbox = new BBox();
            foreach (var id in viewInfo.annotationIds)
            {
                if (syntheticAnnotationIdToGdtAnnotation.ContainsKey(id))
                {
                    var gdtAnnotation = syntheticAnnotationIdToGdtAnnotation[id];
                    // Each shown gdt's primitive box is added, so the window covers the
                    // annotations as well as the model.
                    bbox.Add(gdtAnnotation.VisualRepresentation.GetBBox());
                    TemporaryGdtFingerprint temporaryGdtFingerprint = (TemporaryGdtFingerprint)gdtAnnotation.TemporaryFingerprint;
                    temporaryGdtFingerprint = temporaryGdtFingerprint.WithSpecifiedOccurrence(crumbPath);
                    namedView.AddEntityToShow(temporaryGdtFingerprint);
                }
            }

            BBox wholeModelBbox = SWImporter.GetModelDocBBox(swModelDoc);
            wholeModelBbox.Add(bbox);

            // The window size is half the diagonal of the combined box: a diagonal of 0.4 gives
            // 0.2.
            namedView.WindowSize = (float)(wholeModelBbox.DiagonalSize * 0.5);
            namedView.Position = viewInfo.cameraPosition;
            namedView.TargetDistance = viewInfo.targetDistance;
        }

        /// <summary>
        /// Reads the gdt name and type from the stored "Name" and "Type" properties; a later pair
        /// with the same key overrides an earlier one. A missing entry, missing properties or an
        /// exception leave the empty name and GdtType.Unknown.
        /// </summary>
        private static void GetGdtNameAndType(int annotationId, out string name, out GdtType gdtType)
        {
            name = string.Empty;
            gdtType = GdtType.Unknown;
            if (!annotationInfos.ContainsKey(annotationId))
            {
                return;
            }

            try
            {
                var semanticDataCollection = annotationInfos[annotationId].semanticDataCollection;
                if (semanticDataCollection != null)
                {
                    foreach (var keyValuePair in semanticDataCollection)
                    {
                        if (keyValuePair.Key == "Name")
                        {
                            name = keyValuePair.Value;
                        }

                        if (keyValuePair.Key == "Type")
                        {
                            gdtType = GdtTypeHelpers.ConvertFromName(keyValuePair.Value);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Synthetic gdts take the next counter value as their id, like those made by
        /// CreateGdtAnnotationAndAddAnnotationProperties, and are registered with cadDagComponent.
        /// </summary>
        private static ICadGdtAnnotation CreateGdtAnnotationForSyntheticAnnotation(int annotationId)
        {
            GetGdtNameAndType(annotationId, out string gdtAnnotationName, out GdtType gdtType);
            ICadDagComponent innerCadDagComponent = cadDagComponent;
            ICadGdtAnnotation gdt = innerCadDagComponent.CreateCadGdtAnnotation((gdtCounter++).ToString(CultureInfo.InvariantCulture), gdtType);

            gdt.Name = gdt.PublishedName = gdtAnnotationName;
            cadDagComponent.AddGdt(gdt);
            // Dictionary.Add throws on a repeated id; the ids come from the keys of
            // annotationInfos, which are unique within one read.
            syntheticAnnotationIdToGdtAnnotation.Add(annotationId, gdt);
            return gdt;
        }

        /// <summary>
        /// Turns stored synthetic annotations into gdts with attributes, primitives and face
        /// associations, then places them in their views. Any exception is swallowed, and the
        /// finally block clears the three synthetic dictionaries so the next document starts empty.
        /// </summary>
        private static void ProcessThirdPartyData(IModelDoc2 swModelDoc, CadDocBreadCrumbPath crumbPath)
        {
            try
            {
                if (!ReadSelmevexData(swModelDoc))
                {
                    return;
                }

                // All gdts are created before the view pass, which finds only ids already in
                // syntheticAnnotationIdToGdtAnnotation.
                foreach (var annotationAndState in annotationInfos)
                {
                    var annotationId = annotationAndState.Key;
                    ICadGdtAnnotation gdtAnnotation = CreateGdtAnnotationForSyntheticAnnotation(annotationId);
                    AddSyntheticAnnotationSemanticData(gdtAnnotation, annotationInfos[annotationId].semanticDataCollection);
                    AddSyntheticAnnotationVizData(gdtAnnotation, annotationInfos[annotationId].vizData);

                    // Assemblies queue face ids for their parts, while parts record them directly
                    // along with those queued by assemblies; other component kinds get no
                    // associations.
                    if (cadDagComponent is ICadAssembly)
                    {
                        AddSyntheticAssemblyAnnotationFaceAssociations(gdtAnnotation, annotationInfos[annotationId].associatedFaceIds);
                    }
                    else if (cadDagComponent is ICadPart)
                    {
                        AddSyntheticPartAnnotationFaceAssociations(gdtAnnotation, annotationInfos[annotationId].associatedFaceIds, cadDagComponent.Id, swModelDoc);
                    }
                }

                // Stored view names are matched to the names ProcessAnnotationViews created, so
                // the same suffix is appended.
                foreach (var viewAndInfo in viewInfos)
                {
                    var viewName = viewAndInfo.Key;
                    var viewInfo = viewAndInfo.Value;
                    AddSyntheticAnnotationsToViews(viewName + " (Annotation View)", viewInfo, crumbPath, swModelDoc);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                annotationInfos.Clear();
                viewInfos.Clear();
                syntheticAnnotationIdToGdtAnnotation.Clear();
            }
        }

        #endregion SelmevexData
        /// <summary>
        /// Entry point for one assembly. It imports the assembly's visible annotations as gdts and
        /// queues their face attachments for the parts, then builds its annotation views and adds
        /// third-party synthetic annotations, with the document activated throughout.
        /// </summary>
        internal static void GetAssemblyAnnotationsAndViews(IModelDoc2 swModelDoc, ICadAssembly cadAssembly, string configurationName, ImportOptions importOptions, bool isTopLevel, CadDocBreadCrumbPath crumbPath)
        {
            // && binds tighter than ||, so the method returns for top-assembly-only scope, and for
            // current scope below the top level.
            if (importOptions.ImportPmiScope == EScope.TopAssemblyOnly ||
                importOptions.ImportPmiScope == EScope.Current && !isTopLevel)
            {
                return;
            }

            CoreSWAnnotationsVizDataExtracter coreSWAnnotationsVizDataExtracter = new CoreSWAnnotationsVizDataExtracter();
            // The view mapping is recomputed for this assembly without the DimXpert grouping used
            // for parts, and it has to be set before ProcessAnnotationViews runs.
            fixedAnnotationViews = coreSWAnnotationsVizDataExtracter.GetFixedAnnotationViews(swModelDoc, new List<List<IAnnotation>>());
            IModelDocExtension swModelDocExt = swModelDoc.Extension;
            cadDagComponent = cadAssembly;

            IModelDoc2 swSubComponentDoc = null;

            try
            {
                // The finally block deactivates the document even if one of the steps throws.
                swSubComponentDoc = SWImporter.ActivateSubComponentDocument(swModelDoc);

                // 1. Process all annotations, gdts and their pictures.
                //    Do not include any gdt that are attached to components in other assembly documents at this level.
                if (swModelDocExt.GetAnnotationCount() > 0)
                {
                    var swAnnotationList = (object[])swModelDocExt.GetAnnotations();
                    foreach (IAnnotation swAnnotation in swAnnotationList)
                    {
                        if (!IsAnnotationVisible(swAnnotation))
                        {
                            continue;
                        }

                        // Collect all attachments to entities in sub parts in the assembly; they are done after all parts are processed in the Importer.
                        var gdtAnnotation = ProcessAnnotation(swAnnotation);
                        if (gdtAnnotation != null)
                        {
                            AddAnnotationToGdtMap(swAnnotation, gdtAnnotation);
                            // Attachments are only queued here; each part resolves them when it is
                            // imported.
                            ProcessAssemblyAnnotationAttachments(swAnnotation, gdtAnnotation);
                        }
                    }
                }

                // 2. Process views
                ProcessAnnotationViews(swModelDoc, importOptions, crumbPath);

                // 3. Process third party data (synthetic annotations)
                ProcessThirdPartyData(swModelDoc, crumbPath);
            }
            finally
            {
                if (swSubComponentDoc != null)
                {
                    SWImporter.DeActivateSubComponentDocument(swSubComponentDoc);
                }
            }
        }
    }
}
