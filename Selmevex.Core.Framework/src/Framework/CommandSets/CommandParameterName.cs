/*
 * String constants naming workstation command inputs. Most match the values in
 * CommandInputBindingName.
 */
namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Names of workstation command inputs shared by several commands.
    /// </summary>
    public static class CommandParameterName
    {
        /// <summary>
        /// The value here differs from InspectorAnnotationSettings in the binding names.
        /// </summary>
        public const string AnnotationSettings = "AnnotationSettings";
        public const string ContextAnimationFrame = "ContextAnimationFrame";
        /// <summary>
        /// This name has no counterpart among the binding names.
        /// </summary>
        public const string ContextStep = "ContextStep";
        public const string IsProjectSaved = "IsProjectSaved";
        public const string Recipe = "Recipe";
        public const string RenderView = "RenderView";
        public const string ViewSelection = "ViewSelection";
    }
}
