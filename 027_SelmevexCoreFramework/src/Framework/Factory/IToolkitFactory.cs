using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Factory
{
    public interface IToolkitFactory
    {
    }
}
