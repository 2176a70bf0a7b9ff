using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public interface ISelmevexCustomAttributeEditor
    {
    }
}
