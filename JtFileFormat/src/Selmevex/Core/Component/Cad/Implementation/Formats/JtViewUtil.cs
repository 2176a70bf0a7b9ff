namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Helper functions for JT related code
    /// </summary>
    public partial class JtViewUtil
    {
    }
}
