/*
 * Holds the arguments for a product-restructure script command, such as moving, copying, creating
 * or collapsing instances and assemblies. Each action's named properties alias a few shared slots:
 * the base Fingerprint, the first two entries of the FPs list, and one transform. After the action
 * and slots are set or read from XML, CalculateInputsAndOutputs derives the Inputs and Outputs
 * lists that the fingerprint upkeep methods and ContainsInput use. The Query methods rebind the
 * stored fingerprints against the current CAD document and return the live entities, stopping at
 * the first one that cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;




namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Which slot an action-specific property reads depends on the action. For example,
    /// MoveInstanceToAssembly keeps the instance in Fingerprint, the destination assembly in FPs[0]
    /// and the source assembly in FPs[1]. Properties of different actions share storage, so only
    /// the ones for the current RestuctureAction hold meaningful values.
    /// </summary>
    public class RestructureProductCmdArgs : FingerprintBasedCommandArgs, IRestructureProductCmdArgs
    {
        /// <summary>
        /// Starts with all three lists empty. Fp1 and Fp2 cannot be read until they are set or
        /// filled by OnReadXml, because their getters index FPs directly.
        /// </summary>
        public RestructureProductCmdArgs(string commandName)
            : base(commandName)
        {
            FPs = new List<IDagEntityFingerprint>();
            Inputs = new List<ICoreFingerprint>();
            Outputs = new List<ICoreFingerprint>();
        }

        /// <summary>
        /// Rebuilt by CalculateInputsAndOutputs rather than serialized. It holds the same
        /// fingerprint references as the slots, so it goes stale if a slot is reassigned without
        /// recalculating.
        /// </summary>
        public List<ICoreFingerprint> Inputs { get; private set; }
        public List<ICoreFingerprint> Outputs { get; private set; }

        /// <summary>
        /// Runs the base upkeep first, then fills in missing data for each input and output that is
        /// an EntityFingerprint; other fingerprint kinds are skipped. The FPs list is not walked
        /// here, only what CalculateInputsAndOutputs put into Inputs and Outputs.
        /// </summary>
        public override void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            base.AddMissingFingerprintInformation(cadProduct);

            foreach (ICoreFingerprint inputFingerprint in Inputs)
            {
                if (inputFingerprint is EntityFingerprint)
                    (inputFingerprint as EntityFingerprint).AddMissingFingerprintInformation(cadProduct);
            }

            foreach (ICoreFingerprint outputFingerprint in Outputs)
            {
                if (outputFingerprint is EntityFingerprint)
                    (outputFingerprint as EntityFingerprint).AddMissingFingerprintInformation(cadProduct);
            }
        }

        /// <summary>
        /// Unlike AddMissingFingerprintInformation, this also walks every FPs entry. Each one is
        /// cast directly to DagEntityFingerprint, so that list is expected to hold only that type.
        /// </summary>
        public override void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            base.FixFingerprintEntityIds(cadProduct);

            foreach (ICoreFingerprint inputFingerprint in Inputs)
            {
                if (inputFingerprint is EntityFingerprint)
                    (inputFingerprint as EntityFingerprint).FixEntityId(cadProduct);
            }

            foreach (ICoreFingerprint outputFingerprint in Outputs)
            {
                if (outputFingerprint is EntityFingerprint)
                    (outputFingerprint as EntityFingerprint).FixEntityId(cadProduct);
            }

            foreach (var fp in FPs)
            {
                ((DagEntityFingerprint)fp).FixFingerprintEntityIds(cadProduct);
            }

        }

        /// <summary>
        /// The first extra slot. Its setter appends a null placeholder when the list is empty, so
        /// the write to index 0 never goes out of range.
        /// </summary>
        private IDagEntityFingerprint Fp1
        {
            get { return FPs[0]; }
            set
            {
                if (FPs.Count == 0)
                    FPs.Add(null);
                FPs[0] = value;
            }
        }

        /// <summary>
        /// The second extra slot. Its setter pads the list to two entries first, so setting it
        /// before Fp1 leaves FPs[0] null until Fp1 is assigned.
        /// </summary>
        private IDagEntityFingerprint Fp2
        {
            get { return FPs[1]; }
            set
            {
                if (FPs.Count == 0)
                    FPs.Add(null);
                if (FPs.Count == 1)
                    FPs.Add(null);
                FPs[1] = value;
            }
        }
        /// <summary>
        /// Only the first two entries have named meanings. CopyAssembly uses the entries after the
        /// first as its copied-instance list, so for that action FPs can be longer than two.
        /// </summary>
        private List<IDagEntityFingerprint> FPs { get; set; }
        /// <summary>
        /// Shared by the move and copy-instance actions. It is written to and read from XML only
        /// for those two actions.
        /// </summary>
        private Matrix4x4 ZeroSumTransform { get; set; }

        #region IRestructureProductCmdArgs Members

        public ERestructureAction RestuctureAction { get; set; }

        public IDagEntityFingerprint MoveInstanceToAssembly_InstanceFP
        {
            get { return (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        public IDagEntityFingerprint MoveInstanceToAssembly_DestinationAssemblyFP
        {
            get { return Fp1; }
            set { Fp1 = value; }
        }

        public IDagEntityFingerprint MoveInstanceToAssembly_SourceAssemblyFP
        {
            get { return Fp2; }
            set { Fp2 = value; }
        }

        public Matrix4x4 MoveInstanceToAssembly_InstanceTransform
        {
            get { return ZeroSumTransform; }
            set { ZeroSumTransform = value; }
        }

        public IDagEntityFingerprint CreateAssembly_NewAssemblyFP
        {
            get { return (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        public IDagEntityFingerprint CopyPart_SourcePartFP
        {
            get { return Fp1; }
            set { Fp1 = value; }
        }

        public IDagEntityFingerprint CopyPart_DestinationPartFP
        {
            get { return (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        public IDagEntityFingerprint CopyAssembly_SourceAssemblyFP
        {
            get { return Fp1; }
            set { Fp1 = value; }
        }

        public IDagEntityFingerprint CopyAssembly_DestinationAssemblyFP
        {
            get { return (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        /// <summary>
        /// The getter returns a new list of every FPs entry after the source assembly at index 0,
        /// so changing the result does not change FPs. It needs at least one entry, or RemoveAt(0)
        /// throws.
        /// </summary>
        public List<IDagEntityFingerprint> CopyAssembly_CopiedInstanceFPs
        {
            get
            {
                List<IDagEntityFingerprint> result = new List<IDagEntityFingerprint>();
                result.AddRange(FPs);
                result.RemoveAt(0);
                return result;
            }
            // Reads the current source assembly before clearing, then rebuilds FPs as the source
            // followed by the given entries. The source slot must already be filled, because the
            // Fp1 getter indexes FPs[0].
            set
            {
                IDagEntityFingerprint sourceAssemblyFingerprint = Fp1;
                FPs.Clear();
                FPs.Add(sourceAssemblyFingerprint);
                FPs.AddRange(value);
            }
        }

        public IDagEntityFingerprint CopyInstanceToAssembly_SourceInstanceFP
        {
            get { return Fp2; }
            set { Fp2 = value; }
        }

        public IDagEntityFingerprint CopyInstanceToAssembly_DestinationInstanceFP
        {
            get { return (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        public IDagEntityFingerprint CopyInstanceToAssembly_DestinationAssemblyFP
        {
            get { return Fp1; }
            set { Fp1 = value; }
        }

        public Matrix4x4 CopyInstanceToAssembly_InstanceTransform
        {
            get { return ZeroSumTransform; }
            set { ZeroSumTransform = value; }
        }

        public IDagEntityFingerprint CreateInstance_DestinationAssemblyFP
        {
            get { return Fp1; }
            set { Fp1 = value; }
        }

        public IDagEntityFingerprint CreateInstance_SourceComponentFP
        {
            get { return Fp2; }
            set { Fp2 = value; }
        }

        public IDagEntityFingerprint CreateInstance_DestinationInstanceFP
        {
            get { return (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        public IDagEntityFingerprint ChangeInstanceReference_ChangedInstanceFP
        {
            get { return (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        public IDagEntityFingerprint ChangeInstanceReference_OriginalComponentFP
        {
            get { return Fp1; }
            set { Fp1 = value; }
        }

        public IDagEntityFingerprint ChangeInstanceReference_NewComponentFP
        {
            get { return Fp2; }
            set { Fp2 = value; }
        }

        public IDagEntityFingerprint CollapseAssembly_AssemblyFP
        {
            // An EmptyFingerprint in the slot is reported as null. This lets the rebind in
            // QueryCollapseAssembly fail for an unset assembly instead of hitting a cast error.
            get { return Fingerprint is EmptyFingerprint ? null : (IDagEntityFingerprint)Fingerprint; }
            set { Fingerprint = value; }
        }

        /// <summary>
        /// False only for CreateAssembly, CopyPart and CopyAssembly, and true for every other
        /// action, including any action not named here.
        /// </summary>
        public bool AllowCopyToNewEntity
        {
            get
            {
                return RestuctureAction != ERestructureAction.CreateAssembly &&
                       RestuctureAction != ERestructureAction.CopyPart &&
                       RestuctureAction != ERestructureAction.CopyAssembly;

            }
        }

        /// <summary>
        /// True for the five actions whose Outputs list gets a newly created entity. It is false
        /// for moves, reference changes and collapses, which only act on existing entities.
        /// </summary>
        public bool IsCreateEntityAction
        {
            get
            {
                return RestuctureAction == ERestructureAction.CopyInstanceToAssembly ||
                       RestuctureAction == ERestructureAction.CreateInstance ||
                       RestuctureAction == ERestructureAction.CopyPart ||
                       RestuctureAction == ERestructureAction.CopyAssembly ||
                       RestuctureAction == ERestructureAction.CreateAssembly;
            }
        }

        public bool IsCreateInstanceAction
        {
            get 
            { 
                return RestuctureAction == ERestructureAction.CopyInstanceToAssembly
                    || RestuctureAction == ERestructureAction.CreateInstance; 
            }
        }

        /// <summary>
        /// Given the supplied inputFingerprint, determines if any of the input of the command match this
        /// inputFingerprint.
        /// </summary>
        /// <param name="fingerprint">The inputFingerprint to test against</param>
        /// <returns>true if found, otherwise false</returns>
        public bool ContainsInput(ICoreFingerprint fingerprint)
        {
            // Null entries are skipped, so a missing slot can never match. Equality is decided by
            // the stored fingerprint's own Equals.
            Predicate<ICoreFingerprint> match = item =>
            {
                return item != null && item.Equals(fingerprint);
            };

            // Find returns the first matching element. Because null items never match, a non-null
            // result means a match was found.
            return Inputs.Find(match) != null ? true : false;
        }

        #endregion

        /// <summary>
        /// MemberwiseClone alone would leave the copy sharing the three lists with this object.
        /// Fresh lists are made so that adding or clearing entries on one copy leaves the other
        /// unchanged, but the fingerprint objects inside are still shared.
        /// </summary>
        public override ICommandArgs Clone()
        {
            RestructureProductCmdArgs result = (RestructureProductCmdArgs)MemberwiseClone();
            result.DeepCopy(this);
            result.FPs = new List<IDagEntityFingerprint>();
            result.FPs.AddRange(FPs);
            result.Inputs = new List<ICoreFingerprint>();
            result.Inputs.AddRange(Inputs);
            result.Outputs = new List<ICoreFingerprint>();
            result.Outputs.AddRange(Outputs);
            return result;
        }

        /// <summary>
        /// Reads elements in the order OnWriteXml writes them: ID, RestuctureAction, the FPs block,
        /// then Transform for the move and copy-instance actions only. Inputs and Outputs are not
        /// stored in the file, so they are rebuilt at the end.
        /// </summary>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            if (!reader.ReadToDescendant("ID"))
            {
                throw new Exception("Error parsing CAX file: ID element for RestructureProduct command args not found.");
            }

            // The ID element holds a catalog key, not the fingerprint itself; the catalog turns it
            // into the fingerprint object.
            Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
            // A catalog entry whose text form names the root occurrence is replaced with a
            // dedicated RootAssemblyFingerprint object.
            if (Fingerprint.ToString() == "occurrence name=\"root\"")
            {
                Fingerprint = new RootAssemblyFingerprint();
            }

            // Reading the ID content can leave the reader already on the next element. The
            // IsStartElement check stops ReadToNextSibling from moving past RestuctureAction when
            // the reader is already there.
            if (!reader.IsStartElement("RestuctureAction") && !reader.ReadToNextSibling("RestuctureAction"))
            {
                throw new Exception("Error parsing CAX file: RestuctureAction element for RestructureProduct command args not found.");
            }

            // Enum.Parse throws on a name that does not match an ERestructureAction member, so an
            // unknown action in the file stops the load.
            RestuctureAction = (ERestructureAction)Enum.Parse(typeof(ERestructureAction), reader.ReadElementContentAsString());

            FPs.Clear();
            reader.ReadStartElement("FPs");
            if (reader.NodeType == XmlNodeType.Whitespace)
            {
                // Need to read the spaces in one tab-indented line
                reader.Read();
            }
            // Each FP element is read in file order and appended, so the first becomes Fp1 and the
            // second Fp2. The loop ends at the first node that is not named FP, normally the
            // closing FPs tag.
            while (reader.Name == "FP")
            {
                reader.ReadStartElement("FP");
                var newFP = (IDagEntityFingerprint)fingerprintCatalog.GetFingerprint(reader.ReadString());
                reader.ReadEndElement();

                FPs.Add(newFP);
                reader.Read(); // reads any whitespace until the next element
            }

            // This condition must stay identical to the one in OnWriteXml. Otherwise a transform
            // would be written but never read, or expected but never written.
            if (RestuctureAction == ERestructureAction.CopyInstanceToAssembly ||
                RestuctureAction == ERestructureAction.MoveInstanceToAssembly)
            {
                reader.ReadToNextSibling("Transform");
                ZeroSumTransform = new Matrix4x4();
                ZeroSumTransform.FromString(reader.ReadElementContentAsString());
            }

            // Must come after RestuctureAction and every slot have been loaded, since it chooses
            // and copies slot values based on the action.
            CalculateInputsAndOutputs();

        }

        /// <summary>
        /// Each fingerprint is added to the catalog, and the key it returns is written in its
        /// place. OnReadXml resolves those keys through the same catalog.
        /// </summary>
        protected override void OnWriteXml(XmlWriter inXmlWriter, IFingerprintCatalog fingerprintCatalog)
        {
            inXmlWriter.WriteElementString("ID", fingerprintCatalog.AddToOrUpdateCatalog(Fingerprint));


            inXmlWriter.WriteElementString("RestuctureAction", RestuctureAction.ToString());

            inXmlWriter.WriteStartElement("FPs");
            // FPs entries are written in list order, which preserves which entry becomes Fp1 and
            // Fp2 when read back.
            foreach (var fp in FPs)
            {
                inXmlWriter.WriteStartElement("FP");
                inXmlWriter.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(fp));
                inXmlWriter.WriteEndElement();
            }
            inXmlWriter.WriteEndElement();

            if (RestuctureAction == ERestructureAction.CopyInstanceToAssembly ||
                RestuctureAction == ERestructureAction.MoveInstanceToAssembly)
            {
                inXmlWriter.WriteElementString("Transform", ZeroSumTransform.ToString());
            }
        }

        private ICadDocument GetCadDocument()
        {
            return CoreToolkitFactory.Instance.GetCadDocument();
        }

        /// <summary>
        /// The instance, destination and source assembly are rebound in that order. On the first
        /// failure it returns with that rebind's error message and Success left false. Outputs not
        /// yet reached stay null because they are cleared up front.
        /// </summary>
        public ICommandOutputArgs QueryMoveInstanceToAssembly(out ICadAssembly sourceAssembly, out ICadInstance instance, out ICadAssembly destinationAssembly)
        {
            var output = new CoreCommandOutputArgs();
            sourceAssembly = null;
            destinationAssembly = null;
            string errMsg;
            instance = (ICadInstance)MyRebindFingerprint(MoveInstanceToAssembly_InstanceFP, GetCadDocument(), out errMsg);
            if (instance == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            destinationAssembly = (ICadAssembly)MyRebindFingerprint(MoveInstanceToAssembly_DestinationAssemblyFP, GetCadDocument(), out errMsg);
            if (destinationAssembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            sourceAssembly = (ICadAssembly)MyRebindFingerprint(MoveInstanceToAssembly_SourceAssemblyFP, GetCadDocument(), out errMsg);
            if (sourceAssembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            output.Success = true;
            return output;
        }

        /// <summary>
        /// Wraps CadCommand.RebindFingerprint, passing this args object and a fresh output-args
        /// object. Only the error message is kept from that output; a null result from this method
        /// means the entity was not found.
        /// </summary>
        private ICadDagBase MyRebindFingerprint(ICoreFingerprint inFingerprint, ICadDocument inCadDocument, out string errMsg)
        {
            ICommandOutputArgs cmdOutput = new CoreCommandOutputArgs();
            var result = (ICadDagBase)CadCommand.RebindFingerprint(inFingerprint, inCadDocument, this, ref cmdOutput);
            errMsg = cmdOutput.ErrorMessage;

            return result;
        }

        /// <summary>
        /// Same early-exit pattern, rebinding the source component, the destination assembly and
        /// then the new instance. This assumes the new instance already exists in the document, so
        /// the query describes a completed creation.
        /// </summary>
        public ICommandOutputArgs QueryCreateInstance(out ICadDagComponent component, out ICadAssembly destinationAssembly, out ICadInstance newInstance)
        {
            var output = new CoreCommandOutputArgs();
            destinationAssembly = null;
            newInstance = null;
            string errMsg;
            component = (ICadDagComponent)MyRebindFingerprint(CreateInstance_SourceComponentFP, GetCadDocument(), out errMsg);
            if (component == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            destinationAssembly = (ICadAssembly)MyRebindFingerprint(CreateInstance_DestinationAssemblyFP, GetCadDocument(), out errMsg);
            if (destinationAssembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            newInstance = (ICadInstance)MyRebindFingerprint(CreateInstance_DestinationInstanceFP, GetCadDocument(), out errMsg);
            if (newInstance == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            output.Success = true;
            return output;
        }

        /// <summary>
        /// The source instance is rebound first, then the destination assembly, then the instance
        /// created by the copy. Whichever out parameters come before a failed rebind keep their
        /// found values.
        /// </summary>
        public ICommandOutputArgs QueryCopyInstanceToAssembly(out ICadInstance sourceInstance, out ICadAssembly destinationAssembly, out ICadInstance destinationInstance)
        {
            var output = new CoreCommandOutputArgs();
            destinationAssembly = null;
            destinationInstance = null;
            string errMsg;
            sourceInstance = (ICadInstance)MyRebindFingerprint(CopyInstanceToAssembly_SourceInstanceFP, GetCadDocument(), out errMsg);

            if (sourceInstance == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            destinationAssembly = (ICadAssembly)MyRebindFingerprint(CopyInstanceToAssembly_DestinationAssemblyFP, GetCadDocument(), out errMsg);
            if (destinationAssembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            destinationInstance = (ICadInstance)MyRebindFingerprint(CopyInstanceToAssembly_DestinationInstanceFP, GetCadDocument(), out errMsg);
            if (destinationInstance == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            output.Success = true;
            return output;
        }

        /// <summary>
        /// All three entities must rebind for Success to become true: the changed instance, its
        /// original component and its new component.
        /// </summary>
        public ICommandOutputArgs QueryChangeInstanceReference(out ICadInstance instance, out ICadDagComponent oldComponent, out ICadDagComponent newComponent)
        {
            var output = new CoreCommandOutputArgs();
            oldComponent = null;
            newComponent = null;
            string errMsg;
            instance = (ICadInstance)MyRebindFingerprint(ChangeInstanceReference_ChangedInstanceFP, GetCadDocument(), out errMsg);
            if (instance == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            oldComponent = (ICadDagComponent)MyRebindFingerprint(ChangeInstanceReference_OriginalComponentFP, GetCadDocument(), out errMsg);
            if (oldComponent == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            newComponent = (ICadDagComponent)MyRebindFingerprint(ChangeInstanceReference_NewComponentFP, GetCadDocument(), out errMsg);
            if (newComponent == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            } 

            output.Success = true;
            return output;
        }

        /// <summary>
        /// A collapse needs only the assembly. An EmptyFingerprint slot reaches the rebind as null
        /// through CollapseAssembly_AssemblyFP.
        /// </summary>
        public ICommandOutputArgs QueryCollapseAssembly(out ICadAssembly assembly)
        {
            var output = new CoreCommandOutputArgs();
            string errMsg;
            assembly = (ICadAssembly)MyRebindFingerprint(CollapseAssembly_AssemblyFP, GetCadDocument(), out errMsg);
            if (assembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            output.Success = true;
            return output;
        }

        /// <summary>
        /// Looks up only the newly created assembly, since CreateAssembly has no inputs.
        /// </summary>
        public ICommandOutputArgs QueryCreateAssembly(out ICadAssembly newAssembly)
        {
            var output = new CoreCommandOutputArgs();
            string errMsg;
            newAssembly = (ICadAssembly)MyRebindFingerprint(CreateAssembly_NewAssemblyFP, GetCadDocument(), out errMsg);
            if (newAssembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            output.Success = true;
            return output;
        }

        /// <summary>
        /// The original part is rebound first. The duplicate is rebound only when that succeeds.
        /// </summary>
        public ICommandOutputArgs QueryCopyPart(out ICadPart originalPart, out ICadPart newDuplicatePart)
        {
            var output = new CoreCommandOutputArgs();
            newDuplicatePart = null;
            string errMsg;
            originalPart = (ICadPart)MyRebindFingerprint(CopyPart_SourcePartFP, GetCadDocument(), out errMsg);
            if (originalPart == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            newDuplicatePart = (ICadPart)MyRebindFingerprint(CopyPart_DestinationPartFP, GetCadDocument(), out errMsg);
            if (newDuplicatePart == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            output.Success = true;
            return output;
        }

        /// <summary>
        /// Only the source and the new duplicate assembly are rebound. The copied-instance list in
        /// FPs is not looked up here.
        /// </summary>
        public ICommandOutputArgs QueryCopyAssembly(out ICadAssembly originalAssembly, out ICadAssembly newDuplicateAssembly)
        {
            var output = new CoreCommandOutputArgs();
            newDuplicateAssembly = null;
            string errMsg;
            originalAssembly = (ICadAssembly)MyRebindFingerprint(CopyAssembly_SourceAssemblyFP, GetCadDocument(), out errMsg);
            if (originalAssembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            newDuplicateAssembly = (ICadAssembly)MyRebindFingerprint(CopyAssembly_DestinationAssemblyFP, GetCadDocument(), out errMsg);
            if (newDuplicateAssembly == null)
            {
                output.ErrorMessage = errMsg;
                return output;
            }

            output.Success = true;
            return output;
        }

        /// <summary>
        /// Arguments with a different action never match. With the same action, it is enough for
        /// either the base comparison or a direct Equals between the two Fingerprint slots to
        /// succeed.
        /// </summary>
        public override bool Matches(ICommandArgs arg)
        {
            var restructureArg = arg as IRestructureProductCmdArgs;
            if (restructureArg == null)
                return false;

            if (RestuctureAction != restructureArg.RestuctureAction)
                return false;

            if (!base.Matches(arg) && !Fingerprint.Equals(restructureArg.Fingerprint))
                return false;

            return true;
        }

        public override string ToString()
        {
            // The invariant culture keeps the text the same whatever the machine's locale.
            return string.Format(CultureInfo.InvariantCulture, "RestructureProductCmdArgs {0} Fingerprint: {1}", RestuctureAction, Fingerprint);
        }

        /// <summary>
        /// Clears and refills both lists from the slots that belong to the current action. For
        /// example, CopyInstanceToAssembly gives Inputs of destination assembly and source
        /// instance, and Outputs of the destination instance.
        /// </summary>
        public void CalculateInputsAndOutputs()
        {
            Inputs.Clear();
            Outputs.Clear();
            switch (RestuctureAction)
            {
                // The source assembly in Fp2 is not listed as an input for a move, so fingerprint
                // upkeep driven by Inputs does not touch it.
                case ERestructureAction.MoveInstanceToAssembly:
                    Inputs.Add(MoveInstanceToAssembly_InstanceFP);
                    Inputs.Add(MoveInstanceToAssembly_DestinationAssemblyFP);
                    break;

                case ERestructureAction.CopyInstanceToAssembly:
                    Inputs.Add(CopyInstanceToAssembly_DestinationAssemblyFP);
                    Inputs.Add(CopyInstanceToAssembly_SourceInstanceFP);
                    Outputs.Add(CopyInstanceToAssembly_DestinationInstanceFP);
                    break;

                case ERestructureAction.CreateInstance:
                    Inputs.Add(CreateInstance_DestinationAssemblyFP);
                    Inputs.Add(CreateInstance_SourceComponentFP);
                    Outputs.Add(CreateInstance_DestinationInstanceFP);
                    break;

                case ERestructureAction.CreateAssembly:
                    Outputs.Add(CreateAssembly_NewAssemblyFP);
                    break;


                case ERestructureAction.CopyPart:
                    Inputs.Add(CopyPart_SourcePartFP);
                    Outputs.Add(CopyPart_DestinationPartFP);
                    break;

                case ERestructureAction.CopyAssembly:
                    Inputs.Add(CopyAssembly_SourceAssemblyFP);
                    Outputs.Add(CopyAssembly_DestinationAssemblyFP);
                    break;

                // A reference change creates nothing, so all three of its fingerprints count as
                // inputs.
                case ERestructureAction.ChangeInstanceReference:
                    Inputs.Add(ChangeInstanceReference_ChangedInstanceFP);
                    Inputs.Add(ChangeInstanceReference_OriginalComponentFP);
                    Inputs.Add(ChangeInstanceReference_NewComponentFP);
                    break;

                case ERestructureAction.CollapseAssembly:
                    Inputs.Add(CollapseAssembly_AssemblyFP);
                    break;

                // Any action without a case here throws, so every new ERestructureAction member
                // needs a case before its args can be read from XML.
                default:
                    throw new NotImplementedException();
            }
        }

        #region IScriptCmdArgs Support

        /// <summary>
        /// Only collapse supports query-driven execution, and every other action throws at once.
        /// The targeted entities are the assemblies referenced by the assembly occurrences in the
        /// result set; other entity kinds are dropped. For each target, the returned delegate
        /// writes its fingerprint into a fresh args object, and a new command is built per call.
        /// </summary>
        public override void PrepareForQuery(ICadProduct product, ICadEntity[] resultSet, out IEnumerable<ICadEntity> targetedEntities, out Action<ICommandArgs, ICadEntity> setupArgsAction, out Func<ICadCommand> createCommandFunc)
        {
            if (RestuctureAction != ERestructureAction.CollapseAssembly)
            {
                throw new NotImplementedException("Action type not supported on queries.");
            }

            // This LINQ query is deferred. The result set is filtered and projected only when the
            // caller enumerates targetedEntities.
            targetedEntities = from assemblyOccurrence in resultSet.OfType<ICadAssemblyOccurrence>()
                               select assemblyOccurrence.ReferencedAssembly;

            setupArgsAction = (args, entity) =>
            {
                ((IRestructureProductCmdArgs)args).CollapseAssembly_AssemblyFP = (IDagEntityFingerprint)entity.Fingerprint;
            };

            createCommandFunc = () => new RestructureProductCmd();
        }
        /// <summary>
        /// Changes only the command type, and only when the action is already CollapseAssembly.
        /// Every other action throws InvalidOperationException and leaves the object unchanged.
        /// </summary>
        public void ConvertToCollapseAssemblyArgs()
        {
            if (RestuctureAction == ERestructureAction.CollapseAssembly)
            {
                CadCommandType = ECadCommandType.CollapseAssembly;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Cannot convert Restructure Args with action type '{0}' to Collapse Assembly Args", RestuctureAction));
            }
        }
        
        #endregion
    }
}
