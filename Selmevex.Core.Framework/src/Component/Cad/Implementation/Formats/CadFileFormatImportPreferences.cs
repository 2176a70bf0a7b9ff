using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Base of the import settings of the CAD formats.
    /// </summary>
    public abstract class CadFileFormatImportPreferences : CoreApplicationSettings
    {
    }
}
