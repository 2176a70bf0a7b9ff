using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The steps of a process plan table in plan order with their levels, read when the plan is
    /// shown; the buildout and the effective scene of a step follow this order.
    /// </summary>
    public class LateBoundProcessPlanInformation
    {
        private readonly List<LinkingText> steps;
        private readonly List<int> levels;

        /// <summary>The plan's steps in order with their levels (1 for the top level; missing levels count as 1).</summary>
        public LateBoundProcessPlanInformation(IEnumerable<LinkingText> steps, IEnumerable<int> levels, DataTable table)
        {
            this.steps = steps?.ToList() ?? new List<LinkingText>();
            this.levels = levels?.ToList() ?? new List<int>();
            while (this.levels.Count < this.steps.Count)
            {
                this.levels.Add(1);
            }

            Table = table;
        }

        /// <summary>The plan table the steps were read from, null when there is none.</summary>
        public DataTable Table { get; private set; }

        public IList<LinkingText> Steps
        {
            get { return steps.AsReadOnly(); }
        }

        /// <summary>The position of the step in the plan, -1 when the plan has no such step.</summary>
        public int IndexOf(LinkingText step)
        {
            return steps.FindIndex(s => Equals(s, step));
        }

        public int LevelAt(int index)
        {
            return levels[index];
        }
    }
}
