/*
 * Keeps two separate lookups keyed by CAD entity id. One maps an entity to a JT hierarchy node.
 * The other maps it to the JT GD&T type, id and node recorded for it. AddJtNode fills only the
 * node lookup read by GetJtNode. AddGdtId fills only the GD&T lookup read by GetGdtType, GetGdtId
 * and GetGdtNode, so an id registered through one is invisible to the other. Repeated adds for an
 * id overwrite the stored values, and lookups of unknown ids return -1 or null.
 */
using System.Collections.Generic;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Container for JT to Selmevex Monitor GD&T information
    /// </summary>
    public class GdtInfo
    {
        private Dictionary<int, GdtInstance> gdtIdDictionary;
        private Dictionary<int, GdtInstance> nodeDictionary;

        public GdtInfo()
        {
            gdtIdDictionary = new Dictionary<int, GdtInstance>();
            nodeDictionary = new Dictionary<int, GdtInstance>();
        }

        /// <summary>
        /// Reuses the existing entry for a repeated id, replacing its node. The entry stores type
        /// -1 and the CAD entity id itself as its id, not a GD&amp;T id.
        /// </summary>
        public unsafe void AddJtNode(int cadEntityId, JtkHierarchy* jtNode)
        {
            GdtInstance gdtId = null;
            if (!nodeDictionary.TryGetValue(cadEntityId, out gdtId))
            {
                gdtId = new GdtInstance();
                nodeDictionary.Add(cadEntityId, gdtId);
            }
            gdtId.type = -1;
            gdtId.id = cadEntityId;
            gdtId.node = jtNode;
        }

        /// <summary>
        /// The last call for a given entity id wins: type, GD&amp;T id and node are all overwritten
        /// on the shared entry.
        /// </summary>
        public unsafe void AddGdtId(int cadEntityId, JtkHierarchy* jtNode, int jtGdtType, int jtGdtId)
        {
            GdtInstance gdtInstance = null;
            if (!gdtIdDictionary.TryGetValue(cadEntityId, out gdtInstance))
            {
                gdtInstance = new GdtInstance();
                gdtIdDictionary.Add(cadEntityId, gdtInstance);
            }
            gdtInstance.type = jtGdtType;
            gdtInstance.id = jtGdtId;
            gdtInstance.node = jtNode;
        }

        /// <summary>
        /// Returns -1 for an id never passed to AddGdtId, even when AddJtNode has registered it.
        /// </summary>
        public int GetGdtType(int cadEntityId)
        {
            GdtInstance gdtInstance = null;
            if (gdtIdDictionary.TryGetValue(cadEntityId, out gdtInstance))
            {
                return gdtInstance.type;
            }
            return -1;
        }

        public int GetGdtId(int cadEntityId)
        {
            GdtInstance gdtInstance = null;
            if (gdtIdDictionary.TryGetValue(cadEntityId, out gdtInstance))
            {
                return gdtInstance.id;
            }
            return -1;
        }

        public unsafe JtkHierarchy* GetGdtNode(int cadEntityId)
        {
            GdtInstance gdtInstance = null;
            if (gdtIdDictionary.TryGetValue(cadEntityId, out gdtInstance))
            {
                return gdtInstance.node;
            }
            return null;
        }

        /// <summary>
        /// Reads only entries made by AddJtNode; returns null for any other id.
        /// </summary>
        public unsafe JtkHierarchy* GetJtNode(int componentId)
        {
            GdtInstance gdtInstance = null;
            if (nodeDictionary.TryGetValue(componentId, out gdtInstance))
            {
                return gdtInstance.node;
            }
            return null;
        }
    }
}
