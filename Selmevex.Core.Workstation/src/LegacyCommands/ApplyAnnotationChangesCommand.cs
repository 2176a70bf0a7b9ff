/*
 * Applies the edits held in an AnnotationSettings object to the selected 3D annotations.
 * Enablement needs bound settings with at least one change and a selection containing a 3D
 * annotation. It is re-checked when the settings are rebound or the selection changes. On execute,
 * each annotation's arguments are fetched by action id from the recipe's first AddAnnotationsCmd.
 * They are patched only for the settings marked changed, queued into a temporary script document,
 * and that script is run against the recipe.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System.Linq;
    using Selmevex.Core.Component.UI.Implementation.DataObjects;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents.Script;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Component.UI.Implementation;

    public class ApplyAnnotationChangesCommand : SelectedEntityWatcher
    {
        AnnotationSettings annotationSettings;

        public override string CommandName
        {
            get { return "ApplyAnnotationChanges"; }
        }

        public ApplyAnnotationChangesCommand()
            : base("Apply Annotation Changes", "Applies the changes you have made to one or more annotations.")
        {
        }

        [CoreCommandParameter(CommandParameterName.AnnotationSettings, CommandInputBindingName.InspectorAnnotationSettings)]
        public AnnotationSettings AnnotationSettingsParameter
        {
            set
            {
                this.annotationSettings = value;
                this.EvaluateCanExecute();
            }
        }

        void EvaluateCanExecute()
        {
            // A selection change can arrive before the settings are bound, in which case the
            // command stays disabled.
            this.CanExecute = this.annotationSettings != null && this.annotationSettings.IsAnySettingChanged && 
                this.CurrentSelection.GetGdtOccurrences().Any(c => c.IsAnnotation3D);
        }

        protected override void OnExecute(ProgressTracker progressTracker,  object commandParameter)
        {
            var addAnnotationsCommand = (IAddAnnotationsCmd)this.recipe.FindFirstCommandWithName("AddAnnotationsCmd");
            // A separate script document that shares the recipe's event broker. It collects the
            // patched argument objects so they can be applied in one ExecuteScript call.
            var annotationChanger = new CadScriptDocument { EventBroker = recipe.EventBroker };

            foreach (var annotation in this.CurrentSelection.GetGdtOccurrences())
            {
                if (annotation.IsAnnotation3D)
                {
                    // Arguments are found through the annotation's ActionId. If their Annotation3D
                    // is null, the annotation is skipped and the saved flag stays as it was.
                    var addAnnotationsCmdArgs = (IAddAnnotationsCmdArgs)addAnnotationsCommand.GetCommandArgByActionId(annotation.ActionId);
                    var anno3d = addAnnotationsCmdArgs.Annotation3D;

                    if (anno3d != null)
                    {
                        if (this.annotationSettings.TextChanged)
                        {
                            anno3d.AnnotationText = this.annotationSettings.Text;
                        }

                        if (this.annotationSettings.FontChanged)
                        {
                            anno3d.Font = this.annotationSettings.Font;
                            // Height is applied only as part of a font change, and only when
                            // positive. For example, a font change with height 0 updates the font
                            // but keeps the existing height.
                            if (this.annotationSettings.TextHeightInMeters > 0f)
                            {
                                anno3d.TextHeightInMeters = this.annotationSettings.TextHeightInMeters;
                            }
                        }

                        if (this.annotationSettings.TextColorChanged)
                        {
                            anno3d.TextColor = this.annotationSettings.TextColor;
                        }

                        // Whether a fill or border is drawn is tracked apart from its colour, so
                        // each of the four is applied independently.
                        if (this.annotationSettings.HasFillColorChanged)
                        {
                            anno3d.HasFillColor = this.annotationSettings.HasFillColor;
                        }

                        if (this.annotationSettings.HasBorderColorChanged)
                        {
                            anno3d.HasBorderColor = this.annotationSettings.HasBorderColor;
                        }

                        if (this.annotationSettings.FillColorChanged)
                        {
                            anno3d.FillColor = this.annotationSettings.FillColor;
                        }
                        if (this.annotationSettings.BorderColorChanged)
                        {
                            anno3d.BorderColor = this.annotationSettings.BorderColor;
                        }

                        if (this.annotationSettings.HorizontalAlignmentChanged)
                        {
                            anno3d.HorizontalAlignment = this.annotationSettings.HorizontalAlignment;
                        }
                        annotationChanger.AddCommandArg(addAnnotationsCmdArgs);
                        // Cleared as soon as any annotation is queued, marking the project as
                        // having unsaved edits.
                        this.IsProjectSaved = false;
                    }
                }
            }
            // Runs even when nothing was queued, for example when every selected 3D annotation had
            // a null Annotation3D.
            annotationChanger.ExecuteScript(progressTracker.CreateSubtracker(), recipe);
            // Reached only after ExecuteScript returns, so an exception there leaves the pending
            // settings changes in place.
            this.annotationSettings.ResetToCleanState();
        }
        protected override void OnSelectionChanged()
        {
            this.EvaluateCanExecute();
        }
    }
}
