using System.Collections.Generic;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Hands out the format adapters that are installed. A lookup for a format that is not
    /// installed returns null.
    /// </summary>
    public interface ISelmevexFormatProvider
    {
        IFormat GetFormat(FormatId formatId);

        IFormat GetFormat(EFactoryTypes factoryType);

        IEnumerable<IFormat> GetAllFormats();
    }
}
