/*
 * Holds one JT hierarchy node pointer with integer type and id values for GdtInfo's lookups.
 */
using static JtUtil;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    internal class GdtInstance
    {
        public unsafe JtkHierarchy* node = null;
        public int type = 0;
        public int id = 0;
        public int gdtId = 0;
    }
}
