/*
 * Drives the simplify (tessellation) section of the transformation inspector. Update merges the
 * tessellation arguments of each selected component, and of the selected recipe query, through a
 * SettingsCombiner and loads the result into SimplifyToolViewModel. Every later view model
 * property change writes the whole UI state back into the TessellationSettings held in the
 * InspectorTessellationSettings container variable. The apply command registered in the
 * constructor is wrapped for the view and shares that view model. Missing arguments count as None
 * tessellation with fixed defaults, the same values Update uses as fallbacks.
 */
using System;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;
using Selmevex.Core.Workstation.LegacyCommands;
using Selmevex.Core.Component.UI.Implementation.CommonControls;

namespace Selmevex.Core.Workstation.Controllers
{
    public class SimplifyTabController : TransformationInspectorTabController
    {
        private readonly ITransformationInspectorView view;
        private readonly ITreeObjectProvider treeObjectProvider;

        public SimplifyTabController(IBasicSelection selection, ICadBaseController appController, IScriptDocument commandContainer, ITransformationInspectorView view, ITreeObjectProvider treeObjectProvider) : base(selection, appController, commandContainer)
        {
            simplifyToolViewModel = new SimplifyToolViewModel();
            this.view = view;
            view.SimplifyToolViewModel = simplifyToolViewModel;
            this.treeObjectProvider = treeObjectProvider;
            // Subscribed to every property change, so any UI edit rewrites the whole settings
            // object.
            simplifyToolViewModel.PropertyChanged += UpdateTessellationSettingsFromUI;
            CurrentTessellationSettings = new TessellationSettings();

            // Cache commands in a variable and use it rather than using GetCommand
            ICommand applyCommand = appController.AddCommandToCommandContainer(new ApplyTessellationCommand(simplifyToolViewModel), "Trans_Inspector_ApplyTessellationAction");
            this.view.SimplifyToolViewModel.ApplyCommand = new CoreCommandWrapper(this.commandContainer, applyCommand, this.view.Dispatcher);
        }

        private readonly SimplifyToolViewModel simplifyToolViewModel;

        /// <summary>
        /// Reads and writes the InspectorTessellationSettings container variable directly; this
        /// class keeps no local copy.
        /// </summary>
        private TessellationSettings CurrentTessellationSettings
        {
            get => appController.GetVariableFromCommandContainer<TessellationSettings>("InspectorTessellationSettings");
            set => appController.SetVariableInCommandContainer("InspectorTessellationSettings", value);
        }

        /// <summary>
        /// Rewrites every field from the view model, whichever property changed. The type is None
        /// when IsNoTessellation is set, otherwise Mesh when IsMeshTessellation is set, otherwise
        /// BoundingBox; for example, both flags false gives BoundingBox.
        /// </summary>
        private void UpdateTessellationSettingsFromUI(object sender, EventArgs e)
        {
            var settings = CurrentTessellationSettings;

            // The three facet values are reset to 0 on every change.
            settings.FacetChordHeight = 0;
            settings.FacetAngle = 0;
            settings.FacetMaxSize = 0;
            settings.TessellateType = simplifyToolViewModel.IsNoTessellation ? TessellationType.None : simplifyToolViewModel.IsMeshTessellation ? TessellationType.Mesh : TessellationType.BoundingBox;
            settings.MeshOptimizationPolygons = simplifyToolViewModel.MeshOptimizationPolygons;
            settings.MeshOptimizationPreserveColorBoundaries = simplifyToolViewModel.MeshOptimizationPreserveColorBoundaries;
            settings.MeshOptimizationSmoothing = simplifyToolViewModel.MeshOptimizationSmoothing;
            // The hole-size range comes from the view model's low and high values.
            settings.MeshOptimizationMinHoleSize = simplifyToolViewModel.HoleSizeLow;
            settings.MeshOptimizationMaxHoleSize = simplifyToolViewModel.HoleSizeHigh;
            settings.MeshOptimizationHolePlanarAngleTolerance = simplifyToolViewModel.MeshOptimizationHolePlanarAngleTolerance;
        }

        /// <summary>
        /// Field keys for the combiner; Update and ProcessTessellatefromScriptDocument must use the
        /// same keys.
        /// </summary>
        private const string AnimationTessTypeField = "AT";
        private const string AnimationMeshOptPreserveColorBoundariesField = "PCB";
        private const string AnimationMeshOptPolygonsField = "P";
        private const string AnimationMeshOptSmoothingField = "S";
        private const string AnimationMeshOptMinHoleField = "MIHS";
        private const string AnimationMeshOptMaxHoleField = "MAHS";
        private const string AnimationMeshOptPlanarAngleField = "PAT";
        private const string AnimationIncorporateClipping = "ICP";

        public override ECadCommandType TabCommandType => ECadCommandType.Facet;

        public override void Update(IRichSelection currentSelection)
        {
            bool isAnyTessellationCommandsFound = false;
            bool anyTessellationSettingsFound = false;
            // One field per tessellation setting, with each field merged across every component
            // and query examined.
            SettingsCombiner combiner = SettingsCombiner.CreateNewCombiner
                                                        .WithField(AnimationTessTypeField, typeof(TessellationType))
                                                        .And.WithField(AnimationMeshOptPreserveColorBoundariesField, typeof(bool))
                                                        .And.WithField(AnimationMeshOptPolygonsField, typeof(double))
                                                        .And.WithField(AnimationMeshOptSmoothingField, typeof(double))
                                                        .And.WithField(AnimationMeshOptMinHoleField, typeof(double))
                                                        .And.WithField(AnimationMeshOptMaxHoleField, typeof(double))
                                                        .And.WithField(AnimationMeshOptPlanarAngleField, typeof(double))
                                                        .And.WithField(AnimationIncorporateClipping, typeof(bool));

            var rootAssembly = Product?.RootAssembly;
            // Only component entities and the root assembly are considered, and any match makes
            // the tool visible even if it has no tessellation arguments.
            foreach (ICadDagComponent leaf in currentSelection.GetComponents().Where(e => e.TypeOfEntity == EntityType.Component || e == rootAssembly))
            {
                isAnyTessellationCommandsFound = true;
                anyTessellationSettingsFound = true;

                ProcessTessellatefromScriptDocument(combiner, appController.CadScriptDocument.GetTessellationCommandArgs(appController.CadProduct, leaf));

                // Merging stops at the first disagreement on tessellation type; later components
                // are not read, so the mesh fields hold only the values merged up to that point.
                if (combiner.HasConflict(AnimationTessTypeField)) break;
            }

            IQueryCmdArgs queryArgs = currentSelection.SelectedRecipeQuery;
            if (queryArgs != null)
            {
                isAnyTessellationCommandsFound = true;
                anyTessellationSettingsFound = true;
                // Uses the query's first Facet action; if there is none, null is passed and the
                // query counts as None with the default mesh values.
                ProcessTessellatefromScriptDocument(combiner, (ITessellateCmdArgs)queryArgs.GetActions(ECadCommandType.Facet).FirstOrDefault());
            }

            // Default means no component or query was examined; otherwise BoundingBox is the
            // fallback. For example, an empty selection with no query gives Default.
            TessellationType tessType = anyTessellationSettingsFound ? combiner.GetValue(AnimationTessTypeField, TessellationType.BoundingBox) : TessellationType.Default;

            // Default leaves both radio flags as they were.
            switch (tessType)
            {
                case TessellationType.Mesh:
                    simplifyToolViewModel.IsNoTessellation = false;
                    simplifyToolViewModel.IsMeshTessellation = true;
                    break;
                case TessellationType.BoundingBox:
                    simplifyToolViewModel.IsNoTessellation = false;
                    simplifyToolViewModel.IsMeshTessellation = false;
                    break;
                case TessellationType.None:
                    simplifyToolViewModel.IsMeshTessellation = false;
                    simplifyToolViewModel.IsNoTessellation = true;
                    break;
                case TessellationType.Default:
                    break;
            }

            // We still want to set these params even if no tessellations were applied so that the animation settings tool provides a default initial value for the SimplifyToolViewModel 
            // instead of setting all the values to zero.            
            simplifyToolViewModel.MeshOptimizationPolygons = combiner.GetValue(AnimationMeshOptPolygonsField, 50d);
            simplifyToolViewModel.MeshOptimizationSmoothing = combiner.GetValue(AnimationMeshOptSmoothingField, 30d);
            simplifyToolViewModel.MeshOptimizationPreserveColorBoundaries = combiner.GetValue(AnimationMeshOptPreserveColorBoundariesField, false);
            
            // The upper bound for the hole-size controls comes from the tree object provider
            // rather than from the script arguments.
            simplifyToolViewModel.HoleSizeMaxLimit = treeObjectProvider.MaxPartSize;
            simplifyToolViewModel.HoleSizeLow = combiner.GetValue(AnimationMeshOptMinHoleField, 0d);
            simplifyToolViewModel.HoleSizeHigh = combiner.GetValue(AnimationMeshOptMaxHoleField, 0d);
            // The fallbacks 0, 0 and 1 match the defaults in ProcessTessellatefromScriptDocument.
            simplifyToolViewModel.MeshOptimizationHolePlanarAngleTolerance = combiner.GetValue(AnimationMeshOptPlanarAngleField, 1d);
                                
            // Visible only if at least one component passed the filter above or a recipe query is
            // selected.
            view.TessellationToolVisible = isAnyTessellationCommandsFound;
        }

        /// <summary>
        /// Pushes one set of values into every combiner field. With null args it pushes type None,
        /// 50 polygons, 30 smoothing, no colour-boundary preservation, hole sizes 0 and 0, planar
        /// tolerance 1 and no clipping planes, so a component without arguments still takes part in
        /// the merge and can conflict with one that has them.
        /// </summary>
        private void ProcessTessellatefromScriptDocument(SettingsCombiner combiner, ITessellateCmdArgs cmdArgs)
        {
            double polygonsThreshold = 50d;
            double smoothing = 30d;
            bool preserveColorBoundaries = false;
            var minHoleSize = (double)0;
            var maxHoleSize = (double)0;
            var meshOptimizationPlanarAngleTolerance = 1d;
            bool incorporateClippingPlanes = false;


            TessellationType type = TessellationType.None;

            if (cmdArgs != null)
            {
                polygonsThreshold = cmdArgs.MeshOptimizationPolygons;
                smoothing = cmdArgs.MeshOptimizationSmoothing;
                preserveColorBoundaries = cmdArgs.MeshOptimizationPreserveColorBoundaries;
                minHoleSize = cmdArgs.MeshOptimizationMinHoleSize;
                maxHoleSize = cmdArgs.MeshOptimizationMaxHoleSize;
                meshOptimizationPlanarAngleTolerance = cmdArgs.MeshOptimizationHolePlanarAngleTolerance;
                incorporateClippingPlanes = cmdArgs.IncorporateClippingPlanes;

                type = cmdArgs.TessellateType;
            }

            combiner.ProcessFieldValue(AnimationTessTypeField, type);
            combiner.ProcessFieldValue(AnimationMeshOptPolygonsField, polygonsThreshold);
            combiner.ProcessFieldValue(AnimationMeshOptSmoothingField, smoothing);
            combiner.ProcessFieldValue(AnimationMeshOptPreserveColorBoundariesField, preserveColorBoundaries);
            combiner.ProcessFieldValue(AnimationMeshOptMinHoleField, minHoleSize);
            combiner.ProcessFieldValue(AnimationMeshOptMaxHoleField, maxHoleSize);
            combiner.ProcessFieldValue(AnimationMeshOptPlanarAngleField, meshOptimizationPlanarAngleTolerance);
            combiner.ProcessFieldValue(AnimationIncorporateClipping, incorporateClippingPlanes);
        }
    }
}
