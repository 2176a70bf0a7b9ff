using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.WebService
{
    public class RecipeMetadata
    {
    }
}
