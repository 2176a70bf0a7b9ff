using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>Queries of the process planning tab: assignments by step and occurrence, step scenes and buildouts.</summary>
    public partial class ProcessPlanningInfo
    {
        /// <summary>The steps that have assignments, in the order they were first assigned.</summary>
        public IEnumerable<LinkingText> AssignedSteps
        {
            get { return assignedSteps.AsReadOnly(); }
        }

        /// <summary>The scene (camera, visible children, placements, colors) stored for each step.</summary>
        public IEnumerable<KeyValuePair<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo>> AdditionalSceneInfoCollection
        {
            get { return additionalSceneInfo.ToArray(); }
        }

        /// <summary>True when any step adds or removes an occurrence.</summary>
        public bool IsAnyOccurrenceAssociatedWithAProcessStep
        {
            get { return stepAssignments.Values.Any(assignments => assignments.Count > 0); }
        }

        public bool HasAssignments(LinkingText step)
        {
            List<Tuple<ICadComponentOccurrence, bool>> assignments;
            return step != null && stepAssignments.TryGetValue(step, out assignments) && assignments.Count > 0;
        }

        /// <summary>The occurrences the step adds (true) or removes (false), in assignment order.</summary>
        public IEnumerable<Tuple<ICadComponentOccurrence, bool>> GetStepAssignments(LinkingText step)
        {
            List<Tuple<ICadComponentOccurrence, bool>> assignments;
            return step != null && stepAssignments.TryGetValue(step, out assignments)
                ? assignments.ToArray()
                : new Tuple<ICadComponentOccurrence, bool>[0];
        }

        /// <summary>The steps that add (true) or remove (false) the occurrence, in step order.</summary>
        public IEnumerable<Tuple<LinkingText, bool>> GetProcessStepAssignments(ICadComponentOccurrence occurrence)
        {
            foreach (var step in assignedSteps)
            {
                foreach (var assignment in stepAssignments[step])
                {
                    if (Equals(assignment.Item1, occurrence))
                    {
                        yield return Tuple.Create(step, assignment.Item2);
                    }
                }
            }
        }

        /// <summary>
        /// True when the step adds or removes the occurrence; wasAssignedToDifferentStep is set
        /// when another step does.
        /// </summary>
        public bool GetProcessStepAssignment(LinkingText step, ICadComponentOccurrence occurrence, ref bool wasAssignedToDifferentStep)
        {
            bool assignedToStep = false;
            foreach (var assignment in GetProcessStepAssignments(occurrence))
            {
                if (Equals(assignment.Item1, step))
                {
                    assignedToStep = true;
                }
                else
                {
                    wasAssignedToDifferentStep = true;
                }
            }

            return assignedToStep;
        }

        /// <summary>The scene stored for the step, null when it has none.</summary>
        public ProcessStepEvaluatedAdditionalSceneInfo GetAdditionalSceneInfo(LinkingText step)
        {
            ProcessStepEvaluatedAdditionalSceneInfo info;
            return step != null && additionalSceneInfo.TryGetValue(step, out info) ? info : null;
        }

        /// <summary>
        /// The scene the step shows: its own, else that of the nearest step before it in the plan
        /// that has one; null when none has.
        /// </summary>
        public ProcessStepEvaluatedAdditionalSceneInfo GetEffectiveAdditionalSceneInfo(LateBoundProcessPlanInformation plan, LinkingText step)
        {
            var own = GetAdditionalSceneInfo(step);
            if (own != null || plan == null)
            {
                return own;
            }

            for (int i = plan.IndexOf(step) - 1; i >= 0; i--)
            {
                var earlier = GetAdditionalSceneInfo(plan.Steps[i]);
                if (earlier != null)
                {
                    return earlier;
                }
            }

            return null;
        }

        /// <summary>
        /// The occurrence ids of the buildout up to the step: the steps before it in the plan and
        /// the step with its sub-steps (the following steps of a deeper level than
        /// userSpecifiedLevel), applied in plan order. With visible the ids present at the end
        /// (added and not removed again); without, every id any of these steps added.
        /// </summary>
        public IEnumerable<int> GetOccurrenceIdsInBuildout(LateBoundProcessPlanInformation plan, LinkingText step, int userSpecifiedLevel, bool visible)
        {
            var present = new HashSet<int>();
            var used = new HashSet<int>();
            foreach (var buildoutStep in GetBuildoutSteps(plan, step, userSpecifiedLevel))
            {
                foreach (var assignment in GetStepAssignments(buildoutStep))
                {
                    var ids = new[] { assignment.Item1 }.Concat(assignment.Item1.GetSubtreeComponentOccurrences()).Select(o => o.Id);
                    foreach (int id in ids)
                    {
                        if (assignment.Item2)
                        {
                            present.Add(id);
                            used.Add(id);
                        }
                        else
                        {
                            present.Remove(id);
                        }
                    }
                }
            }

            return visible ? present : used;
        }

        private IEnumerable<LinkingText> GetBuildoutSteps(LateBoundProcessPlanInformation plan, LinkingText step, int userSpecifiedLevel)
        {
            int index = plan == null ? -1 : plan.IndexOf(step);
            if (index < 0)
            {
                yield return step;
                yield break;
            }

            for (int i = 0; i <= index; i++)
            {
                yield return plan.Steps[i];
            }

            for (int i = index + 1; i < plan.Steps.Count && plan.LevelAt(i) > userSpecifiedLevel; i++)
            {
                yield return plan.Steps[i];
            }
        }

        /// <summary>The plan's steps in table order with their levels.</summary>
        public LateBoundProcessPlanInformation GetLateBoundProcessPlanInformation(ICadProduct product)
        {
            var table = GetWorkInstructionTable(product, out _, out _, out string stepColumnName);
            if (table == null || stepColumnName == null || !table.Columns.Contains(stepColumnName))
            {
                return new LateBoundProcessPlanInformation(null, null, table);
            }

            bool hasLevel = table.Columns.Contains("Level");
            var steps = new List<LinkingText>();
            var levels = new List<int>();
            foreach (DataRow row in table.Rows)
            {
                steps.Add(LinkingText.From(row[stepColumnName]));
                int level;
                levels.Add(hasLevel && int.TryParse(Convert.ToString(row["Level"]), out level) ? level : 1);
            }

            return new LateBoundProcessPlanInformation(steps, levels, table);
        }
    }
}
