/*
 * Collects one RecipeSetting for each value an action exposes while the recipe is walked, and only
 * reads values: every setter passed in is ignored. Each visit goes through Add, which tags the
 * value with the action's id, command type, format and its 1-based place among actions of the same
 * type and format. TransformAvailableSettingsToRecipeSettings then hands out the collected list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// Lists the values a recipe's actions hold (their files and settings), in the form in which
    /// the web API takes them back as replacements (see <see cref="FindAndReplaceRecipeVisitor"/>).
    /// </summary>
    public class GetRecipeSettingsVisitor : IRecipeVisitor
    {
        /// <summary>
        /// Filled in visit order and never cleared, so one instance serves one walk.
        /// </summary>
        private readonly List<RecipeSetting> availableSettings = new List<RecipeSetting>();

        // The actions seen so far, by command type and format, to number each action within them.
        private readonly Dictionary<string, List<int>> actionsByTypeAndFormat = new Dictionary<string, List<int>>();

        public void VisitImportExportAction(ActionInfo actionInfo, FormatId formatId, string fileName, Action<string> fileNameSetter)
        {
            // The action's own file gets an empty setting name.
            Add(actionInfo, formatId, string.Empty, fileName);
        }

        public void VisitFilenamePreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, string preference, Action<string> setFileName)
        {
            // The file-name preference keyed FileKey is reported with an empty name, like an
            // import or export file; other keys keep their Key, or null when the key is null.
            Add(actionInfo, formatId, Equals(key, FindAndReplaceRecipeVisitor.FileKey) ? string.Empty : key?.Key, preference);
        }

        public void VisitArrayOfFilenamesPreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> preference, Action<IEnumerable<string>> setFileNames)
        {
            VisitArrayPreference(actionInfo, formatId, key, preference, setFileNames);
        }

        public void VisitArrayPreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> preference, Action<IEnumerable<string>> setValues)
        {
            // One setting per element, all under the same name; a null list adds none.
            foreach (string value in preference ?? Enumerable.Empty<string>())
            {
                Add(actionInfo, formatId, key?.Key, value);
            }
        }

        public void VisitSimplePreference<T>(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, T preference, Action<T> setter)
        {
            // The invariant culture keeps numbers free of local separators, e.g. 1.5 stays "1.5";
            // a null preference gives a null value.
            Add(actionInfo, formatId, key?.Key, preference == null ? null : Convert.ToString(preference, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The values found, in the order the recipe holds them.
        /// </summary>
        public RecipeSetting[] TransformAvailableSettingsToRecipeSettings()
        {
            return availableSettings.ToArray();
        }

        private void Add(ActionInfo actionInfo, FormatId formatId, string settingName, string value)
        {
            // A null or invalid format becomes an empty string, so all such actions of one command
            // type share one group.
            string format = formatId == null || formatId == FormatId.InvalidId ? string.Empty : formatId.ToString();
            string group = actionInfo.CommandType + "|" + format;
            if (!actionsByTypeAndFormat.TryGetValue(group, out List<int> actions))
            {
                actions = new List<int>();
                actionsByTypeAndFormat.Add(group, actions);
            }
            // Actions keep their first-seen order: with actions 7 then 12 of the same type and
            // format, every setting of 7 gets sequence 1 and every setting of 12 gets 2, however
            // many values each has.
            if (!actions.Contains(actionInfo.ActionId))
            {
                actions.Add(actionInfo.ActionId);
            }

            availableSettings.Add(new RecipeSetting
            {
                ActionId = actionInfo.ActionId,
                ActionType = actionInfo.CommandType.ToString(),
                FormatId = format,
                SequenceNumber = actions.IndexOf(actionInfo.ActionId) + 1,
                SettingName = settingName,
                SettingValue = value
            });
        }
    }
}
