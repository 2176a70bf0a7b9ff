/*
 * Replacement items are collected first, then the visitor is handed to a recipe walk that calls
 * one Visit method per action file or setting. Each Visit asks MatchingItems which items accept
 * the action, writes replacements back only through the given setter, and adds to
 * NumberOfReplacementsMade. Items keep the action ids they have counted, so sequence numbers
 * depend on the order of visits across the whole walk, and a reused visitor keeps counting from
 * where the last walk stopped. Items apply in the order they were added, each seeing the value the
 * previous one left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Replaces file names and setting values throughout a recipe. Each item says which actions
    /// it applies to (action id, command type, format, n-th matching action), which value (the
    /// action's file when no setting name is given) and, optionally, which current value to
    /// replace.
    /// </summary>
    public class FindAndReplaceRecipeVisitor : IRecipeVisitor
    {
        /// <summary>
        /// Key under which actions report the file they work on.
        /// </summary>
        public static readonly PreferenceKeyAttribute FileKey = new PreferenceKeyAttribute("File");

        /// <summary>
        /// Holds the added items, in the order each Visit applies them.
        /// </summary>
        private readonly List<Item> items = new List<Item>();

        /// <summary>
        /// Counts one per replaced file name or simple setting and one per replaced array element,
        /// summed over all visits.
        /// </summary>
        public int NumberOfReplacementsMade { get; private set; }

        /// <summary>
        /// actionId and sequenceNumber -1, actionType All and formatId FormatId.WildcardId match
        /// every action; settingName null means the action's file; settingValue null matches any
        /// current value.
        /// </summary>
        public void AddFindAndReplaceItem(int actionId, ECadCommandType actionType, FormatId formatId, int sequenceNumber,
            string settingName, string settingValue, string replacementValue)
        {
            items.Add(new Item(actionId, actionType, formatId, sequenceNumber, settingName, settingValue, replacementValue));
        }

        /// <summary>
        /// Only items without a setting name apply. fileName is updated after each replacement, so
        /// with one item replacing "a" by "b" and a later one "b" by "c", the setter receives "b"
        /// then "c" and two replacements are counted.
        /// </summary>
        public void VisitImportExportAction(ActionInfo actionInfo, FormatId formatId, string fileName, Action<string> fileNameSetter)
        {
            foreach (var item in MatchingItems(actionInfo, formatId).Where(i => i.SettingName == null))
            {
                fileName = ReplaceText(item, fileName, fileNameSetter);
            }
        }

        /// <summary>
        /// An item without a setting name applies only when the key equals FileKey; an item with a
        /// setting name applies when the key carries that name.
        /// </summary>
        public void VisitFilenamePreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, string preference, Action<string> setFileName)
        {
            bool isActionFile = Equals(key, FileKey);
            foreach (var item in MatchingItems(actionInfo, formatId).Where(i => i.SettingName == null ? isActionFile : KeyHasName(key, i.SettingName)))
            {
                preference = ReplaceText(item, preference, setFileName);
            }
        }

        public void VisitArrayOfFilenamesPreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> preference, Action<IEnumerable<string>> setFileNames)
        {
            // Arrays of file names are handled like any array, so only items with a setting name
            // reach them.
            VisitArrayPreference(actionInfo, formatId, key, preference, setFileNames);
        }

        public void VisitArrayPreference(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, IEnumerable<string> preference, Action<IEnumerable<string>> setValues)
        {
            foreach (var item in MatchingItems(actionInfo, formatId).Where(i => i.SettingName != null && KeyHasName(key, i.SettingName)))
            {
                // A null array is taken as empty, and then nothing is replaced; the copy is
                // written back only through setValues.
                var values = (preference ?? Enumerable.Empty<string>()).ToList();
                int replaced = 0;
                for (int i = 0; i < values.Count; i++)
                {
                    // Each element is compared on its own: ["x","y","x"] with value "x" and
                    // replacement "z" becomes ["z","y","z"] and counts 2; a null value replaces
                    // every element.
                    if (item.SettingValue == null || values[i] == item.SettingValue)
                    {
                        values[i] = item.ReplacementValue;
                        replaced++;
                    }
                }

                // The setter runs once per item, and only when an element changed; the next item
                // works on the changed list.
                if (replaced > 0)
                {
                    setValues(values);
                    preference = values;
                    NumberOfReplacementsMade += replaced;
                }
            }
        }

        public void VisitSimplePreference<T>(ActionInfo actionInfo, FormatId formatId, PreferenceKeyAttribute key, T preference, Action<T> setter)
        {
            foreach (var item in MatchingItems(actionInfo, formatId).Where(i => i.SettingName != null && KeyHasName(key, i.SettingName)))
            {
                // Values are compared as invariant-culture text, so a double 0.5 compares as "0.5"
                // whatever the user's culture is.
                string current = preference == null ? null : Convert.ToString(preference, CultureInfo.InvariantCulture);
                if (item.SettingValue != null && current != item.SettingValue)
                {
                    continue;
                }

                // Text that the type's converter cannot read raises an exception that is not
                // caught here.
                T newValue = ConvertValue<T>(item.ReplacementValue);
                setter(newValue);
                preference = newValue;
                NumberOfReplacementsMade++;
            }
        }

        private string ReplaceText(Item item, string current, Action<string> setter)
        {
            // A null SettingValue replaces whatever is there; otherwise the text must match
            // exactly, case included.
            if (item.SettingValue != null && current != item.SettingValue)
            {
                return current;
            }

            // The setter runs even when the replacement equals the current text, and that still
            // counts.
            setter(item.ReplacementValue);
            NumberOfReplacementsMade++;
            return item.ReplacementValue;
        }

        /// <summary>
        /// Items whose action filters accept this action. Actions are counted per item in the
        /// order they are visited, so the sequence number picks the n-th accepted action.
        /// </summary>
        private IEnumerable<Item> MatchingItems(ActionInfo actionInfo, FormatId formatId)
        {
            var result = new List<Item>();
            foreach (var item in items)
            {
                if (item.ActionId != -1 && item.ActionId != actionInfo.ActionId)
                {
                    continue;
                }
                if (item.ActionType != ECadCommandType.All && item.ActionType != actionInfo.CommandType)
                {
                    continue;
                }
                if (item.FormatId != FormatId.WildcardId && item.FormatId != formatId)
                {
                    continue;
                }

                // Each item lists the action ids that passed its filters, in order of first visit;
                // a later visit of the same action finds its id and gets the same number. With the
                // action type set to one command type and sequenceNumber 2, visits of actions 5, 7
                // (another type) and 9 give the list [5, 9], so only action 9 matches.
                int sequence = item.SeenActionIds.IndexOf(actionInfo.ActionId);
                if (sequence < 0)
                {
                    item.SeenActionIds.Add(actionInfo.ActionId);
                    sequence = item.SeenActionIds.Count - 1;
                }
                // Sequence numbers start at 1; -1 accepts every position.
                if (item.SequenceNumber == -1 || item.SequenceNumber == sequence + 1)
                {
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// A setting is named by any of the key's texts (its short name or its full key).
        /// </summary>
        private static bool KeyHasName(PreferenceKeyAttribute key, string settingName)
        {
            // Matching ignores case; a null key matches no name.
            return key != null && (string.Equals(key.ShortKey, settingName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key.Key, settingName, StringComparison.OrdinalIgnoreCase));
        }

        private static T ConvertValue<T>(string text)
        {
            // Strings and null text are returned without conversion.
            if (text == null || typeof(T) == typeof(string))
            {
                return (T)(object)text;
            }

            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            return (T)converter.ConvertFromInvariantString(text);
        }

        private sealed class Item
        {
            public Item(int actionId, ECadCommandType actionType, FormatId formatId, int sequenceNumber,
                string settingName, string settingValue, string replacementValue)
            {
                ActionId = actionId;
                ActionType = actionType;
                FormatId = formatId;
                SequenceNumber = sequenceNumber;
                SettingName = settingName;
                SettingValue = settingValue;
                ReplacementValue = replacementValue;
            }

            public int ActionId { get; }

            public ECadCommandType ActionType { get; }

            public FormatId FormatId { get; }

            public int SequenceNumber { get; }

            public string SettingName { get; }

            public string SettingValue { get; }

            public string ReplacementValue { get; }

            /// <summary>
            /// Filled by MatchingItems; the position of an id in this list gives the action's
            /// sequence number.
            /// </summary>
            public List<int> SeenActionIds { get; } = new List<int>();
        }
    }
}
