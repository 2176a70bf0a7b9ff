using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    public class SimplifyToolViewModel
    {
    }
}
