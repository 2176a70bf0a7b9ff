namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The user's answer when asked whether to save the project before going on.
    /// </summary>
    public enum ConfirmationResponse
    {
        /// <summary>No question was needed (nothing to save).</summary>
        NoAnswer,

        /// <summary>Save, then go on.</summary>
        Yes,

        /// <summary>Go on without saving.</summary>
        No,

        /// <summary>Stop the action.</summary>
        Cancel
    }
}
