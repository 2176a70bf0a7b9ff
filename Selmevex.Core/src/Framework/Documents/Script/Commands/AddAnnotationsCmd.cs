using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Primitives.TextGeneration;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    /// <summary>
    /// Add a GDT to the display by its name.  This is Script Command object that manages the data input for the recipe
    /// and is responsible primarily for the recipe part.  But it also delegates the minimal execution requirements to 
    /// create a CAD side GDT on the CAD side product document for output for the user, along wit logic for how to
    /// toggle that function off in the event the recipe is removed.
    /// </summary>
    public class AddAnnotationsCmd : CadFingerprintBasedCmd, IAddAnnotationsCmd
    {
        #region Constructors

        /// <summary>
        /// Creates the AddAnnotationsCmd display name with default values
        /// </summary>
        public AddAnnotationsCmd()
            : base( "AddAnnotationsCmd", "", 0, 0 ) { }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a blank the set of arguments for this Command
        /// </summary>
        /// <returns></returns>
        public override ICommandArgs CreateCommandArgs()
        {
            return new AddAnnotationsCmdArgs( this.CommandName );
        }


        /// <summary>
        /// Gets the full type name of the command
        /// </summary>
        public override string CommandName
        {
            get { return "AddAnnotationsCmd"; }
        }

        /// <summary>
        /// Filter to select the GDO that matches the input
        /// </summary>
        /// <param name="annot"></param>
        /// <returns></returns>
        public ICadGdtAnnotation FindGdtAnnotationFromAnnotation(IAnnotation3d annot)
        {
            ICadProduct product = CadProduct;

            if (product.RootComponentForExport == null)
            {
                return null;
            }
            // Only the first argument whose annotation equals the given one is used, and null is
            // returned when no argument matches.
            AddAnnotationsCmdArgs action = this.CommandArgsList.Cast<AddAnnotationsCmdArgs>()
                .Where(args => args.Annotation3D.Equals(annot)).FirstOrDefault();

            if (action == null)
            {
                return null;
            }

            return product.FindGdtByFingerprint( action.Fingerprint ) as ICadGdtAnnotation;
        }

        /// <summary>
        /// Yields one GDT occurrence for each occurrence of the owning component, or null when no
        /// matching annotation is found.
        /// </summary>
        public IEnumerable<ICadGdtOccurrence> FindGdtOccurrencesFromAnnotation(IAnnotation3d annot)
        {
            ICadGdtAnnotation gdt = FindGdtAnnotationFromAnnotation(annot);

            if (gdt == null)
            {
                return null;
            }
            return gdt.OwnerComponent.Occurrences.Select(o => o.GetGdtOccurrenceByGdtId(gdt.Id));
        }
        /// <summary>
        /// The command action for the AddAnnotations command
        /// </summary>
        /// <param name="recipe"></param>
        /// <param name="argsList"></param>
        /// <param name="progressTracker"></param>
        /// <param name="refreshErrorChecking"></param>
        /// <returns></returns>
        public override ICommandOutputArgs ExecuteCommand( IScriptDocument recipe,
            IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            ICommandOutputArgs outArgs = new CoreCommandOutputArgs { Success = true };
            ICadProduct product = CadProduct;
            bool addedGdt = false;
            
            // We can edit the recipe's list in place and pass it out to be part of the output, this
            // is actually better since it meets the rebind fingerprint so they should be in synch
            // and don't need to be pubbed later.  But it's strictly unnecessary, so not requiring it.
            foreach (AddAnnotationsCmdArgs action in argsList.Cast<AddAnnotationsCmdArgs>())
            {
                ICadDagComponent rootComp = product.RootComponentForExport;
                if (rootComp == null)
                {
                    outArgs.AddProblem(new CommandArgumentProblems(action.ActionId, CommandName, "", ECommandErrorClassification.WARNING_CMD, "Unable to add annotation because there is no top level component."));
                    continue;
                }

                // When the annotation was owned by some component other than the current root, its
                // GDT is removed from that old owner. Problems from this step go into a throwaway
                // output and are not reported.
                if (action.Fingerprint != null && action.Annotation3D.OwnerComponent != null)
                {
                    ICadDagComponent oldOwnerComp = product.FindEntityByFingerprint(action.Annotation3D.OwnerComponent) as ICadDagComponent;
                    if (oldOwnerComp != null && oldOwnerComp != rootComp)
                    {
                        ICommandOutputArgs temp = new CoreCommandOutputArgs();
                        RemoveAnnotationFromComponent(action, ref temp, oldOwnerComp);
                    }
                }
                               
                // Delete function
                if ( action.ExecuteMode == EExecuteType.EDITED_ON_DELETED )
                {
                    RemoveAnnotationFromComponent( action, ref outArgs, rootComp );
                    addedGdt = true;
                    continue;
                }
                
                ICadGdtAnnotation generatedGdt = null;

                // This cast assumes that any stored fingerprint here is a GdtFingerprint. An
                // existing GDT is reused with its associations cleared, so they can be rebuilt.
                if ( action.Fingerprint != null )
                {
                    generatedGdt = product.FindGdtAnnotationByName( rootComp.Id, (( GdtFingerprint ) action.Fingerprint).Name);

                    if (generatedGdt != null)
                    {
                        generatedGdt.ClearGdtAssociations();
                    }
                    
                }
                // Creation is used both when there was no fingerprint and when the named GDT was
                // not found; the new fingerprint and the root owner are then stored back into the
                // recipe.
                if ( generatedGdt == null )
                {
                    generatedGdt = AnnotationHelpers.GenerateGdt( rootComp, GdtType.Annotations, action.ActionId.ToString( CultureInfo.InvariantCulture ), action.ActionId );
                    // Do not delete on failure, because a failure is an intended output.

                    // The fingerprint id must be an id used in the current recipe, otherwise the original needs
                    // to be pulled in so it can have a valid id
                    action.Fingerprint = generatedGdt.Fingerprint;
                    action.Annotation3D.OwnerComponent = rootComp.Fingerprint;
                    addedGdt = true;
                }

                // Set with any refresh error flagging at the end
                outArgs = HandleAnyRefreshErrors( outArgs, generatedGdt, action, product );

                // Edit any real dimension properties
                Primitives.Primitives prim = TextGenerator.BuildCoreFormatAnnotation( action.Annotation3D );

                AnnotationHelpers.SetGdtDisplayData( generatedGdt, action.Annotation3D.PublishedName, action.Annotation3D.PublishedName, prim );

                // The display text and orientation are reapplied on every run, whether the GDT was
                // found or newly created.
                generatedGdt.Orientation = new GdtOrientation( action.Annotation3D.AnnotationPlaneNormal, action.Annotation3D.AnnotationPlaneUpDirection );
            }

            if ( addedGdt )
            {
                Factory.CoreToolkitFactory.Instance.GetCadDocument().GetProduct().RebuildOccurrenceTree();
            }
            
            return outArgs;
        }

        
        private void RemoveAnnotationFromComponent( AddAnnotationsCmdArgs action, ref ICommandOutputArgs outArgs, ICadDagComponent ownerComponent )
        {
            // Rebind never happens to a successful command since its already embedded the right identity when it went away successfully.
            // However, rebinding is completely meaningful when the command can't execute, even and especially when the command is removed, since that having been cleaned from the recipe, the fingerprints that were created for it downstream are less useful and so they may be remapped 
            ICadEntity entity = CadCommand.RebindFingerprint( action.Fingerprint, Framework.Factory.CoreToolkitFactory.Instance.GetCadDocument(), action, ref outArgs );
            // Rebinding may fail, in which case nothing is removed and any problem is left in
            // outArgs.
            if ( entity != null )
            {
                ownerComponent.RemoveGdt(( ICadGdtAnnotation ) entity );
            }
        }
        
        private ICommandOutputArgs HandleAnyRefreshErrors( ICommandOutputArgs outArgs, ICadGdtAnnotation generatedGdt, AddAnnotationsCmdArgs action, ICadProduct product )
        {
            // The status is cleared before the dangling check, so only problems found in this run
            // stay flagged.
            generatedGdt.RefreshStatusCode = RefreshStatus.None;
            generatedGdt.RefreshStatusMsg = "";

            HandleDanglingLeaderOnRefresh( product, action, ref outArgs, generatedGdt, false );
            return outArgs;
        }

        /// <summary>
        /// Visit the command and recipe once after refresh to set refresh properties & check for errors or mending opportunities.
        /// </summary>
        public override void RepairWarnings( IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument, ICadScriptDocument recipe )
        {
            base.RepairWarnings( problemArguments, cadDocument, recipe );
            ICadProduct product = CadProduct;
            
            // We can edit the recipe's list in place and pass it out to be part of the output, this
            // is actually better since it meets the rebind fingerprint so they should be in synch
            // and don't need to be pubbed later.  But it's strictly unnecessary, so not requiring it.
            foreach( AddAnnotationsCmdArgs action in CommandArgsList.ToArray() )
            {
                ICadDagComponent ownerComponent = product.RootComponentForExport;

                if ( ownerComponent == null )
                {
                    recipe.RemoveCommandArg( action );
                    continue;
                }

                // An argument whose root component or named GDT has disappeared is dropped from
                // the recipe. Iterating over a copy of the list keeps these removals from
                // disturbing the loop.
                if ( action.Fingerprint == null )
                {
                    continue;
                }
                ICadGdtAnnotation generatedGdt = product.FindGdtAnnotationByName( ownerComponent.Id, (( GdtFingerprint ) action.Fingerprint).Name);
                if ( generatedGdt == null )
                {
                    recipe.RemoveCommandArg( action );
                    continue;
                }

                ICommandOutputArgs outArgs = new CoreCommandOutputArgs { Success = true };
                if ( generatedGdt != null )
                {
                    HandleDanglingLeaderOnRefresh( product, action, ref outArgs, generatedGdt, true );
                    
                    // Force event update
                    generatedGdt.VisualRepresentation = generatedGdt.VisualRepresentation;
                }
            }
        }

        /// <summary>
        /// The referenced part can change place at any point removing all justification for a gdt's existence unless it
        /// is continued to be verified every refresh.  This will happen on load too, which will be tragic if your part ID
        /// got wiped out in recompression upon doc write. Hence, important to assume ids wiped out in recipes typically unless actively verified.
        /// This method does the job.  It adds an extra refresh error if the association breaks and updates the UI to respond so it double 
        /// announces errors to the user.  It also ammends the downstream recipe so that if the user doesn't heed the warnings at this point, 
        /// so that the error is at least corrected for the next run.
        /// </summary>
        /// <param name="product">product defining the component.</param>
        /// <param name="action">recipe command defining the information.</param>
        /// <param name="outArgs">Output arguments defining any errors the command can't handle.</param>
        /// <param name="generatedGdt">gdt that should have its error visually communicated to the user</param>
        /// <param name="isUpdateRecipe">flag to denote if the command's recipe should be fixed for future runs.</param>
        private void HandleDanglingLeaderOnRefresh( ICadProduct product, AddAnnotationsCmdArgs action, ref ICommandOutputArgs outArgs, ICadGdtAnnotation generatedGdt, bool isUpdateRecipe )
        {
            bool gdtFails = false;
            IAnnotation3d annotation = action.Annotation3D;
            if ( annotation.TargetOccurrence != null )
            {
                string msg = annotation.PublishedName + " refers to a part occurrence that has changed shape or position.\nPlease correct the reference point.";
                ICadComponentOccurrence occurrence = product.FindOccurrenceByFingerprint( annotation.TargetOccurrence );

                if ( occurrence == null )
                {
                    outArgs.AddProblem( new CommandArgumentProblems( action.ActionId, action.CommandName, action.Annotation3D.PublishedName, ECommandErrorClassification.WARNING_HITL, msg ) );

                    // Only the first problem sets the status, so an earlier message is never
                    // overwritten.
                    if ( generatedGdt.RefreshStatusCode == RefreshStatus.None )
                    {
                        generatedGdt.RefreshStatusCode = RefreshStatus.MovedGDTOccurrence;
                        generatedGdt.RefreshStatusMsg = msg;
                    }

                    gdtFails = true;

                    if ( isUpdateRecipe )
                    {
                        // Clearing the target makes the next run skip the check instead of warning
                        // again.
                        annotation.TargetOccurrence = null;
                    }
                }

                if ( !gdtFails )
                {
                    Vector3d occurrenceCentroidInWcs = occurrence.GetCentroidInWcs();
                    Vector3d commandCentroid = annotation.TargetOccurrenceCentroid;
                    double occurrenceAmount = -1;
                    if ( occurrence.Instance != null )
                    {
                        occurrenceAmount = occurrence.Instance.ReferencedEntity.GeometricSignature.Amount;
                    }
                    Vector3d difference = new Vector3d( commandCentroid, occurrenceCentroidInWcs );
                    // A warning is raised if the centroid moved by more than 1e-6, or if both
                    // amounts are positive and differ by more than 1e-6. An amount of -1 means
                    // there is no instance, and it skips the amount test.
                    if ( difference.Length() > 1e-6 || ( ( annotation.TargetOccurrenceAmount > 0 ) && ( occurrenceAmount > 0 ) && ( Math.Abs( annotation.TargetOccurrenceAmount - occurrenceAmount ) > 1e-6 ) ) )
                    {
                        outArgs.AddProblem( new CommandArgumentProblems( action.ActionId, action.CommandName, action.Annotation3D.PublishedName, ECommandErrorClassification.WARNING_HITL, msg ) );

                        if ( generatedGdt.RefreshStatusCode == RefreshStatus.None )
                        {
                            generatedGdt.RefreshStatusCode = RefreshStatus.MovedGDTOccurrence;
                            generatedGdt.RefreshStatusMsg = msg;
                        }

                        if ( isUpdateRecipe )
                        {
                            // The recipe takes on the current centroid and amount, so the next run
                            // compares against the new position.
                            annotation.TargetOccurrenceCentroid.Set( occurrenceCentroidInWcs );
                            annotation.TargetOccurrenceAmount = occurrenceAmount;
                        }

                    }


                }
            }

            // In the repair pass the statuses are cleared after the recipe has been amended, so
            // the GDT shows no refresh error even though problems were added to outArgs.
            if ( isUpdateRecipe )
            {
                // nuke the errors since the undetected way they got formed is to have overwritten the id in the recipe.
                generatedGdt.RefreshStatusCode = RefreshStatus.None;
                generatedGdt.RefreshStatusMsg = "";
            }
        }
        #endregion
    }
}
