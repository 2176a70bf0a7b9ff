/*
 * Base for commands whose enabled state depends on properties of the render view. It subscribes to
 * the renderer's PropertyChanged and re-runs the subclass's EvaluateCanExecute only for the
 * property names given at construction. The check also re-runs whenever the renderer is swapped.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using System.Collections.Generic;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class RenderPropertyListener : CoreCommand
    {
        private readonly List<string> _properties;
        protected ICoreRenderer renderControl;

        protected RenderPropertyListener(IEnumerable<string> propertyNames, string displayText, string detailedDisplayText) : base(displayText, detailedDisplayText)
        {
            // Copied into a list, so later changes to the caller's sequence have no effect.
            _properties = new List<string>(propertyNames);
        }
        public override ICommandArgs CreateCommandArgs()
        {
            throw new System.NotImplementedException();
        }
        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker,
            bool refreshErrorChecking = true)
        {
            throw new System.NotImplementedException();
        }
        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControlParameter
        {
            set
            {
                if (renderControl == value)
                {
                    // Setting the same renderer again returns early, which keeps the handler from
                    // being attached twice.
                    return;
                }

                if (renderControl != null)
                {
                    renderControl.PropertyChanged -= RenderPropertyChanged;
                }
                renderControl = value;
                if (renderControl != null)
                {
                    renderControl.PropertyChanged += RenderPropertyChanged;
                }
                // Runs after every swap, including a swap to null, so the subclass check also runs
                // with a null renderControl.
                EvaluateCanExecute();
            }
        }
        private void RenderPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Names match by ordinal, case-sensitive equality; changes to other properties are
            // ignored.
            if (_properties.Contains(propertyChangedEventArgs.PropertyName))
            {
                EvaluateCanExecute();
            }
        }
        protected abstract void EvaluateCanExecute();
    }
}
