using System;

namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>The workstation's general settings: the automation server and how to log in to it.</summary>
    public partial interface IGeneralApplicationPreferences
    {
        /// <summary>The server's base address (its web API is under /coreservice).</summary>
        Uri SelmevexCoreServerUrl { get; }

        string UserName { get; }

        string Password { get; }

        /// <summary>Log in with a client certificate instead of the user name.</summary>
        bool UseX509ClientCertificate { get; }

        /// <summary>The issuer of the client certificate to use.</summary>
        string X509IssuerName { get; }
    }
}
