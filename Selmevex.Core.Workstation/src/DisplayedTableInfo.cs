/*
 * Read-only holder for a DataTable shown for an action, identified by the DynamicAttributeId of
 * the table attribute it belongs to.
 */
using System.Data;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Holds the information for a displayed table.
    /// </summary>
    public class DisplayedTableInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="displayedTable"></param>
        /// <param name="tableAttributeId"></param>
        public DisplayedTableInfo(int actionId, DataTable displayedTable, DynamicAttributeId tableAttributeId)
        {
            this.actionId = actionId;
            this.displayedTable = displayedTable;
            // The tableAttributeId argument is what Id returns.
            this.id = tableAttributeId;
        }

        private readonly int actionId;
        public int ActionId
        {
            get { return this.actionId; }
        }

        /// <summary>
        /// Only the reference is kept, so later changes to rows or columns of the caller's
        /// DataTable are visible through DisplayedTable.
        /// </summary>
        private readonly DataTable displayedTable;
        public DataTable DisplayedTable
        {
            get { return this.displayedTable; }
        }

        private readonly DynamicAttributeId id;
        public DynamicAttributeId Id
        {
            get { return this.id; }
        }
    }
}
