using System;
using System.Collections.Specialized;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A command action that carries named options (format and connector settings).
    /// </summary>
    public interface IArgsWithOptions
    {
        int OptionsCount { get; }

        object GetOption(string key);

        void SetOption(string key, object value);

        bool HasOption(string key);

        void RemoveOption(string key);

        ListDictionary GetOptionsListDictionary();
    }
}
