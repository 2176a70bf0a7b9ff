/*
 * Resolves CAD document entities (assemblies, instances, faces of parts, occurrences) from
 * fingerprints, and also serves typed object collections, GDT text heights and action-to-format
 * lookups. The fingerprint resolvers work in tiers: stored entity id first, then source CAD id
 * trails, then a unique fingerprint match over a collection, and finally name and
 * geometric-signature resolution through GetEntityListsMatchingNamesAndSignatures and
 * ResolveNamesAndSignatures. Each resolver reports its result quality through an
 * EFingerprintMatchCodes out parameter, which callers check for ConflictingMatchById before going
 * on. The action-to-format map filled by AssociateActionIdWithFormatId decides whether the legacy
 * ProEngineer name fallback in assembly lookup applies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.DocumentNodes.PartNodes;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Component.Cad.Implementation.Documents.Nodes.PartNodes;
using Selmevex.Core.Component.Cad.Interfaces.GeometryVariant;
using Selmevex.Core.Framework.Interfaces.Formats;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.GeometryVariant;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	public partial class CadDocument
	{
		/// <summary>
		/// Returns the first assembly whose ContainsInstance accepts the instance; a null instance
		/// returns null without scanning.
		/// </summary>
		public ICadAssembly FindParentAssembly(ICadInstance instance)
		{
			if (instance == null) { return null; }
			return allAssemblies.FirstOrDefault(assembly => assembly.ContainsInstance(instance));
		}

		// This method will return the list of faces corresponding to the fingerprint or
		// null if no faces are found.
		
		private IList<ICadFace> FacesByFingerprint(FaceFingerprint dualFingerprint, out EFingerprintMatchCodes outCode)
		{
			// The part lookup sets outCode, and that same code reaches the caller; a part found
			// only with conflicting ids is treated as not found.
			var part = FindPartByFingerprint(dualFingerprint.PartFingerprint, out outCode);
			if (part == null || outCode == EFingerprintMatchCodes.ConflictingMatchById)
			{ return null; }

			// Visualization-only parts are searched through their sharable mesh; all others go to
			// the B-rep path, where a fingerprint that is not a BrepFaceFingerprint becomes null
			// and throws ArgumentNullException.
			if (part.IsVisualizationOnlyPart)
			{
				return FaceOnMeshPartByFingerprint(dualFingerprint, part);
			}
			else
			{
				return FaceOnBrepPartByFingerprint(dualFingerprint as BrepFaceFingerprint, part);
			}
		}

		private static IList<ICadFace> FaceOnBrepPartByFingerprint(BrepFaceFingerprint faceFingerprint, ICadPart part)
		{
			if (faceFingerprint == null)
			{
				throw new ArgumentNullException("faceFingerprint");
			}

			// The slot index picks which B-rep variant of the part to search; a missing variant
			// yields null rather than an exception.
			var brepData = part.FindBrep(faceFingerprint.BrepVariantSlotIndex);
			if (brepData == null) { return null; }

			return brepData.FindFacesByFingerprint(faceFingerprint);
		}

		private static IList<ICadFace> FaceOnMeshPartByFingerprint(ICoreFingerprint faceFingerprint, ICadPart part)
		{
			return part.GetSharableMesh().FindFacesByFingerprint(faceFingerprint);
		}

		public ICadAssembly FindAssemblyByFingerprint(ICoreFingerprint fingerprint)
		{
			// Convenience overload that discards the match code.
			EFingerprintMatchCodes unused;
			return FindAssemblyByFingerprint(fingerprint, out unused);
		}

		public ICadAssembly FindAssemblyByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
		{
			// Direct cast: a fingerprint that is not an AssemblyFingerprint throws
			// InvalidCastException instead of returning null.
			var afp = (AssemblyFingerprint)fingerprint;

			//Best case scenario, the id works
			if (afp.EntityId.HasValue)
			{
				ICadAssembly asm = AssemblyById(afp.EntityId.Value);
				if (asm != null)
				{
					outCode = EFingerprintMatchCodes.None;
					return asm;
				}
			}

			// Next case find by source cad id trails in the component level
			var comp = FindComponentBySourceCadIdTrails(afp.SourceCadIdTrails, afp.ActionId);
			// A component found by trails that is not an assembly falls through to the next tier.
			if (comp is ICadAssembly)
			{
				outCode = EFingerprintMatchCodes.None;
				return (ICadAssembly)comp;
			}

			var matches = allAssemblies.FindByFingerprint(afp);
			// Zero matches or several matches both fall through, so an ambiguous fingerprint never
			// picks one arbitrarily here.
			if (matches.Count == 1)
			{
				outCode = EFingerprintMatchCodes.None;
				return matches[0];
			}

			// IsRoot is checked only after the unique-match tier, so a single fingerprint match
			// takes precedence over the root flag.
			if (afp.IsRoot)
			{
				outCode = EFingerprintMatchCodes.None;
				return RootAssembly;
			}

			Dictionary<int, ICadEntity> nameMatches;
			List<ICadEntity> signatureMatches;
			GetEntityListsMatchingNamesAndSignatures(allAssemblies, afp, out nameMatches, out signatureMatches);

			// The "as" cast turns a resolved entity of another type into null, which also triggers
			// the legacy-name retry below.
			ICadAssembly retVal = ResolveNamesAndSignatures(nameMatches, afp.Name, afp.NameIndex, signatureMatches, out outCode) as ICadAssembly;

			if (retVal == null)
			{
				//2008 to 2007 names could have changed. Allow for matching.
				var oldNameType = GetOldProEngineerAdvancedNameCandidateType(afp);
				// The retry recurses with a renamed shallow copy and overwrites outCode. AfX
				// removes the text matched by the suffix regex, and Asm appends ".asm", so the
				// retried name no longer qualifies for the Asm case.
				if (oldNameType == ProEngineerAdvancedNameCandidateType.AfX)
				{
					retVal = FindAssemblyByFingerprint(afp.ShallowCopyWithNewName(OldProEngineerAdvancedNameSuffixRegex.Replace(afp.Name, "")), out outCode);
				}
				else if (oldNameType == ProEngineerAdvancedNameCandidateType.Asm)
				{
					retVal = FindAssemblyByFingerprint(afp.ShallowCopyWithNewName(afp.Name + ".asm"), out outCode);
				}
			}

			return retVal;
		}

		private ProEngineerAdvancedNameCandidateType GetOldProEngineerAdvancedNameCandidateType(ComponentFingerprint fp)
		{
			FormatId formatId;
			// An action id never registered through AssociateActionIdWithFormatId leaves formatId
			// at its default value, which is then compared like any other.
			actionIdToFormatIdMap.TryGetValue(fp.ActionId, out formatId);

			if (formatId != FormatIds.ProEngineerAdvancedFileFormat) { return ProEngineerAdvancedNameCandidateType.None; }

			// The suffix test runs first, so a name matching the regex is classed AfX even if it
			// also lacks ".asm".
			if (OldProEngineerAdvancedNameSuffixRegex.IsMatch(fp.Name))
			{
				return ProEngineerAdvancedNameCandidateType.AfX;
			}
			// Only assembly fingerprints qualify for Asm, and EndsWith is case-sensitive, so a
			// name such as "top.ASM" still counts as lacking ".asm".
			if (fp is AssemblyFingerprint && !fp.Name.EndsWith(".asm"))
			{
				return ProEngineerAdvancedNameCandidateType.Asm;
			}
			return ProEngineerAdvancedNameCandidateType.None;
		}

		/// <summary>
		/// Scans every instance and returns the match only if it is unique: for names "A", "A",
		/// "B", a search for "A" counts 2 and returns null, and a search for "C" returns null. A
		/// matching instance that is not a CadDocInstance throws on the cast.
		/// </summary>
		public CadDocInstance FindInstanceByNameUnique(string name)
		{
			CadDocInstance instance = null;
			int nameCount = 0;

			foreach (ICadInstance i in Instances)
			{
				if (i.Name == name)
				{
					instance = (CadDocInstance)i;
					nameCount++;
				}
			}

			return nameCount > 1 ? null : instance;
		}
		/// <summary>
		/// Same uniqueness rule as FindInstanceByNameUnique, applied to PublishedName and without
		/// the concrete-type cast.
		/// </summary>
		public ICadInstance InstanceByPublishedNameUnique(string name)
		{
			ICadInstance instance = null;
			int nameCount = 0;

			foreach (ICadInstance i in Instances)
			{
				if (i.PublishedName == name)
				{
					instance = i;
					nameCount++;
				}
			}

			return nameCount > 1 ? null : instance;
		}
		
		public ICadInstance FindInstanceByFingerprint(ICoreFingerprint fingerprint)
		{
			EFingerprintMatchCodes unused;
			return FindInstanceByFingerprint(fingerprint, out unused);
		}

		//NOTE: this method is somewhat duplicated from above
		public ICadInstance FindInstanceByFingerprint(ICoreFingerprint dualFingerprint, out EFingerprintMatchCodes outCode)
		{
			// Direct cast, as in assembly lookup: a non-InstanceFingerprint throws.
			var ifp = (InstanceFingerprint)dualFingerprint;

			// Best case scenario, the id works
			if (ifp.EntityId.HasValue)
			{
				var inst = InstanceById(ifp.EntityId.Value);
				if (inst != null)
				{
					outCode = EFingerprintMatchCodes.None;
					return inst;
				}
			}
			
			// Second best, try to find it by source cad id
			if (ifp.SourceCadId != null)
			{
				ICadAssembly parentAssembly;
				// Null owner trails mean the instance is looked up directly under the root
				// assembly.
				if (ifp.OwnerAssemblyTrails == null)
				{
					parentAssembly = RootAssembly;
				}
				else
				{
				    parentAssembly = FindComponentBySourceCadIdTrails(ifp.OwnerAssemblyTrails, ifp.ActionId) as ICadAssembly;
				}
			    
				if (parentAssembly != null)
				{
					// Source CAD ids are scoped by action id within the parent assembly, so the
					// same id from different imports does not collide.
					var inst = parentAssembly.FindInstanceBySourceCadId(ifp.ActionId, ifp.SourceCadId.Value);
					if (inst != null)
					{
						outCode = EFingerprintMatchCodes.None;
						return inst;
					}
				}
			}

			// Third best, we try to do it by config path.
			var configFpMatches = allInstances.FindByFingerprint(ifp);
			if (configFpMatches.Count == 1)
			{
				outCode = EFingerprintMatchCodes.None;
				return configFpMatches[0];
			}

			// Fourth best bet, find the component first, and try to see if there is a match there, otherwise 
			// put the instance in another list
			var component = FindEntityByFingerprint(ifp.ComponentFingerprint, out outCode) as ICadDagComponent;
			if (component == null || outCode == EFingerprintMatchCodes.ConflictingMatchById)
			{ return null; }

			//Determine how strong the component match was.
			bool wasProperlyIdentifiedComponent = outCode == EFingerprintMatchCodes.ConflictingNames
			                                      || outCode == EFingerprintMatchCodes.ConflictingDagTrails;

			// If there is no conflicts report back to the user that the instance was not uniquely identified.
			IEnumerable<ICadInstance> collection = allInstances;
			// GUID-based names are searched across all instances; other names only among instances
			// that reference the resolved component.
			if (!IsGuidBasedName(ifp.Name))
			{
				collection = InstancesWithReferenceComponent(component);
			}

			Dictionary<int, ICadEntity> nameMatches;
			List<ICadEntity> signatureMatches;
			GetEntityListsMatchingNamesAndSignatures(collection, ifp, out nameMatches, out signatureMatches);

			var retVal = (ICadInstance)ResolveNamesAndSignatures(nameMatches, ifp.Name, ifp.NameIndex, signatureMatches, out outCode);

			if (outCode == EFingerprintMatchCodes.None && wasProperlyIdentifiedComponent)
			{
				outCode = EFingerprintMatchCodes.WeakMatch;
			}

			return retVal;
		}

		/// <summary>
		/// Collects each distinct instance behind the component's occurrences in first-seen order,
		/// using a linear Contains check. The root DAG assembly yields an empty read-only list.
		/// </summary>
		private IEnumerable<ICadInstance> InstancesWithReferenceComponent(ICadDagComponent component)
		{
			var instances = new List<ICadInstance>();
			if (component != rootDagAssembly)
			{
				foreach (var o in component.Occurrences)
				{
					if (!instances.Contains(o.Instance))
					{
						instances.Add(o.Instance);
					}
				}
			}
			return instances.AsReadOnly();
		}

		/// <summary>
		/// Builds both candidate lists in one pass. An entity can land in both, and nameMatches is
		/// keyed by FindIndexOfName, so two same-named entities with equal indexes make
		/// Dictionary.Add throw ArgumentException.
		/// </summary>
		private void GetEntityListsMatchingNamesAndSignatures(IEnumerable entityCollection, DagEntityFingerprint fingerprint,
			out Dictionary<int, ICadEntity> nameMatches, out List<ICadEntity> signatureMatches)
		{
			nameMatches = new Dictionary<int, ICadEntity>();
			signatureMatches = new List<ICadEntity>();
			int fpActionId = fingerprint.ActionId;
			// The foreach casts each element to ICadDagBase, so the untyped collection must hold
			// only such entities.
			foreach (ICadDagBase per in entityCollection)
			{
				int actionId = per.ActionId;
				// An action id of -1 on either side acts as a wildcard; entities are skipped only
				// when both ids are set and differ.
				if (fpActionId != -1 && actionId != -1 && actionId != fpActionId) { continue; }

				if (per.GeometricSignature.Equals(fingerprint.Signature))
				{
					signatureMatches.Add(per);
				}
				if (per.Name == fingerprint.Name)
				{
					nameMatches.Add(FindIndexOfName(per), per);
				}
			}
		}

		public ICadComponentOccurrence OccurrenceByBreadcrumb(IList<int> path)
		{
			// The breadcrumb object normalizes the raw index list before the search starts from
			// the root occurrence.
			var bc = new CadDocBreadCrumbPath();
			bc.AddPath(path);

			return rootOccurrence.FindByPath(bc.Path);
		}

		public ICadComponentOccurrence OccurrenceById(int occurrenceId)
		{
			return allComponentOccurrences.FindByPrimaryId(occurrenceId);
		}

		public ICadChildOccurrence ChildOccurrenceById(int childOccurrenceId)
		{
			// Child occurrences are found through their parent: the map gives the parent
			// occurrence id, and the parent resolves the child.
			if (!childOccurrenceIdToParentMap.ContainsKey(childOccurrenceId)) { return null; }

			int parentOccurrenceId = childOccurrenceIdToParentMap[childOccurrenceId];
			var parentOccurrence = OccurrenceById(parentOccurrenceId);
			return parentOccurrence.GetChildOccurrenceById(childOccurrenceId);
		}

		public IEnumerable<Framework.Interfaces.DynamicObjectModel.IDynamicObject> GetDynamicObjectCollectionForExport(Framework.Interfaces.DynamicObjectModel.DynamicObjectTypeId dynamicObjectTypeId)
		{
			// Export mode omits deleted objects but includes user-created views.
			return GetDynamicObjectCollectionByObjectType(dynamicObjectTypeId, false, true);
		}
		public IEnumerable<Framework.Interfaces.DynamicObjectModel.IDynamicObject> GetDynamicObjectCollectionForEditingSession(Framework.Interfaces.DynamicObjectModel.DynamicObjectTypeId dynamicObjectTypeId)
		{
			// Editing mode includes deleted objects but leaves out user-created views.
			return GetDynamicObjectCollectionByObjectType(dynamicObjectTypeId, true, false);
		}

		private IEnumerable<Framework.Interfaces.DynamicObjectModel.IDynamicObject> GetDynamicObjectCollectionByObjectType(Framework.Interfaces.DynamicObjectModel.DynamicObjectTypeId dynamicObjectTypeId, bool includeDeleted, bool includeUserCreatedViews)
		{
			// A chain of type-id checks; any type id not listed throws NotImplementedException.
			// Components always exclude the root assembly.
			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.ComponentType.Id)
			{
				return (includeDeleted ? Components : ComponentsNotDeleted).Where(c => c != RootAssembly);
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.InstanceType.Id)
			{
				//NOTE: v6.3 were the first to have data without components in instances, so belows is done for those files.
				return (includeDeleted ? Instances : InstancesNotDeleted).Where(i => i.ReferencedEntity != null);
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.OccurrenceType.Id)
			{
				// With no root occurrence there is nothing to enumerate, so an empty array is
				// returned.
				if (RootOccurrence == null)
				{
					return new Framework.Interfaces.DynamicObjectModel.IDynamicObject[] { };
				}
				return includeDeleted ? AllOccurrencesExceptRoot : AllOccurrencesExceptRoot.Where(o => !o.IsDeleted);
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.ComponentOccurrenceType.Id)
			{
				return includeDeleted ? Occurrences : OccurrencesNotDeleted;
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.GdtType.Id)
			{
				return includeDeleted ? GdtAnnotations : GdtAnnotationsNotDeleted;
			}
			
			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.SupplementalGeometryType.Id)
			{
            	return includeDeleted ? SupplementalGeometry : SupplementalGeometryNotDeleted;
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.ViewType.Id)
			{
				// Deleted filtering applies only to imported views; user-defined views are
				// appended unfiltered, and only in export mode.
				var importedViews = includeDeleted ? ImportedViews : ImportedViews.Where(v => !v.IsDeleted);

				if(includeUserCreatedViews)
				{
					return importedViews.Concat(UserDefinedViews);
				}

				return importedViews;
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.WorkspaceType.Id)
			{
				// The workspace is returned as a one-element sequence.
				return new ICadEntity[] { Workspace };
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.InspectionCharacteristicType.Id)
			{
				if (InspectionPlanning == null)
				{
					return new Framework.Interfaces.DynamicObjectModel.IDynamicObject[] { };
				}
				return InspectionPlanning.InspectionPlan;
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.ProcessStepType.Id)
			{
				// Process steps come from the product of OriginalCadDocument, not from this
				// document's own collections.
				var cadProduct = OriginalCadDocument.GetProduct();
				return cadProduct.ProcessPlanning.GetProcessStepRecords(cadProduct);
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.DocumentType.Id)
			{
				return includeDeleted ? Documents : DocumentsNotDeleted;
			}

			if (dynamicObjectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.DocumentPageType.Id)
			{
				return includeDeleted ? DocumentPages : DocumentPagesNotDeleted;
			}

			throw new NotImplementedException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Object type '{0}' not supported.", dynamicObjectTypeId));
		}

		public Framework.Interfaces.DynamicObjectModel.IDynamicObject GetTopLevelObject(Framework.Interfaces.DynamicObjectModel.DynamicObjectTypeId objectTypeId)
		{
			//Yes we hardcode, could potentially be worng in this case but I doubt it for these data types.
			Framework.Interfaces.DynamicObjectModel.IDynamicObject retObj;

			//NOTE: This is the data structure for as saved by PI 7.5, to get the assembly that contains it we take the first element.
			var topOccurrence = this.RootOccurrenceForExport;
			// When the export root is the document root itself, its first child node stands in as
			// the top object; no children means null.
			if (topOccurrence == this.RootOccurrence)
			{ topOccurrence = this.RootOccurrence.Nodes.FirstOrDefault(); }

			if (topOccurrence == null) { return null; }

			// Only component, instance and component-occurrence types are supported; any other
			// type id returns null.
			if (objectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.ComponentType.Id)
			{ retObj = topOccurrence.DagComponent; }
			else if (objectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.InstanceType.Id)
			{ retObj = topOccurrence.Instance; }
			else if (objectTypeId == Selmevex.Core.Framework.Implementation.DynamicObjectModel.StandardDynamicObjectTypes.ComponentOccurrenceType.Id)
			{ retObj = topOccurrence; }
			else { return null; }

			return retObj;
		}

		public INamedView GetImportedViewById(int entityId)
		{
			return ImportedViews.FirstOrDefault(v => v.Id == entityId);
		}

		public void AddGdtTextHeightInMeters(int actionId, float textHeightInMeters)
		{
			// Inserts or overwrites, so the last height set for an action id wins.
			if (!textHeightInMetersDictionary.ContainsKey(actionId))
			{
				textHeightInMetersDictionary.Add(actionId, textHeightInMeters);
			}
			else
			{
				textHeightInMetersDictionary[actionId] = textHeightInMeters;
			}
		}

		public bool HasGdtTextHeightInMetersForImport(int importActionId)
		{
			return textHeightInMetersDictionary.ContainsKey(importActionId);
		}

		public float GdtTextHeightInMeters(ICadGdtAnnotation gdt)
		{
			// The height is keyed by the action id of the annotation's owner component; without an
			// entry, the root height applies.
			if (textHeightInMetersDictionary.ContainsKey(gdt.OwnerComponent.ActionId))
			{
				return textHeightInMetersDictionary[gdt.OwnerComponent.ActionId];
			}

			return this.RootTextHeightInMeters();
		}

		public float RootTextHeightInMeters()
		{
			// Uses the value of the first dictionary entry in enumeration order, and 0 when no
			// heights were registered.
			if (textHeightInMetersDictionary.Count > 0)
			{
				return textHeightInMetersDictionary.First().Value;
			}

			return 0.0F;
		}

		
		public void AssociateActionIdWithFormatId(int actionId, FormatId formatId)
		{
			// A later call for the same action id replaces the earlier format.
			actionIdToFormatIdMap[actionId] = formatId;
		}
		
		public ICadComponentOccurrence OccurrenceByName(string name)
		{
			// Unlike the unique-name instance lookups, ambiguity is not detected: the first
			// occurrence with the name wins.
			return Occurrences.FirstOrDefault(o => o.Name == name);
		}

		public ICadComponentOccurrence FindOccurrenceByFingerprint(ICoreFingerprint fingerprint)
		{
			// Convenience overload that discards the match code.
			EFingerprintMatchCodes unused;
			return FindOccurrenceByFingerprint(fingerprint, out unused);
		}
	}
}
