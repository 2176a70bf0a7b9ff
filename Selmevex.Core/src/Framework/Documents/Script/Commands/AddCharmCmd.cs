using System.Collections.Generic;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    /// <summary>
    /// Add a charm by its transform and other description details. This command needs to be hand edited,
    /// so some of its work is lazy evaluated.  Initially the command contains just the definition to
    /// make the Charm.  The part is foundational, and the transform that respesents the charm is attached
    /// to the root assembly 
    /// </summary>
    public class AddCharmCmd : CadFingerprintBasedCmd, IAddCharmCmd
    {
        /// <summary>
        /// Creates the AddCharmCmd display name with default values
        /// </summary>
        public AddCharmCmd()
            : base( "AddCharmCmd", "", 0, 0 ) { }
        
        /// <summary>
        /// Creates a blank the set of arguments for this Command
        /// </summary>
        /// <returns></returns>
        public override ICommandArgs CreateCommandArgs()
        {
            return new AddCharmCmdArgs( null );
        }

        /// <summary>
        /// Gets the full type name of the command
        /// </summary>
        public override string CommandName
        {
            get { return "AddCharmCmd"; }
        }

        
        /// <summary>
        /// The command action for the AddCharm command
        /// </summary>
        /// <param name="scriptDoc"></param>
        /// <param name="argsList"></param>
        /// <param name="progressTracker"></param>
        /// <param name="refreshErrorChecking"></param>
        /// <returns></returns>
        public override ICommandOutputArgs ExecuteCommand( IScriptDocument scriptDoc,
            IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking )
        {
            ICommandOutputArgs outArgs = new CoreCommandOutputArgs { Success = true };
            ICadProduct product = CadProduct;

            // We can edit the recipe's list in place and pass it out to be part of the output, this
            // is actually better since it meets the rebind fingerprint so they should be in synch
            // and don't need to be pubbed later.  But it's strictly unnecessary, so not requiring it.
            bool addedGdt = false;
            foreach ( AddCharmCmdArgs action in argsList )
            {
                // Delete function
                if ( action.ExecuteMode == EExecuteType.EDITED_ON_DELETED )
                {
                    ICadPart annotated = action.Fingerprint != null ? product.FindPartByFingerprint( action.Fingerprint ) : null;
                    if ( annotated != null )
                    {
                        product.RemoveComponentsAndDanglingInstances(
                            new HashSet<int>
                            {
                                annotated.Id
                            } );
                    }
                    continue;
                }
                
                // Without a top-level component no part can be placed, so the command only records
                // a warning and moves on.
                if ( product.RootComponentForExport == null )
                {
                    outArgs.AddProblem( new CommandArgumentProblems( action.ActionId, CommandName, "", ECommandErrorClassification.WARNING_CMD, "Unable to add 3d primitive because there is no top level component." ) );
                    continue;
                }

                ICadPart addedPart = null;
                bool newCharm = false;
                string name = action.Parameters.Name;

                if ( action.Fingerprint != null )
                {
                    addedPart = product.FindPartByFingerprint( action.Fingerprint );
                }

                // A stored fingerprint that no longer resolves is treated like no fingerprint, and
                // a new part and instance are created.
                if ( addedPart == null )
                {
                    newCharm = true;
                    addedPart = new CadDocPart( CoreToolkitFactory.Instance.GetCadDocument(), null );
                    addedPart.Name = name;
                    addedPart.PublishedName = name;
                    addedPart.DefaultColor = Color4f.Green;
                    addedPart.ActionId = action.ActionId;

                    // The part is added to the product before the instance references it, and the
                    // instance goes under the root assembly with the transform from the
                    // parameters.
                    product.AddPart( addedPart );
                
                    ICadInstance inst = product.CreateCadInstance();
                    inst.SetTransform( action.Parameters.GetTransform() );
                    inst.Name = name;
                    inst.ResetPublishedName( name );
                    inst.ReferencedEntity = addedPart;
                    inst.ActionId = action.ActionId;
                    product.RootAssembly.AddInstance( inst );
                }
                
                PartMesh addedMesh = action.Parameters.CreateMesh();

                // Grab the actual part because we're modifying this
                if ( newCharm )
                {
                    MeshControls controls = new MeshControls() { MeshGeneration = EMeshGeneration.ALWAYS_GENERATE_MESH }; // Mesh controls for the preview
                    string key = controls.MakeProcessKey( 10000000000 );
                    addedPart.SetMesh( key, addedMesh, controls, 0, false, 0 );
                }
                else
                {
                    addedPart.ExcuseFingerprintModification();
                    addedPart.ReplacePartMesh( addedMesh );
                }
                // The bounding box, signature and timestamp are refreshed in both branches so that
                // the fingerprint taken next reflects the new mesh.
                addedPart.BBox = addedMesh.GetBBox();
                addedPart.GeometricSignature = new CadGeometricSignature();
                addedPart.UpdateTimestamp();
                // Writing the fingerprint back into the arguments lets the next run find this same
                // part instead of creating another.
                action.Fingerprint = addedPart.Fingerprint;
                addedGdt = true;
            }

            // The ids are fixed before the missing fingerprint data is added, and both passes run
            // over the whole argument list even when nothing was added.
            FixFingerprintEntityIds( CadProduct );
            AddMissingFingerprintInformation( CadProduct );
            // The name index and occurrence tree are rebuilt only once, after the loop, and only
            // if some part was made or updated.
            if ( addedGdt )
            {
                product.RebuildFastNameIndex( );
                (( CadDocument ) Framework.Factory.CoreToolkitFactory.Instance.GetCadDocument()).RebuildOccurrenceTree();
            }
            progressTracker.FinishedItem();

            return outArgs;
        }

        /// <summary>
        /// Adds missing fingerprints for command args
        /// </summary>
        /// <param name="cadProduct"></param>
        public override void AddMissingFingerprintInformation( ICadProduct cadProduct )
        {
            foreach ( AddCharmCmdArgs action in CommandArgsList )
            {
                action.AddMissingFingerprintInformation( cadProduct );
            }
        }

        /// <summary>
        /// Updates fingerprint ids from the currently loaded frames
        /// </summary>
        /// <param name="cadProduct"></param>
        public override void FixFingerprintEntityIds( ICadProduct cadProduct )
        {
            foreach ( AddCharmCmdArgs action in CommandArgsList )
            {
                action.FixFingerprintEntityIds( cadProduct );
            }
        }
    }
}
