namespace Selmevex.Core.Framework.Utility
{
    /// <summary>How the reorganize tool's settings compare with those an occurrence already has.</summary>
    public interface IReorganizeSettingsInfo
    {
        /// <summary>The new settings can be applied to the occurrence.</summary>
        bool SettingsAreValid { get; }

        /// <summary>Any of the settings differs from the occurrence's.</summary>
        bool SettingsAreDifferent { get; }

        bool CollapseOptionChanged { get; }

        bool RestructureOptionChanged { get; }

        bool ReferencedPartChanged { get; }

        /// <summary>The occurrence comes from another place than the target it is reorganized into.</summary>
        bool SourceLocationDoesNotMatchTargetLocation { get; }
    }
}
