// Stand-in for the xsp4 web server: a request as handed from the listener to an application's domain.
using System;

namespace XspHost
{
    [Serializable]
    public class RequestData
    {
        public string Verb;
        public string Path;
        public string Query;
        public string Protocol;
        public string[][] Headers;
        public byte[] Body;
        public string LocalAddress;
        public int LocalPort;
        public string RemoteAddress;
        public int RemotePort;
    }
}
