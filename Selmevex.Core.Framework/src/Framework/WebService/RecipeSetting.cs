namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// One value of a recipe action: which action (id, command type name, format id, n-th action of
    /// that type and format, 1-based), which setting (empty for the action's file) and its value.
    /// Sent back with a <see cref="ReplacementValue"/>, it asks for that value to be replaced; zero
    /// and empty fields match any action.
    /// </summary>
    public class RecipeSetting
    {
        public int ActionId { get; set; }

        public string ActionType { get; set; }

        public string FormatId { get; set; }

        public int SequenceNumber { get; set; }

        public string SettingName { get; set; }

        public string SettingValue { get; set; }

        public string ReplacementValue { get; set; }
    }
}
