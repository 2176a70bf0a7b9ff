// Stand-in internals: the session's node table behind the JT toolkit's node pointers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JTSSPILib
{
    /// <summary>
    /// Holds every node of the session. Each node gets a small unmanaged cell holding its handle,
    /// so node pointers can be passed around and cast between node kinds as the toolkit's are.
    /// </summary>
    internal static unsafe class JtkStore
    {
        private static readonly List<JtkNodeData> nodes = new List<JtkNodeData>();
        private static readonly List<IntPtr> cells = new List<IntPtr>();
        private static int nextId = 1;

        internal static JtkNodeData Node(int handle)
        {
            if (handle < 0 || handle >= nodes.Count)
            {
                throw new InvalidOperationException("JT node handle " + handle + " is not part of the current session.");
            }
            return nodes[handle];
        }

        internal static JtkHierarchy* Pointer(int handle)
        {
            Node(handle);
            return (JtkHierarchy*)cells[handle];
        }

        internal static JtkHierarchy* Create(JtkEntity.TypeID type, string name)
        {
            return Add(new JtkNodeData { Id = nextId++, Type = type, Name = name ?? "" });
        }

        /// <summary>
        /// Adds a node read from a file, keeping its id; new nodes are numbered past it.
        /// </summary>
        internal static JtkHierarchy* Add(JtkNodeData node)
        {
            nextId = Math.Max(nextId, node.Id + 1);
            nodes.Add(node);
            IntPtr cell = Marshal.AllocHGlobal(sizeof(JtkHierarchy));
            cells.Add(cell);
            JtkHierarchy* pointer = (JtkHierarchy*)cell;
            pointer->handle = nodes.Count - 1;
            return pointer;
        }

        internal static void Reset()
        {
            foreach (IntPtr cell in cells)
            {
                Marshal.FreeHGlobal(cell);
            }
            cells.Clear();
            nodes.Clear();
            nextId = 1;
        }
    }

    /// <summary>
    /// The data of one node.
    /// </summary>
    internal class JtkNodeData
    {
        internal int Id;
        internal int RootId;
        internal JtkEntity.TypeID Type;
        internal string Name = "";
        internal int Original = -1;
        internal double[] Transform;
        internal JtkUnits Units = JtkUnits.JtkUNKNOWN;
        internal JtkTriStripSet Mesh;
        internal readonly List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
        internal readonly List<int> Children = new List<int>();
        internal readonly List<JtkPMIEntity> Pmi = new List<JtkPMIEntity>();
        internal readonly List<JtkPMIModelView> Views = new List<JtkPMIModelView>();
    }
}
