// Stand-in for the CAD system's DimXpert manager of a configuration (IDimXpertManager): it hands
// out the configuration's DimXpert scheme.
using System;
using SolidWorks.Interop.swdimxpert;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The DimXpert manager of a configuration.</summary>
    public interface IDimXpertManager
    {
        object DimXpertPart { get; }
    }

    /// <summary>The DimXpert manager of the stand-in.</summary>
    public class SwDimXpertManager : IDimXpertManager
    {
        public SwDimXpertManager(SwDimXpertPart part)
        {
            Part = part;
        }

        public SwDimXpertPart Part { get; }

        public object DimXpertPart => Part;
    }
}
