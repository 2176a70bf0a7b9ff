/*
 * Exposes PDF generation as a SOAP web method that forwards the call as a JSON POST to a REST
 * endpoint on the same host that received the request, copying any Basic credentials. Transport
 * errors and non-success responses are turned into messages, with an optional failure code, and
 * passed to ThrowOtherErrorException. On success, the new job's Guid is read from the last segment
 * of the response's Location header.
 */
using System;
using Selmevex.Core.Framework.Factory;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.WebService;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Web;

namespace Selmevex.Core
{
    [System.Web.Services.WebServiceBindingAttribute(ConformsTo = System.Web.Services.WsiProfiles.BasicProfile1_1)]
    [System.Web.Services.WebServiceAttribute(Namespace = "http://selmevex.com/webservices/core")]
    public class CadTransformerServiceInterface : CoreBaseInterface
    {
        /// <summary>
        /// Static, so it is shared by every instance in the application domain: the first
        /// constructed instance runs core initialization and the path update, and later instances
        /// skip both.
        /// </summary>
        private static bool initialized = false;

        public CadTransformerServiceInterface()
        {
            if (!initialized)
            {
                this.InitializeCore();
                new DynamicThirdPartyPathUpdater().Update();
                initialized = true;
            }
        }

        /// <summary>
        /// Splits an error body into text and code, e.g. "Bad input Error Code:
        /// &lt;InvalidFile&gt;" gives "Bad input " with code "InvalidFile". Without a match it
        /// returns null and sets code to null. With default options "." does not match a newline,
        /// so a body spanning lines does not match.
        /// </summary>
        private string GetMessageAndStatusCode(string message, out string code)
        {
            Regex errorMessageRegex = new Regex(@"^(?<message>.*)Error Code: <(?<code>.*)>$");
            Match errorMessageRegexMatch = errorMessageRegex.Match(message);

            code = null;
            if (errorMessageRegexMatch.Success)
            {
                code = errorMessageRegexMatch.Groups["code"].Value;
                return errorMessageRegexMatch.Groups["message"].Value;
            }

            return null;
        }

        /// <summary>
        /// Generates PDF file using the specified CAD file and recipe template.  Caller can also specify 
        /// PDF template, output PDF location, file attachments, external PDF files that needs to be 
        /// embedded, and attribute data connector file locations 
        /// </summary>
        /// <param name="serviceInputParameters">The object that contains all the members for the service call.</param>
        [System.Web.Services.WebMethodAttribute(Description = "Generates PDF file using the specified CAD file and recipe template. Caller can also specify PDF template, output PDF location, file attachments, external PDF files that needs to be embedded, and attribute data connector file locations")]
        public Guid GeneratePdf(ServiceInputParameters serviceInputParameters)
        {
            HttpContext context = HttpContext.Current;
            HttpRequest request = context.Request;

            HttpClient httpClient = null;
            try
            {
                httpClient = 
                    new HttpClient 
                    { 
                        BaseAddress = new Uri(string.Format("{0}://{1}", request.IsSecureConnection ? "https" : "http", request.Url.Authority))
                    };

                string header = context.Request.Headers["Authorization"];
                // Only Basic credentials are forwarded; the text after "Basic " is trimmed and
                // reused as the parameter.
                if (!string.IsNullOrEmpty(header) && header.StartsWith("Basic"))
                {
                    string credentials = header.Substring("Basic ".Length).Trim();
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                }

                // The relative path is resolved against BaseAddress.
                Task<HttpResponseMessage> responseTask = httpClient.PostAsJsonAsync<ServiceInputParameters>("coreservice/api/pdf", serviceInputParameters);
                try
                {
                    // Blocks until the POST completes; connection failures surface wrapped in an
                    // AggregateException.
                    responseTask.Wait();
                }
                catch (AggregateException aggregateException)
                {
                    var errorMessageBuilder = new StringBuilder();
                    // Returning true marks every inner exception as handled, so each one adds its
                    // message, plus its inner exception's message, to the combined text.
                    aggregateException.Handle((x) =>
                    {
                        errorMessageBuilder.AppendLine("An error occurred when calling web service : " + x.Message);
                        if (x.InnerException != null)
                        {
                            errorMessageBuilder.AppendLine(x.InnerException.Message);
                        }
                        return true;
                    });

                    ThrowOtherErrorException(errorMessageBuilder.ToString());
                }

                HttpResponseMessage result = responseTask.Result;

                if (result.IsSuccessStatusCode == false)
                {
                    // A non-success response body is read synchronously and treated as error text.
                    string errorMessage = result.Content.ReadAsStringAsync().Result;

                    string errorCodeString;
                    string actualMessage = GetMessageAndStatusCode(errorMessage, out errorCodeString);
                    if (actualMessage != null && errorCodeString != null)
                    {
                        EMessagingFailureCode errorCode;
                        // Case-insensitive parse; if it fails, errorCode keeps the enum's default
                        // value.
                        Enum.TryParse<EMessagingFailureCode>(errorCodeString, true, out errorCode);
                        this.ThrowOtherErrorException(actualMessage, null, errorCode);
                    }
                    else
                    {
                        this.ThrowOtherErrorException(errorMessage);
                    }
                }

                // The id is taken as the last URI segment, e.g. ".../pdf/{guid}" yields the guid
                // text, and the Guid constructor throws FormatException if that text is not a
                // valid Guid.
                var returnUri = result.Headers.Location;
                return new Guid(returnUri.Segments[returnUri.Segments.Length - 1]);
            }
            finally
            {
                // Runs on every exit path, including when exceptions are thrown above.
                if (httpClient != null)
                {
                    httpClient.Dispose();
                }
            }
        }
    }
}
