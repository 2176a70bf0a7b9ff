namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A format option of a recipe's import or export action to set: its key and new value.
    /// </summary>
    public class FormatOption
    {
        public string OptionKey { get; set; }

        public string OptionValue { get; set; }
    }
}
