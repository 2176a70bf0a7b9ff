using System;
using System.IO;
using Microsoft.Web.Administration;

namespace ACSConfig
{
    /// <summary>
    /// The web server for -fakedb: a default web site holding the web services' applications, kept in
    /// memory only; each change is printed instead of made.
    /// </summary>
    public class FakeServerManager : IServerManager
    {
        readonly ServerManager serverManager;

        public FakeServerManager()
        {
            // A file name that is never written: nothing here is committed.
            serverManager = new ServerManager(Path.Combine(Path.GetTempPath(), "acsconfig-fake-" + Guid.NewGuid().ToString("N") + ".xml"));
            Site site = GetDefaultWebSite();
            foreach (string application in AcsConfigTools.WebApplications)
            {
                site.Applications.Add("/" + application, @"%SystemDrive%\inetpub\wwwroot\" + application);
            }
        }

        public void CommitChanges()
        {
            Console.Out.WriteLine("CommitChanges");
        }

        public Site GetDefaultWebSite()
        {
            return serverManager.Sites["Default Web Site"];
        }

        public void ConfigureVirtualDirectory(string virtualDirectory, bool useWindowsAuthentication)
        {
            Console.Out.WriteLine($"ConfigureVirtualDirectory:  virtualDirectory='{virtualDirectory}' useWindowsAuthentication='{useWindowsAuthentication}'");
        }

        public bool IsSslRequired()
        {
            return false;
        }

        public void Dispose()
        {
            serverManager.Dispose();
        }
    }
}
