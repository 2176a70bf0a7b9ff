/*
 * Abstracts the IIS server-manager calls the configurator needs: default-site lookup,
 * virtual-directory setup, SSL check, committing.
 */
using Microsoft.Web.Administration;
using System;

namespace ACSConfig
{
    public interface IServerManager : IDisposable
    {
        void CommitChanges();
        Site GetDefaultWebSite();
        void ConfigureVirtualDirectory(string virtualDirectory, bool useWindowsAuthentication);
        bool IsSslRequired();
    }
}
