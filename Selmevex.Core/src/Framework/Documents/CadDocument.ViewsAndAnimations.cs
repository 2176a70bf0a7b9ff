/*
 * Resolves fingerprints to GD&T, overlay text box, supplemental geometry, view and body entities,
 * keeps user-defined views and animation sequences in order, and rebuilds shared dynamic attribute
 * types when planning data is set. Each fingerprint lookup tests the occurrence fingerprint type
 * before the definition type, resolves the owning component or component occurrence, and then asks
 * that object for the entity. Animations live in two collections, the allAnimations dictionary
 * keyed by sequence id and the orderedAnimations list, so add, remove and replace each update
 * both. Evaluated animations are built on each request from the current ProcessPlanning, Workspace
 * and non-root occurrences.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.Remoting;
using System.Xml.Serialization;
using Selmevex.Core.Collections;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
	/// <summary>
	/// This class models a multi part multi file CAD document.  It contains references to
	/// all the model components, relationships, and metadata.  It is encodable into XML.
	/// This class is NOT Sealed. It may be extended.
	/// </summary>
	public partial class CadDocument : MarshalByRefObject, ICadDocument
	{
		
		#region Transparent proxy handling

		/// <summary>
		/// Transfer the data from the <see cref="Primitives"/> supplied to a new <see cref="Primitives"/>.
		/// </summary>
		/// <param name="proxyPrimitives">The primitives to convert..</param>
		/// <returns>If the primitives were a transparent proxy then a new object is returned containing their data.</returns>
		private Selmevex.Core.Framework.Primitives.Primitives PopulatePrimitiveData(Selmevex.Core.Framework.Primitives.Primitives proxyPrimitives)
		{
			// Only a transparent proxy is copied; a local Primitives instance gives null rather
			// than itself.
			if (!RemotingServices.IsTransparentProxy(proxyPrimitives))
				return null;
			

			Selmevex.Core.Framework.Primitives.Primitives prims =new Selmevex.Core.Framework.Primitives.Primitives();

			// Each property read here is a call through the proxy, so the scalar settings are
			// copied one by one into the local object.
			prims.Compressed = proxyPrimitives.Compressed;
			prims.PrimitiveSignature = proxyPrimitives.PrimitiveSignature;
			prims.ObjectType = proxyPrimitives.ObjectType;
			prims.ReferencePlane = proxyPrimitives.ReferencePlane;
			prims.ShowOnTop = proxyPrimitives.ShowOnTop;

			// Fixed size is restored by calling MakeFixedSize with the source origin and scale
			// factor, not by setting a flag.
			if (proxyPrimitives.FixedSize)
			{
				prims.MakeFixedSize(proxyPrimitives.FixedSizeOrigin,
									proxyPrimitives.FixedSizeScaleFactor);
			}

			// Vertices and then normals are appended one at a time in the order the proxy
			// enumerates them.
			foreach (ImmutablePrimitiveCoord pc in proxyPrimitives.Vertices)
			{
				prims.AddVertex(pc);
			}

			foreach (ImmutablePrimitiveCoord pc in proxyPrimitives.Normals)
			{
				prims.AddNormal(pc);
			}

			// Each group is passed through the PrimitiveGroup constructor that takes another group
			// rather than being added as is.
			foreach (PrimitiveGroup pg in proxyPrimitives.PrimitiveGroups)
			{
				prims.AddPrimitiveGroup(new PrimitiveGroup(pg));
			}

			// The sponsor is released only after the last read through the proxy.
			proxyPrimitives.UnRegisterSponsor();

			return prims;
		}

		#endregion

		#region Entity lookup by finger print
		/// <summary>
		/// Occurrence fingerprints are tested before definition fingerprints. Any other fingerprint
		/// type, or a null fingerprint, fails both casts and gives null.
		/// </summary>
		public ICadEntity FindGdtByFingerprint(ICoreFingerprint fingerprint)
		{
			var gdtOccurrenceFingerprint = fingerprint as GdtOccurrenceFingerprint;
			if (gdtOccurrenceFingerprint != null)
			{
				return FindGdtOccurrenceByFingerprint(gdtOccurrenceFingerprint);
			}

			var gdtFingerprint = fingerprint as GdtFingerprint;
			return (gdtFingerprint != null) ? FindGdtDefinitionByFingerprint(gdtFingerprint) : null;
		}

		public ICadEntity FindOverlayTextBoxByFingerprint(ICoreFingerprint fingerprint)
		{
			var overlayTextBoxOccurrenceFingerprint = fingerprint as OverlayTextBoxOccurrenceFingerprint;
			if (overlayTextBoxOccurrenceFingerprint != null)
			{
				return FindOverlayTextBoxOccurrenceByFingerprint(overlayTextBoxOccurrenceFingerprint);
			}

			var overlayTextBoxFingerprint = fingerprint as OverlayTextBoxFingerprint;
			return (overlayTextBoxFingerprint != null) ? FindOverlayTextBoxDefinitionByFingerprint(overlayTextBoxFingerprint) : null;
		}

		public ICadEntity FindSupplementalGeometryByFingerprint(ICoreFingerprint fingerprint)
		{
			var supplementalGeometryOccurrenceFingerprint = fingerprint as SupplementalGeometryOccurrenceFingerprint;
			if (supplementalGeometryOccurrenceFingerprint != null)
			{
				return FindSupplementalGeometryOccurrenceByFingerprint(supplementalGeometryOccurrenceFingerprint);
			}

			var supplementalGeometryFingerprint = fingerprint as SupplementalGeometryFingerprint;
			return (supplementalGeometryFingerprint != null) ? FindSupplementalGeometryDefinitionByFingerprint(supplementalGeometryFingerprint) : null;
		}

		/// <summary>
		/// A view occurrence is found through its parent component occurrence, and a view
		/// definition by name on the component its fingerprint names. A missing parent or component
		/// gives null through the null-conditional calls.
		/// </summary>
		public ICadEntity FindViewByFingerprint(ICoreFingerprint fingerprint)
		{
			var viewOccurrenceFingerprint = fingerprint as ViewOccurrenceFingerprint;
			if (viewOccurrenceFingerprint != null)
			{
				return FindOccurrenceByFingerprint(viewOccurrenceFingerprint.ParentOccurrenceFingerprint)?.FindViewOccurrenceByFingerprint(viewOccurrenceFingerprint);
			}

			var viewFingerprint = fingerprint as ViewFingerprint;
			if (viewFingerprint != null)
			{
				var c = FindComponentByFingerprint(viewFingerprint.ComponentFingerprint);
				return c?.GetViewByName(viewFingerprint.ViewName);
			}

			return null;
		}

		/// <summary>
		/// Only a RootSpec gdt skips its parent occurrence fingerprint; it is searched on the root
		/// occurrence and then on the entries of RootOccurrence.Nodes.
		/// </summary>
		private ICadEntity FindGdtOccurrenceByFingerprint(GdtOccurrenceFingerprint gdtOccurrenceFingerprint)
		{
			// special case: a root spec belongs to the root instance
			if (gdtOccurrenceFingerprint.GdtFingerprint.GdtType == GdtType.RootSpec)
			{
				// first try to get the gdt from the root component of the tree with no instance IDs
				ICadEntity entity = RootOccurrence.FindGdtOccurrenceByFingerprint(gdtOccurrenceFingerprint);

				// if the root component wasn't found, check its subtree
				if (entity != null)
					return entity;
				// if the root component wasn't found, check its subtree
				return RootOccurrence.Nodes.Select(childNode => childNode.FindGdtOccurrenceByFingerprint(gdtOccurrenceFingerprint)).FirstOrDefault(aGdt => aGdt != null);
			}

			// fetch the associated component occurrence
			var aCmpOcc = FindOccurrenceByFingerprint(gdtOccurrenceFingerprint.ParentOccurrenceFingerprint);

			// search for the aCmpOcc
			return aCmpOcc?.FindGdtOccurrenceByFingerprint(gdtOccurrenceFingerprint);
		}

		/// <summary>
		/// Overlay text box occurrences never use a parent occurrence fingerprint; the search
		/// always starts at the root occurrence.
		/// </summary>
		private ICadEntity FindOverlayTextBoxOccurrenceByFingerprint(OverlayTextBoxOccurrenceFingerprint overlayTextBoxOccurrenceFingerprint)
		{
			// first try to get the overlay text box from the root component of the tree with no instance IDs
			ICadEntity entity = RootOccurrence.FindOverlayTextBoxOccurrenceByFingerprint(overlayTextBoxOccurrenceFingerprint);

			// if the root component wasn't found, check its subtree
			if (entity != null)
				return entity;
			// Select is lazy, so FirstOrDefault stops at the first node that returns a match and
			// later nodes are not searched.
			return RootOccurrence.Nodes.Select(childNode => childNode.FindOverlayTextBoxOccurrenceByFingerprint(overlayTextBoxOccurrenceFingerprint)).FirstOrDefault(aOvlTxtBox => aOvlTxtBox != null);
		}

		private ICadEntity FindSupplementalGeometryOccurrenceByFingerprint(SupplementalGeometryOccurrenceFingerprint supplementalGeometryOccurrenceFingerprint)
		{
			// Fetch the associated component occurrence.
			var occurrence = FindOccurrenceByFingerprint(supplementalGeometryOccurrenceFingerprint.ParentOccurrenceFingerprint);

			// Search for the occurrence.
			return occurrence?.FindSupplementalGeometryOccurrenceByFingerprint(supplementalGeometryOccurrenceFingerprint);
		}

		/// <summary>
		/// The parent must resolve to a part occurrence, otherwise null. Body nodes with no body
		/// are skipped, and the first body whose name equals the fingerprint's target name wins.
		/// </summary>
		private ICadEntity FindBodyOccurrenceByFingerprint(BodyOccurrenceCaxFingerprint fp)
		{
			var occurrence = FindOccurrenceByFingerprint(fp.ParentOccurrenceFingerprint) as ICadPartOccurrence;
			if (occurrence == null)
				return null;

			foreach (ICadBodyOccurrence bodyOccurrence in occurrence.BodyNodes)
			{
				if (bodyOccurrence.Body != null && bodyOccurrence.Body.Name == fp.GetTargetName())
				{
					return bodyOccurrence;
				}
			}

			return null;
		}

		private ICadEntity FindGdtDefinitionByFingerprint(GdtFingerprint gdtFingerprint)
		{
			// check for the case that the gdt entity id is known
			var gdtId = gdtFingerprint.EntityId;
			// A set EntityId wins outright; the component fingerprint and gdt type are then not
			// consulted.
			if (gdtId != null)
				return GdtById(gdtId.Value);

			// otherwise, fetch the associated component; a RootSpec gdt belongs to the root component
			ICadDagComponent c = gdtFingerprint.GdtType == GdtType.RootSpec ? RootComponentForExport : FindComponentByFingerprint(gdtFingerprint.ComponentFingerprint);
			if (c == null)
				return null;

			// search for the gdt
			return c.FindGdtByFingerprint(gdtFingerprint);
		}

		private ICadEntity FindOverlayTextBoxDefinitionByFingerprint(OverlayTextBoxFingerprint overlayTextBoxFingerprint)
		{
			var overlayTextBoxId = overlayTextBoxFingerprint.EntityId;
			if (overlayTextBoxId != null)
				return OverlayTextBoxById(overlayTextBoxId.Value);
			// Overlay text box definitions without an id are searched only on
			// RootComponentForExport, which may itself be null.
			return RootComponentForExport?.FindOverlayTextBoxByFingerprint(overlayTextBoxFingerprint);
		}

		private ICadEntity FindSupplementalGeometryDefinitionByFingerprint(SupplementalGeometryFingerprint supplementalGeometryFingerprint)
		{
			var supplementalGeometryId = supplementalGeometryFingerprint.EntityId;
			if (supplementalGeometryId != null)
				return SupplementalGeometryById(supplementalGeometryId.Value);

			// Fetch the component with this supplemental geometry fingerprint.
			var component = FindComponentByFingerprint(supplementalGeometryFingerprint.ComponentFingerprint);

			// Search for the supplemental geometry.
			return component?.FindSupplementalGeometryByFingerprint(supplementalGeometryFingerprint);
		}

		#endregion

		#region DAG Entity Reconciliation

		private bool IsDagEntityDeleted(ICadDagBase entity)
		{
			// All returns true for an empty sequence, so an entity with no occurrences at all also
			// counts as deleted.
			return GetOccurrencesForEntity(entity.Id).All(occurrence => occurrence.IsDeleted);
		}

		#endregion

		#region User-Defined View Handling

		/// <summary>
		/// A view already present by Equals is ignored with no exception and no event. Only a new
		/// view is checked for an ActionId of -1, stored in allUserDefinedViews and registered
		/// through AddView.
		/// </summary>
		public void AddUserDefinedView(INamedView view)
		{
			if (!ContainsUserDefinedView(view))
			{
				if (view.ActionId == -1)
				{
					throw new Exception("View '" + view.PublishedName + "' has no Action ID.");
				}

				allUserDefinedViews.Add(view);
				AddView(view);

				// Tell all document listeners that a new user defined view was added.
				SendBrokeredEvent(BrokeredEventType.CadDocumentViewAdded, null);
			}
		}

		private bool ContainsUserDefinedView(INamedView view)
		{
			// Membership uses Equals, whereas ReplaceUserDefinedView and GetUserCreatedViewById
			// match on ViewId.
			return allUserDefinedViews.Find(item => item.Equals(view)) != null;
		}

		public void ReplaceUserDefinedView(INamedView view)
		{
			// The ActionId check runs before the lookup, so a replacement without one throws even
			// when its ViewId is present.
			if (view.ActionId == -1)
			{
				throw new Exception("View '" + view.PublishedName + "' has no Action ID.");
			}

			int index = allUserDefinedViews.FindIndex(v => v.ViewId == view.ViewId);
			if (index == -1)
			{
				throw new Exception("Cannot remove view '" + view.PublishedName + "' because it does not exist in the user defined views collection.");
			}

			// The view is removed and the replacement inserted at the same index, so a replaced
			// view keeps its place in the user-defined order. The old view is matched by ViewId,
			// and RemoveView is given the old view's Id.
			var oldView = allUserDefinedViews[index];
			allUserDefinedViews.RemoveAt(index);
			RemoveView(oldView.Id);

			allUserDefinedViews.Insert(index, view);
			AddView(view);

			// Tell all document listeners that a user defined view was replaced.
			SendBrokeredEvent(BrokeredEventType.CadDocumentViewReplaced, null);
		}

		/// <summary>
		/// First throws InvalidOperationException when no view has this ActionId. Unlike add and
		/// replace, no brokered event is sent here.
		/// </summary>
		public void RemoveUserDefinedView(int actionId)
		{
			var view = allUserDefinedViews.First(v => v.ActionId == actionId);
			allUserDefinedViews.Remove(view);
			RemoveView(view.Id);
		}

		public void SortUserDefinedViews(int[] actionIdSortOrder)
		{
			// With zero or one view there is nothing to order, and actionIdSortOrder is not read.
			if (allUserDefinedViews.Count < 2)
			{
				return;
			}

			// create a collection of the viewlink actionIds and their indexes in sortOrder
			Dictionary<int, int> viewIndexes = new Dictionary<int, int>(allUserDefinedViews.Count);
			for (int i = 0; i < actionIdSortOrder.Length; ++i)
			{
				int viewActionId = actionIdSortOrder[i];
				// A repeated action id keeps its last position; for example, the order {7, 3, 7}
				// maps 7 to 2 and 3 to 1, so the view with action 3 sorts first.
				viewIndexes[viewActionId] = i;
			}

			// sort based on the indexes stored in viewIndexes using the comparer lambda
			allUserDefinedViews.Sort((x, y) =>
			{
				// Every view's ActionId must be a key in viewIndexes; a view missing from
				// actionIdSortOrder makes the dictionary lookup throw during the sort.
				if (viewIndexes[x.ActionId] < viewIndexes[y.ActionId]) { return -1; }
				if (viewIndexes[x.ActionId] > viewIndexes[y.ActionId]) { return 1; }
				return 0;
			});
		}

		/// <summary>
		/// Fingerprints that resolve to no entity are skipped. One EntityUsage carrying the usage
		/// type and the view's published name is shared by every entity the view touches.
		/// </summary>
		private void AddEntityUsages(IDictionary<ICadEntity, List<EntityUsage>> usages, INamedView view, EntityUsageType usageType)
		{
			var entityFingerprints = view.AllEntities;
			var entityUsage = new EntityUsage(usageType, view.PublishedName);

			foreach (var entityFingerprint in entityFingerprints)
			{
				var entity = FindEntityByFingerprint(entityFingerprint);
				if (entity != null)
				{
					// TryGetValue leaves the list null for an entity not yet seen, which triggers
					// creating and adding its list.
					usages.TryGetValue(entity, out List<EntityUsage> entityUsages);

					if (entityUsages == null)
					{
						entityUsages = new List<EntityUsage>();
						usages.Add(entity, entityUsages);
					}

					entityUsages.Add(entityUsage);
				}
			}
		}

		#endregion //User-Defined View Handling

		#region Styling

		public IEnumerable<string> Layers
		{
			get
			{
				// The dictionary serves only as a set of distinct non-null layer names; it is
				// rebuilt on each read.
				var layerList = new Dictionary<string, bool>();
				foreach (var component in Components)
				{
					string layer = component.Layer;
					if (layer != null)
					{
						layerList[layer] = true;
					}
				}

				return layerList.Keys;
			}
		}

		#endregion

		#region Animation Support

		public IList<IEvaluatedAnimationSequence> Animations
		{
			get
			{
				// Every read evaluates all sequences again in orderedAnimations order and returns
				// a read-only list reflecting the planning and workspace at that moment.
				return orderedAnimations.Select(sequence => evaluatedAnimationSequenceGenerator.Evaluate(ProcessPlanning, sequence, Workspace, AllOccurrencesExceptRoot))
					.ToList().AsReadOnly();
			}
		}

		public int AnimationCount
		{
			get
			{
				// Counts the dictionary, which matches the ordered list only while both are
				// updated together.
				return allAnimations.Count;
			}
		}

		public ProcessPlanningInfo ProcessPlanning
		{
			get
			{
				return processPlanning;
			}
			set
			{
				// Setting the planning rebuilds the shared ProcessStepType: it is cleared, then
				// gets one attribute per work-instruction table column and a ProcessStepIndex
				// attribute. A null planning or null table leaves it empty.
				processPlanning = value;
				var processStepAttributeType = StandardDynamicObjectTypes.ProcessStepType;
				processStepAttributeType.Clear();
				var resTable = processPlanning?.GetWorkInstructionTable(this, out _, out _, out _);
				if(resTable != null)
				{
					// Attribute columns are identified by column name, attribute names are plain text columns.
					foreach(DataColumn column in resTable.Columns)
					{
						// A fresh Guid is drawn on every set, so column attribute ids differ
						// between successive assignments of ProcessPlanning.
						var attributeId = new DynamicAttributeId(Guid.NewGuid(), column.ColumnName);
						var newAttrType = new DynamicAttributeType(null, attributeId, column.ColumnName, column.DataType);
						processStepAttributeType.AddAttribute(newAttrType);
					}
					processStepAttributeType.AddAttribute(new DynamicAttributeType(null, ProcessStepRecord.ProcessStepIndexId, "ProcessStepIndex", typeof(int)));
				}
			}
		}

		public InspectionPlanningInfo InspectionPlanning
		{
			get
			{
				return inspectionPlanning;
			}
			set
			{
				// Same clear-then-fill pattern: InspectionCharacteristicType gets the
				// SupportedAttributes only when the new planning is non-null.
				inspectionPlanning = value;
				var inspectionCharacteristicType = StandardDynamicObjectTypes.InspectionCharacteristicType;
				inspectionCharacteristicType.Clear();
				if (inspectionPlanning != null)
				{
					foreach (var attributeType in EvaluatedInspectionPlanningRecord.SupportedAttributes)
					{
						inspectionCharacteristicType.AddAttribute(attributeType);
					}
				}
			}
		}

		public void AddAnimation(IAnimationSequence animationSequence)
		{
			// Dictionary.Add throws on a duplicate id before the list is touched, so a failed add
			// leaves both collections unchanged.
			allAnimations.Add(animationSequence.Id, animationSequence);
			orderedAnimations.Add(animationSequence);
		}

		public void RemoveAnimation(AnimationSequenceId animationSequenceId)
		{
			// An unknown id is a no-op: the lookup yields null and Dictionary.Remove just returns
			// false.
			allAnimations.TryGetValue(animationSequenceId, out var animationFound);
			if (animationFound != null)
			{
				orderedAnimations.Remove(animationFound);
			}

			allAnimations.Remove(animationSequenceId);
		}

		public void ReplaceAnimation(IAnimationSequence animationSequenceReplacement)
		{
			// The dictionary entry is overwritten or created. In the list the replacement takes
			// the old sequence's index, or goes to the end when no sequence with that id is
			// listed.
			allAnimations[animationSequenceReplacement.Id] = animationSequenceReplacement;
			var index = orderedAnimations.FindIndex((a) => a.Id == animationSequenceReplacement.Id);
			if (index > -1)
			{
				orderedAnimations.RemoveAt(index);
				orderedAnimations.Insert(index, animationSequenceReplacement);
			}
			else
				orderedAnimations.Add(animationSequenceReplacement);
		}

		public void OrderAnimations(List<AnimationSequenceId> order)
		{
			// Assign a sort key to each item in the input identifier list.
			var desiredIndexLookup = new Dictionary<AnimationSequenceId, int>();
			// Ids in order must be unique, since Add throws on a repeat. Example: order {B, A}
			// with the list [A, B] gives keys B=0, A=1, so the list becomes [B, A].
			for (var i = 0; i < order.Count; ++i)
			{
				var animationSequenceId = order[i];
				desiredIndexLookup.Add(animationSequenceId, i);
			}

			orderedAnimations.Sort((a, b) =>
			{
				// Every listed animation's id must appear in order, or this lookup throws during
				// the sort.
				var aIndex = desiredIndexLookup[a.Id];
				var bIndex = desiredIndexLookup[b.Id];

				if (aIndex < bIndex)
					return -1;
				return aIndex > bIndex ? 1 : 0;
			});
		}

		public IEvaluatedAnimationSequence GetAnimation(AnimationSequenceId animationSequenceId)
		{
			allAnimations.TryGetValue(animationSequenceId, out var animationSequence);
			if (animationSequence == null)
				return null;

			return evaluatedAnimationSequenceGenerator.Evaluate(ProcessPlanning, animationSequence, Workspace, AllOccurrencesExceptRoot);
		}

		public int GetAnimationFrameCount(AnimationSequenceId animationSequenceId)
		{
			allAnimations.TryGetValue(animationSequenceId, out var animationSequence);
			// An unknown id gives 0 frames.
			return animationSequence?.Frames.Count ?? 0;
		}

		public int GetAnimationUpdateCount(AnimationSequenceId animationSequenceId)
		{
			allAnimations.TryGetValue(animationSequenceId, out var animationSequence);
			// An unknown id gives -1 rather than 0.
			return animationSequence?.UpdateCounter ?? -1;
		}

		public void CopyAnimationSequencesForCollapse(ICadDocument targetDocument)
		{
			foreach (IAnimationSequence animationSeq in orderedAnimations)
			{
				// Copies follow orderedAnimations order and keep their sequence ids, and they go
				// into the target through its product's AddAnimation.
				var deepCopySeq = animationSeq.DeepCopyAndPreserveId(targetDocument);
				targetDocument.GetProduct().AddAnimation(deepCopySeq);
			}
		}

		public IEvaluatedAnimationFrame GetAnimationFrameById(AnimationSequenceId animationSequenceId, ViewId containedViewId)
		{
			allAnimations.TryGetValue(animationSequenceId, out var animationSequence);
			if (animationSequence == null)
				return null;
			// Evaluation runs only up to the step that holds the view, and the last evaluated
			// frame is returned; for a FrameCount of 4 that is index 3. An unknown sequence, a
			// null evaluation or zero frames each give null.
			var evaluatedAnimSeq = evaluatedAnimationSequenceGenerator.EvaluateToStep(ProcessPlanning, containedViewId, animationSequence, Workspace, AllOccurrencesExceptRoot);
			if (evaluatedAnimSeq == null)
			{
				return null;
			}
			if(evaluatedAnimSeq.FrameCount > 0)
				return evaluatedAnimSeq[evaluatedAnimSeq.FrameCount-1];
			return null;
		}
		public IEvaluatedAnimationFrame GetAnimationFrameById(ViewId containedViewId)
		{
			// The first sequence in order that contains the view is chosen; later sequences
			// containing the same view are ignored.
			var animationSequence = orderedAnimations.FirstOrDefault(a => a.GetFrame(containedViewId) != null);
			if (animationSequence == null)
				return null;
			return GetAnimationFrameById(animationSequence.Id, containedViewId);
		}

		public INamedView GetOriginalAnimationFrameById(ViewId containedViewId)
		{
			foreach (var animationSequence in orderedAnimations)
			{
				// Returns the stored view of the first matching frame without evaluating the
				// sequence.
				var frame = animationSequence.GetFrame(containedViewId);
				if (frame != null)
				{
					return frame.ContainedView;
				}
			}

			return null;
		}

		#endregion //Animation Support

		public DynamicAttributeId AddImportedAttributeValue(ICadEntity objectContext, DynamicAttributeId attributeId, Type dataType, int importingActionId, IEnumerable<DynamicAttributeId> potentialConflicts)
		{
			// The connector's returned id is what the caller gets, not necessarily the id passed
			// in.
			attributeId = importedAttributeDataConnector.AddImportedAttributeValue(objectContext, attributeId, dataType, importingActionId, potentialConflicts);

			return attributeId;
		}

		/// <summary>
		/// Filtered again on each enumeration, so a change to CollapseOnExport shows up on the next
		/// read.
		/// </summary>
		public IEnumerable<ICadAssembly> CollapsedAssemblies => Assemblies.Where(assembly => assembly.CollapseOnExport);

		public bool HasCollapsedAssemblies => CollapsedAssemblies.Any();

		public bool HasPartBodies
		{
			get
			{
				foreach (ICadPart p in Parts)
				{
					if (p.BodiesCount > 0)
					{
						return true;
					}
				}

				return false;
			}
		}


		/// <summary>
		/// Ids of every occurrence in the subtrees of all occurrences of assemblies marked
		/// CollapseOnExport; the set drops duplicates where subtrees overlap.
		/// </summary>
		public HashSet<int> GetOccurrencesThatAreUnavailableDueToCollapse()
		{
			HashSet<int> result = new HashSet<int>();
			foreach (ICadAssembly collapsedAssy in CollapsedAssemblies)
			{
				foreach (ICadComponentOccurrence collapsedOccurrence in collapsedAssy.Occurrences)
				{
					foreach (ICadComponentOccurrence subtreeOccurrence in collapsedOccurrence.GetSubtreeComponentOccurrences())
					{
						result.Add(subtreeOccurrence.Id);
					}
				}
			}

			return result;
		}

		public void PreserveAttributeValues()
		{
			// Force retention of the data currently stored in any attributes that have
			// the PreserveOriginalValues flag set.
			foreach(var type in StandardDynamicObjectTypes.AllTypes)
			{
				DynamicAttributeId[] attributeIds;
				// For component occurrences, Color is preserved as well as the flagged attributes.
				if(type == StandardDynamicObjectTypes.ComponentOccurrenceType)
				{
					attributeIds = type.Attributes.Where(attributeType => attributeType.PreserveOriginalValues || attributeType.Id == StandardAttributeIds.Color).Select(attributeType => attributeType.Id).ToArray();
				}
				else
				{
					attributeIds = type.Attributes.Where(attributeType => attributeType.PreserveOriginalValues).Select(attributeType => attributeType.Id).ToArray();
				}

				// Types with no attributes to preserve are skipped, so their objects are never
				// enumerated.
				if(attributeIds.Length > 0)
				{
					foreach(var obj in GetDynamicObjectCollectionByObjectType(type.Id, true, false))
					{
						obj.PreserveAttributeValues(attributeIds);
					}
				}
			}
		}

		#region Query support

		public IEnumerable<QueryInfo> Queries => queries;

		public void SetQueryRefreshWarning(int queryId, string message)
		{
			// A later warning for the same query id overwrites the earlier one.
			queryRefreshWarnings[queryId] = message;
		}

		public void ResetAllQueryRefreshWarnings()
		{
			queryRefreshWarnings.Clear();
		}

		public string GetQueryWarning(int queryId)
		{
			string message;
			queryRefreshWarnings.TryGetValue(queryId, out message);

			// A query with no warning gives an empty string, never null.
			return message ?? "";
		}

		#endregion

		#region View name management

		public string GenerateNextViewName()
		{
			// The next name is chosen against the published names of both user-defined and
			// imported views, using DefaultViewNameBase.
			return NameHelpers.GenerateNextName(UserDefinedViews.Concat(ImportedViews).Select(v => v.PublishedName), DefaultViewNameBase, true, ' ');
		}

		public INamedView GetViewByName(string viewName)
		{
			// User-defined views are matched on Name, not PublishedName, and are tried before
			// components. Components are then tried in order and the first match wins.
			var view = allUserDefinedViews.Find(item => item.Name == viewName);
			if (view != null)
			{
				return view;
			}

			return Components.Select(c => new { Component = c, View = c.GetViewByName(viewName) }).Where(pair => pair.View != null).Select(pair => pair.View).FirstOrDefault();
		}

		public INamedView GetViewById(ViewId viewId)
		{
			// User-created views are checked first; components follow in order, and the first
			// match wins.
			var view = this.GetUserCreatedViewById(viewId);
			if (view != null)
			{
				return view;
			}

			return Components.Select(c => new { Component = c, View = c.GetViewById(viewId) }).Where(pair => pair.View != null).Select(pair => pair.View).FirstOrDefault();
		}

		public INamedView GetUserCreatedViewById(ViewId viewId)
		{
			return allUserDefinedViews.Find(item => item.ViewId == viewId);
		}

		#endregion

		#region Memory Usage

		public int BrepMemoryUsage
		{
			get
			{
				// Each part must be a CadDocPart or the cast throws InvalidCastException, and
				// Enumerable.Sum over int throws OverflowException on overflow.
				return this.Parts.Sum(p => ((CadDocPart)p).BrepMemoryUsage);
			}
		}

		public int MeshMemoryUsage
		{
			get
			{
				return this.Parts.Sum(p => ((CadDocPart)p).MeshMemoryUsage);
			}
		}

		#endregion

		public ICadProduct GetProduct()
		{
			// The document serves as its own product.
			return this;
		}

		public int Id
		{
			get;
			private set;
		}

		public IEnumerable<ICadPart> Parts => allParts;

		public void AddPart(ICadPart part)
		{
			// The fast name index is cleared before any change to the parts.
			ClearFastNameIndex();

			// Add the part to the full list of parts in the document.
			var id = part.Id;

			// The id is checked by CheckForUniqueId before the part is stored or any of its
			// children are registered.
			CheckForUniqueId(id);

			allParts.Add(part);

			foreach (var gdt in part.GdtAnnotations)
			{
				AddGdt(gdt);
			}

			foreach (var supplementalGeometry in part.SupplementalGeometry)
			{
				AddSupplementalGeometry(supplementalGeometry);
			}

			foreach (var view in part.Views)
			{
				AddView(view);
			}

			foreach (var body in part.Bodies)
			{
				AddBody(body);
			}

			// The added event fires last, after the part and all its gdts, supplemental geometry,
			// views and bodies are registered.
			FireDagEntityAdded(id);
		}
	}
}
