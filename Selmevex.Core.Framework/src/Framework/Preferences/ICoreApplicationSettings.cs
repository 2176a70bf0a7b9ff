using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>
    /// A group of settings owned by a format or a data connector. Its properties marked with
    /// <see cref="PreferenceKeyAttribute"/> are the ones a recipe step can carry as options.
    /// </summary>
    public interface ICoreApplicationSettings
    {
        /// <summary>
        /// Hands each recorded setting to the visitor together with a setter, so the visitor can
        /// read it or replace it.
        /// </summary>
        void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor);

        /// <summary>
        /// The attributes these settings refer to, e.g. an attribute used as a file name source.
        /// </summary>
        IEnumerable<AttributeUsage> GetAttributeUsages();

        /// <summary>Reads the stored values again, dropping unsaved changes.</summary>
        void Reload();

        /// <summary>Stores the current values.</summary>
        void Save();
    }
}
