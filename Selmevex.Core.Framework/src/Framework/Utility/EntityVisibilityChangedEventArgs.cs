using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The renderer showed or hid entities: each touched id with its new visibility, and whether
    /// the change came from applying a view.
    /// </summary>
    public class EntityVisibilityChangedEventArgs : EventArgs
    {
        public EntityVisibilityChangedEventArgs(Dictionary<int, EHideFlag> affectedIds, bool changingView)
        {
            AffectedIds = affectedIds ?? new Dictionary<int, EHideFlag>();
            ChangingView = changingView;
        }

        public Dictionary<int, EHideFlag> AffectedIds { get; private set; }

        public bool ChangingView { get; private set; }
    }
}
