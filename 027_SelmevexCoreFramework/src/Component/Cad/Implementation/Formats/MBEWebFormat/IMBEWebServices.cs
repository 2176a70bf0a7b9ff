using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat
{
    public interface IMBEWebServices
    {
    }
}
