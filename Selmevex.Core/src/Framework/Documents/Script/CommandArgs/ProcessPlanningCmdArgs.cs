/*
 * Stores the arguments of a process-planning command and moves them to and from XML. The state has
 * three parts: a user-defined plan table keyed by step name, a map from each step to component
 * fingerprints with an additive flag, and per-step scene information that holds fingerprints
 * instead of live occurrences. Callers add or remove assignments and scene information, and
 * RemoveFingerprint removes one fingerprint from both maps. Clone copies all three parts so the
 * copy shares no collections. OnWriteXml always writes format version 5, and OnReadXml picks a
 * parsing branch from the version attribute it reads, so files in older formats still load.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Interfaces;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public class ProcessPlanningCmdArgs : CadCommandArgs, IProcessPlanningCmdArgs
    {
        /// <summary>
        /// Scene information per step, keyed by fingerprint. Entries are replaced whole and never
        /// edited in place: SetAdditionalSceneInfo and RemoveFingerprint both build a new
        /// ProcessStepAdditionalSceneInfo. This lets Clone share entries through a shallow
        /// dictionary copy.
        /// </summary>
        private Dictionary<LinkingText, ProcessStepAdditionalSceneInfo> stepToAdditionalSceneInfoMap = new Dictionary<LinkingText, ProcessStepAdditionalSceneInfo>();
        /// <summary>
        /// Step name, then fingerprint, then flag. True means additive; a false flag is written to
        /// XML as the SUB attribute.
        /// </summary>
        private MapMap<LinkingText, ICoreFingerprint, bool> stepToFingerprintMap = new MapMap<LinkingText, ICoreFingerprint, bool>(1000, 100);
        /// <summary>
        /// Written as the Version attribute of ProcessPlanTableId. OnReadXml compares the version
        /// it reads against the values 2, 3, 4 and above 4.
        /// </summary>
        private const int latestProcessPlanningVersion = 5;

        public ProcessPlanningCmdArgs(string commandName) : base(commandName)
        {
            // Step is the primary key, so each step name can appear in only one row; adding a row
            // with a duplicate Step value makes DataTable throw a ConstraintException.
            var processKey = UserDefinedProcessPlan.Columns.Add("Step", typeof(LinkingText));
            this.UserDefinedProcessPlan.Columns.Add("Level", typeof(int));
            this.UserDefinedProcessPlan.Columns.Add("Description", typeof(LinkingText));
            UserDefinedProcessPlan.PrimaryKey = new[] { processKey };
        }

        public void AssignToProcessStep(LinkingText processStepName, ICadComponentOccurrence occurrence, bool isAdditive)
        {
            // The stored key is the occurrence's fingerprint, so the assignment is not tied to the
            // occurrence object.
            stepToFingerprintMap[processStepName, occurrence.Fingerprint] = isAdditive;
        }

        public bool Unassign(LinkingText processStepName, ICadComponentOccurrence occurrence, ICadProduct product)
        {
            // Each fingerprint stored under the step is resolved through the product, and the
            // resolved occurrence is compared with the given one. A match can therefore be found
            // even when the stored fingerprint is not the same object as occurrence.Fingerprint.
            // Only the first match is removed.
            var fingerprintToRemove = stepToFingerprintMap.GetInnerKeys(processStepName).Where(fp => Equals(product.FindOccurrenceByFingerprint(fp), occurrence)).FirstOrDefault();
            if (fingerprintToRemove == null)
                return false;
            return stepToFingerprintMap.RemoveInnerKeyAndRemoveOuterKeyIfEmpty(processStepName, fingerprintToRemove);
        }

        public void RemoveFingerprint(ICoreFingerprint fingerprint)
        {
            // The step keys are copied to an array first, because removing a step whose last
            // fingerprint goes away would otherwise change the collection being enumerated.
            foreach (var step in stepToFingerprintMap.OuterKeys.ToArray())
                stepToFingerprintMap.RemoveInnerKeyAndRemoveOuterKeyIfEmpty(step, fingerprint);

            // The keys are copied to an array so that replacing entries inside the loop does not
            // disturb the enumeration.
            foreach (var step in stepToAdditionalSceneInfoMap.Keys.ToArray())
            {
                var info = stepToAdditionalSceneInfoMap[step];
                var cameraSettings = info.CameraSettings;
                var visibleOccurrences = info.VisibleChildOccurrences.Where(fp => fp != fingerprint).ToArray();
                var placements = info.PlacementInfo.Where(p => p.Key != fingerprint).ToArray();
                var colors = info.ColorInfo.Where(c => c.Key != fingerprint).ToArray();
                // The camera settings are kept and the three lists are rebuilt without the
                // fingerprint. A step keeps its entry even if all three lists end up empty.
                stepToAdditionalSceneInfoMap[step] = new ProcessStepAdditionalSceneInfo(cameraSettings, visibleOccurrences, placements, colors);
            }
        }

        public override IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            // Reports exactly one usage, for the workspace attribute named by ProcessPlanTableId.
            // The display name is empty when the workspace type has no such attribute, for example
            // while the id is still InvalidId.
            var attr = StandardDynamicObjectTypes.WorkspaceType.GetAttribute(ProcessPlanTableId);
            return new[]
            {
                new AttributeUsage(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.WorkspaceType.Id, ProcessPlanTableId), (attr != null ? attr.DisplayName : ""), "Process Planning")
            };
        }

        public IEnumerable<KeyValuePair<LinkingText, ProcessStepAdditionalSceneInfo>> StepToAdditionalSceneInfoMap
        {
            get { return this.stepToAdditionalSceneInfoMap; }
        }

        public IEnumerable<Tuple<LinkingText, ICoreFingerprint, bool>> Associations
        {
            get
            {
                // Flattens the nested map into (step, fingerprint, isAdditive) triples. Evaluation
                // is lazy, so the triples reflect the map at the moment they are enumerated; Clone
                // relies on this to rebuild its map.
                return stepToFingerprintMap.OuterKeys.SelectMany(step => stepToFingerprintMap.GetInnerKeys(step), (step, fp) => new Tuple<LinkingText, ICoreFingerprint, bool>(step, fp, stepToFingerprintMap[step, fp]));
            }
        }

        public void SetAdditionalSceneInfo(LinkingText processStepName, ProcessStepEvaluatedAdditionalSceneInfo additionalSceneInfo)
        {
            // Passing null clears the step's scene information instead of storing an empty one.
            if (additionalSceneInfo == null)
            {
                stepToAdditionalSceneInfoMap.Remove(processStepName);
                return;
            }
            // Occurrences are reduced to their fingerprints here. The stored information keeps no
            // live occurrence objects, and OnWriteXml can put fingerprints straight into the
            // catalog.
            var visibleChildOccurrenceFingerPrints = additionalSceneInfo.VisibleChildOccurrences.Select(o => o.Fingerprint).ToArray();
            var placementInfo = additionalSceneInfo.PlacementInfo.Select(p => new KeyValuePair<ICoreFingerprint, PlacementInfo>(p.Key.Fingerprint, p.Value)).ToArray();
            var colorInfo = additionalSceneInfo.ColorInfo.Select(c => new KeyValuePair<ICoreFingerprint, Color4f>(c.Key.Fingerprint, c.Value)).ToArray();
            stepToAdditionalSceneInfoMap[processStepName] = new ProcessStepAdditionalSceneInfo(additionalSceneInfo.CameraSettings, visibleChildOccurrenceFingerPrints, placementInfo, colorInfo);
        }

        public override ICommandArgs Clone()
        {
            // MemberwiseClone copies references only, so the two maps and the table are replaced
            // below. ProcessPlanTableId stays as copied.
            var clone = (ProcessPlanningCmdArgs)MemberwiseClone();
            clone.stepToAdditionalSceneInfoMap = new Dictionary<LinkingText, ProcessStepAdditionalSceneInfo>(stepToAdditionalSceneInfoMap);
            // The fingerprint map is rebuilt entry by entry from Associations instead of being
            // copied, with the same capacities as the field initializer.
            clone.stepToFingerprintMap = new MapMap<LinkingText, ICoreFingerprint, bool>(1000, 100);
            foreach (var association in Associations)
                clone.stepToFingerprintMap.Add(association.Item1, association.Item2, association.Item3);
            // DataTable.Copy copies the schema (including the Step primary key) and the rows, so
            // edits to the clone's plan do not reach this instance.
            clone.UserDefinedProcessPlan = UserDefinedProcessPlan.Copy();
            return clone;
        }

        [SuppressMessage("Microsoft.Usage", "CA2241:ProvideCorrectArgumentsToFormattingMethods", Justification = "This operation is performed using CultureInfo.InvariantCulture.")]
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // A missing Version attribute gives versionIndex 0. In that case only the table id is
            // read and every branch below is skipped.
            reader.ReadToFollowing("ProcessPlanTableId");
            var version = reader.GetAttribute("Version");
            var versionIndex = 0;
            if (version != null)
                versionIndex = int.Parse(version, CultureInfo.InvariantCulture);
            ProcessPlanTableId = new DynamicAttributeId(reader.ReadElementContentAsString());
            // Formats from version 2 onward carry the user-defined table. The reader may already
            // be positioned on it after ReadElementContentAsString; otherwise it moves to the
            // sibling of that name.
            if (versionIndex > 1)
            {
                if (reader.NodeType != XmlNodeType.Element || reader.Name != "UserDefinedProcessPlan")
                    reader.ReadToNextSibling("UserDefinedProcessPlan");
                this.UserDefinedProcessPlan = (DataTable)AttributeXmlHelpers.ConvertValueFromXml(reader, typeof(DataTable), false);
                // A table saved with the older "Process" key column is renamed to "Step", and the
                // key is then set again. For example, a version 2 table with columns Process,
                // Level and Description ends up keyed on Step.
                if (this.UserDefinedProcessPlan.Columns.Contains("Process"))
                {
                    this.UserDefinedProcessPlan.Columns["Process"].ColumnName = "Step";
                }
                this.UserDefinedProcessPlan.PrimaryKey = new[] { this.UserDefinedProcessPlan.Columns["Step"] };
            }

            // Version 3 stores only a camera per step, in SCA elements. Each one becomes scene
            // information with empty occurrence, placement and color lists, and no fingerprint
            // assignments are read.
            if (versionIndex == 3)
            {
                reader.ReadToNextSibling("StepCameraAssignments");
                if (!reader.IsEmptyElement)
                {
                    if (reader.ReadToDescendant("SCA"))
                    {
                        do
                        {
                            var step = LinkingText.From(reader.GetAttribute("Name"));
                            var cameraSettings = new CameraSettings();
                            cameraSettings.ReadXml(reader);
                            SetAdditionalSceneInfo(step, new ProcessStepEvaluatedAdditionalSceneInfo(cameraSettings, new ICadChildOccurrence[0], new List<KeyValuePair<ICadComponentOccurrence, PlacementInfo>>(), new KeyValuePair<ICadPartOccurrence, Color4f>[0]));
                        }
                        while (reader.ReadToNextSibling("SCA"));
                    }
                    // Consumes the closing StepCameraAssignments tag so the reader ends up past
                    // the element.
                    reader.ReadEndElement();
                }
            }

            // Version 4 has PSA elements that carry an optional IsSubtractive attribute and, when
            // POS is present, the camera settings on the PSA element itself.
            if (versionIndex == 4)
            {
                reader.ReadToNextSibling("ProcessStepAssignments");
                if (!reader.IsEmptyElement)
                {
                    if (reader.ReadToDescendant("PSA"))
                    {
                        do
                        {
                            var step = LinkingText.From(reader.GetAttribute("Name"));
                            var subtractive = reader.GetAttribute("IsSubtractive");
                            var additive = false;
                            if (subtractive != null)
                            {
                                additive = bool.Parse(subtractive);
                            }
                            if (reader.GetAttribute("POS") != null)
                            {
                                var cameraSettings = new CameraSettings();
                                cameraSettings.ReadXml(reader);
                                SetAdditionalSceneInfo(step, new ProcessStepEvaluatedAdditionalSceneInfo(cameraSettings, new ICadChildOccurrence[0], new List<KeyValuePair<ICadComponentOccurrence, PlacementInfo>>(), new KeyValuePair<ICadPartOccurrence, Color4f>[0]));
                            }
                            // Child O elements of a non-empty PSA are the step's fingerprint
                            // assignments; ReadEndElement then closes the PSA.
                            if (!reader.IsEmptyElement)
                            {
                                if (reader.ReadToDescendant("O"))
                                {
                                    do
                                    {
                                        var fp = fingerprintCatalog.GetFingerprint(reader.GetAttribute("FP"));
                                        this.stepToFingerprintMap.Add(step, fp, !additive);
                                    } while (reader.ReadToNextSibling("O"));
                                }
                                reader.ReadEndElement();
                            }
                        }
                        while (reader.ReadToNextSibling("PSA"));
                    }
                    reader.ReadEndElement();
                }
            }

            // Layout written by OnWriteXml: each PSA has an optional ASI child for scene
            // information, followed by O children for the assignments.
            if (versionIndex > 4)
            {
                reader.ReadToNextSibling("ProcessStepAssignments");
                if (!reader.IsEmptyElement)
                {
                    if (reader.ReadToDescendant("PSA"))
                    {
                        do
                        {
                            var step = LinkingText.From(reader.GetAttribute("Name"));
                            if (step == null)
                                throw new NullReferenceException("Process step assignments must specify the name of the process step!");
                            if (!reader.IsEmptyElement)
                            {
                                // Moves past whitespace and other non-element nodes to the first
                                // child element, which is either ASI or O.
                                reader.Read();
                                while (!reader.IsStartElement())
                                    reader.Read();
                                if (reader.Name == "ASI")
                                {
                                    // The camera settings are read from the ASI element before its
                                    // children are scanned.
                                    var cameraSettings = new CameraSettings();
                                    cameraSettings.ReadXml(reader);
                                    var childOccurrences = new List<ICoreFingerprint>();
                                    var placementInfo = new List<KeyValuePair<ICoreFingerprint, PlacementInfo>>();
                                    if (!reader.IsEmptyElement)
                                    {
                                        // The loop runs until the ASI end tag. O children become
                                        // visible occurrences, and the P elements inside PI become
                                        // placements; other names are ignored.
                                        while (reader.Read())
                                        {
                                            if (reader.NodeType != XmlNodeType.EndElement)
                                            {
                                                switch (reader.Name)
                                                {
                                                    case "O":
                                                        childOccurrences.Add(fingerprintCatalog.GetFingerprint(reader.GetAttribute("FP")));
                                                        break;
                                                    case "PI":
                                                        if (reader.ReadToDescendant("P"))
                                                        {
                                                            do
                                                            {
                                                                var placement = new Matrix4x4(reader.GetAttribute("T"));
                                                                var coordSys = new Matrix4x4(reader.GetAttribute("C"));
                                                                var animPlacement = new Matrix4x4(reader.GetAttribute("TA"));
                                                                var animCoordSys = new Matrix4x4(reader.GetAttribute("CA"));
                                                                // ReadElementString consumes the whole P element and
                                                                // leaves the reader on the node after it. The loop
                                                                // condition therefore first checks whether the
                                                                // reader already sits on the next P before calling
                                                                // ReadToNextSibling.
                                                                var fp = fingerprintCatalog.GetFingerprint(reader.ReadElementString());
                                                                placementInfo.Add(new KeyValuePair<ICoreFingerprint, PlacementInfo>(fp, new PlacementInfo(placement, coordSys, animPlacement, animCoordSys)));
                                                            }
                                                            while ((reader.NodeType == XmlNodeType.Element && reader.Name == "P") || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("P")));
                                                        }
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                            else if (reader.Name == "ASI")
                                                break;
                                        }
                                        reader.ReadEndElement();
                                    }
                                    // Colors are not stored in the XML, so scene information
                                    // loaded here always has an empty color list.
                                    this.stepToAdditionalSceneInfoMap[step] = new ProcessStepAdditionalSceneInfo(cameraSettings, childOccurrences.ToArray(), placementInfo.ToArray(), new KeyValuePair<ICoreFingerprint, Color4f>[0]);
                                    // After ASI, the reader is moved to the step's first O unless
                                    // it is already there or on the PSA end tag.
                                    if (!reader.IsStartElement("O") && reader.NodeType != XmlNodeType.EndElement)
                                        reader.ReadToNextSibling("O");
                                }
                                if(reader.Name == "O")
                                {
                                    do
                                    {
                                        var fp = fingerprintCatalog.GetFingerprint(reader.GetAttribute("FP"));
                                        // Only the presence of SUB counts and its value is
                                        // ignored; a missing SUB stores the additive flag true.
                                        var subtractive = reader.GetAttribute("SUB") != null;
                                        this.stepToFingerprintMap.Add(step, fp, !subtractive);
                                    } while (reader.ReadToNextSibling("O"));
                                }
                                // Consumes the PSA end tag. The loop condition then accepts a PSA
                                // the reader is already on, or searches for the next one.
                                reader.ReadEndElement();
                            }
                        }
                        while (reader.IsStartElement("PSA") || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("PSA")));
                    }
                    // Closes ProcessStepAssignments.
                    reader.ReadEndElement();
                }
            }
        }
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("ProcessPlanTableId");
            // The version is always the latest value, so every file written here is read through
            // the versionIndex > 4 branch.
            writer.WriteAttributeString("Version", latestProcessPlanningVersion.ToString(CultureInfo.InvariantCulture));
            writer.WriteString(ProcessPlanTableId.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("UserDefinedProcessPlan");
            AttributeXmlHelpers.ConvertValueToXmlAndWriteString(writer, typeof(DataTable), this.UserDefinedProcessPlan);
            writer.WriteEndElement();

            writer.WriteStartElement("ProcessStepAssignments");
            // Steps are taken from both maps without duplicates. A step that has only scene
            // information, or only assignments, still gets one PSA element.
            foreach (var step in stepToFingerprintMap.OuterKeys.Concat(stepToAdditionalSceneInfoMap.Keys).Distinct())
            {
                writer.WriteStartElement("PSA");
                writer.WriteAttributeString("Name", step.ToString());

                ProcessStepAdditionalSceneInfo additionalInfo;
                stepToAdditionalSceneInfoMap.TryGetValue(step, out additionalInfo);
                // ASI is left out when the step has no scene information; the reader treats it as
                // optional.
                if (additionalInfo != null)
                {
                    writer.WriteStartElement("ASI");    //Additional Scene Information
                    ((CameraSettings)additionalInfo.CameraSettings).WriteXml(writer);
                    foreach (var childOccurrence in additionalInfo.VisibleChildOccurrences)
                    {
                        writer.WriteStartElement("O");
                        // AddToOrUpdateCatalog returns the string key that OnReadXml passes back
                        // to GetFingerprint.
                        writer.WriteAttributeString("FP", fingerprintCatalog.AddToOrUpdateCatalog(childOccurrence));
                        writer.WriteEndElement();
                    }

                    // PI is written only when there are placements. Colors are never written.
                    if (additionalInfo.PlacementInfo.Length != 0)
                    {
                        writer.WriteStartElement("PI");
                        foreach (var placement in additionalInfo.PlacementInfo)
                        {
                            writer.WriteStartElement("P");
                            // The four matrices are written as attributes and the fingerprint key
                            // as the element text, matching the read order T, C, TA, CA, then
                            // ReadElementString.
                            writer.WriteAttributeString("T", placement.Value.Placement.ToString());
                            writer.WriteAttributeString("C", placement.Value.CoordinateSystem.ToString());
                            writer.WriteAttributeString("TA", placement.Value.AnimationPlacement.ToString());
                            writer.WriteAttributeString("CA", placement.Value.AnimationCoordinateSystem.ToString());
                            writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(placement.Key));
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                foreach (var fp in stepToFingerprintMap.GetInnerKeys(step))
                {
                    writer.WriteStartElement("O");
                    writer.WriteAttributeString("FP", fingerprintCatalog.AddToOrUpdateCatalog(fp));
                    // SUB is written only for subtractive (false) flags, because the reader treats
                    // a missing SUB as additive.
                    if (!stepToFingerprintMap[step, fp])
                        writer.WriteAttributeString("SUB", true.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public override bool Matches(ICommandArgs arg)
        {
            // Matching is by type alone, so any two process-planning argument sets match whatever
            // their contents.
            return arg is ProcessPlanningCmdArgs;
        }

        public void FixFingerprintEntityIds(ICadProduct product)
        {
            // Runs the fixup on every fingerprint in the assignment map through the map's fixup
            // helper. Fingerprints held in the scene information are not passed through it.
            stepToFingerprintMap.HashcodeSafeInnerKeyFixup(fp => ((CoreFingerprint)fp).FixFingerprintEntityIds(product));
        }

        public void AddMissingFingerprintInformation(ICadProduct product)
        {
            // Same route as FixFingerprintEntityIds, and it likewise covers only the assignment
            // map.
            stepToFingerprintMap.HashcodeSafeInnerKeyFixup(fp => ((CoreFingerprint)fp).AddMissingFingerprintInformation(product));
        }

        /// <summary>
        /// Stays InvalidId until it is set or read from XML.
        /// </summary>
        public DynamicAttributeId ProcessPlanTableId { get; set; } = DynamicAttributeId.InvalidId;
        /// <summary>
        /// The setter is private, and only Clone and OnReadXml replace the table. A table loaded
        /// from version 0 or 1 data is the constructor's table with its three columns.
        /// </summary>
        public DataTable UserDefinedProcessPlan { get; private set; } = new DataTable("User Defined Table");
    }
}
