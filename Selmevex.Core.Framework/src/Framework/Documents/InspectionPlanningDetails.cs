using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The descriptive values of one inspection characteristic: its type and class, the nominal
    /// value with its limits and allowances, units, and notes. Values are kept as text exactly as
    /// entered or read from the annotation.
    /// </summary>
    public class InspectionPlanningDetails
    {
        public InspectionPlanningDetails(
            string type,
            string inspectionClass,
            string nominalValue,
            string upperSpecificationLimit,
            string lowerSpecificationLimit,
            string upperAllowance,
            string lowerAllowance,
            string unitDescription,
            bool isKeyCharacteristic,
            string specialNote,
            string requirementText)
        {
            Type = type;
            InspectionClass = inspectionClass;
            NominalValue = nominalValue;
            UpperSpecificationLimit = upperSpecificationLimit;
            LowerSpecificationLimit = lowerSpecificationLimit;
            UpperAllowance = upperAllowance;
            LowerAllowance = lowerAllowance;
            UnitDescription = unitDescription;
            IsKeyCharacteristic = isKeyCharacteristic;
            SpecialNote = specialNote;
            RequirementText = requirementText;
        }

        /// <summary>
        /// Initializes a copy of other.
        /// </summary>
        public InspectionPlanningDetails(InspectionPlanningDetails other)
            : this(other.Type, other.InspectionClass, other.NominalValue, other.UpperSpecificationLimit,
                   other.LowerSpecificationLimit, other.UpperAllowance, other.LowerAllowance,
                   other.UnitDescription, other.IsKeyCharacteristic, other.SpecialNote, other.RequirementText)
        {
        }

        public string Type { get; }

        public string InspectionClass { get; }

        public string NominalValue { get; }

        public string UpperSpecificationLimit { get; }

        public string LowerSpecificationLimit { get; }

        public string UpperAllowance { get; }

        public string LowerAllowance { get; }

        public string UnitDescription { get; }

        public bool IsKeyCharacteristic { get; }

        public string SpecialNote { get; }

        /// <summary>
        /// Gets the requirement text, or null when the characteristic has none.
        /// </summary>
        public string RequirementText { get; }
    }
}
