using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments of an import or export step: the file name, the format, free-form options and
    /// the attributes to leave out.
    /// </summary>
    public interface IImportExportCmdArgs : ICadCommandArgs, IArgsWithOptions
    {
        /// <summary>
        /// Gets or sets the file name; several names may be encoded in one string.
        /// </summary>
        string Filename { get; set; }

        /// <summary>
        /// Gets the file names as shown to the user.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets or sets the format chosen for the file, or the invalid id to pick by file name.
        /// </summary>
        FormatId SpecifiedFormatId { get; set; }

        /// <summary>
        /// Gets the number of options set.
        /// </summary>
        int OptionsCount { get; }

        IEnumerable<SuppressedAttributeRecipeInfo> SuppressedAttributes { get; }

        void ClearSuppressedAttributes();

        void AddSuppressedAttribute(SuppressedAttributeRecipeInfo suppressedAttribute);

        /// <summary>
        /// Gets the names of the suppressed attributes of one object type.
        /// </summary>
        IList<string> GetSuppressedAttributes(DynamicObjectTypeId objectTypeId);
    }
}
