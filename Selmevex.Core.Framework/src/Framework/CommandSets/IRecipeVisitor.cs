using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Walks the file names and settings held by a recipe's actions. Every value comes with a
    /// setter, so a visitor can rewrite it in place.
    /// </summary>
    public interface IRecipeVisitor
    {
        void VisitImportExportAction(ActionInfo actionInfo, FormatId formatId, string fileName, Action<string> fileNameSetter);

        void VisitFilenamePreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, string preference, Action<string> setFileName);

        void VisitArrayOfFilenamesPreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> preference, Action<IEnumerable<string>> setFileNames);

        void VisitArrayPreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> preference, Action<IEnumerable<string>> setValues);

        void VisitSimplePreference<T>(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, T preference, Action<T> setter);
    }
}
