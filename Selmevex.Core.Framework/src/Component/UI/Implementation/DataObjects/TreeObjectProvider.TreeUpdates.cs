using System;
using System.Collections.Generic;
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// The workstation's tree model: it follows whatever product the program has loaded (the
    /// factory's data connector model) and hands its node list to the tree after each update.
    /// </summary>
    public partial class TreeObjectProvider
    {
        private readonly Action<BindingList<ITreeObject>> setTreeData;

        public TreeObjectProvider(ISelmevexTreeControlObsolete treeControlObsolete, IBasicSelection selection, ISelmevexTreeControl treeControl, Action<BindingList<ITreeObject>> setTreeData)
        {
            this.setTreeData = setTreeData;
            TreeObjects = new BindingList<ITreeObject>();
        }

        /// <summary>
        /// Builds the nodes from the loaded product and marks each entity's recipe actions on its
        /// node; without a loaded product the nodes are left as they are.
        /// </summary>
        public void Update(IList<KeyValuePair<ICadEntity, ECadCommandType>> entitiesWithActions)
        {
            product = CoreToolkitFactory.Instance.DataConnectorModel?.Product;
            if (product == null)
            {
                return;
            }

            Rebuild();
            foreach (var entityAndAction in entitiesWithActions)
            {
                if (GetTreeObject(entityAndAction.Key.Id) is TreeObject node)
                {
                    node.Stickers |= StickerHelpers.GetActionFlagFromCommandType(entityAndAction.Value);
                }
            }

            setTreeData?.Invoke(TreeObjects);
        }

        /// <summary>Takes the new visibility of the nodes of the given entities.</summary>
        public void UpdateVisibility(Dictionary<int, EHideFlag> affectedIds)
        {
            foreach (var idAndFlag in affectedIds)
            {
                if (GetTreeObject(idAndFlag.Key) is TreeObject node)
                {
                    node.Visibility = idAndFlag.Value;
                }
            }
        }
    }
}
