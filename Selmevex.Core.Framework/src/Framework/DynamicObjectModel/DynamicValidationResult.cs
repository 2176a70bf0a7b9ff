using System;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The outcome of checking a value for an attribute: valid, or an error text.
    /// </summary>
    [Serializable]
    public class DynamicValidationResult
    {
        /// <summary>
        /// A valid result.
        /// </summary>
        public DynamicValidationResult()
        {
        }

        public DynamicValidationResult(string errorText)
        {
            ErrorText = errorText;
        }

        /// <summary>
        /// Why the value is not valid, or null when it is.
        /// </summary>
        public string ErrorText { get; }

        public bool IsValid => string.IsNullOrEmpty(ErrorText);
    }
}
