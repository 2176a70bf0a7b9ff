using System.Net.Http.Headers;
using System.Web.Http.Description;

namespace CorePDFServiceAPI.Areas.HelpPage
{
    /// <summary>
    /// Indicates whether the sample is used for request or response
    /// </summary>
    public enum SampleDirection
    {
        /// <summary>
        /// Zero, so an unset SampleDirection means Request.
        /// </summary>
        Request = 0,
        /// <summary>
        /// Implicitly 1.
        /// </summary>
        Response
    }
}
