using System.ComponentModel;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// One frame of an animation sequence: a view shown at a point in time.
    /// </summary>
    public interface IAnimationFrame : INotifyPropertyChanged
    {
        INamedView ContainedView { get; }

        string ContainedViewName { get; set; }

        double Time { get; }

        bool UseThisCamera { get; set; }

        IAnimationFrame DeepCopy(ICadDocument cadDocument, bool preserveId);

        bool HasAnimationProblem { get; set; }

        bool IsDirty { get; set; }
    }
}
