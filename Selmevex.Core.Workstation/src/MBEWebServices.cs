namespace Selmevex.Core.Workstation
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// The HTTP client of the MBE web server: server address, login, timeout and certificate check
    /// come from the export preferences. The server's API is not described anywhere in the project;
    /// this client assumes JSON resources under "api/" of the base URL: "session" (any success
    /// status means the login is accepted), "templates" (array of objects with "id" and "name") and
    /// "content-properties/schema" (array of objects with "name" and "required").
    /// </summary>
    public class MBEWebServices : IMBEWebServices
    {
        /// <summary>Checks that the server answers and accepts the login.</summary>
        public async Task<IOutputArgs> CheckConnectionAsync(IMBEWebExportPreferences preferences, CancellationToken cancellationToken)
        {
            IOutputArgs result = CoreCommandOutputArgs.SucceededArgs;
            try
            {
                using (var client = CreateClient(preferences))
                using (var response = await client.GetAsync("api/session", cancellationToken).ConfigureAwait(true))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Fail(result, $"The server answered {(int)response.StatusCode} ({response.ReasonPhrase}).");
                    }
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                Fail(result, e.Message);
            }
            catch (OperationCanceledException)
            {
                Fail(result, "The connection check was cancelled.");
            }
            return result;
        }

        /// <summary>Reads the content properties (metadata fields) the server expects with a publication.</summary>
        public async Task<IEnumerable<NameValuePair>> GetContentPropertySchemaAsync(IMBEWebExportPreferences preferences)
        {
            using (var client = CreateClient(preferences))
            {
                var json = await client.GetStringAsync("api/content-properties/schema").ConfigureAwait(true);
                var properties = new List<NameValuePair>();
                using (var document = JsonDocument.Parse(json))
                {
                    foreach (var element in document.RootElement.EnumerateArray())
                    {
                        var required = element.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.True;
                        properties.Add(new NameValuePair(GetString(element, "name"), string.Empty, required));
                    }
                }
                return properties;
            }
        }

        /// <summary>Lists the publication templates; on failure the output args are marked failed and the list is empty.</summary>
        public IEnumerable<MBEWebTemplateItem> GetListOfTemplates(IMBEWebExportPreferences preferences, IOutputArgs outputArgs)
        {
            var templates = new List<MBEWebTemplateItem>();
            try
            {
                using (var client = CreateClient(preferences))
                {
                    var json = client.GetStringAsync("api/templates").ConfigureAwait(false).GetAwaiter().GetResult();
                    using (var document = JsonDocument.Parse(json))
                    {
                        foreach (var element in document.RootElement.EnumerateArray())
                        {
                            templates.Add(new MBEWebTemplateItem { TemplateId = GetString(element, "id"), TemplateName = GetString(element, "name") });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Fail(outputArgs, e.Message);
            }
            return templates;
        }

        private static HttpClient CreateClient(IMBEWebExportPreferences preferences)
        {
            var handler = new WebRequestHandler();
            if (!preferences.EnableFullCertificateValidation)
            {
                // Without full validation, self-signed server certificates are accepted.
                handler.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            var baseUrl = preferences.ServerBaseUrl ?? string.Empty;
            var client = new HttpClient(handler)
            {
                BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"),
            };
            if (preferences.ServerTimeout > 0)
            {
                client.Timeout = TimeSpan.FromSeconds(preferences.ServerTimeout);
            }
            var login = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{preferences.ServerUsername}:{preferences.ServerPassword}"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", login);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        private static string GetString(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) ? (value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()) : null;
        }

        private static void Fail(IOutputArgs args, string message)
        {
            args.Success = false;
            args.ErrorMessage = message;
        }
    }
}
