using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.CommandSets
{
    public class CoreCommandParameterAttribute : Attribute
    {
    }
}
