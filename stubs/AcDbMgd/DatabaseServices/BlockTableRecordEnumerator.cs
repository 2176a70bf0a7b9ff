// Stand-in for the CAD system's database API: walks the entity ids of a block definition.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Walks the ids of a block's entities as they were when it was made.
    /// </summary>
    public class BlockTableRecordEnumerator
    {
        private readonly ObjectId[] ids;
        private int position = -1;

        internal BlockTableRecordEnumerator(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public ObjectId Current
        {
            get
            {
                if (position < 0 || position >= ids.Length)
                {
                    throw new Runtime.Exception("eInvalidIndex");
                }
                return ids[position];
            }
        }

        public bool MoveNext()
        {
            if (position < ids.Length)
            {
                position++;
            }
            return position < ids.Length;
        }
    }
}
