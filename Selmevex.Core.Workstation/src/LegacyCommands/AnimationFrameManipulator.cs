/*
 * Base for commands that act on an animation frame. The framework pushes the recipe, renderer,
 * context step, view selection and save flag in through the attributed setters. Every setter
 * except the save flag re-computes CanExecute. Enablement needs a recipe, a renderer and a CAD
 * product from the current document, and then defers to a subclass hook. Changes on the bound view
 * selection also trigger a re-check. The command supplies no command arguments of its own.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System.ComponentModel;

    using Selmevex.Core.Component.UI.Implementation;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Documents.Script;
    using Selmevex.Core.Framework.Factory;
    using Selmevex.Core.Framework.Utility;

    public abstract class AnimationFrameManipulator : CoreCommand
    {
        protected ICadScriptDocument recipe;
        protected ICoreRenderer renderControl;
        bool isProjectSaved;
        protected ViewId contextStep;
        /// <summary>
        /// Kept only so its PropertyChanged events can reach EvaluateCanExecute; no getter reads it
        /// back.
        /// </summary>
        ViewSelection viewSelection;

        protected AnimationFrameManipulator(string displayText, string detailedDisplayText)
            : base(displayText, detailedDisplayText)
        {
        }

        [CoreCommandParameter(CommandParameterName.IsProjectSaved, CommandInputBindingName.IsProjectSaved)]
        public bool IsProjectSavedParameter
        {
            get { return this.isProjectSaved; }
            set
            {
                this.isProjectSaved = value;
            }
        }

        [CoreCommandParameter(CommandParameterName.ViewSelection, CommandInputBindingName.ViewSelection)]
        public ViewSelection ViewSelectionParameter
        {
            set
            {
                this.viewSelection = value;
                // Each assignment subscribes to the incoming selection, and the handler ignores
                // the property name, so every change on it re-runs the enablement check.
                this.viewSelection.PropertyChanged += this.HandleViewSelectionPropertyChanged;
                this.EvaluateCanExecute();
            }
        }

        [CoreCommandParameter(CommandParameterName.Recipe, CommandInputBindingName.Recipe)]
        public  ICadScriptDocument RecipeParameter
        {
            set
            {
                this.recipe    = value;
                this.EvaluateCanExecute();
            }
        }

        [CoreCommandParameter(CommandParameterName.ContextStep, CommandInputBindingName.ContextAnimationFrame)]
        public ViewId ContextStepParameter
        {
            set
            {
                this.contextStep = value;
                this.EvaluateCanExecute();
            }
        }

        [CoreCommandParameter(CommandParameterName.RenderView, CommandInputBindingName.RenderView)]
        public ICoreRenderer RenderControlParameter
        {
            set
            {
                this.renderControl = value;
                this.EvaluateCanExecute();
            }
        }

        void EvaluateCanExecute()
        {
            // The && chain short-circuits, so OnEvaluateCanExecute runs only after the recipe,
            // renderer and product are all non-null. An override can therefore rely on them being
            // set.
            this.CanExecute = 
                this.recipe != null &&
                this.renderControl != null &&
                this.CadProduct != null &&
                this.OnEvaluateCanExecute();
        }

        /// <summary>
        /// Hook for subclasses that add extra enablement conditions; the base adds none.
        /// </summary>
        protected virtual bool OnEvaluateCanExecute()
        {
            return true;
        }

        protected ICadProduct CadProduct
        {
            get
            {
                // Read from the factory singleton on every access, so it follows whichever CAD
                // document is current. It yields null when there is no document.
                var doc = CoreToolkitFactory.Instance.GetCadDocument();
                return doc?.GetProduct();
            }
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        void HandleViewSelectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.EvaluateCanExecute();
        }
    }
}
