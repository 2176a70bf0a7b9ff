// Stand-in for the xsp4 web server of mono-xsp4: serves ASP.NET applications (Web API, .asmx) over HTTP
// with the hosting of System.Web. Debian's xsp4 4.2 stops at start on Mono 6.8 (it refers to the removed
// Mono.Security TLS types), so this takes its place with the same options.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web.Hosting;

namespace XspHost
{
    /// <summary>
    /// mono xsp4.exe --address 127.0.0.1 --port 8080 --applications /vpath:/dir[,/vpath2:/dir2]
    /// Each application runs in its own application domain; requests go to the one with the longest
    /// matching virtual path; an application that ASP.NET unloaded (its Web.config or bin changed) starts again
    /// at the next request, as with xsp4. Runs until stopped (Ctrl+C).
    /// </summary>
    public static class Program
    {
        private static readonly Dictionary<string, ApplicationRequestHost> Hosts = new Dictionary<string, ApplicationRequestHost>();

        public static int Main(string[] args)
        {
            string address = "0.0.0.0";
            int port = 9000;
            string applications = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--address": address = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--applications": applications = args[i + 1]; break;
                    default: i--; break;
                }
            }

            var hosts = new List<KeyValuePair<string, string>>();
            foreach (string entry in applications.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                string virtualPath = entry.Substring(0, colon).TrimEnd('/');
                string physicalPath = Path.GetFullPath(entry.Substring(colon + 1));
                CopyHostInto(physicalPath);
                hosts.Add(new KeyValuePair<string, string>(virtualPath, physicalPath));
                HostOf(hosts.Last(), null);
                Console.WriteLine("Application {0} from {1}", virtualPath.Length == 0 ? "/" : virtualPath, physicalPath);
            }
            hosts = hosts.OrderByDescending(h => h.Key.Length).ToList();

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", address == "0.0.0.0" ? "*" : address, port));
            listener.Start();
            Console.WriteLine("Listening on address: {0}, port: {1}", address, port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context, hosts));
            }
        }

        /// <summary>
        /// The application's domain loads this host from the application's bin folder.
        /// </summary>
        private static void CopyHostInto(string physicalPath)
        {
            string bin = Path.Combine(physicalPath, "bin");
            Directory.CreateDirectory(bin);
            string self = typeof(Program).Assembly.Location;
            string target = Path.Combine(bin, Path.GetFileName(self));
            if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(self))
            {
                File.Copy(self, target, true);
            }
        }

        /// <summary>
        /// The host of an application (virtual path, folder): the one created before, or a new one in place of
        /// the given host, whose domain ASP.NET unloaded.
        /// </summary>
        private static ApplicationRequestHost HostOf(KeyValuePair<string, string> application, ApplicationRequestHost unloaded)
        {
            lock (Hosts)
            {
                if (!Hosts.TryGetValue(application.Key, out ApplicationRequestHost host) || host == unloaded)
                {
                    host = (ApplicationRequestHost)ApplicationHost.CreateApplicationHost(typeof(ApplicationRequestHost),
                        application.Key.Length == 0 ? "/" : application.Key, application.Value);
                    Hosts[application.Key] = host;
                }
                return host;
            }
        }

        private static void Serve(HttpListenerContext context, List<KeyValuePair<string, string>> hosts)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                var match = hosts.FirstOrDefault(h => h.Key.Length == 0 || path.Equals(h.Key, StringComparison.OrdinalIgnoreCase)
                                                      || path.StartsWith(h.Key + "/", StringComparison.OrdinalIgnoreCase));
                if (match.Value == null)
                {
                    response.StatusCode = 404;
                    return;
                }

                var request = new RequestData
                {
                    Verb = context.Request.HttpMethod,
                    Path = path,
                    Query = context.Request.Url.Query.TrimStart('?'),
                    Protocol = "HTTP/" + context.Request.ProtocolVersion,
                    Headers = context.Request.Headers.AllKeys.Select(k => new[] { k, context.Request.Headers[k] }).ToArray(),
                    LocalAddress = context.Request.LocalEndPoint.Address.ToString(),
                    LocalPort = context.Request.LocalEndPoint.Port,
                    RemoteAddress = context.Request.RemoteEndPoint.Address.ToString(),
                    RemotePort = context.Request.RemoteEndPoint.Port
                };
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    request.Body = body.ToArray();
                }
                // The listener has read a chunked body whole: ASP.NET gets it with its length.
                request.Headers = request.Headers
                    .Where(h => !string.Equals(h[0], "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(h[0], "Content-Length", StringComparison.OrdinalIgnoreCase))
                    .Concat(new[] { new[] { "Content-Length", request.Body.Length.ToString() } })
                    .ToArray();

                // ASP.NET unloads an application whose Web.config or bin changes: the request goes to it started again.
                // The call has a thread of its own that ends with it, as Mono stops (an assertion in handle.c) when it
                // frees a domain while a thread that found the domain unloaded still runs.
                ApplicationRequestHost host = HostOf(match, null);
                ResponseData result = null;
                ExceptionDispatchInfo failure = null;
                var call = new Thread(() =>
                {
                    try
                    {
                        result = host.Process(request);
                    }
                    catch (AppDomainUnloadedException)
                    {
                    }
                    catch (Exception e)
                    {
                        failure = ExceptionDispatchInfo.Capture(e);
                    }
                });
                call.Start();
                call.Join();
                failure?.Throw();
                result = result ?? HostOf(match, host).Process(request);
                response.StatusCode = result.Status;
                response.StatusDescription = result.StatusDescription ?? string.Empty;
                foreach (string[] header in result.Headers)
                {
                    if (string.Equals(header[0], "Content-Length", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(header[0], "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    response.Headers.Add(header[0], header[1]);
                }
                response.ContentLength64 = result.Body.Length;
                response.OutputStream.Write(result.Body, 0, result.Body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try
                {
                    response.StatusCode = 500;
                }
                catch (InvalidOperationException)
                {
                }
            }
            finally
            {
                response.Close();
            }
        }
    }
}
