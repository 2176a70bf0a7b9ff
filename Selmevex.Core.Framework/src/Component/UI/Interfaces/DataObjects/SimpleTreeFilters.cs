using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>The assembly tree's fixed filters: which nodes stay visible in the tree.</summary>
    public static class SimpleTreeFilters
    {
        /// <summary>Leaves out nodes whose occurrence is deleted.</summary>
        public static readonly Func<ITreeObject, bool> ExcludeDeleted =
            treeObject => treeObject != null && !(treeObject.Occurrence?.IsDeleted ?? false);

        /// <summary>Leaves out nodes that are hidden (partly shown nodes stay).</summary>
        public static readonly Func<ITreeObject, bool> ExcludeHidden =
            treeObject => treeObject != null && treeObject.Visibility != EHideFlag.Hidden;
    }
}
