using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat
{
    /// <summary>
    /// The calls the publishing dialog makes to the MBE web server.
    /// </summary>
    public interface IMBEWebServices
    {
        /// <summary>Checks that the server answers and accepts the login; failure is in the result.</summary>
        Task<IOutputArgs> CheckConnectionAsync(IMBEWebExportPreferences preferences, CancellationToken cancellationToken);

        /// <summary>Reads the content properties the server expects with a publication.</summary>
        Task<IEnumerable<NameValuePair>> GetContentPropertySchemaAsync(IMBEWebExportPreferences preferences);
    }
}
