using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Selmevex.Core.Collections;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The evaluated process plan of a product: which table holds the plan (a workspace table
    /// attribute or the user-defined table), which occurrences each step adds or removes, and the
    /// scene each step shows.
    /// </summary>
    public partial class ProcessPlanningInfo
    {
        /// <summary>
        /// The plan attribute id that stands for the user-defined table instead of a workspace
        /// table attribute.
        /// </summary>
        public static readonly DynamicAttributeId UserDefinedProcessPlanId = new DynamicAttributeId(new Guid("d0145a01-847d-4cfb-ae2b-d8769b8f8daa"), "User Defined Process Plan");

        private readonly Dictionary<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo> additionalSceneInfo;

        // Steps in the order they were first assigned, each with its occurrences in assignment
        // order; the flag is true for an added occurrence and false for a removed one.
        private readonly List<LinkingText> assignedSteps = new List<LinkingText>();
        private readonly Dictionary<LinkingText, List<Tuple<ICadComponentOccurrence, bool>>> stepAssignments =
            new Dictionary<LinkingText, List<Tuple<ICadComponentOccurrence, bool>>>();

        public ProcessPlanningInfo(
            DynamicAttributeId processPlanAttributeId,
            DataTable userDefinedTable,
            IDictionary<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo> additionalSceneInfo)
        {
            ProcessPlanAttributeId = processPlanAttributeId;
            UserDefinedTable = userDefinedTable;
            this.additionalSceneInfo = additionalSceneInfo != null
                ? new Dictionary<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo>(additionalSceneInfo)
                : new Dictionary<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo>();
        }

        /// <summary>
        /// Gets the workspace table attribute holding the plan, <see cref="UserDefinedProcessPlanId"/>
        /// for the user-defined table, or the invalid id when there is no plan.
        /// </summary>
        public DynamicAttributeId ProcessPlanAttributeId { get; }

        /// <summary>
        /// Gets the user-defined plan table, or null.
        /// </summary>
        public DataTable UserDefinedTable { get; }

        /// <summary>
        /// Gets, for every step by name, the occurrences it adds (true) or removes (false).
        /// </summary>
        public IEnumerable<KeyValuePair<string, IEnumerable<Tuple<ICadComponentOccurrence, bool>>>> StepAssignments
        {
            get
            {
                return assignedSteps.Select(step => new KeyValuePair<string, IEnumerable<Tuple<ICadComponentOccurrence, bool>>>(
                    step.ToString(), stepAssignments[step].AsReadOnly()));
            }
        }

        /// <summary>
        /// Records that the step adds (isAdditive true) or removes the occurrence. A second
        /// assignment of the same occurrence to the same step replaces the first.
        /// </summary>
        public void AddAssociation(LinkingText step, ICadComponentOccurrence occurrence, bool isAdditive)
        {
            List<Tuple<ICadComponentOccurrence, bool>> assignments;
            if (!stepAssignments.TryGetValue(step, out assignments))
            {
                assignments = new List<Tuple<ICadComponentOccurrence, bool>>();
                stepAssignments.Add(step, assignments);
                assignedSteps.Add(step);
            }

            assignments.RemoveAll(a => Equals(a.Item1, occurrence));
            assignments.Add(Tuple.Create(occurrence, isAdditive));
        }

        /// <summary>
        /// Drops an occurrence that left the product from the step assignments and step scenes.
        /// </summary>
        public void RemoveOccurrence(ICadOccurrence occurrence)
        {
            foreach (var assignments in stepAssignments.Values)
            {
                assignments.RemoveAll(a => Equals(a.Item1, occurrence));
            }

            foreach (var step in additionalSceneInfo.Keys.ToArray())
            {
                var info = additionalSceneInfo[step];
                if (info.VisibleChildOccurrences.Any(o => Equals(o, occurrence))
                    || info.PlacementInfo.Any(p => Equals(p.Key, occurrence))
                    || info.ColorInfo.Any(c => Equals(c.Key, occurrence)))
                {
                    additionalSceneInfo[step] = new ProcessStepEvaluatedAdditionalSceneInfo(
                        info.CameraSettings,
                        info.VisibleChildOccurrences.Where(o => !Equals(o, occurrence)).ToArray(),
                        info.PlacementInfo.Where(p => !Equals(p.Key, occurrence)),
                        info.ColorInfo.Where(c => !Equals(c.Key, occurrence)).ToArray());
                }
            }
        }

        /// <summary>
        /// Gets the table that holds the plan, or null when there is none. tableAttributeId gets
        /// the plan attribute id, tableName the name the table is shown under and stepColumnName
        /// the column that names the steps.
        /// </summary>
        public DataTable GetWorkInstructionTable(ICadProduct product, out DynamicAttributeId tableAttributeId, out string tableName, out string stepColumnName)
        {
            tableAttributeId = ProcessPlanAttributeId;
            tableName = null;
            stepColumnName = null;

            DataTable table = null;
            if (ProcessPlanAttributeId == UserDefinedProcessPlanId)
            {
                table = UserDefinedTable;
                tableName = table?.TableName;
            }
            else if (ProcessPlanAttributeId != DynamicAttributeId.InvalidId)
            {
                var workspace = product?.Workspace as IDynamicObject;
                if (workspace != null && workspace.HasAttribute(ProcessPlanAttributeId))
                {
                    table = workspace.GetAttributeValue(ProcessPlanAttributeId) as DataTable;
                    tableName = StandardDynamicObjectTypes.WorkspaceType.GetAttribute(ProcessPlanAttributeId)?.DisplayName
                                ?? ProcessPlanAttributeId.Name;
                }
            }

            if (table != null)
            {
                stepColumnName = GetStepColumnName(table);
            }
            return table;
        }

        /// <summary>
        /// Gets one dynamic object of the process step type for every row of the plan table.
        /// </summary>
        public IEnumerable<IDynamicObject> GetProcessStepRecords(ICadProduct product)
        {
            DataTable table = GetWorkInstructionTable(product, out _, out _, out _);
            if (table == null)
            {
                return new IDynamicObject[0];
            }

            var records = new List<IDynamicObject>(table.Rows.Count);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                records.Add(new ProcessStep(table.Rows[i], i));
            }
            return records;
        }

        /// <summary>
        /// Copies the plan onto a product in which assemblies have been collapsed. Occurrences are
        /// found again by fingerprint; an assigned occurrence that no longer exists is replaced by
        /// its nearest ancestor that does, and scene entries that cannot be found are dropped.
        /// </summary>
        public ProcessPlanningInfo CopyAndFixupForCollapse(ICadProduct collapsedProduct)
        {
            var sceneInfo = new Dictionary<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo>();
            foreach (var entry in additionalSceneInfo)
            {
                var info = entry.Value;
                var visible = info.VisibleChildOccurrences
                    .Select(o => collapsedProduct.FindHideableEntityByFingerprint(o.Fingerprint) as ICadChildOccurrence)
                    .Where(o => o != null)
                    .ToArray();
                var placements = new List<KeyValuePair<ICadComponentOccurrence, PlacementInfo>>();
                foreach (var placement in info.PlacementInfo)
                {
                    var occurrence = collapsedProduct.FindHideableEntityByFingerprint(placement.Key.Fingerprint) as ICadComponentOccurrence;
                    if (occurrence != null)
                    {
                        placements.Add(new KeyValuePair<ICadComponentOccurrence, PlacementInfo>(occurrence, placement.Value));
                    }
                }
                var colors = new List<KeyValuePair<ICadPartOccurrence, Color4f>>();
                foreach (var color in info.ColorInfo)
                {
                    var occurrence = collapsedProduct.FindEntityByFingerprint(color.Key.Fingerprint) as ICadPartOccurrence;
                    if (occurrence != null)
                    {
                        colors.Add(new KeyValuePair<ICadPartOccurrence, Color4f>(occurrence, color.Value));
                    }
                }
                sceneInfo.Add(entry.Key, new ProcessStepEvaluatedAdditionalSceneInfo(info.CameraSettings, visible, placements, colors.ToArray()));
            }

            var copy = new ProcessPlanningInfo(ProcessPlanAttributeId, UserDefinedTable, sceneInfo);
            foreach (var step in assignedSteps)
            {
                foreach (var assignment in stepAssignments[step])
                {
                    var occurrence = FindSurvivingOccurrence(collapsedProduct, assignment.Item1);
                    if (occurrence != null)
                    {
                        copy.AddAssociation(step, occurrence, assignment.Item2);
                    }
                }
            }
            return copy;
        }

        private static ICadComponentOccurrence FindSurvivingOccurrence(ICadProduct product, ICadComponentOccurrence occurrence)
        {
            var current = occurrence;
            while (current != null)
            {
                var found = product.FindOccurrenceByFingerprint(current.Fingerprint);
                if (found != null)
                {
                    return found;
                }
                current = current.Parent;
            }
            return null;
        }

        /// <summary>
        /// The primary key column names the steps; a table without one uses its "Step" or
        /// "Process" column, or else its first column.
        /// </summary>
        private static string GetStepColumnName(DataTable table)
        {
            if (table.PrimaryKey.Length > 0)
            {
                return table.PrimaryKey[0].ColumnName;
            }
            if (table.Columns.Contains("Step"))
            {
                return "Step";
            }
            if (table.Columns.Contains("Process"))
            {
                return "Process";
            }
            return table.Columns.Count > 0 ? table.Columns[0].ColumnName : null;
        }

        /// <summary>
        /// One row of the plan table as a dynamic object: each column is the attribute of the
        /// process step type with the column's name, and the step index is its position in the
        /// table.
        /// </summary>
        private sealed class ProcessStep : DynamicObjectHolder
        {
            private readonly int stepIndex;

            public ProcessStep(DataRow row, int stepIndex)
                : base(StandardDynamicObjectTypes.ProcessStepType)
            {
                this.stepIndex = stepIndex;
                foreach (IDynamicAttributeType attribute in ObjectType.Attributes)
                {
                    if (attribute.Id == ProcessStepRecord.ProcessStepIndexId)
                    {
                        Values.SetOriginalValue(attribute.Id, stepIndex);
                    }
                    else if (row.Table.Columns.Contains(attribute.Id.Name))
                    {
                        object value = row[attribute.Id.Name];
                        Values.SetOriginalValue(attribute.Id, value is DBNull ? null : value);
                    }
                }
            }

            public override DynamicObjectId UniqueId
            {
                get { return new DynamicObjectId(ObjectType.Id, stepIndex); }
            }
        }
    }
}
