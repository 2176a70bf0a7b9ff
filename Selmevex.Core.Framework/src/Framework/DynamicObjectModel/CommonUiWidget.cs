namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The built-in editors and viewers an attribute can ask the user interface for.
    /// </summary>
    public enum CommonUiWidget
    {
        None,
        DataGrid,
        Table,
        TabularText,
        DateTimeEditor,
        XmlViewer,
        SimpleTreeViewer,
        AttributeGrid
    }
}
