/*
 * An empty class that declares no members, fields or behaviour.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public class VerticalDirection
    {
    }
}
