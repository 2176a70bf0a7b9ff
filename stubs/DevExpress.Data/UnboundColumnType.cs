// Stand-in for the vendor data library's unbound column value type (DevExpress.Data.UnboundColumnType);
// only the values the attribute editor's grid sets.
namespace DevExpress.Data
{
    /// <summary>
    /// The value type of a grid column that no data field backs.
    /// </summary>
    public enum UnboundColumnType
    {
        Bound,
        Boolean
    }
}
