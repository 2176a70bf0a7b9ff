using System.Collections.Generic;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>Reads the reorganize settings an occurrence already has from the recipe's restructure actions.</summary>
    public interface IReorganizeSettingsMapper
    {
        /// <summary>The restructure arguments of the recipe, by the id of the entity each one changes.</summary>
        Dictionary<int, List<IFingerprintBasedArgs>> BuildEntityIdToRestructureArgMap(ICadScriptDocument recipe, ICadProduct product);

        /// <summary>The settings the restructure arguments give the tree object's occurrence.</summary>
        IReorganizeSettings GetSettingsForTreeObject(ITreeObject treeObject, Dictionary<int, List<IFingerprintBasedArgs>> entityIdToRestructureArgMap);
    }
}
