using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace ACSConfig
{
    /// <summary>
    /// The web server's administration: the default web site (id 1) and the authentication of the web
    /// services' applications under it.
    /// </summary>
    public class AcsConfigServerManager : IServerManager
    {
        const string WindowsAuthenticationSection = "system.webServer/security/authentication/windowsAuthentication";
        const string AnonymousAuthenticationSection = "system.webServer/security/authentication/anonymousAuthentication";
        const string AccessSection = "system.webServer/security/access";

        /// <summary>
        /// The "Ssl" bit of the access section's sslFlags.
        /// </summary>
        const long SslFlag = 8;

        readonly ServerManager serverManager = new ServerManager();

        public void CommitChanges()
        {
            serverManager.CommitChanges();
        }

        public Site GetDefaultWebSite()
        {
            return serverManager.Sites.FirstOrDefault(s => s.Id == 1);
        }

        /// <summary>
        /// Windows authentication on and anonymous access off, or the other way round, for the
        /// application of that name under the default web site.
        /// </summary>
        public void ConfigureVirtualDirectory(string virtualDirectory, bool useWindowsAuthentication)
        {
            Site site = GetDefaultWebSite();
            if (site == null || site.Applications["/" + virtualDirectory] == null)
            {
                throw new InvalidOperationException($"The default web site has no application /{virtualDirectory}.");
            }
            string location = site.Name + "/" + virtualDirectory;
            Configuration configuration = serverManager.GetApplicationHostConfiguration();
            configuration.GetSection(WindowsAuthenticationSection, location)["enabled"] = useWindowsAuthentication;
            configuration.GetSection(AnonymousAuthenticationSection, location)["enabled"] = !useWindowsAuthentication;
        }

        /// <summary>
        /// Whether the default web site accepts secure connections only.
        /// </summary>
        public bool IsSslRequired()
        {
            Site site = GetDefaultWebSite();
            if (site == null)
            {
                return false;
            }
            object flags = serverManager.GetApplicationHostConfiguration().GetSection(AccessSection, site.Name)["sslFlags"];
            return flags != null && (Convert.ToInt64(flags) & SslFlag) != 0;
        }

        public void Dispose()
        {
            serverManager.Dispose();
        }
    }
}
