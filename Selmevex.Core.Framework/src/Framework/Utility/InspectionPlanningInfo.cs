using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Enums;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The evaluated inspection plan of a product: its characteristics in number order, looked up
    /// by id or by the balloon made for them. A balloon annotation is named after the id of its
    /// characteristic.
    /// </summary>
    public class InspectionPlanningInfo
    {
        private readonly EvaluatedInspectionPlanningRecord[] inspectionPlan;
        private readonly Dictionary<Guid, EvaluatedInspectionPlanningRecord> recordsById;

        /// <summary>
        /// Stands in for the record of a balloon that belongs to no characteristic, so callers
        /// can read its associations without a null check.
        /// </summary>
        private static readonly EvaluatedInspectionPlanningRecord NoRecord = new EvaluatedInspectionPlanningRecord(
            null, Guid.Empty, Guid.Empty, new EvaluatedInspectionPlanningAssociation[0], null, null, null, null, ViewId.InvalidId);

        public InspectionPlanningInfo(IEnumerable<EvaluatedInspectionPlanningRecord> inspectionPlan)
        {
            this.inspectionPlan = inspectionPlan.ToArray();
            recordsById = new Dictionary<Guid, EvaluatedInspectionPlanningRecord>(this.inspectionPlan.Length);
            foreach (var record in this.inspectionPlan)
            {
                recordsById[record.Id] = record;
            }
        }

        /// <summary>
        /// Gets the characteristics in number order.
        /// </summary>
        public IEnumerable<EvaluatedInspectionPlanningRecord> InspectionPlan
        {
            get { return inspectionPlan; }
        }

        /// <summary>
        /// Gets the characteristic with the given id, or null.
        /// </summary>
        public EvaluatedInspectionPlanningRecord GetCharacteristicById(Guid id)
        {
            EvaluatedInspectionPlanningRecord record;
            recordsById.TryGetValue(id, out record);
            return record;
        }

        /// <summary>
        /// Gets the balloon settings of the characteristic the balloon occurrence was made for,
        /// or null when it belongs to none.
        /// </summary>
        public IBalloon GetBalloonSettingsForBalloonGdtOccurrence(ICadGdtOccurrence gdtOccurrence)
        {
            return FindRecordForBalloon(gdtOccurrence)?.BalloonSettings;
        }

        /// <summary>
        /// Remembers the occurrence as the balloon occurrence of its characteristic and returns
        /// that characteristic. An occurrence that is no characteristic's balloon gets a record
        /// with no associations.
        /// </summary>
        public EvaluatedInspectionPlanningRecord AssociateBalloonOccurrenceWithRecord(ICadGdtOccurrence gdtOccurrence)
        {
            var record = FindRecordForBalloon(gdtOccurrence);
            if (record == null)
            {
                return NoRecord;
            }

            record.BalloonOccurrence = gdtOccurrence;
            return record;
        }

        private EvaluatedInspectionPlanningRecord FindRecordForBalloon(ICadGdtOccurrence gdtOccurrence)
        {
            var gdt = gdtOccurrence?.Gdt;
            Guid recordId;
            if (gdt == null || !gdt.IsBalloon || !Guid.TryParse(gdt.Name, out recordId))
            {
                return null;
            }

            return GetCharacteristicById(recordId);
        }
    }
}
