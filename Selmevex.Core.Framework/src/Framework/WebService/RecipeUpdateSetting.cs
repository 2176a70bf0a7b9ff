using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// Reads the fields of a <see cref="RecipeSetting"/> that the web API receives as text.
    /// </summary>
    public static class RecipeUpdateSetting
    {
        /// <summary>
        /// The command type named (case-insensitive); an empty name means every type and an
        /// unknown one <see cref="ECadCommandType.Invalid"/>, which matches no action.
        /// </summary>
        public static ECadCommandType GetActionType(string actionType)
        {
            if (string.IsNullOrEmpty(actionType))
            {
                return ECadCommandType.All;
            }

            return Enum.TryParse(actionType.Trim(), true, out ECadCommandType type) && Enum.IsDefined(typeof(ECadCommandType), type)
                ? type
                : ECadCommandType.Invalid;
        }
    }
}
