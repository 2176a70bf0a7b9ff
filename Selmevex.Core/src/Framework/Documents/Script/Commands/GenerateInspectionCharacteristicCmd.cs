using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	public class GenerateInspectionCharacteristicCmd:
		CadFingerprintBasedCmd
	{
		#region class definitions

		/// <summary>
		/// Per-fragment sorting and grouping data for one gdt occurrence in one view. Marker
		/// entries for shared text have a null occurrence.
		/// </summary>
		private class GdtInfo
		{
			#region interface

			public ICadGdtOccurrence GdtOccurrence
			{
				get; set;
			}

			public int EntityFragmentIndex
			{
				get; set;
			}

			public int ViewId
			{
				get; set;
			}

			public double Angle
			{
				get; set;
			}

			public double Height
			{
				get; set;
			}

			public IGenerateInspectionCharacteristicCmdArgs Args
			{
				get; set;
			}

			public object RequirementText
			{
				get; set;
			}

			#endregion interface
			#region debug

			public override string ToString()
			{
				return GdtOccurrence.Gdt.PublishedName + "   " + ViewId + "   " + Angle + "   " + Height;
			}

			#endregion debug
		}

		#endregion class definitions
		#region interface

		public GenerateInspectionCharacteristicCmd()
			: base("", "", -1, -1)
		{
			// Always executable; the base constructor gets empty names and -1 values.
			CanExecute = true;
		}

		public override ICommandOutputArgs ExecuteCommand(
			IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			IInspectionPlanningCmdArgs inspectionPlanningArgs = new CommandArgs.InspectionPlanningCmdArgs("InspectionPlanningCmd") { IsAutomation = true };

			ICadDocument cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
			ICadProduct cadProduct = cadDocument.GetProduct();
			string errorMessage;

			// the image generator is used to generate the placeholder markup 
			// for the images in the requirement text
			var imageGenerator = QueryJsHelpers.GetGenerateAnnotationImageFunction(new GdtImageGenerator(), cadDocument);

			// create the query js optimizer with the functions.
			QueryJsOptimizer optimizer = new QueryJsOptimizer(
				StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
				GetAttributeValue,
				cadProduct.GetTopLevelObject,
				cadProduct.GetDynamicObjectCollectionForEditingSession,
				QueryJsHelpers.GetAttributeNames,
				imageGenerator);

			QueryJsParser parser = new QueryJsParser(optimizer);

			// create the query js interpreter with the functions
			QueryJsInterpreter interpreter = new QueryJsInterpreter(
				StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
				GetAttributeValue,
				null /*modelFunction*/,
				cadProduct.GetTopLevelObject,
				cadProduct.GetDynamicObjectCollectionForEditingSession,
				QueryJsHelpers.GetAttributeNames,
				imageGenerator);

			interpreter.SetAllowedReturnTypes(
				typeof(string));


			// Identical requirement strings are parsed once and the AST is shared across
			// arguments.
			Dictionary<string, Object> preparsedRequirementTextMap = new Dictionary<string, object>();

			// create the set of GdtInfo objects.
			var gdtInfoList =
				from args in argsList.Cast<IGenerateInspectionCharacteristicCmdArgs>()
				where !(args.Fingerprint is EmptyFingerprint)
				let entity = cadProduct.FindEntityByFingerprint(args.Fingerprint) as ICadGdtOccurrence
				where entity != null && !entity.IsBalloon
				let view = cadProduct.GetAViewForGdtOccurrence(entity)
				let position = GetGdt2DAngleAndHeightFromCenter(entity, view)
				let viewId = (view as ICadEntity)?.Id ?? 0

				let requirementText =
					GetRequirementText(
						parser,
						args.IsRequirementTextEnabled
							? args.RequirementText
							: null,
						preparsedRequirementTextMap)
				select new GdtInfo
				{
					GdtOccurrence = entity,
					EntityFragmentIndex = -1,
					ViewId = viewId,
					Angle = position.Item1,
					Height = position.Item2,
					Args = args,
					RequirementText = requirementText,
				};

			// Record counters and table data are reset once, so all evaluations in this run share
			// the same state.
			interpreter.RecordCount = 0;
			interpreter.RecordNumber = 1;
			interpreter.ResetTableData();

			ListMap<int, GdtInfo> viewMap = new ListMap<int, GdtInfo>(20);

			// This is used for looking for duplicate expressions
			// in the same view.
			MapMap<int /*viewId*/, string /*requirementText*/, int /*count*/> requirementTextTracker = new MapMap<int, string, int>(20, 20);

			// The query is lazy, so entities are resolved and requirement text is parsed while
			// this loop iterates, one argument at a time.
			foreach (GdtInfo gdtInfo in gdtInfoList)
			{
				var gdtOcc = gdtInfo.GdtOccurrence;
				// The context must be set before any fragment is evaluated, so scripts see the
				// current occurrence.
				interpreter.ObjectContext = gdtOcc;
				int viewId = gdtInfo.ViewId;
				if (gdtOcc != null)
				{
					var gdtAnnotation = gdtOcc.Gdt;

					if (gdtAnnotation.NumberOfLines > 1)
					{
						// the gdt is a grouped feature control frame or datum.
						// add a record for each frame.

						// note that the angle will not be the same for all 
						// feature control frames, but the viewList will sort 
						// them together, and then we'll create an average
						// angle.

						if (gdtAnnotation.GdtType == DimensionDatumTargetType.FeatureControlFrame
							|| gdtAnnotation.GdtType == DimensionDatumTargetType.Datum)
						{
							// The original entry becomes fragment 0; fragments 1..n-1 are copies
							// sharing the same angle, height and text. A frame with 3 lines gives
							// indexes 0, 1, 2.
							gdtInfo.EntityFragmentIndex = 0;

							for (int i = 1; i < gdtAnnotation.NumberOfLines; ++i)
							{
								var newGdtInfo = new GdtInfo
								{
									Angle = gdtInfo.Angle,
									EntityFragmentIndex = i,
									Args = gdtInfo.Args,
									GdtOccurrence = gdtInfo.GdtOccurrence,
									Height = gdtInfo.Height,
									RequirementText = gdtInfo.RequirementText,
									ViewId = gdtInfo.ViewId,
								};

								viewMap.Add(viewId, newGdtInfo);
								errorMessage = EvaluateRequirementText(
									newGdtInfo,
									interpreter,
									requirementTextTracker,
									viewId);

								if (errorMessage != null)
								{
									// The first failing evaluation aborts the command, and
									// characteristics that were already collected are not
									// executed.
									return BuildFailedArgs(errorMessage, gdtInfo);
								}
							}
						}
					}
				}

				// Single-line gdts and other multi-line types keep fragment index -1.
				viewMap.Add(viewId, gdtInfo);

				errorMessage = EvaluateRequirementText(
					gdtInfo,
					interpreter,
					requirementTextTracker,
					viewId);

				if (errorMessage != null)
				{
					return BuildFailedArgs(errorMessage, gdtInfo);
				}
			}

			foreach (var viewId in requirementTextTracker.OuterKeys)
			{
				foreach (var requirementText in requirementTextTracker.GetInnerKeys(viewId))
				{
					var count = requirementTextTracker[viewId, requirementText];

					// Create a dummy entry that is intended to 
					// let the InspectionPlanning system know that there is
					// more than one dimension with the same text.  Only the
					// text and the view id will be used.  Note that we
					// can't create characteristics yet, because we don't yet
					// know which dimensions will share characteristics.
					if (count > 1)
					{
						viewMap.Add(
							viewId,
							new GdtInfo
							{
								Angle = 0.0, // set to zero to avoid blowing up in calculations
								Args = new GenerateInspectionCharacteristicCmdArgs(CommandName),
								GdtOccurrence = null,
								EntityFragmentIndex = -1,
								Height = double.MaxValue,
								RequirementText = requirementText,
								ViewId = viewId,
							});
					}
				}
			}

			// we need to sort the groups by view in order
			// to minimize InspectionPlanning recalculation.
			var keys = viewMap.Keys.OrderBy(id => id);

			foreach (var key in keys)
			{
				// save grouping info  for the first dimension in a series
				// of grouped dimensions (stack, running, etc) and assign
				// it to all dimensions in that group.

				var viewList = viewMap.GetList(key);

				// Angles must be averaged before sorting, or group members could be split apart by
				// other annotations.
				AverageGroupedGdtAnglesAndGroupedRequirementText(viewList);

				viewList.Sort(CompareGdtInfoClockwise);

				// now add the InspectionCharacteristic cmd args.
				AddCmdArgs(progressTracker, viewList, cadProduct, inspectionPlanningArgs);
			}

			// now execute the cmd with all the arguments we just created...
			var planningResult = new InspectionPlanningCmd().ExecuteCommand(recipe,
				new[] { inspectionPlanningArgs }, progressTracker);

			return planningResult;
		}

		/// <summary>
		/// Reads gdtInfo.GdtOccurrence.Name, so it needs an entry that has an occurrence.
		/// </summary>
		private ICommandOutputArgs BuildFailedArgs(string error, GdtInfo gdtInfo)
		{
			var result = new CoreCommandOutputArgs
			{
				Abort = true,
				Success = false,
				ErrorMessage = error
			};
			result.AddProblem(new CommandArgumentProblems(gdtInfo.Args.ActionId, CommandName, gdtInfo.GdtOccurrence.Name, ECommandErrorClassification.Failed, error));
			return result;
		}

		private static string EvaluateRequirementText(
			GdtInfo gdtInfo,
			QueryJsInterpreter interpreter,
			MapMap<int /*viewId*/, string /*requirementText*/, int /*count*/> requirementTextTracker,
			int viewId)
		{
			// RequirementText is either a literal string, a parsed AST or null. After this call it
			// is always a string or null.
			var evalString = gdtInfo.RequirementText as string;

			if (evalString == null)
			{
				var ast = gdtInfo.RequirementText as QueryJsAstNode;

				if (ast != null)
				{
					try
					{
						// Evaluation uses the interpreter's current ObjectContext, which the
						// caller sets to the occurrence first. Returns are limited to string by
						// SetAllowedReturnTypes.
						evalString = (string)interpreter.Interpret(ast);
					}
					catch (QueryJsException ex)
					{
						return "Error evaluating inspection characteristic requirement text:  " + ex.Message;
					}
				}
			}

			// gdtInfo.RequirementText might be null here,
			// but if that's the case, we don't want to save
			// it.  We'll just drop it to null anyway.
			gdtInfo.RequirementText = evalString;

			if (evalString != null)
			{
				// The tracker counts how many entries in this view share each evaluated text,
				// including every fragment.
				requirementTextTracker[viewId, evalString]++;
			}
			return null;

		}

		private static object GetRequirementText(
			QueryJsParser parser, string rt,
			Dictionary<string, object> preparsedRequirementTextMap)
		{
			if (rt == null)
				return null;

			object o;
			// Only parsed ASTs are cached. TryGetValue leaves o null on a miss.
			preparsedRequirementTextMap.TryGetValue(rt, out o);

			if (o != null)
				return o;

			// Only text wrapped in triple braces is treated as a script. If parsing fails, the raw
			// text is used as a literal and is not cached, so it is parsed again next time.
			if (rt.StartsWith("{{{") && rt.EndsWith("}}}"))
			{
				try
				{
					QueryJsAstNode ast = parser.Parse(rt);
					preparsedRequirementTextMap.Add(rt, ast);
					return ast;
				}
				catch (QueryJsException)
				{
				}
			}

			return rt;
		}

		private static object GetAttributeValue(IDynamicObject context, DynamicAttributeId attributeId)
		{
			if (context == null)
				return null;

			var value = context.GetAttributeValue(attributeId);

			// Strings, doubles and bools pass through as-is for the script; other types are given
			// as text.
			if (value is string || value is double || value is bool)
			{
				return value;
			}
			else
			{
				return context.GetAttributeValueAsText(attributeId);
			}

		}

		private static void AverageGroupedGdtAnglesAndGroupedRequirementText(IEnumerable<GdtInfo> viewList)
		{
			ListMap<Guid, GdtInfo> groupMap = new ListMap<Guid, GdtInfo>(10);
			ListMap<String, GdtInfo> requirementTextMap = new ListMap<string, GdtInfo>(10);

			foreach (var gdtInfo in viewList)
			{
				// Entries with text are grouped by text, whatever their group id; only entries
				// without text are grouped by group id. Group ids are read only when text is null,
				// and marker entries always carry text, so GdtOccurrence is not null there.
				if (gdtInfo.RequirementText != null)
				{
					// the bounds of a gdt with a requirement text are not
					// checked, because there is no way to guarantee that
					// the gdts are in the same plane.
					requirementTextMap.Add((string)gdtInfo.RequirementText, gdtInfo);
				}
				else
				{
					var groupId = gdtInfo.GdtOccurrence.Gdt.GroupID;
					if (groupId != Guid.Empty)
					{
						groupMap.Add(groupId, gdtInfo);
					}
				}
			}

			foreach (var pair in groupMap)
			{
				AverageAngles(pair.Value);
			}

			foreach (var pair in requirementTextMap)
			{
				AverageAngles(pair.Value);
			}
		}

		private static void AverageAngles(List<GdtInfo> groupList)
		{
			double averageAngle = groupList.Average(gdtInfo => gdtInfo.Angle);
			// Every member gets the mean angle so the clockwise sort keeps the group together.
			groupList.ForEach(gdtInfo => gdtInfo.Angle = averageAngle);
		}

		private static void AddCmdArgs(
			ProgressTracker progressTracker,
			IEnumerable<GdtInfo> viewList,
			ICadProduct product,
			IInspectionPlanningCmdArgs inspectionPlanningArgs)
		{
			Dictionary<Guid /*gdtGroupId*/, Guid /*inspectionCharacteristicId*/> gdtGroupToInspectionCharacteristicMap = new Dictionary<Guid, Guid>(20);

			Dictionary<string /*requirementText*/, Guid /*inspectionCharacteristicId*/> requirementTextToInspectionCharacteristicMap = new Dictionary<string, Guid>(20);

			Dictionary<ICadGdtOccurrence /*gdtOcc*/, Guid /*inspectionCharacteristicId*/> gdtOccToInspectionCharacteristicMap = new Dictionary<ICadGdtOccurrence, Guid>(20);

			// Now we have, viewList, which is a set of presorted dimensions per view.
			foreach (var gdtInfo in viewList)
			{
				bool cmdArgsCreated;

				// The text-sharing marker entries have no occurrence and pass a null association.
				var assoc = gdtInfo.GdtOccurrence != null
					? new InspectionPlanningGdtOccurrenceAssociation(gdtInfo.GdtOccurrence, gdtInfo.EntityFragmentIndex)
					: null;

				var args = gdtInfo.Args;
				var gdtGroupId = gdtInfo.GdtOccurrence?.Gdt.GroupID ?? Guid.Empty;
				Guid inspectionCharacteristicId;
				var reqText = (string)gdtInfo.RequirementText;

				// Lookup order sets precedence: shared requirement text first, then annotation
				// group, then the same multi-line occurrence. Group id Guid.Empty is never stored,
				// so ungrouped entries never match on it.
				if ((reqText != null
						&& requirementTextToInspectionCharacteristicMap.TryGetValue(reqText, out inspectionCharacteristicId))
					|| gdtGroupToInspectionCharacteristicMap.TryGetValue(gdtGroupId, out inspectionCharacteristicId)
					|| (gdtInfo.GdtOccurrence != null
						&& gdtOccToInspectionCharacteristicMap.TryGetValue(gdtInfo.GdtOccurrence, out inspectionCharacteristicId)))
				{
					// there is already an inspection characteristic.
					// add the new association to the inspection characteristic
					// and add the dimensions to the inspection characteristic's
					// index list.
					InspectionPlanningHelpers.AddInspectionCharacteristic(
						inspectionCharacteristicId,
						assoc,
						new InspectionPlanningRecordAssociation[0],
						product,
						out cmdArgsCreated,
						null,
						inspectionPlanningArgs,
						args.InspectionClass,
						args.IsKeyCharacteristic,
						reqText);
				}
				else
				{
					// there isn't yet an inspection characteristic.  Create one.
					inspectionCharacteristicId =
						InspectionPlanningHelpers.AddInspectionCharacteristic(
						Guid.Empty,
						assoc,
						new InspectionPlanningRecordAssociation[0],
						product,
						out cmdArgsCreated,
						null,
						inspectionPlanningArgs,
						args.InspectionClass,
						args.IsKeyCharacteristic,
						reqText);

					// check for splitting
					if (args.SplitIntoChildCharacteristics)
					{
						// assume only one gdtOcc, since each view group has it's
						// own invocation of SplitInspectionCharacteristic.
						InspectionPlanningHelpers.SplitInspectionCharacteristic(
							product, assoc, progressTracker.CreateSubtracker(), null,
							inspectionPlanningArgs, inspectionCharacteristicId,
							args.InspectionClass, args.IsKeyCharacteristic, reqText);
					}

					// save the grouping rules...
					if (reqText != null)
					{
						// Add throws on a duplicate key; it cannot happen here because an existing
						// key would have taken the branch above.
						requirementTextToInspectionCharacteristicMap.Add(reqText, inspectionCharacteristicId);
					}
					else if (gdtGroupId != Guid.Empty)
					{
						gdtGroupToInspectionCharacteristicMap.Add(gdtGroupId, inspectionCharacteristicId);
					}
					else if (gdtInfo.GdtOccurrence != null)
					{
						// Only save grouping rules for gdts with more than one line.
						var gdtAnnotation = gdtInfo.GdtOccurrence.Gdt;
						// Only multi-line occurrences are keyed, so their later fragments join
						// this characteristic while single-line gdts each get their own.
						if (gdtAnnotation.NumberOfLines > 1)
						{
							gdtOccToInspectionCharacteristicMap.Add(gdtInfo.GdtOccurrence, inspectionCharacteristicId);
						}
					}
				}
			}
		}

		// Fragments of the same gdt are sorted by fragment index, gdts without
		// a visual representation by name, gdts of the same group or with the
		// same requirement text by height, and everything else by angle.
		private int CompareGdtInfoClockwise(GdtInfo x, GdtInfo y)
		{
			if ((x.GdtOccurrence != null) && (y.GdtOccurrence != null))
			{
				// Fragments of one grouped frame share the occurrence and keep their line order.
				if (x.GdtOccurrence == y.GdtOccurrence)
				{
					return x.EntityFragmentIndex.CompareTo(y.EntityFragmentIndex);
				}

				var gdtAnnotationX = x.GdtOccurrence.Gdt;
				var gdtAnnotationY = y.GdtOccurrence.Gdt;

				if ((gdtAnnotationX.VisualRepresentation == null
					|| gdtAnnotationX.VisualRepresentation.VertexCount == 0)
					&& (gdtAnnotationY.VisualRepresentation == null
					|| gdtAnnotationY.VisualRepresentation.VertexCount == 0))
				{
					// Gdts with no vertices have no meaningful angle, so an ordinal name
					// comparison keeps their order stable.
					return string.Compare(gdtAnnotationX.PublishedName, gdtAnnotationY.PublishedName, StringComparison.Ordinal);
				}

				var gdtXGroupId = gdtAnnotationX.GroupID;

				// Members of one group are ordered top to bottom by height; equal heights fall
				// through to the angle comparison.
				if (gdtXGroupId != Guid.Empty && gdtXGroupId == gdtAnnotationY.GroupID)
				{
					if (x.Height > y.Height)
					{
						return -1;
					}
					else if (x.Height < y.Height)
					{
						return 1;
					}
				}
			}

			// Only string or null reaches the sort, since requirement text is evaluated before
			// sorting, so Equals compares the text by value. The higher entry sorts first within
			// matching text.
			if (x.RequirementText != null && Equals(x.RequirementText, y.RequirementText))
			{
				if (x.Height > y.Height)
				{
					return -1;
				}
				else if (x.Height < y.Height)
				{
					return 1;
				}
			}

			if (x.Angle < y.Angle)
			{
				return -1;
			}
			else if (x.Angle > y.Angle)
			{
				return 1;
			}

			return 0;
		}

		private Tuple<double, double> GetGdt2DAngleAndHeightFromCenter(ICadGdtOccurrence gdtOccurrence, ICameraSettings camera)
		{
			Vector3d gdtVisPosition = null;
			var gdtAnnotation = gdtOccurrence.Gdt;

			if (gdtAnnotation.VisualRepresentation != null
				&& gdtAnnotation.VisualRepresentation.VertexCount > 0)
			{
				// Prefer the text location, then the bounding envelope,
				// then the first vertex of the visual representation.
				if (gdtAnnotation.QipTextLocation != null)
				{
					gdtVisPosition = gdtAnnotation.QipTextLocation;
				}
				else if (gdtAnnotation.QipEnvelope != null
						 && gdtAnnotation.QipEnvelope.Count > 0
						 && gdtAnnotation.QipEnvelope[0].Length != 0)
				{
					gdtVisPosition = gdtAnnotation.QipEnvelope[0][0];
				}
				else gdtVisPosition = gdtAnnotation.VisualRepresentation.GetVertex(0).ToPoint3d();
			}

			if ((camera == null)
				|| (gdtVisPosition == null))
			{
				// Without a camera or a drawn position the gdt sorts at angle 0 and height 0.
				return new Tuple<double, double>(0.0, 0.0);
			}

			var containerTransform = gdtOccurrence.Parent.GetFullyResolvedTransform();
			var gdtPosition = containerTransform.TransformPosition(gdtVisPosition);
			CameraSettings copiedCamera = new CameraSettings();
			copiedCamera.CopySettingsFrom(camera);
			copiedCamera.Transform(containerTransform);
			var lookAtPoint = copiedCamera.GetLookAtPoint();
			var viewDirection = copiedCamera.ViewDirection;
			var yAxis = copiedCamera.UpVector;

			// Project gdt position onto the 2D screen plane
			double x, y;
			// The position and the camera were both moved by the container transform above, so the
			// projection compares them in the same space.
			ProjectOnto2DPlane(gdtPosition, lookAtPoint, viewDirection, yAxis, out x, out y);
			Vector gdtVector = new Vector(x, y);

			// Now project the up vector onto the 2D screen plane
			Vector3d zeroOrigin = new Vector3d(lookAtPoint, lookAtPoint);
			ProjectOnto2DPlane(yAxis, zeroOrigin, viewDirection, yAxis, out x, out y);
			Vector yVector = new Vector(x, y);

			// Acos of the normalized dot product gives 0..180 degrees from the projected up
			// vector; points left of center (X < 0) are mirrored to 360 - angle, so the result
			// runs 0..360 clockwise from screen up. Example: a point at (1, 0) gives 90, at (-1,
			// 0) gives 270. A position exactly at the look-at point has zero length and yields
			// NaN.
			double angle = /*clockwise*/Math.Acos((yVector.X * gdtVector.X + yVector.Y * gdtVector.Y) / (yVector.Length * gdtVector.Length)) * 180 / Math.PI;

			if (gdtVector.X < 0)
			{
				angle = 360 - angle;
			}

			return new Tuple<double, double>(angle, gdtVector.Y);
		}

		/// <summary>
		/// Helper function to project a 3D coordinate onto a 2D coordinate system defined by the
		/// current orientation of the plane with point origin and normal of planeNormal, return these
		/// projected values and return them in double x and double y.
		/// </summary>
		/// <param name="point">The point being projected onto the plane</param>
		/// <param name="origin">The origin from which your 2D coordinate system is created out of</param>
		/// <param name="planeNormal">The normal to the controlling plane</param>
		/// <param name="yAxisDirection">The direction the y-axis is being mapped to</param>
		/// <param name="x">The output x-coordinate on the defined plane</param>
		/// <param name="y">The output y-coordinate on the defined plane</param>
		private static void ProjectOnto2DPlane(Vector3d point, Vector3d origin, Vector3d planeNormal, Vector3d yAxisDirection, out double x, out double y)
		{
			Vector3d originToPoint = new Vector3d(origin, point);
			Vector3d xAxis = new Vector3d(planeNormal);
			// Rotating the view direction by -90 degrees about the up vector yields the screen's
			// horizontal axis; x and y are then plain dot products with the offset from the
			// look-at point.
			xAxis.RotateAboutAxisInPlace(-90.0, yAxisDirection);

			x = xAxis.Dot(originToPoint);
			y = yAxisDirection.Dot(originToPoint);
		}

		#endregion interface
		#region CadFingerprintBasedCmd overrides

		public override ICommandArgs CreateCommandArgs()
		{
			return new GenerateInspectionCharacteristicCmdArgs(CommandName);
		}

		#endregion CadFingerprintBasedCmd overrides

		#region CommandBase overrides

		public override string CommandName
		{
			get
			{
				return "GenerateInspectionCharacteristicCmd";
			}
		}

		#endregion CommandBase overrides
	}
}
