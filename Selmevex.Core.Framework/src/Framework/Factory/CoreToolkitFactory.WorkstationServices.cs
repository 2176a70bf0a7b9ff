using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Factory
{
    /// <summary>
    /// The workstation's view of the factory: its data connectors, SDK plug-ins, the document
    /// change notice, preprocessor variables and what a publication has to offer.
    /// </summary>
    public sealed partial class CoreToolkitFactory : IToolkitFactory
    {
        private readonly List<SdkPlugInInfo> sdkPlugIns = new List<SdkPlugInInfo>();

        /// <summary>Raised when the CAD document being worked on is replaced.</summary>
        public event EventHandler CadDocumentChanged;

        /// <summary>Whether the document to publish has 3D content.</summary>
        public bool Is3DDataAvailableForPublishing { get; set; }

        /// <summary>Whether the document to publish has content other than 3D (drawings, documents).</summary>
        public bool IsNon3dDataAvailableForPublishing { get; set; }

        public IEnumerable<IAttributeDataConnector> GetAllAttributeDataConnectors()
        {
            return dataConnectors.AsReadOnly();
        }

        /// <summary>Sets a preprocessor variable; a null value removes it.</summary>
        public void SetPreprocessorVariable(string name, string value)
        {
            if (value == null)
            {
                preprocessorVariables.Remove(name);
            }
            else
            {
                preprocessorVariables[name] = value;
            }
        }

        /// <summary>The installed SDK plug-ins.</summary>
        public IEnumerable<SdkPlugInInfo> GetAllSdkPlugIns()
        {
            return sdkPlugIns.AsReadOnly();
        }

        /// <summary>
        /// The SDK plug-ins among the plug-in types: the classes with a Guid attribute that are
        /// neither a format nor a data connector; the id is the Guid, the name their DisplayName
        /// attribute or else the class name.
        /// </summary>
        private static IEnumerable<SdkPlugInInfo> CreateSdkPlugIns(IEnumerable<Type> plugInTypes)
        {
            foreach (Type type in plugInTypes)
            {
                var guid = type.GetCustomAttribute<GuidAttribute>(false);
                if (guid == null || typeof(IFormat).IsAssignableFrom(type) || typeof(IAttributeDataConnector).IsAssignableFrom(type))
                {
                    continue;
                }

                object plugIn;
                try
                {
                    plugIn = Activator.CreateInstance(type);
                }
                catch (TargetInvocationException)
                {
                    continue;
                }

                string displayName = type.GetCustomAttribute<DisplayNameAttribute>(false)?.DisplayName ?? type.Name;
                yield return new SdkPlugInInfo(new Guid(guid.Value), displayName, plugIn);
            }
        }
    }
}
