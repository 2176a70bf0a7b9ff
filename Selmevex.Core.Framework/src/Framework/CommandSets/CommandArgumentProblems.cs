using System;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// One problem a command met with one of its arguments: which argument, on what target, how
    /// serious, and an optional payload the command uses later to repair it.
    /// </summary>
    public class CommandArgumentProblems
    {
        public CommandArgumentProblems(int argumentId, string commandName, string targetName,
            ECommandErrorClassification errorCode, string errorMessage)
        {
            ArgumentId = argumentId;
            CommandName = commandName;
            TargetName = targetName;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Action id of the argument the problem belongs to.
        /// </summary>
        public int ArgumentId { get; }

        public string CommandName { get; }

        /// <summary>
        /// Name of the entity or file the argument targets.
        /// </summary>
        public string TargetName { get; }

        public ECommandErrorClassification ErrorCode { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// Command-specific data that describes the problem (an id, a fingerprint, an exception).
        /// </summary>
        public object SpecialData { get; set; }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} {1} '{2}': {3}", ErrorCode, CommandName, TargetName, ErrorMessage);
        }
    }
}
