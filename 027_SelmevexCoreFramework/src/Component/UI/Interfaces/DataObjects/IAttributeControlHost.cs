using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    public interface IAttributeControlHost
    {
    }
}
