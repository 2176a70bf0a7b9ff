using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Orders entities from the root of the assembly tree downwards: the root assembly first,
    /// then its instances, the components they place, their instances and so on. An entity used
    /// at several depths counts at the shallowest; entities outside the tree come last. Equal
    /// depths are ordered by entity id.
    /// </summary>
    public class CadEntityDepthComparer : IComparer<ICadEntity>
    {
        private readonly Dictionary<ICadEntity, int> depths = new Dictionary<ICadEntity, int>();

        public CadEntityDepthComparer(ICadAssembly rootAssembly)
        {
            if (rootAssembly == null)
            {
                return;
            }

            // Breadth-first, so the first depth recorded for an entity is its shallowest.
            var assemblies = new Queue<ICadAssembly>();
            depths[rootAssembly] = 0;
            assemblies.Enqueue(rootAssembly);
            while (assemblies.Count > 0)
            {
                ICadAssembly assembly = assemblies.Dequeue();
                int depth = depths[assembly];
                foreach (ICadInstance instance in assembly.Instances)
                {
                    if (!depths.ContainsKey(instance))
                    {
                        depths[instance] = depth + 1;
                    }

                    ICadDagComponent component = instance.ReferencedEntity;
                    if (component != null && !depths.ContainsKey(component))
                    {
                        depths[component] = depth + 2;
                        if (component is ICadAssembly childAssembly)
                        {
                            assemblies.Enqueue(childAssembly);
                        }
                    }
                }
            }
        }

        public int Compare(ICadEntity x, ICadEntity y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }

            int byDepth = GetDepth(x).CompareTo(GetDepth(y));
            return byDepth != 0 ? byDepth : x.Id.CompareTo(y.Id);
        }

        private int GetDepth(ICadEntity entity)
        {
            return depths.TryGetValue(entity, out int depth) ? depth : int.MaxValue;
        }
    }
}
