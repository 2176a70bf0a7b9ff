using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility.Math
{
    public class WorldTransformValues
    {
    }
}
