/*
 * A hide or show request; an unset value is Hide, which is 0.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    public enum WindowOperation
    {
        Hide,
        Show
    }
}
