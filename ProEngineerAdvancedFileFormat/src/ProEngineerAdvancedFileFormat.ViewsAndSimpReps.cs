/*
 * Turns a PMI XML document, read through XPath, into named model views and sets the per-view
 * visibility of bodies, occurrences, annotations and supplemental geometry. ProcessViews drives
 * the work: for each combined state it creates a view on a top-level owner component, then applies
 * the state's parts in a fixed order: suppressed annotation features, shown annotations, cross
 * sections, part simplified rep, layer state, explode state, assembly simplified rep, quilts and
 * embedded curves. The steps share lookup tables held by the class, such as the feature-id and
 * curve-id maps to supplemental geometry and the per-view suppression dictionaries. A step that
 * reads a table must run after the step that fills it. ProcessAssemblyOccurrences separately
 * applies override colors to part occurrences.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public partial class ProEngineerAdvancedFileFormat : CadFileFormat
	{

		/// <summary>
		/// Gathers the supplemental geometry of this component that matches one item by id,
		/// choosing the source by item type. NOTE and DIMENSION give an empty list. FEATURE uses
		/// the feature-id map. CURVE and POINT use the per-component curve map and the component's
		/// own geometry. Any other type, such as AXIS, also gives an empty list. An empty list is a
		/// valid result that callers simply iterate.
		/// </summary>
		private static IEnumerable<ICadSupplementalGeometry> FindSupplementalGeometryOnComponent(ICadDagComponent component, string itemName, int itemId, string itemType)
		{
			List<ICadSupplementalGeometry> supplementalGeometriesOnComponent = new List<ICadSupplementalGeometry>();

			// NOTE and DIMENSION items never resolve to supplemental geometry here, so the empty
			// list is returned before any lookup.
			if (itemType == "NOTE")
			{
				return supplementalGeometriesOnComponent;
			}

			if (itemType == "DIMENSION")
			{
				return supplementalGeometriesOnComponent;
			}

			if (itemType == "FEATURE")
			{
				// One feature id can map to geometry on several components, so only entries whose
				// owner component id equals this component's id are kept.
				if ((ValbezaFeatureId2SuppGeomMap.ContainsKey(itemId)))
				{
					foreach (ICadSupplementalGeometry supplementalGeometry in ValbezaFeatureId2SuppGeomMap[itemId])
					{
						if (supplementalGeometry.OwnerComponent.Id == component.Id)
						{
							supplementalGeometriesOnComponent.Add(supplementalGeometry);
						}
					}
				}
			}

			if (itemType == "CURVE" || itemType == "POINT")
			{
				// The curve map is keyed first by component id and then by curve id; both keys are
				// checked so that neither indexer throws KeyNotFoundException.
				if (itemType == "CURVE" &&
					ComponentId2CurveId2SuppGeomCurveMap.ContainsKey(component.Id) &&
					ComponentId2CurveId2SuppGeomCurveMap[component.Id].ContainsKey(itemId))
				{
					ICadSupplementalGeometry suppGeom = ComponentId2CurveId2SuppGeomCurveMap[component.Id][itemId];
					supplementalGeometriesOnComponent.Add(suppGeom);
				}

				// The component's own geometry is matched on the numeric id taken from
				// SourceCadId. It is then filtered by kind: CoordinateCurve or Curve for a CURVE
				// item, Point for a POINT item.
				foreach (ICadSupplementalGeometry geometry in component.SupplementalGeometry)
				{
					if (ExtractSourceCadId(geometry.SourceCadId) == itemId)
					{
						if (itemType == "CURVE")
						{if (geometry.SupplementalGeometryType == SupplementalGeometryType.CoordinateCurve ||
								geometry.SupplementalGeometryType == SupplementalGeometryType.Curve)
							{
								supplementalGeometriesOnComponent.Add(geometry);
							}
						}
						else if (itemType == "POINT")
						{if (geometry.SupplementalGeometryType == SupplementalGeometryType.Point)
							{
								supplementalGeometriesOnComponent.Add(geometry);
							}
						}
					}
				}
			}

			// Items with no name, or named "no_name", are not reported. For named items the
			// console warnings are diagnostics only and do not change the returned list.
			if (!string.IsNullOrEmpty(itemName) && itemName != "no_name")
			{
				if(supplementalGeometriesOnComponent.Count==0) Console.WriteLine("Warning: Not found " + itemName);
				if (supplementalGeometriesOnComponent.Count > 1) Console.WriteLine("Warning: Multiple found " + itemName);
			}

			return supplementalGeometriesOnComponent;
		}
		#region Mbd View

		/// <summary>
		/// Applies the Color element of each PART entry under AssemblyOccurrences as OverrideColor.
		/// A path can match several occurrences, and each one that is a part occurrence gets the
		/// same color. Entries of any other type are skipped.
		/// </summary>
		private void ProcessAssemblyOccurrences(XPathDocument xPathDocument)
		{
			XPathNodeIterator pathNodeIterator = xPathDocument.CreateNavigator().Select("/PMI/AssemblyOccurrences/AsmComp");
			while (pathNodeIterator.MoveNext())
			{
				string path = ReadString(pathNodeIterator, "compPath");
				string partType = ReadString(pathNodeIterator, "type");
                Color4f color = GetXmlColor(pathNodeIterator, "Color");
				if (partType == "PART")
				{
					foreach (ICadComponentOccurrence occurrence in FindOccurrenceByPath(path))
					{
						if (occurrence is ICadPartOccurrence)
						{
							((ICadPartOccurrence)occurrence).OverrideColor = color;
						}

					}
				}

			}
		}

		/// <summary>
		/// Builds one named view per CombinedState element, fills it from the child elements, and
		/// finally hands every created view to the document for default-view selection. The
		/// navigator of the current state is moved into a child and back to the parent around each
		/// step, because every later relative Select and MoveToChild assumes it is positioned on
		/// the CombinedState element.
		/// </summary>
		private void ProcessViews(XPathDocument xPathDocument, ICadDocument cadDocument, int importActionId, ProEngineerAdvancedFileFormatImportPreferences proeImportPreferences)
		{
			XPathNodeIterator viewsIterator = xPathDocument.CreateNavigator().Select("/PMI/Component/CombinedStates/CombinedState");
			List<INamedView> allViews = new List<INamedView>();
			while (viewsIterator.MoveNext())
			{
				string viewName = ReadString(viewsIterator, "name");
				string ownerName = ReadString(viewsIterator, "ownerName");
				string ownerType = ReadString(viewsIterator, "ownerType");
				int ownerId = ReadInt(viewsIterator, "ownerId");
				string viewMatrix = ReadString(viewsIterator, "viewMatrix");
				string windowMatrix = ReadString(viewsIterator, "windowMatrix");
				// windowCenter stays null when the attribute is absent or empty, and CreateMbdView
				// receives that null.
				Vector3d windowCenter = null;

				string center = ReadString(viewsIterator, "windowCenter");
				if (!string.IsNullOrEmpty(center))
				{
					windowCenter = new Vector3d(center);
				}
				// Only the exact text "true" sets the flag. Any other value, including "True" or a
				// missing attribute, leaves it false.
				bool suppGeomConstrainedByDetailTree = ReadString(viewsIterator, "isSuppGeomConstrainedByDetailTree") == "true";
                INamedView managedView = null;
                // CreateMbdView runs for every matching component that is top level, and the view
                // from the last one is kept. If no matching component is top level, managedView
                // stays null and the whole combined state is skipped.
                foreach (ICadDagComponent component in FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId))
				{
                    if (IsTopLevel(component))
						managedView = CreateMbdView(cadDocument, component, viewName, importActionId, viewMatrix, windowMatrix, windowCenter);
				}
				if (managedView != null)
				{
					allViews.Add(managedView);

					// The SimpRep child is read once here, before the annotation loop, so that
					// AnnotationElemIsSuppressedInView already holds this view's suppressed
					// annotation features when ViewShowGdt is considered below.
					if (viewsIterator.Current.MoveToChild("SimpRep", ""))
					{
						RecordAnnotationFeaturesThatAreSuppressedInSimpRepView(viewsIterator, managedView);
						viewsIterator.Current.MoveToParent();
					}

					XPathNodeIterator combinedStatesIterator = viewsIterator.Current.Select("CombstateAnnotations/Annotation");
					while (combinedStatesIterator.MoveNext())
					{
						string annotOwnerName = ReadString(combinedStatesIterator, "ownerName");
						string annotOwnerType = ReadString(combinedStatesIterator, "ownerType");
						int annotOwnerId = ReadInt(combinedStatesIterator, "ownerId");
						int annotId = ReadInt(combinedStatesIterator, "id");
						int annotFeatId = GetAnnotFeatId(combinedStatesIterator);
						string annotName = ReadString(combinedStatesIterator, "name");
						string annotType = ReadString(combinedStatesIterator, "type");
						string annotStatusFlag = ReadString(combinedStatesIterator, "statusFlag");
						string annotIsInactive = ReadString(combinedStatesIterator, "isInactive");
						string annotIsShown = ReadString(combinedStatesIterator, "isShown");

                        // Only annotations with statusFlag "0" are handled. Points and axes are
                        // shown by id, and features and curves are shown by feature. Every other
                        // type is treated as a GD&T annotation and is shown only when it is
                        // active, marked shown, and its annotation feature id was not recorded as
                        // suppressed for this view.
                        if (annotStatusFlag == "0")
						{
							if (annotType == "POINT" || annotType == "AXIS")
							{
								SupplementalGeometryType suppGeomType = GetSuppGeomTypeFromTypeString(annotType);
								ViewShowSuppGeomById(annotOwnerName, annotOwnerType, managedView, suppGeomType, annotId, annotName);
							}
							else if (annotType == "FEATURE" || annotType == "CURVE")
							{
								// The annotation's owner id is passed here, not the view's owner
								// id.
								ViewShowSuppGeomByFeature(annotOwnerName, annotOwnerType, annotOwnerId, managedView, annotType, annotId, annotName);
							}
							else if (annotIsInactive == "0" && annotIsShown == "1")
							{
								if (!AnnotationElemIsSuppressedInView.ContainsKey(managedView) || !AnnotationElemIsSuppressedInView[managedView].ContainsKey(annotFeatId))
								{
									ViewShowGdt(cadDocument, annotOwnerName, annotOwnerType, managedView, annotType, annotId, annotName);
								}
							}
						}
					}
					// XSec and XSecZones are alternatives. When an XSec child exists, XSecZones is
					// not looked at.
					if (viewsIterator.Current.MoveToChild("XSec", ""))
					{
						AddXSecToView(viewsIterator, ownerName, ownerType, ownerId, viewName);
						viewsIterator.Current.MoveToParent();
					}
					else if (viewsIterator.Current.MoveToChild("XSecZones", ""))
					{
						AddXSecZonesToView(viewsIterator, ownerName, ownerType, ownerId, viewName);
						viewsIterator.Current.MoveToParent();
					}

					// This flag becomes true when the part's simplified rep body does not match
					// the master rep. It then blocks both the layer-state items and the default
					// supplemental geometry fallback further down.
					bool needToAddPartVisibilityToView = false;
					if (viewsIterator.Current.MoveToChild("SimpRep", ""))
					{
						string path = AddPartSimplifiedRepBodiesToView(viewsIterator, managedView);

						needToAddPartVisibilityToView = !IsSimpRepCompatibleWithMasterRep(path, managedView);

						AddPartSimplifiedRepSuppGeomToView(viewsIterator, managedView);

						viewsIterator.Current.MoveToParent();
					}
					else
					{
						// A state with no SimpRep child shows the part's "Master Rep" body
						// instead.
						AddPartMasterRepBodiesToView(managedView);
					}


					// The list holds occurrences that the layer state hides. When a SimplifiedRep
					// child exists, its result replaces the list. Without one, the layer-state
					// list is hidden directly.
					var occurrencesToHide = new List<ICadComponentOccurrence>();
					var noLayerStateInPro = false;
					if (viewsIterator.Current.MoveToChild("LayerState", ""))
					{
						if (!needToAddPartVisibilityToView)
						{
							occurrencesToHide = AddVisibleLayerItemsToView(viewsIterator, ownerName, ownerType, ownerId, managedView);
						}
						viewsIterator.Current.MoveToParent();
					}
					else
					{
						noLayerStateInPro = true;
					}

					if (viewsIterator.Current.MoveToChild("ExplodeState", ""))
					{
						AddExplodeStatesToView(viewsIterator, ownerName, ownerType, ownerId, viewName);
						viewsIterator.Current.MoveToParent();
					}

					if (viewsIterator.Current.MoveToChild("SimplifiedRep", ""))
					{
						occurrencesToHide = AddAssemblySimplifiedRepToView(viewsIterator, managedView, cadDocument, occurrencesToHide);
						viewsIterator.Current.MoveToParent();
					}
					else if(occurrencesToHide.Count>0)
					{
						HideOccurrencesInView(cadDocument, occurrencesToHide, managedView);
					}

					// Quilt visibility is used only when the state both asks for detail-tree
					// constraint and has the element. Otherwise the default supplemental geometry
					// is added only when the state has no LayerState and the simp rep matched the
					// master rep.
					if (suppGeomConstrainedByDetailTree && viewsIterator.Current.MoveToChild("VisibleEntitiesWithQuilts", ""))
					{
						AddVisibleQuiltsToView(viewsIterator, managedView, cadDocument);
						viewsIterator.Current.MoveToParent();
					}
					else if (!suppGeomConstrainedByDetailTree && noLayerStateInPro && !needToAddPartVisibilityToView)
					{
						MissingLayerStateSoAddDefaultComponentSupplementalGeometryToView(cadDocument, managedView, ownerName, ownerType, ownerId, occurrencesToHide, proeImportPreferences);
					}
					// Embedded curves are added to every view that was created, whatever the
					// state's layer and simp rep settings.
					AddEmbeddedCurvesToView(managedView);
				}

			}
            // AssignDefaultView is not called when no combined state produced a view.
            if (allViews.Count > 0)
            {
                cadDocument.AssignDefaultView(allViews);
            }
		}

		/// <summary>
		/// Returns -1 when annotFeatId is missing or empty. Otherwise the text is parsed with
		/// invariant culture, so "42" gives 42. Non-numeric text throws FormatException, and a
		/// value outside the int range throws OverflowException.
		/// </summary>
		private static int GetAnnotFeatId(XPathNodeIterator annotItemIterator)
		{
			string annotFeatId = ReadString(annotItemIterator, "annotFeatId");
			if(string.IsNullOrEmpty(annotFeatId))
			{
				return -1;
			}
			return Convert.ToInt32(annotFeatId, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "Master Rep" always counts as compatible, and so does any owner that is not a part. For
		/// a part, both bodies must exist and the ToString(3) text of their mesh bounding boxes
		/// must be equal. Example: equal texts give true, while a missing simp rep body gives
		/// false.
		/// </summary>
		private bool IsSimpRepCompatibleWithMasterRep(string simpRepName, INamedView view)
		{
			if (simpRepName == "Master Rep")
			{
				return true;
			}
			
            var part = view.OwnerComponent as ICadPart;
			if (part != null)
			{
				var body = part.BodyByName(simpRepName);
				var bodyMasterRep = part.BodyByName("Master Rep");
				{
					if (body != null && bodyMasterRep != null)
					{
						var bboxsimpRep = body.GetMesh().GetBBox().ToString(3);
						var bboxMasterrep = bodyMasterRep.GetMesh().GetBBox().ToString(3);
						if (bboxsimpRep == bboxMasterrep)
						{
							return true;
						}
					}
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Adds every supplemental geometry mapped from each embedded curve id, unless the geometry
		/// appears as a key in SupplementalGeometryIsHidden. Only the presence of the key is
		/// tested, not its value.
		/// </summary>
		private void AddEmbeddedCurvesToView(INamedView view)
		{
			foreach (int curveid in CurvesEmbeddedInEnvelope)
			{
				if (ValbezaFeatureId2SuppGeomMap.ContainsKey(curveid))
				{
					foreach (ICadSupplementalGeometry supplementalGeometry in ValbezaFeatureId2SuppGeomMap[curveid])
					{
					    if (!SupplementalGeometryIsHidden.ContainsKey(supplementalGeometry))
					    {
					        AddEntityToView(view, supplementalGeometry.TemporaryFingerprint);
					    }
					}
				}
			}
		}

		/// <summary>
		/// For each VisibleEntity, resolves the occurrences on its compPath and skips those without
		/// an Instance. It looks up the listed quilts and curves by the id of the referenced
		/// entity. As a result, all occurrences of the same part resolve to the same geometry. Ids
		/// with no map entry are ignored.
		/// </summary>
		private static void AddVisibleEntitiesToView(XPathNodeIterator combinedStatesIterator, INamedView view)
		{
			XPathNodeIterator visibleEntityIterator = combinedStatesIterator.Current.Select("VisibleEntity");
			while (visibleEntityIterator.MoveNext())
			{
				foreach (ICadComponentOccurrence occurrence in FindOccurrenceByPath(ReadString(visibleEntityIterator, "compPath")))
				{
					if (occurrence.Instance != null)
					{
						XPathNodeIterator quiltIterator = visibleEntityIterator.Current.Select("VisibleQuilts/VisibleQuilt");
						while (quiltIterator.MoveNext())
						{
							int quiltId = ReadInt(quiltIterator, "quiltId");
							if (ComponentId2QuiltId2SuppGeomMap.ContainsKey(occurrence.Instance.ReferencedEntity.Id) && ComponentId2QuiltId2SuppGeomMap[occurrence.Instance.ReferencedEntity.Id].ContainsKey(quiltId))
							{
								ICadSupplementalGeometry suppGeomQuilt = ComponentId2QuiltId2SuppGeomMap[occurrence.Instance.ReferencedEntity.Id][quiltId];
								AddEntityToView(view, suppGeomQuilt.TemporaryFingerprint);
							}
						}

						// The quilt iterator variable is reused here for the VisibleCurve
						// elements.
						quiltIterator = visibleEntityIterator.Current.Select("VisibleCurves/VisibleCurve");
						while (quiltIterator.MoveNext())
						{
							int curveId = ReadInt(quiltIterator, "curveId");
							if (ComponentId2CurveId2SuppGeomCurveMap.ContainsKey(occurrence.Instance.ReferencedEntity.Id) && ComponentId2CurveId2SuppGeomCurveMap[occurrence.Instance.ReferencedEntity.Id].ContainsKey(curveId))
							{
								ICadSupplementalGeometry suppGeomCurve = ComponentId2CurveId2SuppGeomCurveMap[occurrence.Instance.ReferencedEntity.Id][curveId];
								AddEntityToView(view, suppGeomCurve.TemporaryFingerprint);
							}
						}

					}
				}
			}
		}

		/// <summary>
		/// Maps an action string to its enum value, with SIMPREP_AUTOMATIC and SIMPREP_ASSEM_ONLY
		/// both treated as include. Any other string throws, including null or empty text, which
		/// matches no case.
		/// </summary>
		private ProSimpRepActionType GetProSimprepActionType(string cond)
		{

			switch (cond)
			{
				case "SIMPREP_NONE": return ProSimpRepActionType.PRO_SIMPREP_NONE;
				case "SIMPREP_REVERSE": return ProSimpRepActionType.PRO_SIMPREP_REVERSE;
				case "SIMPREP_INCLUDE": return ProSimpRepActionType.PRO_SIMPREP_INCLUDE;
				case "SIMPREP_EXCLUDE": return ProSimpRepActionType.PRO_SIMPREP_EXCLUDE;
				case "SIMPREP_SUBSTITUTE": return ProSimpRepActionType.PRO_SIMPREP_SUBSTITUTE;
				case "SIMPREP_GEOM": return ProSimpRepActionType.PRO_SIMPREP_GEOM;
				case "SIMPREP_GRAPHICS": return ProSimpRepActionType.PRO_SIMPREP_GRAPHICS;
				case "SIMPREP_SYMB": return ProSimpRepActionType.PRO_SIMPREP_SYMB;
				case "SIMPREP_BOUNDBOX": return ProSimpRepActionType.PRO_SIMPREP_BOUNDBOX;
				case "SIMPREP_DEFENV": return ProSimpRepActionType.PRO_SIMPREP_DEFENV;
				case "SIMPREP_LIGHT_GRAPH": return ProSimpRepActionType.PRO_SIMPREP_LIGHT_GRAPH;
				case "SIMPREP_AUTOMATIC": return ProSimpRepActionType.PRO_SIMPREP_INCLUDE;
				case "SIMPREP_ASSEM_ONLY": return ProSimpRepActionType.PRO_SIMPREP_INCLUDE;
			}
			throw (new Exception("GetProSimprepActionType unrecognized " + cond));
		}

		/// <summary>
		/// Walks SimplifiedRepItem elements depth first and records an action for each occurrence
		/// found. The full path is the parent prefix joined directly to the item's compPath with no
		/// separator added, so parent "X" and item "Y" give "XY". A substitute item records the
		/// default action of its nested SimplifiedRep and then recurses with its own full path as
		/// the prefix. If that nested element is missing, nothing is recorded for the item.
		/// </summary>
		private void ProcessSimplifiedRepDictionary(XPathNodeIterator itemIterator, string compPathParent, ref Dictionary<ICadComponentOccurrence, ProSimpRepActionType> simpRepDictionary)
		{
			while (itemIterator.MoveNext())
			{
				string compPath = ReadString(itemIterator, "compPath");
				string compPathFull = compPathParent + compPath;
				ProSimpRepActionType action = GetProSimprepActionType(ReadString(itemIterator, "action"));
				if (action == ProSimpRepActionType.PRO_SIMPREP_SUBSTITUTE)
				{
					XPathNodeIterator subItemIterator = itemIterator.Current.Select("SimplifiedRep");
					if (subItemIterator.MoveNext())
					{
						string defaultAction = ReadString(subItemIterator, "defaultAction");
						ProSimpRepActionType defaultActionType = GetProSimprepActionType(defaultAction);
						AddOccurrenceFromPathToSimpRepDict(simpRepDictionary, compPathFull, defaultActionType);
						XPathNodeIterator subItemNorecurIterator = itemIterator.Current.Select("SimplifiedRep/SimplifiedRepItem");
						ProcessSimplifiedRepDictionary(subItemNorecurIterator, compPathFull, ref simpRepDictionary);
					}
				}
				else
					AddOccurrenceFromPathToSimpRepDict(simpRepDictionary, compPathFull, action);
			}
		}

		/// <summary>
		/// Occurrences without an Instance are skipped. For an occurrence already in the
		/// dictionary, a later non-NONE action overwrites the stored one, while a later NONE is
		/// ignored. Example: INCLUDE then NONE keeps INCLUDE, and INCLUDE then EXCLUDE becomes
		/// EXCLUDE.
		/// </summary>
		private static void AddOccurrenceFromPathToSimpRepDict(Dictionary<ICadComponentOccurrence, ProSimpRepActionType> simpRepDictionary, string fullPath, ProSimpRepActionType action)
		{
			foreach (ICadComponentOccurrence occurrence in FindOccurrenceByPath(fullPath))
			{
				if (occurrence.Instance != null)
				{
					if (!simpRepDictionary.ContainsKey(occurrence))
					{
						simpRepDictionary.Add(occurrence, action);
					}
					else
					{
						if (action != ProSimpRepActionType.PRO_SIMPREP_NONE)
							simpRepDictionary[occurrence] = action;
					}
				}
			}
		}

		/// <summary>
		/// Nothing is added when the owner is not a part, has no bodies, or has no body named
		/// "Master Rep".
		/// </summary>
		private void AddPartMasterRepBodiesToView(INamedView view)
		{
			var part = view.OwnerComponent as ICadPart;
			if (part != null && (part.BodiesCount > 0))
			{
				ICadBody body = part.BodyByName("Master Rep");
				if (body != null)
				{
					AddBodyOccurrenceToView(view, part, body);
				}
			}
		}

		/// <summary>
		/// One fingerprint is made per occurrence of the part, so the body appears at every
		/// placement of the part in the product.
		/// </summary>
		private void AddBodyOccurrenceToView(INamedView view, ICadPart part, ICadBody body)
		{
            foreach (ICadComponentOccurrence occurrence in part.Occurrences)
            {
                AddEntityToView(view, new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(body, occurrence)));
            }
		}

		/// <summary>
		/// The SimpRep name is returned even when no body was added, because ProcessViews passes it
		/// to the master-rep compatibility check.
		/// </summary>
		private string AddPartSimplifiedRepBodiesToView(XPathNodeIterator simpRepIterator, INamedView view)
		{
			var name = ReadString(simpRepIterator, "name");
			var part = view.OwnerComponent as ICadPart;
			if (part != null && (part.BodiesCount > 0))
			{
				ICadBody body = part.BodyByName(name);
				if (body != null)
				{
					AddBodyOccurrenceToView(view, part, body);
				}
			}
			return name;
		}

		/// <summary>
		/// For each solid feature with a family-table or simp-rep suppressed status, looks up the
		/// feature's supplemental geometry on its owner component, resolving it by the "type"
		/// attribute. Each result is marked true in this view's entry of
		/// SupplementalGeometryIsSuppressedInView. The view's inner dictionary is created on first
		/// use, and geometry that is already marked is left as it is.
		/// </summary>
		private void AddPartSimplifiedRepSuppGeomToView(XPathNodeIterator simpRepIterator, INamedView view)
		{
			XPathNodeIterator simpRepSolidFeaturesIterator = simpRepIterator.Current.Select("SolidFeatures/Feature");

			while (simpRepSolidFeaturesIterator.MoveNext())
			{
				var status = ReadString(simpRepSolidFeaturesIterator, "featStatus");
				if (status == "PRO_FEAT_FAMTAB_SUPPRESSED" || status == "PRO_FEAT_SIMP_REP_SUPPRESSED")
				{
					var ownerName = ReadString(simpRepSolidFeaturesIterator, "ownerName");
					var ownerType = ReadString(simpRepSolidFeaturesIterator, "ownerType");
					var ownerId = ReadInt(simpRepSolidFeaturesIterator, "ownerId");
					var component = FindComponentByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
					if (component != null)
					{
						var featureType = ReadString(simpRepSolidFeaturesIterator, "type");
						var id = ReadInt(simpRepSolidFeaturesIterator, "id");
						var name = ReadString(simpRepSolidFeaturesIterator, "name");

						foreach (ICadSupplementalGeometry suppeeo in FindSupplementalGeometryOnComponent(component, name, id, featureType))
						{
							if (!SupplementalGeometryIsSuppressedInView.ContainsKey(view))
							{
								SupplementalGeometryIsSuppressedInView.Add(view, new Dictionary<ICadSupplementalGeometry, bool>());
							}
							if (!SupplementalGeometryIsSuppressedInView[view].ContainsKey(suppeeo))
							{
								SupplementalGeometryIsSuppressedInView[view].Add(suppeeo, true);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the same suppressed-status filter but reads the "featureType" attribute. It records
		/// only ANNOTATION FEATURE ids, keyed per view. The owner component is checked for null
		/// only, and the id is stored whichever component owns it.
		/// </summary>
		private void RecordAnnotationFeaturesThatAreSuppressedInSimpRepView(XPathNodeIterator simpRepIterator, INamedView view)
		{
			XPathNodeIterator simpRepSolidFeaturesIterator = simpRepIterator.Current.Select("SolidFeatures/Feature");

			while (simpRepSolidFeaturesIterator.MoveNext())
			{
				var status = ReadString(simpRepSolidFeaturesIterator, "featStatus");
				if (status == "PRO_FEAT_FAMTAB_SUPPRESSED" || status == "PRO_FEAT_SIMP_REP_SUPPRESSED")
				{
					var ownerName = ReadString(simpRepSolidFeaturesIterator, "ownerName");
					var ownerType = ReadString(simpRepSolidFeaturesIterator, "ownerType");
					var ownerId = ReadInt(simpRepSolidFeaturesIterator, "ownerId");
					var component = FindComponentByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
					if (component != null)
					{
						var featureType = ReadString(simpRepSolidFeaturesIterator, "featureType");
						var id = ReadInt(simpRepSolidFeaturesIterator, "id");
						if (featureType == "ANNOTATION FEATURE")
						{
							if (!AnnotationElemIsSuppressedInView.ContainsKey(view))
							{
								AnnotationElemIsSuppressedInView.Add(view, new Dictionary<int, bool>());
							}
							if (!AnnotationElemIsSuppressedInView[view].ContainsKey(id))
							{
								AnnotationElemIsSuppressedInView[view].Add(id, true);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Resolves visibility for every part occurrence in the product and returns the part
		/// occurrences it did not show. The caller keeps that list as its new hidden list. If the
		/// last instance under the root assembly references no assembly, the incoming list is
		/// returned unchanged and the view is not touched. Occurrences that are not parts are
		/// neither shown nor returned.
		/// </summary>
		private List<ICadComponentOccurrence> AddAssemblySimplifiedRepToView(XPathNodeIterator simpRepIterator, INamedView view, ICadDocument cadDocument, List<ICadComponentOccurrence> occurrencesToHide)
		{
			List<ICadComponentOccurrence> simpRepOccurrencesAddedToView = new List<ICadComponentOccurrence>();

			var assembly = cadDocument.GetProduct().RootAssembly.Instances.Last().ReferencedAssembly;
			if (assembly == null)
			{
				return occurrencesToHide;
			}

			string defaultAction = ReadString(simpRepIterator, "defaultAction");
			ProSimpRepActionType defaultActionType = GetProSimprepActionType(defaultAction);

			var simpRepDictionary = new Dictionary<ICadComponentOccurrence, ProSimpRepActionType>();
			XPathNodeIterator simpRepingRepSimpRepItemIterator = simpRepIterator.Current.Select("SimplifiedRepItem");
			ProcessSimplifiedRepDictionary(simpRepingRepSimpRepItemIterator, "", ref simpRepDictionary);

			// This breadcrumb is the path of the top assembly occurrence. Removing its fingerprint
			// clears the view's whole-assembly entry, so that only the part occurrences added
			// below are shown.
			var subBreadCrumb = new CadDocBreadCrumbPath();
			subBreadCrumb.AddId(cadDocument.GetProduct().RootAssembly.Id);
			subBreadCrumb.AddId(cadDocument.GetProduct().RootAssembly.Instances.Last().Id);
			subBreadCrumb.AddId(assembly.Id);
			view.RemoveEntityToShow(new TemporaryOccurrencesFingerprint(subBreadCrumb));

			foreach (ICadComponentOccurrence occurrence in cadDocument.GetProduct().Occurrences)
			{
				if (occurrence.Instance?.ReferencedPart != null)
				{
					if (!occurrencesToHide.Contains(occurrence) && IsOccurrenceVisibleInSimpReps(occurrence, simpRepDictionary, defaultActionType))
					{
						AddEntityToView(view, new TemporaryOccurrencesFingerprint(occurrence.BreadCrumbPath));
					}
					else
					{
						simpRepOccurrencesAddedToView.Add(occurrence);
					}
				}
			}

			return simpRepOccurrencesAddedToView;
		}
		/// <summary>
		/// Decides visibility by walking up the parent chain until an occurrence has an explicit
		/// decision. INCLUDE and DEFENV give true, and EXCLUDE gives false. NONE, or no entry at
		/// all, defers to the parent. Any other action, or reaching the root without a decision,
		/// falls back to whether the default is INCLUDE. Example: with no entries and a
		/// SIMPREP_AUTOMATIC default, the result is true.
		/// </summary>
		private bool IsOccurrenceVisibleInSimpReps(ICadComponentOccurrence occurrence, Dictionary<ICadComponentOccurrence, ProSimpRepActionType> simpRepDictionary, ProSimpRepActionType defaultAction)
		{
			if (!simpRepDictionary.ContainsKey(occurrence))
			{
				if (occurrence.Parent != null)
				{
					return IsOccurrenceVisibleInSimpReps(occurrence.Parent, simpRepDictionary, defaultAction);
				}
			}
			else
			{
				ProSimpRepActionType action = simpRepDictionary[occurrence];
				if (action == ProSimpRepActionType.PRO_SIMPREP_INCLUDE)
				{
					return true;
				}
				else if (action == ProSimpRepActionType.PRO_SIMPREP_EXCLUDE)
				{
					return false;
				}
				else if (action == ProSimpRepActionType.PRO_SIMPREP_NONE)
				{
					if (occurrence.Parent != null)
					{
						return IsOccurrenceVisibleInSimpReps(occurrence.Parent, simpRepDictionary, defaultAction);
					}
				}
				else if (action == ProSimpRepActionType.PRO_SIMPREP_DEFENV)
				{
					return true;
				}
			}

			return defaultAction == ProSimpRepActionType.PRO_SIMPREP_INCLUDE;
		}
		/// <summary>
		/// Treats two renderings as different as soon as one check fails, in this order: vertex
		/// count, bounding-box min and max corners more than 0.000001 apart, group count, and then
		/// group colors compared by index. Example: equal counts with min corners 0.000002 apart
		/// give true.
		/// </summary>
		private static bool AreAnnotationsRenderedDifferently(IPrimitives annot1, IPrimitives annot2)
		{
			if (annot1.VertexCount != annot2.VertexCount)
			{
				return true;
			}
			if (annot1.GetBBox().Min.DistanceBetween(annot2.GetBBox().Min) > 0.000001)
			{
				return true;
			}
			if (annot1.GetBBox().Max.DistanceBetween(annot2.GetBBox().Max) > 0.000001)
			{
				return true;
			}
			if (annot1.PrimitiveGroupCount != annot2.PrimitiveGroupCount)
			{
				return true;
			}
			// The group counts are equal by this point, so indexing the second list by the first
			// list's count stays within range.
			for (int i = 0; i < annot1.PrimitiveGroupCount; i++)
			{
				if (!annot1.PrimitiveGroups.ToList()[i].Color.Equals(annot2.PrimitiveGroups.ToList()[i].Color))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Copies the annotation under a new SourceCadId made of the original id, a space and the
		/// explode view name, so "A" and "V" give "A V". The name gets the same suffix, and the
		/// published name gets " Copy". The copy is registered with the owner component and then
		/// given the supplied primitives, which must be a Primitives instance for the cast to
		/// succeed.
		/// </summary>
		private static ICadGdtAnnotation DuplicateAnnotation(IPrimitives primitives, ICadGdtAnnotation annot, string explodeViewName)
		{
			string sourceCadId = annot.SourceCadId + " " + explodeViewName;
			ICadGdtAnnotation duplicatedAnnot = annot.DeepCopy(sourceCadId);
			duplicatedAnnot.Name = annot.Name + " " + explodeViewName;
			duplicatedAnnot.PublishedName = annot.PublishedName + " Copy";
			annot.OwnerComponent.AddGdt(duplicatedAnnot);
			duplicatedAnnot.VisualRepresentation = (Primitives)primitives;
			return duplicatedAnnot;
		}
		/// <summary>
		/// Applies one explode state to the named view, keeping the first explode state name
		/// recorded for each view name. The unexplode and explode lists must pair up by index with
		/// identical component paths, and any mismatch throws. Each occurrence on a path then gets
		/// the explode transform.
		/// </summary>
		private static void AddExplodeStatesToView(XPathNodeIterator combinedStatesIterator, string ownerName, string ownerType, int ownerId, string viewName)
		{
			INamedView managedView = GetNamedView(ownerName, ownerType, ownerId, viewName);
			var hiddenParts = new Dictionary<ICadEntity, Matrix4x4>();
			var explodeStateName = ReadString(combinedStatesIterator, "name");
			if(!ExplodeNameDictionary.ContainsKey(viewName))
			{
				ExplodeNameDictionary.Add(viewName, explodeStateName);
			}

			XPathNodeIterator unexplodeTransformComponentsIterator = combinedStatesIterator.Current.Select("ProAssemblyUnexplode");
			var unexplodeTransformComponents = new List<CompTransform>();
			BuildCompTransforms(unexplodeTransformComponentsIterator, unexplodeTransformComponents);
			XPathNodeIterator explodeTransformComponentsIterator = combinedStatesIterator.Current.Select("ProAssemblyExplode");
			var explodeTransformComponents = new List<CompTransform>();
			BuildCompTransforms(explodeTransformComponentsIterator, explodeTransformComponents);
			if (unexplodeTransformComponents.Count != explodeTransformComponents.Count)
				throw new Exception ("Explode path count mismatch");
			for (int i = 0; i < unexplodeTransformComponents.Count; i++)
			{
				if (unexplodeTransformComponents[i].Compath != explodeTransformComponents[i].Compath)
					throw new Exception("Explode path content mismatch");
				CompTransform unexplodeTransformComponent = unexplodeTransformComponents[i];
				foreach (ICadComponentOccurrence occurrence in FindOccurrenceByPath(unexplodeTransformComponent.Compath))
				{
					ApplyExplodeTransformToOccurrenceInView(hiddenParts, managedView, occurrence, explodeTransformComponents[i].Transform);
				}
			}
			// hiddenParts is shared by all the transform calls above and is cleared once they are
			// done.
			hiddenParts.Clear();
			// ExplodeNameDictionary is keyed by view name alone, so an explode line is shown only
			// if its state name equals the name first recorded for this view name.
			foreach (ExplodeLineInfo line in ExplodeLines)
			{
				if (ExplodeNameDictionary.ContainsKey(viewName) && ExplodeNameDictionary[viewName] == line.explodeStateName)
				{
					managedView.AddEntityToShow(line.suppGeom.TemporaryFingerprint);
				}
			}
		}
		#endregion
	}
}
