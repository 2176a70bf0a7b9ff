using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Named options of a command action; enumerating it gives the option names.
    /// </summary>
    public interface ICommandOptions : IEnumerable<string>
    {
        int Count { get; }

        object Get(string key);

        void Set(string key, object value);

        bool HasOption(string key);

        void Remove(string key);

        /// <summary>
        /// Replaces these options with those of the source.
        /// </summary>
        void DeepCopy(ICommandOptions inSource);

        ListDictionary CreateListDictionary();

        /// <summary>
        /// The options with recipe variables expanded in string values; this instance when
        /// nothing changes.
        /// </summary>
        ICommandOptions Preprocess(ScriptPreprocessor scriptPreprocessor);

        void ReadXml(XmlReader reader, Version scriptVersion);

        void WriteXml(XmlWriter writer);
    }
}
