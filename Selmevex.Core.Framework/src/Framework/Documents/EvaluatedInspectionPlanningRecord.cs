using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Documents.Script.Enums;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// An inspection characteristic as evaluated against the current model: the entities it is
    /// associated with, its number, balloon, view and image. It is also the dynamic object of the
    /// inspection characteristic type, so queries and tables read its number and details as
    /// attributes.
    /// </summary>
    public class EvaluatedInspectionPlanningRecord : DynamicObjectHolder
    {
        private static readonly DynamicAttributeId NumberId = new DynamicAttributeId(new Guid("bd8dd9de-975d-465a-8dcc-3c96289be1b2"), "Number");
        private static readonly DynamicAttributeId TypeId = new DynamicAttributeId(new Guid("62d63ee1-88b2-4d08-bbc7-bc389702fe13"), "Type");
        private static readonly DynamicAttributeId InspectionClassId = new DynamicAttributeId(new Guid("fd4b7937-12b6-4f84-b087-baaacc56aedc"), "Inspection Class");
        private static readonly DynamicAttributeId NominalValueId = new DynamicAttributeId(new Guid("86463ac1-9626-4179-80f4-2c5b47c0c32a"), "Nominal Value");
        private static readonly DynamicAttributeId UpperSpecificationLimitId = new DynamicAttributeId(new Guid("fc1d2537-d533-4a02-a462-18f351b04503"), "Upper Specification Limit");
        private static readonly DynamicAttributeId LowerSpecificationLimitId = new DynamicAttributeId(new Guid("146dac68-b77b-4442-9430-2ba37bdd93f1"), "Lower Specification Limit");
        private static readonly DynamicAttributeId UpperAllowanceId = new DynamicAttributeId(new Guid("d3557d82-79f4-44fb-b40a-bf50cf3ec4ce"), "Upper Allowance");
        private static readonly DynamicAttributeId LowerAllowanceId = new DynamicAttributeId(new Guid("be921809-c539-4c22-8e9f-eea71608208e"), "Lower Allowance");
        private static readonly DynamicAttributeId UnitDescriptionId = new DynamicAttributeId(new Guid("ecca0b75-bd9e-4539-896e-5da1140a5bb2"), "Units");
        private static readonly DynamicAttributeId IsKeyCharacteristicId = new DynamicAttributeId(new Guid("7b316038-2cd8-4c02-baf8-1cdd43744e25"), "Key Characteristic");
        private static readonly DynamicAttributeId SpecialNoteId = new DynamicAttributeId(new Guid("47e41133-299a-4890-a736-14b324c08a60"), "Special Note");
        private static readonly DynamicAttributeId RequirementTextId = new DynamicAttributeId(new Guid("03f9d0f8-332c-4540-954d-0fef8df71df7"), "Requirement Text");
        private static readonly DynamicAttributeId WarningId = new DynamicAttributeId(new Guid("fe90b68b-ec43-4e3e-baf7-b90a0744a867"), "Warning");

        private static readonly IDynamicAttributeType[] supportedAttributes =
        {
            new DynamicAttributeType(null, NumberId, NumberId.Name, typeof(string)),
            new DynamicAttributeType(null, TypeId, TypeId.Name, typeof(string)),
            new DynamicAttributeType(null, InspectionClassId, InspectionClassId.Name, typeof(string)),
            new DynamicAttributeType(null, NominalValueId, NominalValueId.Name, typeof(string)),
            new DynamicAttributeType(null, UpperSpecificationLimitId, UpperSpecificationLimitId.Name, typeof(string)),
            new DynamicAttributeType(null, LowerSpecificationLimitId, LowerSpecificationLimitId.Name, typeof(string)),
            new DynamicAttributeType(null, UpperAllowanceId, UpperAllowanceId.Name, typeof(string)),
            new DynamicAttributeType(null, LowerAllowanceId, LowerAllowanceId.Name, typeof(string)),
            new DynamicAttributeType(null, UnitDescriptionId, UnitDescriptionId.Name, typeof(string)),
            new DynamicAttributeType(null, IsKeyCharacteristicId, IsKeyCharacteristicId.Name, typeof(bool)),
            new DynamicAttributeType(null, SpecialNoteId, SpecialNoteId.Name, typeof(string)),
            new DynamicAttributeType(null, RequirementTextId, RequirementTextId.Name, typeof(string)),
            new DynamicAttributeType(null, WarningId, WarningId.Name, typeof(string))
        };

        private readonly ICadProduct product;
        private readonly EvaluatedInspectionPlanningAssociation[] associations;
        private ViewId associatedViewId;
        private string number;
        private InspectionPlanningDetails details;

        public EvaluatedInspectionPlanningRecord(
            ICadProduct product,
            Guid id,
            Guid parentId,
            EvaluatedInspectionPlanningAssociation[] associations,
            IBalloon balloonSettings,
            string warning,
            ICameraSettings cameraSettings,
            Bitmap originalBitmap,
            ViewId associatedViewId)
            : base(StandardDynamicObjectTypes.InspectionCharacteristicType)
        {
            this.product = product;
            Id = id;
            ParentId = parentId;
            this.associations = associations ?? new EvaluatedInspectionPlanningAssociation[0];
            BalloonSettings = balloonSettings;
            Warning = warning;
            CameraSettings = cameraSettings;
            OriginalBitmap = originalBitmap;
            this.associatedViewId = associatedViewId;
            UpdateAttributeValues();
        }

        /// <summary>
        /// Gets the attributes every inspection characteristic carries.
        /// </summary>
        public static IEnumerable<IDynamicAttributeType> SupportedAttributes
        {
            get { return supportedAttributes; }
        }

        public Guid Id { get; }

        /// <summary>
        /// Gets the id of the parent characteristic, or Guid.Empty for a top-level one.
        /// </summary>
        public Guid ParentId { get; }

        /// <summary>
        /// Gets or sets the characteristic number, such as "2" or "2.1".
        /// </summary>
        public string Number
        {
            get { return number; }
            set
            {
                number = value;
                UpdateAttributeValues();
            }
        }

        public InspectionPlanningDetails Details
        {
            get { return details; }
            set
            {
                details = value;
                UpdateAttributeValues();
            }
        }

        /// <summary>
        /// Gets the text listing the associations that could not be found, or null.
        /// </summary>
        public string Warning { get; }

        public IBalloon BalloonSettings { get; set; }

        public ICameraSettings CameraSettings { get; }

        /// <summary>
        /// Gets the image of the associated annotation, or null.
        /// </summary>
        public Bitmap OriginalBitmap { get; private set; }

        public int LightweightUpdateCounter { get; set; }

        public int HeavyweightUpdateCounter { get; set; }

        /// <summary>
        /// Gets the entities the characteristic is associated with.
        /// </summary>
        public IEnumerable<IFingerprintable> Associations
        {
            get { return associations.Select(a => a.AssociatedEntity); }
        }

        public int AssociationsCount
        {
            get { return associations.Length; }
        }

        /// <summary>
        /// Gets or sets the view the balloon is shown in, or null. The view is looked up in the
        /// product by id on each read.
        /// </summary>
        public INamedView AssociatedView
        {
            get
            {
                if (product == null || associatedViewId == null || Equals(associatedViewId, ViewId.InvalidId))
                {
                    return null;
                }
                return product.GetViewById(associatedViewId);
            }
            set { associatedViewId = value != null ? value.ViewId : ViewId.InvalidId; }
        }

        /// <summary>
        /// Gets the occurrence of the balloon made for this characteristic, once the occurrence
        /// tree has been rebuilt.
        /// </summary>
        public ICadGdtOccurrence BalloonOccurrence { get; internal set; }

        /// <summary>
        /// Releases the annotation image.
        /// </summary>
        public void KillOriginalBitmap()
        {
            OriginalBitmap?.Dispose();
            OriginalBitmap = null;
        }

        private void UpdateAttributeValues()
        {
            Values.SetOriginalValue(NumberId, number);
            Values.SetOriginalValue(WarningId, Warning);
            Values.SetOriginalValue(TypeId, details?.Type);
            Values.SetOriginalValue(InspectionClassId, details?.InspectionClass);
            Values.SetOriginalValue(NominalValueId, details?.NominalValue);
            Values.SetOriginalValue(UpperSpecificationLimitId, details?.UpperSpecificationLimit);
            Values.SetOriginalValue(LowerSpecificationLimitId, details?.LowerSpecificationLimit);
            Values.SetOriginalValue(UpperAllowanceId, details?.UpperAllowance);
            Values.SetOriginalValue(LowerAllowanceId, details?.LowerAllowance);
            Values.SetOriginalValue(UnitDescriptionId, details?.UnitDescription);
            Values.SetOriginalValue(IsKeyCharacteristicId, details != null && details.IsKeyCharacteristic);
            Values.SetOriginalValue(SpecialNoteId, details?.SpecialNote);
            Values.SetOriginalValue(RequirementTextId, details?.RequirementText);
        }

        #region IDynamicObject Members

        /// <summary>
        /// Gets the object id: the characteristic id's sixteen bytes as a path of four numbers.
        /// </summary>
        public override DynamicObjectId UniqueId
        {
            get
            {
                byte[] bytes = Id.ToByteArray();
                var path = new CadDocBreadCrumbPath();
                for (int i = 0; i < bytes.Length; i += 4)
                {
                    path.AddId(BitConverter.ToInt32(bytes, i));
                }
                return new DynamicObjectId(ObjectType.Id, path);
            }
        }

        #endregion
    }
}
