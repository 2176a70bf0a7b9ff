// Stands in for the web server's administration library: one application of a site.
namespace Microsoft.Web.Administration
{
    /// <summary>
    /// An application of a site; the callers only ask whether one is there.
    /// </summary>
    public sealed class Application
    {
    }
}
