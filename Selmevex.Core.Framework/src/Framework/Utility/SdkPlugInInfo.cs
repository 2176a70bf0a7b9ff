/*
 * Holds an SDK plug-in's id, display name and instance as given to the constructor; the private
 * setters leave no way to change them from outside the class.
 */
using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>An installed SDK plug-in: its id, name and instance.</summary>
    public class SdkPlugInInfo
    {
        public SdkPlugInInfo(Guid id, string displayName, object plugIn)
        {
            Id = id;
            DisplayName = displayName;
            PlugIn = plugIn;
        }

        public Guid Id { get; private set; }

        public string DisplayName { get; private set; }

        public object PlugIn { get; private set; }
    }
}
