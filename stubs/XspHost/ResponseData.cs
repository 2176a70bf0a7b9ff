// Stand-in for the xsp4 web server: an application's answer, handed back to the listener.
using System;
using System.Collections.Generic;

namespace XspHost
{
    [Serializable]
    public class ResponseData
    {
        public int Status = 200;
        public string StatusDescription;
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body = new byte[0];
    }
}
