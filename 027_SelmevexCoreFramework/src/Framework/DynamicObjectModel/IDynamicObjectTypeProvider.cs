using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    public interface IDynamicObjectTypeProvider
    {
    }
}
