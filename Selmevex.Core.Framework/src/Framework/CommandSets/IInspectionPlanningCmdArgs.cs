using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments holding the user-defined inspection plan: an ordered list of characteristic
    /// records, children referring to their parent.
    /// </summary>
    public interface IInspectionPlanningCmdArgs : ICadCommandArgs
    {
        /// <summary>
        /// Gets the records in plan order.
        /// </summary>
        IEnumerable<InspectionPlanningRecord> UserDefinedInspectionPlan { get; }

        /// <summary>
        /// Adds a characteristic and returns its new id.
        /// </summary>
        Guid AddInspectionCharacteristic(Guid parentId, IEnumerable<InspectionPlanningRecordAssociation> associations, InspectionPlanningDetails details, ICameraSettings capturedCameraSettings);

        void Clear();

        void RemoveCharacteristic(Guid id);

        void ReorderInspectionCharacteristics(Guid sourceCharacteristicId, Guid targetCharacteristicId);

        void UpdateCharacteristicAssociations(Guid id, IEnumerable<InspectionPlanningRecordAssociation> associations, ICameraSettings cameraSettings);

        void UpdateCharacteristicDetails(Guid id, InspectionPlanningDetails details);

        void UpdateCharacteristicBalloonLocation(IBalloon balloon);

        /// <summary>
        /// Marks every record as changed so that the next run evaluates it again.
        /// </summary>
        void IncrementAllRecordsUpdateCounter(bool includeHeavyUpdates);
    }
}
