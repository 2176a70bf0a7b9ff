using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Whether an occurrence is shown in a view. The upper-case names are the same values.
    /// </summary>
    public enum EHideFlag
    {
        Undefined = 0,

        Visible = 1,
        NOT_HIDDEN = Visible,
        SHOW = Visible,

        Hidden = 2,
        HIDDEN = Hidden,
        HIDE = Hidden,
        Hide = Hidden,

        /// <summary>
        /// Partly shown: some of the occurrence's children are shown and some hidden.
        /// </summary>
        Indeterminate = 3
    }
}
