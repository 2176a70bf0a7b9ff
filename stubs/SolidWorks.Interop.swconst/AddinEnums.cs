// Stand-in for the CAD system's API constants: the enumerations the add-in (Selmevex.Core.Solidworks.Addin) uses: messages to
// the user, the command manager, property-manager pages, saving and activation.
using System;

namespace SolidWorks.Interop.swconst
{
    /// <summary>Values of swMessageBoxIcon_e.</summary>
    public enum swMessageBoxIcon_e
    {
        swMbInformation = 2,
        swMbQuestion = 3
    }

    /// <summary>Values of swMessageBoxBtn_e.</summary>
    public enum swMessageBoxBtn_e
    {
        swMbOk = 2,
        swMbYesNo = 5,
        swMbYesNoCancel = 6
    }

    /// <summary>Values of swMessageBoxResult_e: the button the user pressed.</summary>
    public enum swMessageBoxResult_e
    {
        swMbHitYes = 6,
        swMbHitCancel = 7
    }

    /// <summary>Values of swCreateCommandGroupErrors.</summary>
    public enum swCreateCommandGroupErrors
    {
        swCreateCommandGroupError_Unknown = 1,
        swCreateCommandGroupError_ExceedsMaxToolBarIDs = 2
    }

    /// <summary>Values of swCommandItemType_e.</summary>
    [Flags]
    public enum swCommandItemType_e
    {
        swMenuItem = 1,
        swToolbarItem = 2
    }

    /// <summary>Values of swCommandTabButtonTextDisplayStyle_e.</summary>
    public enum swCommandTabButtonTextDisplayStyle_e
    {
        swCommandTabButton_TextBelow = 2
    }

    /// <summary>Values of swPropertyManagerPageOptions_e.</summary>
    [Flags]
    public enum swPropertyManagerPageOptions_e
    {
        swPropertyManagerOptions_OkayButton = 1,
        swPropertyManagerOptions_LockedPage = 4,
        swPropertyManagerOptions_CanEscapeCancel = 8192
    }

    /// <summary>Values of swPropertyManagerPageStatus_e.</summary>
    public enum swPropertyManagerPageStatus_e
    {
        swPropertyManagerPage_Okay = 0
    }

    /// <summary>Values of swGroupBoxOptions_e.</summary>
    [Flags]
    public enum swGroupBoxOptions_e
    {
        swGroupBoxOptions_Visible = 4,
        swGroupBoxOptions_Expanded = 8
    }

    /// <summary>Values of swPropertyManagerPageControlType_e.</summary>
    public enum swPropertyManagerPageControlType_e
    {
        swControlType_WindowFromHandle = 16
    }

    /// <summary>Values of swPropertyManagerPageControlLeftAlign_e.</summary>
    public enum swPropertyManagerPageControlLeftAlign_e
    {
        swControlAlign_LeftEdge = 1
    }

    /// <summary>Values of swAddControlOptions_e.</summary>
    [Flags]
    public enum swAddControlOptions_e
    {
        swControlOptions_Visible = 1,
        swControlOptions_Enabled = 2
    }

    /// <summary>Values of swDeleteSelectionOptions_e.</summary>
    [Flags]
    public enum swDeleteSelectionOptions_e
    {
        swDelete_Absorbed = 1,
        swDelete_Children = 2
    }

    /// <summary>Values of swLengthUnit_e.</summary>
    public enum swLengthUnit_e
    {
        swMM = 0,
        swCM = 1,
        swMETER = 2,
        swINCHES = 3,
        swFEET = 4
    }

    /// <summary>Values of swSaveAsOptions_e.</summary>
    [Flags]
    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1,
        swSaveAsOptions_Copy = 2
    }

    /// <summary>Values of swRebuildOnActivation_e.</summary>
    public enum swRebuildOnActivation_e
    {
        swDontRebuildActiveDoc = 1
    }
}
