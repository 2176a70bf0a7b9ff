// Stand-in for the xsp4 web server: the worker request of one HTTP request, over the data the listener read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace XspHost
{
    public class ListenerWorkerRequest : SimpleWorkerRequest
    {
        private readonly RequestData request;
        private readonly MemoryStream body = new MemoryStream();

        public ListenerWorkerRequest(RequestData request)
            : base(PageOf(request.Path), request.Query, TextWriter.Null)
        {
            this.request = request;
        }

        public ResponseData Response { get; } = new ResponseData();

        public ManualResetEvent Finished { get; } = new ManualResetEvent(false);

        private static string PageOf(string path)
        {
            string app = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
            return path.Substring(Math.Min(app.Length, path.Length)).TrimStart('/');
        }

        public override string GetHttpVerbName() => request.Verb;

        public override string GetHttpVersion() => request.Protocol;

        public override string GetRawUrl() => string.IsNullOrEmpty(request.Query) ? request.Path : request.Path + "?" + request.Query;

        public override string GetLocalAddress() => request.LocalAddress;

        public override int GetLocalPort() => request.LocalPort;

        public override string GetRemoteAddress() => request.RemoteAddress;

        public override int GetRemotePort() => request.RemotePort;

        public override string GetServerName() => Header("Host")?.Split(':')[0] ?? request.LocalAddress;

        public override string GetKnownRequestHeader(int index) => Header(GetKnownRequestHeaderName(index));

        public override string GetUnknownRequestHeader(string name) => Header(name);

        public override string[][] GetUnknownRequestHeaders() =>
            request.Headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();

        public override byte[] GetPreloadedEntityBody() => request.Body;

        public override int GetPreloadedEntityBodyLength() => request.Body.Length;

        public override int GetTotalEntityBodyLength() => request.Body.Length;

        public override bool IsEntireEntityBodyIsPreloaded() => true;

        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Response.Status = statusCode;
            Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Response.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Response.Headers.Add(new[] { name, value });
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            body.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                var buffer = new byte[length];
                int read = file.Read(buffer, 0, buffer.Length);
                body.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Empty in this stub, unlike the HttpWorkerRequest contract, under which a flush sends the
        /// pending response to the client; here the body stays in memory until EndOfRequest hands
        /// it over whole, so a streamed response arrives only at its end.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            Response.Body = body.ToArray();
            Finished.Set();
        }

        private string Header(string name) =>
            request.Headers.FirstOrDefault(h => string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase))?[1];
    }
}
