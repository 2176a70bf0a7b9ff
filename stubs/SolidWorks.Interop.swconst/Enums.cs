// Stand-in for the CAD system's API constants: the enumerations the translator (CoreSWTranslator) uses, with the
// values the code compares as plain numbers kept where it does so (table and annotation types).
namespace SolidWorks.Interop.swconst
{
    /// <summary>Values of swActivateDocError_e.</summary>
    public enum swActivateDocError_e
    {
        swGenericActivateError = 1
    }

    /// <summary>Values of swAnnotationType_e.</summary>
    public enum swAnnotationType_e
    {
        /// <summary>
        /// The library's enumeration also has values 9 to 13 and values above 17; this stub names
        /// none of them, so such a value casts to an unnamed member.
        /// </summary>
        swCThread = 1,
        swDatumTag = 2,
        swDatumTargetSym = 3,
        swDisplayDimension = 4,
        swGTol = 5,
        swNote = 6,
        swSFSymbol = 7,
        swWeldSymbol = 8,
        swTableAnnotation = 14,
        swCenterLine = 15,
        swDatumOrigin = 16,
        swWeldBeadSymbol = 17
    }

    /// <summary>Values of swAnnotationVisibilityState_e.</summary>
    public enum swAnnotationVisibilityState_e
    {
        swAnnotationHidden = 0,
        swAnnotationVisible = 1
    }

    /// <summary>Values of swAttachableEntityTypes_e.</summary>
    public enum swAttachableEntityTypes_e
    {
        swAttachEnt_Face = 0
    }

    /// <summary>Values of swBodyType_e.</summary>
    public enum swBodyType_e
    {
        /// <summary>
        /// The library also has wire, minimum, general and empty body types (2 to 5); this stub
        /// stops at sheet bodies.
        /// </summary>
        swAllBodies = -1,
        swSolidBody = 0,
        swSheetBody = 1
    }

    /// <summary>Values of swComponentVisibility_e.</summary>
    public enum swComponentVisibility_e
    {
        /// <summary>
        /// The library also has swComponentHidden (0); this stub names only the visible state.
        /// </summary>
        swComponentVisible = 1
    }

    /// <summary>Values of swCustomInfoType_e.</summary>
    public enum swCustomInfoType_e
    {
        swCustomInfoUnknown = 0,
        swCustomInfoNumber = 3,
        swCustomInfoDouble = 5,
        swCustomInfoYesOrNo = 11,
        swCustomInfoText = 30,
        swCustomInfoDate = 64
    }

    /// <summary>Values of swDatumTargetShape_e.</summary>
    public enum swDatumTargetShape_e
    {
        swDatumTargetInvalid = 0,
        swDatumTargetCircle = 1,
        swDatumTargetRectangle = 2,
        swDatumTargetLine = 3
    }

    /// <summary>Values of swDimensionDrivenState_e.</summary>
    public enum swDimensionDrivenState_e
    {
        swDimensionDriven = 1,
        swDimensionDriving = 2
    }

    /// <summary>Values of swDimensionTextParts_e.</summary>
    public enum swDimensionTextParts_e
    {
        swDimensionTextCalloutAbove = 0,
        swDimensionTextCalloutBelow = 1,
        swDimensionTextPrefix = 2,
        swDimensionTextSuffix = 3
    }

    /// <summary>Values of swDimensionType_e.</summary>
    public enum swDimensionType_e
    {
        /// <summary>
        /// The library starts at 0 for an unknown dimension type, which this stub does not name.
        /// </summary>
        swOrdinateDimension = 1,
        swLinearDimension = 2,
        swAngularDimension = 3,
        swArcLengthDimension = 4,
        swRadialDimension = 5,
        swDiameterDimension = 6,
        swHorOrdinateDimension = 7,
        swVertOrdinateDimension = 8,
        swZAxisDimension = 9,
        swChamferDimension = 10,
        swHorLinearDimension = 11,
        swVertLinearDimension = 12,
        swScalarDimension = 13
    }

    /// <summary>Values of swDocTemplateTypes_e.</summary>
    public enum swDocTemplateTypes_e
    {
        swDocPART = 1
    }

    /// <summary>Values of swDocumentTypes_e.</summary>
    public enum swDocumentTypes_e
    {
        /// <summary>
        /// The library also has swDocNONE (0) and swDocDRAWING (3); this stub names neither, though
        /// its drawing documents report type 3.
        /// </summary>
        swDocPART = 1,
        swDocASSEMBLY = 2
    }

    /// <summary>Values of swDwgTemplates_e.</summary>
    public enum swDwgTemplates_e
    {
        swDwgTemplateAsize = 0
    }

    /// <summary>Values of swFeatureVisibility_e.</summary>
    public enum swFeatureVisibility_e
    {
        swFeatureVisible_Yes = 1
    }

    /// <summary>Values of swInConfigurationOpts_e.</summary>
    public enum swInConfigurationOpts_e
    {
        swThisConfiguration = 1
    }

    /// <summary>Values of swObjectEquality.</summary>
    public enum swObjectEquality
    {
        swObjectSame = 1
    }

    /// <summary>Values of swSFLaySym_e.</summary>
    public enum swSFLaySym_e
    {
        swLayCircular = 0,
        swLayCross = 1,
        swLayMultiDirect = 2,
        swLayParallel = 3,
        swLayParticulate = 4,
        swLayPerpendicular = 5,
        swLayRadial = 6
    }

    /// <summary>Values of swSFSymbols_e.</summary>
    public enum swSFSymbols_e
    {
        swSFISOBASIC = 0,
        swSFISOMACHINING_PROHIBITED = 1,
        swSFISOMACHINING_REQUIRED = 2,
        swSFJIS_BASIC = 3,
        swSFJISMACHINING_PROHIBITED = 4,
        swSFJISMACHINING_REQUIRED = 5
    }

    /// <summary>Values of swSaveAsVersion_e.</summary>
    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0
    }

    /// <summary>Values of swSummInfoField_e.</summary>
    public enum swSummInfoField_e
    {
        swSumInfoTitle = 0,
        swSumInfoSubject = 1,
        swSumInfoAuthor = 2,
        swSumInfoKeywords = 3,
        swSumInfoComment = 4,
        swSumInfoSavedBy = 5,
        swSumInfoCreateDate2 = 8,
        swSumInfoSaveDate2 = 9
    }

    /// <summary>Values of swSurfaceFinishSymbolTextures_e.</summary>
    public enum swSurfaceFinishSymbolTextures_e
    {
        swSFJIS_TEXTURE1 = 0,
        swSFJIS_TEXTURE2 = 1,
        swSFJIS_TEXTURE3 = 2,
        swSFJIS_TEXTURE4 = 3
    }

    /// <summary>Values of swTableAnnotationType_e.</summary>
    public enum swTableAnnotationType_e
    {
        swTableAnnotation_General = 0,
        swTableAnnotation_HoleChart = 1,
        swTableAnnotation_BillOfMaterials = 2,
        swTableAnnotation_RevisionBlock = 3,
        swTableAnnotation_WeldmentCutList = 4,
        swTableAnnotation_TitleBlock = 5,
        swTableAnnotation_BendTable = 6,
        swTableAnnotation_PunchTable = 7,
        swTableAnnotation_WeldTable = 8
    }

    /// <summary>Values of swTableHeaderPosition_e.</summary>
    public enum swTableHeaderPosition_e
    {
        swTableHeader_None = 0,
        swTableHeader_Top = 1,
        swTableHeader_Bottom = 2
    }

    /// <summary>Values of swTolType_e.</summary>
    public enum swTolType_e
    {
        swTolNONE = 0,
        swTolBASIC = 1,
        swTolBILAT = 2,
        swTolLIMIT = 3,
        swTolSYMMETRIC = 4,
        swTolMIN = 5,
        swTolMAX = 6,
        swTolFIT = 7,
        swTolFITWITHTOL = 8,
        swTolFITTOLONLY = 9,
        swTolBLOCK = 10,
        swTolGENERAL = 11
    }

    /// <summary>Values of swUserPreferenceOption_e.</summary>
    public enum swUserPreferenceOption_e
    {
        swDetailingNoOptionSpecified = 0
    }

    /// <summary>Values of swUserPreferenceStringValue_e.</summary>
    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplatePart = 0
    }

    /// <summary>Values of swUserPreferenceToggle_e.</summary>
    public enum swUserPreferenceToggle_e
    {
        swDisplayFeatureDimensions = 0,
        swDisplayReferenceDimensions = 1,
        swShowDimXpertDimsInModel = 2
    }

    /// <summary>Values of swWeldSymbolFieldWelds_e.</summary>
    public enum swWeldSymbolFieldWelds_e
    {
        swWeldSymbolFieldWeldsNone = 0,
        swWeldSymbolFieldWeldUp = 1,
        swWeldSymbolFieldWeldDown = 2
    }

    /// <summary>Values of swWeldSymbolTextDimensions_e.</summary>
    public enum swWeldSymbolTextDimensions_e
    {
        swLeftBottomDim = 0,
        swLeftTopDim = 1,
        swProcessDim = 2,
        swRightBottomDim = 3,
        swRightTopDim = 4,
        swStaggerBottomDim = 5,
        swStaggerTopDim = 6,
        swSymbolBottomDim = 7,
        swSymbolTopDim = 8
    }
}
