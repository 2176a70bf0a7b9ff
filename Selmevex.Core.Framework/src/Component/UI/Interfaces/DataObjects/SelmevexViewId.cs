using System;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>Names one view (panel) of the workstation.</summary>
    public class SelmevexViewId
    {
        /// <summary>The id that stands for the whole program.</summary>
        public static readonly SelmevexViewId GlobalId = new SelmevexViewId(Guid.Empty, "Global");

        public SelmevexViewId(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            return obj is SelmevexViewId other && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
