namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Names of the command container variables that workstation command inputs bind to.
    /// </summary>
    public static class CommandInputBindingName
    {
        public const string ContextAnimationFrame = "ContextAnimationFrame";
        public const string InspectorAnnotationSettings = "InspectorAnnotationSettings";
        public const string IsProjectSaved = "IsProjectSaved";
        public const string Recipe = "Recipe";
        public const string RenderView = "RenderView";
        public const string ViewSelection = "ViewSelection";
    }
}
