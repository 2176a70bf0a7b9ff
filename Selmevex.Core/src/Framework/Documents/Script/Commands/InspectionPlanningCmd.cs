/*
 * Brings a product's inspection plan in line with the user-defined records carried by the command
 * arguments. Each record gets a characteristic number, and is then compared with the evaluated
 * record already stored on the product using its lightweight and heavyweight update counters.
 * Associations, the GD&T image and the balloon annotation are rebuilt only when needed. Balloons
 * of records that no longer exist are removed, and the new evaluated list is stored on the
 * product. If any balloon changed, the occurrence tree is rebuilt, and an event hook puts each new
 * balloon occurrence into the view recorded when it was generated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Enums;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.TextGeneration;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class InspectionPlanningCmd : CadCommand
    {
        /// <summary>
        /// Per-record numbering state used by AutoNumberCharacteristics: the number given to a
        /// record and how many of its children have been numbered so far.
        /// </summary>
        private class AutonumberInfo
        {
            public string CharacteristicNumber { get; set; }

            public int ChildCount { get; set; }
        }

        public InspectionPlanningCmd()
            : base("Inspection Planning", "Inspection Planning", 0, 0)
        {
        }

        /// <inheritdoc />
        public override ICommandArgs CreateCommandArgs()
        {
            return new InspectionPlanningCmdArgs(CommandName);
        }

        /// <inheritdoc />
        public override string CommandName
        {
            get { return "InspectionPlanningCmd"; }
        }

        /// <inheritdoc />
        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            // Without a product or root assembly there is nothing to plan against, so the command
            // succeeds without changes.
            ICadProduct product = CadProduct;
            if (product?.RootAssembly == null)
                return CoreCommandOutputArgs.SucceededArgs;

            // Only the first args object is used; any further entries in argsList are ignored.
            var realArgs = (InspectionPlanningCmdArgs)argsList.FirstOrDefault();
            if (realArgs == null)
                return CoreCommandOutputArgs.SucceededArgs;

            // Create new views/gdts if new entries were created
            var newBalloonToViewMap = new Dictionary<ICadGdtAnnotation, INamedView>();

            // The automation flag only selects which GD&T type newly generated balloons get.
            var balloonType = realArgs.IsAutomation ? GdtType.InspectionBalloonAutomation : GdtType.InspectionBalloon;

            // Keyed by balloon name, which is the record Guid string (see CreateBalloonId).
            // GenerateBalloon adds new balloons to this map and CleanUpDeadRecords looks dead
            // balloons up in it, so one map is shared by the whole run.
            Dictionary<string, ICadGdtAnnotation> balloonNameToGdtMap = CreateBalloonNameToGdtMap(product);

            var updatedCharacteristics = new List<EvaluatedInspectionPlanningRecord>();
            bool modifiedBalloons = false;
            var gdtImageGenerator = new GdtImageGenerator();

            // The total is the number of user records, and FinishedItem is called once per record
            // in the loop below.
            progressTracker.Init(realArgs.UserDefinedInspectionPlanCount);

            // Numbers are assigned for all records before evaluation because each record's balloon
            // name and published text depend on its final number.
            Dictionary<Guid, string> inspectionIdsByRecordId = AutoNumberCharacteristics(realArgs.UserDefinedInspectionPlan);
            // Holds only the views of top-level records. Children get it as parentViewMap, and
            // GetGdtBitmap falls back to the parent's view when a child has no GD&T view of its
            // own.
            var viewsByRecordId = new Dictionary<Guid, INamedView>();
            foreach (InspectionPlanningRecord inspectionPlanningRecord in realArgs.UserDefinedInspectionPlan)
            {
                string characteristicNumber = inspectionIdsByRecordId[inspectionPlanningRecord.Id];

                EvaluatedInspectionPlanningRecord evaluatedRecord = GetEvaluatedInspectionPlanningRecord(
                    product,
                    balloonNameToGdtMap,
                    inspectionPlanningRecord,
                    gdtImageGenerator,
                    characteristicNumber,
                    ref modifiedBalloons,
                    realArgs.ActionId,
                    balloonType,
                    newBalloonToViewMap,
                    viewsByRecordId);
                // A top-level record publishes its view for later children. This relies on parents
                // coming before their children in the user plan.
                if (evaluatedRecord.ParentId == Guid.Empty)
                {
                    viewsByRecordId[evaluatedRecord.Id] = evaluatedRecord.AssociatedView;
                }
                else
                {
                    // A child that has requirement text hands its view to a parent that has none.
                    // First throws if the parent was not already evaluated, which is the same
                    // parent-before-child ordering.
                    if (evaluatedRecord.Details.RequirementText != null)
                    {
                        EvaluatedInspectionPlanningRecord parentRecord = updatedCharacteristics.First(er => er.Id == evaluatedRecord.ParentId);
                        if (parentRecord.AssociatedView == null)
                            parentRecord.AssociatedView = evaluatedRecord.AssociatedView;
                    }
                }
                updatedCharacteristics.Add(evaluatedRecord);
                progressTracker.FinishedItem();
            }
            // Sorts numerically rather than as text. For example "10", "2", "1.10", "1.2", "1"
            // become 1 (1,0), 1.2 (1,2), 1.10 (1,10), 2, 10.
            EvaluatedInspectionPlanningRecord[] trimmedList = updatedCharacteristics.OrderBy(r => GetParentNumber(r.Number)).ThenBy(r => GetChildNumber(r.Number)).ToArray();

            // Deletion happens in two places. CleanUpDeadRecords is the final step,
            // but we can also removing balloons when they are regenerated.
            if (CleanUpDeadRecords(balloonNameToGdtMap, trimmedList))
            {
                // Removing dead balloons also counts as a change, so the occurrence tree is
                // rebuilt even when no record regenerated its balloon.
                modifiedBalloons = true;
            }

            // Update the product to reflect the changes.
            product.InspectionPlanning = new InspectionPlanningInfo(trimmedList);
            if (modifiedBalloons)
            {
                UpdateViewsAndProductStructure(product, newBalloonToViewMap);
            }

            return CoreCommandOutputArgs.SucceededArgs;
        }

        private static void UpdateViewsAndProductStructure(ICadProduct product, Dictionary<ICadGdtAnnotation, INamedView> newBalloonToViewMap)
        {
            // Runs for each occurrence the rebuild adds; occurrences that are not GD&T occurrences
            // are skipped.
            EventHandler<EntityIdEventArgs> onOccurrenceAdded = (sender, e) =>
            {
                var gdtOccurrence = product.ChildOccurrenceById(e.EntityId) as ICadGdtOccurrence;
                if (gdtOccurrence != null)
                {
                    var associatedOccurrences = product.InspectionPlanning.AssociateBalloonOccurrenceWithRecord(gdtOccurrence);
                    // The balloon is only shown in a view when the associations include a GD&T
                    // occurrence with drawable geometry. TryGetValue leaves newView null for
                    // balloons not generated in this run, and the null-conditional call then does
                    // nothing.
                    if (associatedOccurrences.Associations.OfType<ICadGdtOccurrence>().Any(o => o.Gdt.VisualRepresentation != null && o.Gdt.VisualRepresentation.VertexCount > 0))
                    {
                        INamedView newView;
                        newBalloonToViewMap.TryGetValue(gdtOccurrence.Gdt, out newView);
                        newView?.AddEntityToShow(gdtOccurrence.Fingerprint);
                    }
                }
            };

            // The handler is attached only for the duration of the rebuild, so later occurrence
            // additions do not reach this run's map.
            product.OccurrenceAdded += onOccurrenceAdded;
            product.RebuildOccurrenceTree();
            product.OccurrenceAdded -= onOccurrenceAdded;
        }

        /// <summary>
        /// Returns the part before the first dot, so "3" gives 3 and "3.2" gives 3. int.Parse
        /// throws a FormatException if that part is not an integer.
        /// </summary>
        private int GetParentNumber(string number)
        {
            int chars = number.IndexOf(".", StringComparison.InvariantCulture);
            if (chars == -1)
            {
                return int.Parse(number);
            }
            return int.Parse(number.Substring(0, chars));
        }

        /// <summary>
        /// Returns the part after the first dot, so "3.2" gives 2. A number with no dot gives 0,
        /// which sorts a parent before its own children.
        /// </summary>
        private int GetChildNumber(string number)
        {
            int chars = number.IndexOf(".", StringComparison.InvariantCulture);
            if (chars == -1)
            {
                return 0;
            }
            return int.Parse(number.Substring(chars + 1));
        }

        /// <summary>
        /// Numbers records in list order. Top-level records count up from 1, and a child takes its
        /// parent's number plus its rank among that parent's children. For example parent, child,
        /// child, parent gives "1", "1.1", "1.2", "2". A child whose parent has not appeared
        /// earlier makes the dictionary lookup throw KeyNotFoundException, and a repeated Id makes
        /// Add throw ArgumentException.
        /// </summary>
        private Dictionary<Guid, string> AutoNumberCharacteristics(IEnumerable<InspectionPlanningRecord> inspectionPlanningRecords)
        {
            var autonumberInfoByRecordId = new Dictionary<Guid, AutonumberInfo>(30);
            var characteristicNumberByInspectionId = new Dictionary<Guid, string>(30);

            int nextParentId = 0;

            foreach (InspectionPlanningRecord inspectionPlanningRecord in inspectionPlanningRecords)
            {
                string characteristicNumber;
                if (inspectionPlanningRecord.ParentId == Guid.Empty)
                {
                    nextParentId++;
                    characteristicNumber = nextParentId.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    AutonumberInfo autonumberInfo = autonumberInfoByRecordId[inspectionPlanningRecord.ParentId];

                    autonumberInfo.ChildCount++;

                    characteristicNumber = autonumberInfo.CharacteristicNumber + "." + autonumberInfo.ChildCount.ToString(CultureInfo.InvariantCulture);
                }

                autonumberInfoByRecordId.Add(
                    inspectionPlanningRecord.Id,
                    new AutonumberInfo
                    {
                        CharacteristicNumber = characteristicNumber,
                        ChildCount = 0
                    });

                characteristicNumberByInspectionId.Add(inspectionPlanningRecord.Id, characteristicNumber);
            }

            return characteristicNumberByInspectionId;
        }

        /// <summary>
        /// Only balloon annotations are included. ToDictionary throws if two balloons share a name.
        /// </summary>
        private static Dictionary<string, ICadGdtAnnotation> CreateBalloonNameToGdtMap(ICadProduct product)
        {
            return product.GdtAnnotations.Where(g => g.IsBalloon).ToDictionary(g => g.Name, g => g);
        }

        /// <summary>
        /// Returns the evaluated form of one record, reusing the stored evaluation where its update
        /// counters match. When nothing is out of date, the same stored object is returned
        /// unchanged. When there is no stored evaluation, a heavyweight update always happens and a
        /// new evaluation is built.
        /// </summary>
        private EvaluatedInspectionPlanningRecord GetEvaluatedInspectionPlanningRecord(
            ICadProduct product,
            Dictionary<string, ICadGdtAnnotation> balloonNameToGdtMap,
            InspectionPlanningRecord record,
            IGdtImageGenerator gdtImageGenerator,
            string number,
            ref bool modifiedBalloons,
            int actionId,
            GdtType balloonType,
            Dictionary<ICadGdtAnnotation, INamedView> newBalloonToViewMap,
            Dictionary<Guid, INamedView> parentViewMap)
        {
            // Start by assuming that both updates are needed for this record.
            // Matching update counters switch the corresponding bool off.
            bool needsLightweightUpdate = true;
            bool needsHeavyweightUpdate = true;

            // If the balloon is out of date for any reason, this bool will be set to true.
            bool balloonOutOfDate = false;

            // If needed, we'll use the old balloon settings for regenerating the balloon.
            IBalloon oldBalloon = null;

            // Get the balloon information from the map, if it exists.
            ICadGdtAnnotation balloon;
            // The balloon counts as out of date when none exists for the record or its published
            // name no longer matches the current number, so renumbering a record regenerates its
            // balloon.
            GetBalloonInfo(
                balloonNameToGdtMap,
                record.Id,
                number,
                out balloonOutOfDate,
                out balloon);

            // Get the evaluation of the planning record, if it exists.
            EvaluatedInspectionPlanningRecord evaluatedRecord = product.InspectionPlanning?.GetCharacteristicById(record.Id);
            if (evaluatedRecord != null)
            {
                // The key-characteristic flag is passed into the Balloon settings, so changing it
                // requires a new balloon.
                if (evaluatedRecord.Details.IsKeyCharacteristic != record.Details.IsKeyCharacteristic)
                    balloonOutOfDate = true;

                if (evaluatedRecord.LightweightUpdateCounter == record.LightweightUpdateCounter)
                    needsLightweightUpdate = false;

                if (evaluatedRecord.HeavyweightUpdateCounter == record.HeavyweightUpdateCounter)
                    needsHeavyweightUpdate = false;

                // Previous balloon settings are kept so an unchanged balloon can be reused and a
                // lightweight regeneration can keep its position and orientation.
                oldBalloon = evaluatedRecord.BalloonSettings;
            }

            if (needsLightweightUpdate || needsHeavyweightUpdate || balloonOutOfDate)
            {
                // A heavyweight update resolves every association fingerprint against the product
                // again. Fingerprints that do not resolve are not associated and only feed the
                // warning text.
                if (needsHeavyweightUpdate)
                {
                    var evaluatedAssociations = new List<EvaluatedInspectionPlanningAssociation>();
                    var failedFingerprints = new List<ICoreFingerprint>();
                    foreach (var association in record.Associations)
                    {
                        IFingerprintable associatedEntity = product.FindFingerprintableByFingerprint(association.Fingerprint);
                        if (associatedEntity != null)
                        {
                            evaluatedAssociations.Add(new EvaluatedInspectionPlanningAssociation(associatedEntity, association.EntityFragmentIndex));
                        }
                        else
                        {
                            failedFingerprints.Add(association.Fingerprint);
                        }
                    }

                    string warning = GetWarning(failedFingerprints);
                    // The first associated GD&T occurrence with at least one primitive group
                    // drives both the view and the image. If there is none, the image and a
                    // GD&T-derived view are skipped.
                    var gdtOccurrenceAssociation = evaluatedAssociations.FirstOrDefault(a => a.AssociatedEntity is ICadGdtOccurrence gdt && gdt.Gdt.VisualRepresentation.PrimitiveGroupCount > 0);
                    
                    INamedView gdtView;
                    GdtImage gdtImage;
                    Bitmap b = GetGdtBitmap(record, gdtOccurrenceAssociation, product, gdtImageGenerator, out gdtImage, out gdtView, parentViewMap);
                    // When the record's view changed, the existing balloon occurrence is hidden in
                    // the old view. RemoveBalloonFromView does nothing when the old view is null.
                    if (evaluatedRecord != null && evaluatedRecord.AssociatedView != gdtView)
                    {
                        // The view changed, so remove the old balloon
                        RemoveBalloonFromView(evaluatedRecord.AssociatedView, balloon, product);
                    }
                    // A 3D GD&T annotation with no view forces regeneration so the balloon is
                    // rebuilt without a view.
                    if (gdtView == null && gdtOccurrenceAssociation != null && ((ICadGdtOccurrence)gdtOccurrenceAssociation.AssociatedEntity).Gdt.IsAnnotation3D)
                    {
                        // No view, the balloon should be 3D
                        balloonOutOfDate = true;
                    }
                    // Returns either the reused settings or the settings of a freshly generated
                    // balloon, and these are stored on the new evaluation.
                    oldBalloon = UpdateBalloon(gdtView, balloonNameToGdtMap, record, number, ref modifiedBalloons, balloon, balloonOutOfDate, oldBalloon, gdtImage, actionId, balloonType, newBalloonToViewMap, product);

                    var cameraSettings = new Utility.CameraSettings();
                    // The camera comes from the view when there is one, otherwise from the camera
                    // captured with the record.
                    cameraSettings.CopySettingsFrom(gdtView ?? record.CapturedCameraSettings);

                    evaluatedRecord = new EvaluatedInspectionPlanningRecord(
                                                        product,
                                                        record.Id,
                                                        record.ParentId,
                                                        evaluatedAssociations.Distinct().ToArray(),
                                                        oldBalloon,
                                                        warning,
                                                        cameraSettings,
                                                        b,
                                                        gdtView != null ? gdtView.ViewId : ViewId.InvalidId);
                }
                else if (balloonOutOfDate) // needs lightweight update
                {
                    var gdtImage = new GdtImage(evaluatedRecord.OriginalBitmap, oldBalloon.Position, oldBalloon.PlaneNormal, oldBalloon.UpVector);
                    oldBalloon = UpdateBalloon(evaluatedRecord.AssociatedView, balloonNameToGdtMap, record, number, ref modifiedBalloons, balloon, true, oldBalloon, gdtImage, actionId, balloonType, newBalloonToViewMap, product);
                    evaluatedRecord.BalloonSettings = oldBalloon;
                }

                // These fields are refreshed on every update path. Storing the counters lets the
                // next run skip records whose counters still match.
                evaluatedRecord.Number = number;
                evaluatedRecord.Details = new InspectionPlanningDetails(record.Details);
                evaluatedRecord.LightweightUpdateCounter = record.LightweightUpdateCounter;
                evaluatedRecord.HeavyweightUpdateCounter = record.HeavyweightUpdateCounter;
            }

            return evaluatedRecord;
        }

        /// <summary>
        /// Removes the existing balloon when it is out of date or has no stored settings. Otherwise
        /// it keeps the balloon and shows its occurrence in the view. Whenever no balloon remains,
        /// it generates a new one and sets modifiedBalloons so the caller rebuilds the occurrence
        /// tree.
        /// </summary>
        private IBalloon UpdateBalloon(
            INamedView gdtView,
            Dictionary<string, ICadGdtAnnotation> balloonNameToGdtMap,
            InspectionPlanningRecord record,
            string number,
            ref bool modifiedBalloons,
            ICadGdtAnnotation balloon,
            bool isBalloonOutOfDate,
            IBalloon balloonSettings,
            GdtImage gdtImage,
            int actionId,
            GdtType balloonType,
            Dictionary<ICadGdtAnnotation, INamedView> newBalloonToViewMap, ICadProduct product)
        {
            // Delete the balloon if it's dead or if we need a new geometry build for it.
            if (balloon != null)
            {
                if (isBalloonOutOfDate || balloonSettings == null)
                {
                    RemoveBalloon(gdtView, balloon, product);
                    balloon = null;
                }
                else if (gdtView != null)
                {
                    // First throws if the balloon has no child occurrence, so a kept balloon must
                    // already be instantiated in the product.
                    var occurrence = (ICadGdtOccurrence)product.GetChildOccurrencesForEntity(balloon.Id).First();
                    gdtView.AddEntityToShow(occurrence.Fingerprint);
                }
            }

            if (balloon == null)
            {
                balloonSettings = GenerateBalloon(gdtView, balloonNameToGdtMap, actionId, number, gdtImage, record, balloonType, newBalloonToViewMap);
                modifiedBalloons = true;
            }

            return balloonSettings;
        }

        /// <summary>
        /// Returns null when nothing failed. Otherwise it builds one line per missing GD&amp;T
        /// occurrence, then one line per part for missing faces. Other fingerprint types add no
        /// text, so a list holding only those yields an empty string rather than null.
        /// </summary>
        private static string GetWarning(List<ICoreFingerprint> failedFingerprints)
        {
            if (failedFingerprints.Count == 0)
                return null;

            var warning = "";
            foreach (ICoreFingerprint gdtOccurrenceFingerprint in failedFingerprints.OfType<GdtOccurrenceFingerprint>())
            {
                if (warning != "")
                    warning += "\n";
                warning += string.Format(CultureInfo.CurrentUICulture, "The GD&T association '{0}' cannot be found.", gdtOccurrenceFingerprint.GetTargetName());
            }

            var causesByName = new Dictionary<string, int>();
            // Face failures are counted per part name. For example three missing faces on part 'A'
            // give "3 face associations on part 'A' cannot be found.".
            foreach (FaceFingerprint faceFingerprint in failedFingerprints.OfType<FaceFingerprint>())
            {
                string name = ((ICoreFingerprint)faceFingerprint).GetTargetName();
                if (!causesByName.ContainsKey(name))
                    causesByName.Add(name, 1);
                else
                    causesByName[name]++;
            }
            foreach (var cause in causesByName)
            {
                if (warning != "")
                    warning += "\n";
                if (cause.Value == 1)
                {
                    warning += string.Format(CultureInfo.CurrentUICulture, "1 face association on part '{0}' cannot be found.", cause.Key);
                }
                else
                {
                    warning += string.Format(CultureInfo.CurrentUICulture, "{0} face associations on part '{1}' cannot be found.", cause.Value, cause.Key);
                }
            }

            return warning;
        }

        private void GetBalloonInfo(
            Dictionary<string, ICadGdtAnnotation> balloonNameToGdtMap,
            Guid recordId,
            string characteristicNumber,
            out bool outOfDate,
            out ICadGdtAnnotation balloon)
        {
            // The lookup uses the same Guid-string name GenerateBalloon gives new balloons.
            string balloonName = CreateBalloonId(recordId);
            balloonNameToGdtMap.TryGetValue(balloonName, out balloon);

            string publishedName = CreateBalloonPublishedName(characteristicNumber);
            outOfDate = balloon == null || balloon.PublishedName != publishedName;
        }

        /// <summary>
        /// CleanUpDeadRecords uses deadRecord.Id.ToString() directly, so the two must produce the
        /// same string.
        /// </summary>
        private static string CreateBalloonId(Guid recordId)
        {
            return recordId.ToString();
        }

        /// <summary>
        /// Builds balloon settings. Position and orientation come from the GD&amp;T image when
        /// there is one; otherwise they are derived from the captured camera. A user-specified
        /// position overrides either. Text height is 1.1 times the product's root text height.
        /// </summary>
        private IBalloon GetBalloonParameters(InspectionPlanningRecord record, string balloonText, GdtImage gdtImage)
        {
            Vector3d position;
            Vector3d planeNormal;
            Vector3d upVector;
            if (gdtImage != null)
            {
                position = gdtImage.Position;
                planeNormal = gdtImage.PlaneNormal;
                upVector = gdtImage.UpVector;
            }
            else
            {
                ICameraSettings settings = record.CapturedCameraSettings;
                Vector3d up = new Vector3d(settings.UpVector).Normalize(); // Up
                Vector3d toView = new Vector3d(settings.ViewDirection).Scale(-1).Normalize();
                // The side vector is up crossed with the direction toward the viewer, and it is
                // subtracted below, which moves the balloon in the -side direction.
                Vector3d side = up.Cross(toView).Normalize();
                // This starts at the camera's target point, position plus viewDirection times
                // TargetDistance. It then moves 0.9 of WindowSize along -side, up and toward the
                // viewer. For WindowSize 2, each offset is 1.8.
                position = settings.Position.ScaleAndAdd(settings.ViewDirection, settings.TargetDistance);
                position = position.ScaleAndAdd(side, -settings.WindowSize * 0.9);
                position = position.ScaleAndAdd(up, settings.WindowSize * 0.9);
                position = position.ScaleAndAdd(toView, settings.WindowSize * 0.9);

                planeNormal = toView;
                upVector = up;
            }

            if (record.UserSpecifiedPosition != null)
                position = record.UserSpecifiedPosition;

            double textHeight = CadProduct.RootTextHeightInMeters() * 1.1;
            return new Balloon(record.Id, record.Details.IsKeyCharacteristic, CadProduct.RootComponentForExport, balloonText, textHeight, position, planeNormal, upVector);
        }

        private IBalloon GenerateBalloon(
            INamedView gdtView,
            Dictionary<string, ICadGdtAnnotation> balloonNameToGdtMap,
            int actionId,
            string balloonNumber,
            GdtImage gdtImage,
            InspectionPlanningRecord record,
            GdtType balloonType,
            Dictionary<ICadGdtAnnotation, INamedView> newBalloonToViewMap)
        {
            // The published text is what GetBalloonInfo compares against on the next run to detect
            // renumbering.
            string balloonPublishedName = CreateBalloonPublishedName(balloonNumber);

            IBalloon balloon = GetBalloonParameters(record, balloonNumber, gdtImage);

            string balloonName = CreateBalloonId(record.Id);
            // The annotation is named with the record Guid so later runs can find it in the
            // balloon-name map.
            ICadGdtAnnotation gdtAnnotation = AnnotationHelpers.GenerateGdt(
                balloon.OwnerComponent,
                balloonType,
                balloonName,
                actionId);
            // The view, possibly null, is recorded so that the OccurrenceAdded handler can show
            // the balloon once its occurrence exists after the rebuild.
            newBalloonToViewMap[gdtAnnotation] = gdtView;

            Primitives.Primitives primitives = TextGenerator.BuildBalloon(balloon, null);
            AnnotationHelpers.SetGdtDisplayData(gdtAnnotation, balloonPublishedName, balloonPublishedName, primitives);

            // Registering the new balloon keeps the shared map in step with the product, so
            // CleanUpDeadRecords sees it as well.
            balloonNameToGdtMap[balloonName] = gdtAnnotation;

            return balloon;
        }

        private static string CreateBalloonPublishedName(string balloonNumber)
        {
            // For example number "1.2" gives "Inspection Characteristic 1.2".
            return "Inspection Characteristic " + balloonNumber;
        }

        /// <summary>
        /// Removes balloons that are no longer specified in the inspection planning script.
        /// </summary>
        private bool CleanUpDeadRecords(Dictionary<string, ICadGdtAnnotation> balloonNameToGdtMap, IEnumerable<EvaluatedInspectionPlanningRecord> newUserDefinedRecords)
        {
            ICadProduct product = CadProduct;
            // With no stored plan there are no earlier records, so nothing can be dead.
            if (product.InspectionPlanning == null) return false;

            // A record is dead when its Id is absent from the new evaluated list. The check scans
            // the new list for each stored record.
            IEnumerable<EvaluatedInspectionPlanningRecord> deadRecords = product.InspectionPlanning.InspectionPlan.Where(
                r => newUserDefinedRecords.All(n => n.Id != r.Id));
            bool removedBalloon = false;
            foreach (EvaluatedInspectionPlanningRecord deadRecord in deadRecords)
            {
                // The stored bitmap is released for every dead record, even one that has no
                // balloon left.
                deadRecord.KillOriginalBitmap();
                string name = deadRecord.Id.ToString();
                ICadGdtAnnotation deadBalloon;
                balloonNameToGdtMap.TryGetValue(name, out deadBalloon);
                if (deadBalloon != null)
                {
                    RemoveBalloon(deadRecord.AssociatedView, deadBalloon, product);
                    removedBalloon = true;
                }
            }
            // Returns true only if at least one balloon was actually removed.
            return removedBalloon;
        }

        /// <summary>
        /// The occurrence is hidden in the view before the GD&amp;T is removed from its owner
        /// component, because that lookup goes through the balloon's occurrence.
        /// </summary>
        private static void RemoveBalloon(INamedView gdtView, ICadGdtAnnotation deadBalloon, ICadProduct product)
        {
            RemoveBalloonFromView(gdtView, deadBalloon, product);
            deadBalloon.OwnerComponent.RemoveGdt(deadBalloon);
        }

        private static void RemoveBalloonFromView(INamedView gdtView, ICadGdtAnnotation balloon, ICadProduct product)
        {
            // If there's already a balloon, remove it from the existing view, if available
            if (gdtView != null)
            {
                // First throws if the balloon has no child occurrence in the product.
                var occurrence = product.GetChildOccurrencesForEntity(balloon.Id).First();
                gdtView.RemoveEntityToShow(occurrence.Fingerprint);
            }
        }

        /// <summary>
        /// The view comes from the associated GD&amp;T occurrence, or else from the parent record's
        /// view. An image is generated only when both a view and a GD&amp;T association exist. A
        /// failed generation is logged and leaves the bitmap and gdtImage null, so
        /// GetBalloonParameters then places the balloon from the captured camera. gdtView can be
        /// non-null while the bitmap is null.
        /// </summary>
        private static Bitmap GetGdtBitmap(InspectionPlanningRecord record, EvaluatedInspectionPlanningAssociation gdtOccurrenceAssociation, ICadProduct product, IGdtImageGenerator gdtImageGenerator, out GdtImage gdtImage, out INamedView gdtView, Dictionary<Guid, INamedView> parentViewMap)
        {
            Bitmap result = null;
            gdtImage = null;
            gdtView = null;
            if (gdtOccurrenceAssociation != null)
                gdtView = product.GetAViewForGdtOccurrence((ICadGdtOccurrence)gdtOccurrenceAssociation.AssociatedEntity);
            if (gdtView == null && record.ParentId != Guid.Empty)
                parentViewMap.TryGetValue(record.ParentId, out gdtView);
            if (gdtView != null && gdtOccurrenceAssociation != null)
            {
                float textHeight = product.GdtTextHeightInMeters(((ICadGdtOccurrence)gdtOccurrenceAssociation.AssociatedEntity).Gdt);
                try
                {
                    var annotation = new GdtImageAnnotation(((ICadGdtOccurrence)gdtOccurrenceAssociation.AssociatedEntity).Gdt, gdtOccurrenceAssociation.EntityFragmentIndex);
                    gdtImage = gdtImageGenerator.GenerateImage(gdtView, textHeight, annotation);
                    result = gdtImage.Bitmap;
                }
                catch (Exception e)
                {
                    // The exception is reported to the console and the logging document instead of
                    // being rethrown, so one bad image does not stop the whole plan.
                    string errorText = "UNABLE TO GENERATE BITMAP: " + e.Message;
                    Console.WriteLine(errorText);
                    LoggingDocument.LogError(errorText);
                }
            }
            return result;
        }

        /// <summary>
        /// Forwards to each stored args object. The cast throws InvalidCastException if an entry is
        /// not InspectionPlanningCmdArgs.
        /// </summary>
        public override void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            foreach (var c in CommandArgsList)
            {
                ((InspectionPlanningCmdArgs)c).AddMissingFingerprintInformation(cadProduct);
            }
        }

        /// <summary>
        /// Forwards fingerprint entity-id correction to every stored args object with the same
        /// cast.
        /// </summary>
        public override void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            foreach (var c in CommandArgsList)
            {
                ((InspectionPlanningCmdArgs)c).FixFingerprintEntityIds(cadProduct);
            }
        }
    }
}
