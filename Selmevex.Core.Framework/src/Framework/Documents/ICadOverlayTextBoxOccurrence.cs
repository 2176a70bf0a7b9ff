using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The occurrence of an overlay text box under a component occurrence.
    /// </summary>
    public interface ICadOverlayTextBoxOccurrence : ICadDisplayableChildOccurrence
    {
        ICadOverlayTextBox OverlayTextBox { get; }
    }
}
