// Stand-in for the xsp4 web server: lives in an application's domain and runs requests through ASP.NET.
using System;
using System.Threading;
using System.Web;

namespace XspHost
{
    public class ApplicationRequestHost : MarshalByRefObject
    {
        public ResponseData Process(RequestData request)
        {
            var worker = new ListenerWorkerRequest(request);
            HttpRuntime.ProcessRequest(worker);
            worker.Finished.WaitOne();
            return worker.Response;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
