/*
 * Gathers attribute usages from a script document and from the preference items supplied by the
 * core toolkit factory into one read-only list.
 */
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Script;
using Selmevex.Core.Framework.Implementation.Factory;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public static class AttributeUsageHelper
    {
        public static IList<AttributeUsage> GetAttributeUsages(ICadScriptDocument recipe)
        {
            var attributeUsages = new List<AttributeUsage>();
            // A null recipe only skips its own usages, so the preference usages are still
            // returned.
            if (recipe != null)
            {
                attributeUsages.AddRange(recipe.GetAttributeUsages());
            }

            foreach (var preferences in CoreToolkitFactory.Instance.GetPreferenceItems())
            {
                // Preference items whose Preferences is null add nothing.
                if (preferences.Preferences != null)
                {
                    attributeUsages.AddRange(preferences.Preferences.GetAttributeUsages());
                }
            }

            // Callers get a read-only wrapper and cannot add to the list.
            return attributeUsages.AsReadOnly();
        }
    }
}
