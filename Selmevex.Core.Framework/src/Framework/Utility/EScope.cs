namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How much of a model an import takes a kind of data (PMI, attributes, supplemental
    /// geometry) from.
    /// </summary>
    public enum EScope
    {
        None,
        TopLevel,
        All,
        Selected,
        Current,
        Default,
        Full,
        Auto,
        Instances,
        EsComponent,
        TopAssemblyOnly,
        Exclude,
        Require,
        NONE = None,
        kScopeNone = None,
        kScopeSelf = TopLevel,
        kScopeOwningComponent = EsComponent
    }
}
