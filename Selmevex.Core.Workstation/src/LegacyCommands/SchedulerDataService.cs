/*
 * Talks to the core server's recipe web service over HTTP, listing recipes with a GET and
 * uploading a recipe with a PUT. Each call returns an empty string on success or a readable error
 * message instead of throwing. Every request builds a fresh handler and HttpClient from the
 * application preferences. It adds HTTP basic credentials when a user name and password are set,
 * and an X509 client certificate when the preference asks for one. The two HTTP helpers block on
 * the async calls, fold transport failures, non-success status codes and other exceptions into
 * error text, and dispose the client afterwards.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.WebService;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SchedulerDataService
    {
        /// <summary>
        /// The preferences object is kept and read on every request, so server URL, credentials and
        /// certificate settings are not cached here.
        /// </summary>
        public SchedulerDataService(IGeneralApplicationPreferences generalApplicationPreferences)
        {
            m_GeneralApplicationPreferences = generalApplicationPreferences;
        }

        /// <summary>
        /// Configures specified WebRequestHandler to work with the server being accessed.
        /// </summary>
        private void ConfigureRequestHandler(WebRequestHandler webRequestHandler)
        {
            // A null handler leaves nothing to configure and is ignored.
            if (webRequestHandler == null)
            {
                return;
            }

            //
            // Configure credentials for HTTP basic authentication.
            //
            if (!string.IsNullOrEmpty(m_GeneralApplicationPreferences.UserName) &&
                !string.IsNullOrEmpty(m_GeneralApplicationPreferences.Password))
            {
                // Credentials are attached only when both user name and password are non-empty; if
                // either is blank, basic authentication is skipped, but the certificate setup
                // below still runs.
                var networkCredentials = new NetworkCredential(m_GeneralApplicationPreferences.UserName, m_GeneralApplicationPreferences.Password);

                // The leading slash makes the path absolute, so any path already in the configured
                // server URL is replaced rather than extended.
                var serverUrl = new Uri(m_GeneralApplicationPreferences.SelmevexCoreServerUrl, "/coreservice");

                // only providing credentials if authenticating via basic scheme.  
                ICredentials credential = networkCredentials.GetCredential(serverUrl, "Basic");
                webRequestHandler.Credentials = credential;
                webRequestHandler.PreAuthenticate = true;
            }

            if (m_GeneralApplicationPreferences.UseX509ClientCertificate == false)
            {
                return;
            }

            // Searches the current user's store first and falls back to the machine store when the
            // user store yields no single match.
            var certificate = FindCertificate(StoreLocation.CurrentUser) ?? FindCertificate(StoreLocation.LocalMachine);

            if (certificate == null)
            {
                // This exception reaches the outer catch of the HTTP helpers, so callers receive
                // it as error text rather than as an exception.
                throw new ApplicationException("X509 client certificate could not be located.");
            }

            webRequestHandler.ClientCertificates.Add(certificate);
        }

        /// <summary>
        /// Returns a certificate only when exactly one valid certificate from the configured issuer
        /// is in the personal store; zero or several matches give null, so the caller can try the
        /// next store.
        /// </summary>
        private X509Certificate2 FindCertificate(StoreLocation storeLocation)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                // Passing true limits the search to certificates that pass validation, so expired
                // or untrusted ones are not counted.
                var certificates = store.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, m_GeneralApplicationPreferences.X509IssuerName, true);

                return certificates.Count != 1 ? null : certificates[0];
            }
            finally
            {
                // Closes the store even when Open or Find throws; the null check covers a failure
                // in the constructor.
                store?.Close();
            }
        }

        /// <summary>
        /// Shared by the various GET commands.
        /// Assumes result is a JSON array found at the top level of response.  
        /// </summary>
        private string HttpHelper_Get(string relativeServerUrl, string serviceName, Action<string> resultProcessor)
        {
            // An empty error text is the success value returned to callers.
            var errorText = string.Empty;
            var client = (HttpClient)null;

            try
            {
                var webRequestHandler = new WebRequestHandler();
                // Credential and certificate setup run inside the try, so a missing certificate
                // also becomes error text.
                ConfigureRequestHandler(webRequestHandler);

                client = new HttpClient(webRequestHandler)
                {
                    BaseAddress = m_GeneralApplicationPreferences.SelmevexCoreServerUrl
                };
                // Accept is cleared first so that only the JSON media type is requested.
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var readTask = client.GetAsync(relativeServerUrl);
                try
                {
                    // Blocks the calling thread until the request finishes; a failed task surfaces
                    // here as an AggregateException.
                    readTask.Wait();
                }
                catch (AggregateException exception)
                {
                    errorText =
                        $"An error occurred when calling {serviceName} web service on server {m_GeneralApplicationPreferences.SelmevexCoreServerUrl}: ";

                    // Each inner exception's message, plus its own inner message if there is one,
                    // is appended with a trailing space; returning true marks each one handled so
                    // Handle does not rethrow.
                    exception.Handle(e =>
                                     {
                                         errorText += e.Message + " ";
                                         if (e.InnerException != null)
                                         {
                                             errorText += e.InnerException.Message + " ";
                                         }

                                         return true;
                                     });

                    // Returning inside the try still runs the finally block, so the client is
                    // disposed.
                    return errorText;
                }

                var response = readTask.Result;

                if (response.IsSuccessStatusCode)
                {
                    // The result processor runs inside the try, so an exception it throws, such as
                    // one from malformed JSON, is reported as error text.
                    var resultText = response.Content.ReadAsStringAsync().Result;
                    resultProcessor(resultText);
                    return "";
                }


                // For a non-success status, the response body is appended to the message as the
                // server's explanation.
                var messageText = response.Content.ReadAsStringAsync().Result;

                errorText =
                    $"An error occurred when calling {serviceName} web service on server {m_GeneralApplicationPreferences.SelmevexCoreServerUrl}. {messageText}";
            }
            catch (Exception exception)
            {
                // Catches everything else, including handler configuration failures and faults
                // while reading the response.
                errorText =
                    $"An error occurred when calling {serviceName} web service on server {m_GeneralApplicationPreferences.SelmevexCoreServerUrl}: {exception.Message}";
            }
            finally
            {
                // A new client is created on each call and disposed here, whichever path was
                // taken.
                client?.Dispose();
            }

            return errorText;
        }

        /// <summary>
        /// Used to save changed object (that we know to already exist) to service.  
        /// No result is expected.
        /// </summary>
        private string HttpHelper_Put<T>(string relativeServerUrl, string serviceName, T inputObject)
        {
            var errorText = string.Empty;
            HttpClient client = null;

            try
            {
                var webRequestHandler = new WebRequestHandler();
                ConfigureRequestHandler(webRequestHandler);
                client = new HttpClient(webRequestHandler)
                {
                    BaseAddress = m_GeneralApplicationPreferences.SelmevexCoreServerUrl
                };

                // PutAsJsonAsync serializes inputObject as the JSON request body; no Accept header
                // is set, and the body of a successful response is ignored.
                var putTask = client.PutAsJsonAsync(relativeServerUrl, inputObject);

                try
                {
                    putTask.Wait();
                }
                catch (AggregateException exception)
                {
                    errorText =
                        $"An error occurred when calling {serviceName} web service on server {m_GeneralApplicationPreferences.SelmevexCoreServerUrl}:";

                    exception.Handle(e =>
                                     {
                                         errorText += e.Message;
                                         if (e.InnerException != null)
                                         {
                                             errorText += e.InnerException.Message;
                                         }

                                         return true;
                                     });

                    return errorText;
                }

                var response = putTask.Result;

                if (response.IsSuccessStatusCode)
                {
                    return "";
                }

                // On failure, the server's response body becomes the error detail.
                var messageText = response.Content.ReadAsStringAsync().Result;

                errorText =
                    $"An error occurred when calling {serviceName} web service on server {m_GeneralApplicationPreferences.SelmevexCoreServerUrl}: {messageText}";
            }
            catch (Exception exception)
            {
                errorText =
                    $"An error occurred when calling {serviceName} web service on server {m_GeneralApplicationPreferences.SelmevexCoreServerUrl}: {exception.Message}";
            }
            finally
            {
                client?.Dispose();
            }

            return errorText;
        }

        #region Supported Services

        /// <summary>
        /// Returns an empty string on success, with the list filled from the server's JSON array;
        /// otherwise returns the error text.
        /// </summary>
        public string GetAllRecipes(out List<RecipeMetadata> recipes)
        {
            var found = new List<RecipeMetadata>();
            // The out list is assigned before the request, so callers always receive a list: empty
            // when the call fails, and possibly part-filled when parsing stops midway.
            recipes = found;

            return HttpHelper_Get("coreservice/api/recipes", "Recipes", s =>
                                                                        {
                                                                            using (var jsonDocument = JsonDocument.Parse(s))
                                                                            {
                                                                                var recipeArray = jsonDocument.RootElement;

                                                                                foreach (var recipeElement in recipeArray.EnumerateArray())
                                                                                {
                                                                                    // Entries lacking an Id, with a null Id, or lacking
                                                                                    // a Name are skipped silently; the Name value itself
                                                                                    // may still be null.
                                                                                    if (recipeElement.TryGetProperty("Id", out var guidElement))
                                                                                    {
                                                                                        var guidString = guidElement.GetString();
                                                                                        if (guidString != null && recipeElement.TryGetProperty("Name", out var nameElement))
                                                                                        {
                                                                                            // new Guid throws on a malformed Id string, which
                                                                                            // ends parsing and is reported by HttpHelper_Get as
                                                                                            // an error, while entries already added stay in the
                                                                                            // list.
                                                                                            found.Add(new RecipeMetadata
                                                                                                {
                                                                                                    Id = new Guid(guidString),
                                                                                                    Name = nameElement.GetString()
                                                                                                });
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        });
        }

        /// <summary>
        /// Serializes the recipe to XML, wraps it in a JSON object and PUTs it under the recipe
        /// name; returns an empty string on success or a message describing the failure.
        /// </summary>
        public string DeployAutomationDocument(string recipeName, ICadScriptDocument recipeToDeploy)
        {
            // The argument checks return messages rather than throwing, matching the error-text
            // contract of the HTTP helpers.
            if (string.IsNullOrEmpty(recipeName))
            {
                return "Recipe name must be specified.";
            }

            if (recipeToDeploy == null)
            {
                return "Recipe is missing.";
            }

            string contents;

            try
            {
                // The cast throws if the recipe does not implement IXmlSerializable; like any
                // serialization failure, that is returned as a message.
                contents = XmlHelpers.GetXmlTextFromSerializableObject((IXmlSerializable)recipeToDeploy);
            }
            catch (Exception exception)
            {
                return "Unable to obtain recipe contents:  " + exception.Message;
            }

            var tempJsonDataStruct = new TempJsonData
                                     {
                                         Contents = contents
                                     };

            // The name is appended to the path as given: Line1, for example, targets
            // coreservice/api/recipes/Line1 relative to the server URL.
            return HttpHelper_Put("coreservice/api/recipes/" + recipeName, "Recipes", tempJsonDataStruct);
        }

        #endregion

        #region Helper structs for serializing/deserializing as needed.

        // This struct is used to avoid a bunch of ad hoc serialization code.  
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        private struct TempJsonData
        {
            /// <summary>
            /// The field name is the JSON member name in the request body, so renaming it changes
            /// what the server receives.
            /// </summary>
            public string Contents;
        }

        #endregion

        #region Members

        private readonly IGeneralApplicationPreferences m_GeneralApplicationPreferences;

        #endregion
    }
}
