/*
 * Base for the inspection-characteristic commands. It stores the renderer, tree, selection, recipe
 * and save flag that the framework injects through attributed setters. It also gives subclasses
 * the current product and a rich view of the selection. Setting the renderer or the selection to
 * null disables the command. Replacing either moves the event subscription to the new object, so
 * subclass handlers follow it.
 */
using System;
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands {
    public abstract class InspectionCharacteristicCommand : CoreCommand {
        protected ICoreRenderer renderView;
        protected ISelmevexTreeControlObsolete treeControl;
        private IBasicSelection selection;

        protected ICadScriptDocument recipe;
        /// <summary>
        /// Written by subclasses during execution and read back through the
        /// CreatedInspectionCharacteristicId parameter.
        /// </summary>
        protected Guid createdInspectionCharacteristicIdParameter;
        protected Guid selectedInspectionCharacteristicIdParameter;

        public override ExecutionType PreferredExecutionMode {
            get { return ExecutionType.DisplayErrors; }
        }

        [CoreCommandParameter("Tree", "AssemblyTreeObsolete")]
        public ISelmevexTreeControlObsolete TreeControl {
            set {
                treeControl = value;
            }
        }

        protected InspectionCharacteristicCommand(string displayText, string detailedDisplayText) : base(displayText, detailedDisplayText) {
            // Starts executable; in this class only clearing the renderer or the selection turns
            // it off.
            CanExecute = true;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument r, System.Collections.Generic.IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true) {
            // Running from script arguments is not supported: every call throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public override ICommandArgs CreateCommandArgs() {
            // No arguments object is created, so callers receive null.
            return null;
        }

        protected ICadProduct Product {
            get {
                // Looked up on every access, so it is null whenever there is no current CAD
                // document.
                return CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();
            }
        }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderViewParameter {
            set {
                // Unsubscribing from the previous renderer first stops a replaced renderer from
                // still calling this command's handler.
                if (renderView != null) {
                    renderView.PropertyChanged -= RenderPropertyChangedHandler;
                }
                renderView = value;

                if (renderView != null) {
                    renderView.PropertyChanged += RenderPropertyChangedHandler;
                }
                else {
                    CanExecute = false;
                }
            }
        }

        /// <summary>
        /// Empty hook raised on renderer property changes; subclasses override it to react.
        /// </summary>
        protected virtual void RenderPropertyChangedHandler(object sender, PropertyChangedEventArgs e) {
        }

        [CoreCommandParameter("CreatedInspectionCharacteristicId", "CreatedInspectionCharacteristicId")]
        public Guid CreatedInspectionCharacteristicId {
            get {
                return createdInspectionCharacteristicIdParameter;
            }
        }

        [CoreCommandParameter("SelectedInspectionCharacteristicId", "SelectedInspectionCharacteristicId")]
        public Guid SelectedInspectionCharacteristicId {
            set {
                // The hook runs only on an actual change; assigning the same id again does
                // nothing.
                if (selectedInspectionCharacteristicIdParameter != value) {
                    selectedInspectionCharacteristicIdParameter = value;
                    SelectedCharacteristicChanged();
                }
            }
        }

        protected virtual void SelectedCharacteristicChanged() {
        }

        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument RecipeParameter {
            set {
                recipe = value;
            }
        }

        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSaved {
            get;
            set;
        }

        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection {
            set {
                if (selection != null) {
                    selection.SelectionChanged -= SelectionChangedHandler;
                }
                selection = value;

                if (selection != null) {
                    selection.SelectionChanged += SelectionChangedHandler;
                }
                else {
                    CanExecute = false;
                }
            }
        }

        /// <summary>
        /// Empty hook raised on selection changes; subclasses override it to react.
        /// </summary>
        protected virtual void SelectionChangedHandler(object sender, SelectionChangedEventArgs<ISelectedItem> e) {
        }

        protected IRichSelection CurrentSelection {
            get {
                // A new RichSelection is built on each access from the stored selection, the
                // current product and the recipe, so it reflects their state at that moment.
                return new RichSelection(selection, Product, recipe);
            }
        }
    }
}
