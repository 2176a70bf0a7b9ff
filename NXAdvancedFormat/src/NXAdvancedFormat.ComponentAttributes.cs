using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// Gives each component made by this import (an instance newer than
        /// <paramref name="highestInstanceId"/>) the attributes the translator sent for its NX
        /// component id. The values go onto the assembly or part the instance references, as
        /// imported attributes; the import command finishes them. A component from an earlier
        /// import that this one only references is left alone.
        /// </summary>
        private void BindNxComponentAttributeData(ICadDocument cadDocument, int highestInstanceId, int importActionId)
        {
            if (componentAttributesMap == null)
            {
                return;
            }

            var newInstances = cadIdToInstancesMap.Where(pair => pair.Value.Id > highestInstanceId).ToList();
            foreach (var pair in newInstances)
            {
                ICadEntity component = (ICadEntity)pair.Value.ReferencedAssembly ?? pair.Value.ReferencedPart;
                if (component == null || component.ActionId != importActionId)
                {
                    continue;
                }

                MapComponentAttributeData(pair.Key, component);
            }
        }
    }
}
