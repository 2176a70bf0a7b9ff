namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Two integers kept together, e.g. an entity's persistent id and the id of its part.
    /// </summary>
    public class IntPair
    {
        private readonly int first;
        private readonly int second;

        public IntPair(int first, int second)
        {
            this.first = first;
            this.second = second;
        }

        public int First()
        {
            return first;
        }

        public int Second()
        {
            return second;
        }
    }
}
