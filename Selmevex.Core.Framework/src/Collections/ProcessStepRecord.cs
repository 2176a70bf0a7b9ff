using System;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Collections
{
    /// <summary>
    /// Names shared by the process step records of a process plan.
    /// </summary>
    public static class ProcessStepRecord
    {
        /// <summary>
        /// The attribute holding a step's position in the plan. Its id is fixed, unlike the ids
        /// of the columns of the work instruction table, which are made anew for every plan.
        /// </summary>
        public static readonly DynamicAttributeId ProcessStepIndexId = new DynamicAttributeId(new Guid("2C5A9E07-84B1-4F6D-A3E2-71D0B9C4F358"), "ProcessStepIndex");
    }
}
