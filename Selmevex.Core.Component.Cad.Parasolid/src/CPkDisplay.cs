using System;
using Selmevex.Core.Component.Cad.Framework;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Primitives.Mesh;
using System.Diagnostics.CodeAnalysis;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    /// <summary>
    /// Empty here; the tessellation entry points are called as CPkDisplay static methods defined
    /// elsewhere in the partial class.
    /// </summary>
    [Serializable]
    public partial class CPkDisplay
    {
    }
}
