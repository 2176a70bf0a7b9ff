using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    public enum ClipboardOperation
    {
        Copy,
        CopyInstances,
        Cut,
        CutInstances
    }
}
