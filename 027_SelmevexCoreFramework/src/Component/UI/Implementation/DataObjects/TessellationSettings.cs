using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    public class TessellationSettings
    {
    }
}
