using System;
using System.Collections.Generic;
using System.Data;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments holding the process plan: the plan table and which occurrences each step adds or
    /// removes.
    /// </summary>
    public interface IProcessPlanningCmdArgs : ICadCommandArgs
    {
        /// <summary>
        /// Gets or sets the workspace table attribute that holds the plan, or the user-defined plan
        /// id.
        /// </summary>
        DynamicAttributeId ProcessPlanTableId { get; set; }

        /// <summary>
        /// Gets the plan table edited by the user.
        /// </summary>
        DataTable UserDefinedProcessPlan { get; }

        void AssignToProcessStep(LinkingText processStepName, ICadComponentOccurrence occurrence, bool isAdditive);

        bool Unassign(LinkingText processStepName, ICadComponentOccurrence occurrence, ICadProduct product);

        void SetAdditionalSceneInfo(LinkingText processStepName, ProcessStepEvaluatedAdditionalSceneInfo additionalSceneInfo);
    }
}
