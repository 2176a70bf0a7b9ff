using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The kinds of product-tree restructure steps.
    /// </summary>
    public enum ERestructureAction
    {
        Any,
        ChangeInstanceReference,
        CollapseAssembly,
        CollapseAssemblyOccurrence,
        CopyAssembly,
        CopyInstanceToAssembly,
        CopyPart,
        CreateAssembly,
        CreateComponent,
        CreateInstance,
        CreateNewPartAndUseAsDpn,
        MoveInstanceToAssembly,
        ReorderInputs,

        /// <summary>
        /// Assembly creation as written by older recipes.
        /// </summary>
        CREATE_ASSEMBLY,

        /// <summary>
        /// Instance creation as written by older recipes.
        /// </summary>
        CREATE_INSTANCE
    }
}
