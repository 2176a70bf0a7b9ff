using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Toolkits
{
    public interface IRenderToolkit
    {
    }
}
