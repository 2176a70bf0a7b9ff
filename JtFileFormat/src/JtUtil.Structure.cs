using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;

internal partial class JtUtil
{
// The std:: glue below needs the native module (JtUtil.Native.cs), which stays out of the build.
#if JTUTIL_NATIVE
	internal static unsafe void DestructBf(std.bf* self)
	{
		awm((std.bv*)(self));
	}

	internal static unsafe void DestructBg(std.bg* self)
	{
		awh((std.bu*)(self));
	}

	internal static unsafe void DestructBh(std.bh* self)
	{
		awc((std.bt*)(self));
	}
#endif

	/// <summary>
	/// Returns a name that is unique within nameCounts and records the use in that dictionary. The
	/// name comes from the published name, otherwise the first non-empty occurrence instance name,
	/// otherwise "node" plus the Id. With ConcealNames set, only the "node" plus Id form is used.
	/// </summary>
	internal static string MakeUniqueNodeName(Dictionary<string, int> nameCounts, ICadDagBase dagBase, JtExportOptions exportOptions)
	{
		string name = "";
		if (!exportOptions.ConcealNames)
		{
			if (!string.IsNullOrEmpty(dagBase.PublishedName))
			{
				name = dagBase.PublishedName;
			}
			if (string.IsNullOrEmpty(name))
			{
				ICadPart cadPart = dagBase as ICadPart;
				ICadAssembly cadAssembly = dagBase as ICadAssembly;
				if (cadPart != null)
				{
					IEnumerator<ICadComponentOccurrence> partEnumerator = cadPart.PartOccurrences.GetEnumerator();
					try
					{
						// Takes the first occurrence whose instance has a non-empty published
						// name. If none has one, name stays empty and the id fallback applies.
						while (true)
						{
							if (partEnumerator.MoveNext())
							{
								name = partEnumerator.Current.Instance.PublishedName;
								if (string.IsNullOrEmpty(name))
								{
									continue;
								}
							}
							break;
						}
					}
					finally
					{
						if (partEnumerator != null)
						{
							partEnumerator.Dispose();
						}
					}
				}
				else if (cadAssembly != null)
				{
					IEnumerator<ICadComponentOccurrence> assemblyEnumerator = cadAssembly.AssemblyOccurrences.GetEnumerator();
					try
					{
						while (assemblyEnumerator.MoveNext())
						{
							ICadComponentOccurrence occurrence = assemblyEnumerator.Current;
							if (occurrence.Instance != null)
							{
								name = occurrence.Instance.PublishedName;
								if (!string.IsNullOrEmpty(name))
								{
									break;
								}
							}
						}
					}
					finally
					{
						if (assemblyEnumerator != null)
						{
							assemblyEnumerator.Dispose();
						}
					}
				}
			}
		}
		if (string.IsNullOrEmpty(name))
		{
			int id = dagBase.Id;
			name = string.Concat("node", id.ToString());
		}
		int count = 0;
		if (!nameCounts.TryGetValue(name, out count))
		{
			count = 1;
			nameCounts.Add(name, 1);
		}
		else
		{
			int nextCount = nameCounts[name] + 1;
			nameCounts[name] = nextCount;
			count = nextCount;
		}
		// The first use keeps the bare name. Later uses get a space and their count, so "Bolt"
		// repeated gives "Bolt", "Bolt 2", "Bolt 3". A node literally named "Bolt 2" is counted
		// separately from this sequence.
		if (count > 1)
		{
			int suffix = count;
			string suffixText = suffix.ToString(CultureInfo.InvariantCulture);
			string separator = " ";
			name = string.Concat(name, string.Concat(separator, suffixText));
		}
		return name;
	}

	/// <summary>
	/// Faces without their own color attribute inherit the part's default color.
	/// </summary>
	internal static Color4f GetFaceColor(ICadPart cadPart, ITriStripFace face)
	{
		if (!face.HasColorAttribute)
		{
			return cadPart.DefaultColor;
		}
		return face.Color;
	}

// The std:: container and string glue below needs the native module (JtUtil.Native.cs), which stays out
// of the build.
#if JTUTIL_NATIVE
	internal static unsafe std.bi* ConstructBi(std.bi* self, std.bw* first, std.bx* second)
	{
		awn((std.cg*)(self), first, second);
		return self;
	}

	internal static unsafe std.bl* ConstructBl(std.bl* self, std.bz* first, std.ca* second)
	{
		awo((std.ch*)(self), first, second);
		return self;
	}

	internal static unsafe std.bo* ConstructBo(std.bo* self, std.cb* first, std.cc* second)
	{
		awp((std.ci*)(self), first, second);
		return self;
	}

	internal static unsafe std.bk* ConstructBk(std.bk* self, std.bw* first, std.bx* second)
	{
		awn((std.cg*)(self), first, second);
		return self;
	}

	internal static unsafe std.bn* ConstructBn(std.bn* self, std.bz* first, std.ca* second)
	{
		awo((std.ch*)(self), first, second);
		return self;
	}

	internal static unsafe std.bq* ConstructBq(std.bq* self, std.cb* first, std.cc* second)
	{
		awp((std.ci*)(self), first, second);
		return self;
	}

	internal static unsafe void DestructEh(std.eh* self)
	{
		aww((std.dw*)(self));
	}

	internal static unsafe void DestructEi(std.ei* self)
	{
		awx((std.dz*)(self));
	}

	internal static unsafe void DestructEj(std.ej* self)
	{
		awy((std.ec*)(self));
	}

	internal static unsafe void DestructFl(std.fl* self)
	{
		axm((std.fl._Bxty*)(self));
	}

	internal static unsafe void DestructDp(std.dp* self)
	{
		axm((std.fl._Bxty*)(self));
	}

	/// <summary>
	/// A native string that reports empty becomes "" without reading its buffer.
	/// </summary>
	internal static unsafe string WideStringToManaged(std.be* inString)
	{
		if (axp(inString))
		{
			return "";
		}
		return Marshal.PtrToStringUni(new IntPtr((void*)axx(inString)));
	}

	internal static unsafe void DestructFa(std.fa* self)
	{
		axv((std.fa._Bxty*)(self));
	}

	internal static unsafe void DestructCz(std.cz* self)
	{
		axv((std.fa._Bxty*)(self));
	}

	internal static unsafe string AnsiStringToManaged(std.bd* inString)
	{
		if (azy(inString))
		{
			return "";
		}
		return Marshal.PtrToStringAnsi(new IntPtr((void*)axo(inString)));
	}

	internal static unsafe void DestructFz(std.fz* self)
	{
		ayx((std.gl*)(self));
	}

	internal static unsafe void DestructAx(std.ax* self)
	{
		ayq((std.gh*)(self));
	}
#endif

	/// <summary>
	/// Records the source units as an imported attribute named "OriginalUnits". Values outside the
	/// listed cases add no attribute.
	/// </summary>
	internal static void AddOriginalUnitsAttribute(ICadDagComponent dagComponent, JtkUnits units)
	{
		switch (units)
		{
			case JtkUnits.JtkUNKNOWN:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "UNKNOWN");
				break;
			}
			case JtkUnits.JtkMICROMETERS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "MICROMETERS");
				break;
			}
			case JtkUnits.JtkMILLIMETERS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "MILLIMETERS");
				break;
			}
			case JtkUnits.JtkCENTIMETERS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "CENTIMETERS");
				break;
			}
			case JtkUnits.JtkDECIMETERS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "DECIMETERS");
				break;
			}
			case JtkUnits.JtkMETERS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "METERS");
				break;
			}
			case JtkUnits.JtkKILOMETERS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "KILOMETERS");
				break;
			}
			case JtkUnits.JtkINCHES:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "INCHES");
				break;
			}
			case JtkUnits.JtkFEET:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "FEET");
				break;
			}
			case JtkUnits.JtkYARDS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "YARDS");
				break;
			}
			case JtkUnits.JtkMILES:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "MILES");
				break;
			}
			case JtkUnits.JtkMILS:
			{
				dagComponent.AddImportedAttributeValue("OriginalUnits", "MILS");
				break;
			}
		}
	}

	/// <summary>
	/// Returns a new path equal to the input with its last id replaced by partId. Example: [1, 5,
	/// 9] with partId 12 gives [1, 5, 12]. An empty input yields just [partId].
	/// </summary>
	internal static CadDocBreadCrumbPath ReplaceLastPathId(CadDocBreadCrumbPath assyCrumbPath, int partId)
	{
		CadDocBreadCrumbPath cadDocBreadCrumbPath = new CadDocBreadCrumbPath();
		for (int i = 0; i < assyCrumbPath.Path.Count - 1; i++)
		{
			IList<int> path = assyCrumbPath.Path;
			cadDocBreadCrumbPath.AddId(path[i]);
		}
		cadDocBreadCrumbPath.AddId(partId);
		return cadDocBreadCrumbPath;
	}

	/// <summary>
	/// Copies attributes, supplemental geometry and GD&amp;T from the assembly into the part, then
	/// gives the part the assembly's name. Geometry and annotations are appended to what the part
	/// already has.
	/// </summary>
	internal static void MergeDeadAssemblyIntoPart(ICadAssembly fromDeadAssembly, ICadPart targetPart)
	{
		targetPart.CopyImportedAttributesFromComponent(fromDeadAssembly);
		IEnumerator<ICadSupplementalGeometry> geometryEnumerator = fromDeadAssembly.SupplementalGeometry.GetEnumerator();
		try
		{
			while (geometryEnumerator.MoveNext())
			{
				ICadSupplementalGeometry geometry = geometryEnumerator.Current;
				targetPart.AddGeometry(geometry.DeepCopy(targetPart, false));
			}
		}
		finally
		{
			if (geometryEnumerator != null)
			{
				geometryEnumerator.Dispose();
			}
		}
		IEnumerator<ICadGdtAnnotation> gdtEnumerator = fromDeadAssembly.GdtAnnotations.GetEnumerator();
		try
		{
			while (gdtEnumerator.MoveNext())
			{
				ICadGdtAnnotation gdtAnnotation = gdtEnumerator.Current;
				targetPart.AddGdt(gdtAnnotation.DeepCopy(targetPart));
			}
		}
		finally
		{
			if (gdtEnumerator != null)
			{
				gdtEnumerator.Dispose();
			}
		}
		// Views are copied only when the part has none of its own, so existing part views are
		// never mixed with wrapper views.
		if (targetPart.ViewCount == 0)
		{
			IEnumerator<INamedView> viewEnumerator = fromDeadAssembly.Views.GetEnumerator();
			try
			{
				while (viewEnumerator.MoveNext())
				{
					INamedView view = viewEnumerator.Current.DeepCopy(targetPart);
					targetPart.AddView(view);
					// The copied views still address entities through paths that end at the
					// wrapper. The last path id and the component id are redirected to the target
					// part so the views resolve after the wrapper is removed.
					IEnumerator<ICoreFingerprint> fingerprintEnumerator = view.EntitiesToShow.GetEnumerator();
					try
					{
						while (fingerprintEnumerator.MoveNext())
						{
							ICoreFingerprint fingerprint = fingerprintEnumerator.Current;
							TemporaryGdtFingerprint temporaryGdtFingerprint = fingerprint as TemporaryGdtFingerprint;
							if (temporaryGdtFingerprint != null)
							{
								temporaryGdtFingerprint.ResetComponentId(targetPart.Id);
								int gdtPartId = targetPart.Id;
								CadDocBreadCrumbPath occurrencePath = temporaryGdtFingerprint.OccurrencePath;
								temporaryGdtFingerprint.WithSpecifiedOccurrence(ReplaceLastPathId(occurrencePath, gdtPartId));
							}
							else
							{
								TemporarySupplementalGeometryFingerprint temporarySupplementalGeometryFingerprint = fingerprint as TemporarySupplementalGeometryFingerprint;
								if (temporarySupplementalGeometryFingerprint != null)
								{
									temporarySupplementalGeometryFingerprint.ResetComponentId(targetPart.Id);
									int geometryPartId = targetPart.Id;
									CadDocBreadCrumbPath cadDocBreadCrumbPath = temporarySupplementalGeometryFingerprint.OccurrencePath;
									temporarySupplementalGeometryFingerprint.WithSpecifiedOccurrence(ReplaceLastPathId(cadDocBreadCrumbPath, geometryPartId));
								}
								else
								{
									TemporaryOccurrencesFingerprint temporaryOccurrencesFingerprint = fingerprint as TemporaryOccurrencesFingerprint;
									if (temporaryOccurrencesFingerprint != null)
									{
										int occurrencePartId = targetPart.Id;
										CadDocBreadCrumbPath originalPath = temporaryOccurrencesFingerprint.BreadCrumbPath;
										CadDocBreadCrumbPath replacedPath = ReplaceLastPathId(originalPath, occurrencePartId);
										temporaryOccurrencesFingerprint.BreadCrumbPath.Clear();
										temporaryOccurrencesFingerprint.BreadCrumbPath.AddPath(replacedPath);
									}
								}
							}
						}
					}
					finally
					{
						if (fingerprintEnumerator != null)
						{
							fingerprintEnumerator.Dispose();
						}
					}
				}
			}
			finally
			{
				if (viewEnumerator != null)
				{
					viewEnumerator.Dispose();
				}
			}
		}
		targetPart.Name = fromDeadAssembly.Name;
		targetPart.PublishedName = fromDeadAssembly.Name;
	}

	/// <summary>
	/// A wrapper has exactly one instance, or two when the second is named "Section Geometry". The
	/// first instance must have an identity transform and reference a part whose name contains the
	/// assembly's name. Example: assembly "Bracket" holding one untransformed instance of part
	/// "Bracket_1" matches.
	/// </summary>
	internal static ICadInstance FindWrappedPartInstance(ICadAssembly assy)
	{
		List<ICadInstance> cadInstances = new List<ICadInstance>(assy.Instances);
		if (assy.InstanceCount == 1 || (assy.InstanceCount == 2 && cadInstances[1].Name == "Section Geometry"))
		{
			ICadInstance firstInstance = cadInstances[0];
			if (firstInstance.Transform.IsIdentity() && firstInstance.ReferencedPart != null && firstInstance.ReferencedPart.Name.Contains(assy.Name))
			{
				return firstInstance;
			}
		}
		return null;
	}

	/// <summary>
	/// Walks the assembly tree depth-first, collecting wrapper assemblies in deadAssemblies and the
	/// parts they wrap in wrappedParts. It iterates over a copy of Instances because instances are
	/// removed from the assembly while walking.
	/// </summary>
	internal static void CollectWrappedAssemblies(int actionId, ICadProduct product, JtImportOptions importOptions, ICadAssembly assembly, List<ICadAssembly> deadAssemblies, List<ICadPart> wrappedParts)
	{
		ICadInstance cadInstance;
		ICadAssembly referencedAssembly;
		ICadInstance wrappedInstance;
		ICadPart referencedPart;
		List<ICadInstance>.Enumerator enumerator = (new List<ICadInstance>(assembly.Instances)).GetEnumerator();
		while (enumerator.MoveNext())
		{
			cadInstance = enumerator.Current;
			if (cadInstance.ReferencedAssembly == null)
			{
				continue;
			}
			referencedAssembly = cadInstance.ReferencedAssembly;
			wrappedInstance = FindWrappedPartInstance(referencedAssembly);
			// "Section Geometry" assemblies are always detached and marked dead, whatever the
			// merge option says. They are not descended into.
			if (referencedAssembly.Name == "Section Geometry")
			{
				if (!deadAssemblies.Contains(referencedAssembly))
				{
					deadAssemblies.Add(referencedAssembly);
				}
				assembly.RemoveInstance(cadInstance);
				product.RemoveInstance(cadInstance);
			}
			else if (wrappedInstance == null || !importOptions.NXAdvancedMergeBodies)
			{
				CollectWrappedAssemblies(actionId, product, importOptions, referencedAssembly, deadAssemblies, wrappedParts);
			}
			else
			{
				// The instance is re-pointed straight at the wrapped part, so the wrapper assembly
				// can be deleted afterwards.
				cadInstance.OriginalReferencedEntity = null;
				referencedPart = wrappedInstance.ReferencedPart;
				cadInstance.ReferencedEntity = referencedPart;
				// A part wrapped by several instances is merged only once. Its data therefore
				// comes from the first wrapper met in depth-first order.
				if (!wrappedParts.Contains(referencedPart))
				{
					MergeDeadAssemblyIntoPart(referencedAssembly, referencedPart);
					wrappedParts.Add(referencedPart);
				}
				if (!deadAssemblies.Contains(referencedAssembly))
				{
					deadAssemblies.Add(referencedAssembly);
				}
			}
		}
	}

	/// <summary>
	/// Removal happens only after collection finishes, so the walk never sees assemblies in a
	/// half-deleted state. Each dead assembly's own instances are removed from the product before
	/// the assembly itself.
	/// </summary>
	internal static void MergeWrappedAssemblies(int actionId, ICadProduct product, JtImportOptions importOptions)
	{
		List<ICadAssembly> cadAssemblies = new List<ICadAssembly>();
		List<ICadPart> cadParts = new List<ICadPart>();
		CollectWrappedAssemblies(actionId, product, importOptions, product.RootAssembly, cadAssemblies, cadParts);
		foreach (ICadAssembly cadAssembly in cadAssemblies)
		{
			IEnumerator<ICadInstance> enumerator = cadAssembly.Instances.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					product.RemoveInstance(enumerator.Current);
				}
			}
			finally
			{
				if (enumerator != null)
				{
					enumerator.Dispose();
				}
			}
			product.RemoveAssembly(cadAssembly);
		}
	}

	/// <summary>
	/// Splits the mesh into faces by region. The value 1.0 is passed unchanged to FeatureMesh.
	/// </summary>
	internal static void DivideMeshIntoFaces(IPartMesh partMesh)
	{
		(new FeatureMesh(partMesh, 1.0)).DivideMeshIntoFacesByRegion();
	}

	/// <summary>
	/// Prefers the JT_ENTITY_PROP attribute and falls back to XT_ENTITY_ID. Returns -1 when neither
	/// attribute is present.
	/// </summary>
	internal static int GetJtEntityId(IKernelPart inFromKernelPart, int xtEntityPid)
	{
		int idAttribute = inFromKernelPart.GetIdAttribute(xtEntityPid, "JT_ENTITY_PROP");
		if (idAttribute == -1)
		{
			idAttribute = inFromKernelPart.GetIdAttribute(xtEntityPid, "XT_ENTITY_ID");
		}
		return idAttribute;
	}

	/// <summary>
	/// Only curve and point supplemental geometry are counted.
	/// </summary>
	internal static int CountSelectedSupplementalGeometry(ICadDagComponent component)
	{
		int count = 0;
		IEnumerator<ICadSupplementalGeometry> enumerator = component.SupplementalGeometry.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				ICadSupplementalGeometry geometry = enumerator.Current;
				if (geometry.SupplementalGeometryType == SupplementalGeometryType.Curve || geometry.SupplementalGeometryType == SupplementalGeometryType.Point)
				{
					count++;
				}
			}
		}
		finally
		{
			if (enumerator != null)
			{
				enumerator.Dispose();
			}
		}
		return count;
	}

	/// <summary>
	/// Builds the JT-id to CoreEntityId map for one JT part at most once, keyed by its JtkId. A
	/// part whose key is already cached is skipped, so later kernel parts with the same key reuse
	/// the first map.
	/// </summary>
	internal static unsafe void MapJtEntityIds(JtkPart* jtPart, IKernelPart inFromKernelPart, ICadPart inToCadPart)
	{
		Dictionary<int, CoreEntityId> entityIdMap = null;
		string jtKId = JtOpen.GetJtkId((JtkHierarchy*)jtPart);
		entityIdMap = null;
		if (!JtPmi.jtEntityId2CoreEntityId.TryGetValue(jtKId, out entityIdMap))
		{
			entityIdMap = new Dictionary<int, CoreEntityId>();
			foreach (int facePid in inFromKernelPart.GetFacePids())
			{
				int faceEntityId = GetJtEntityId(inFromKernelPart, facePid);
				// Faces are added before edges, so when a face and an edge report the same JT id,
				// the face keeps it. Entities without an id (-1) are left out.
				if (faceEntityId == -1 || entityIdMap.ContainsKey(faceEntityId))
				{
					continue;
				}
				CoreEntityId faceCoreEntityId = new CoreEntityId(EntityType.Face, facePid, inToCadPart.Id, null);
				entityIdMap.Add(faceEntityId, faceCoreEntityId);
			}
			foreach (int edgePid in inFromKernelPart.GetEdgePids())
			{
				int edgeEntityId = GetJtEntityId(inFromKernelPart, edgePid);
				if (edgeEntityId == -1 || entityIdMap.ContainsKey(edgeEntityId))
				{
					continue;
				}
				CoreEntityId edgeCoreEntityId = new CoreEntityId(EntityType.Edge, edgePid, inToCadPart.Id, null);
				entityIdMap.Add(edgeEntityId, edgeCoreEntityId);
			}
			JtPmi.jtEntityId2CoreEntityId.Add(jtKId, entityIdMap);
		}
	}

	/// <summary>
	/// Ensures the map entry for jtEntityId belongs to cadPartId. It then points every annotation
	/// in associationList that references this id and type at that entry. matchCount counts the
	/// associations that were corrected or added.
	/// </summary>
	internal static void AddMatchingAssociations(int jtEntityId, int cadPartId, EntityType entityType, List<GdtAssociationId> associationList, Dictionary<int, CoreEntityId> faceOrEdgeIdToCoreEntityId)
	{
		CoreEntityId coreEntityId = null;
		LogScope logScope = null;
		int matchCount = 0;
		string typeName = (entityType != EntityType.Edge ? (entityType != EntityType.Face ? entityType.ToString() : "Face") : "Edge");
		logScope = new LogScope(JtOpen.logger, string.Concat("AddMatchingAssociations for cadPartId: ", cadPartId, " and entityId ", jtEntityId, " of type ", typeName));
		try
		{
			coreEntityId = null;
			// An id missing from the map gets a new entry that uses the JT id itself as the entity
			// id, since no kernel pid is known here.
			if (!faceOrEdgeIdToCoreEntityId.TryGetValue(jtEntityId, out coreEntityId))
			{
				JtOpen.logger.Log(LogLevel.Warning, string.Concat("Unable to find incomingCoreEntityId for jtEntityId:", jtEntityId, " -- creating one."));
				coreEntityId = new CoreEntityId(entityType, jtEntityId, cadPartId, null);
				faceOrEdgeIdToCoreEntityId.Add(jtEntityId, coreEntityId);
			}
			else if (coreEntityId.ParentId != cadPartId)
			{
				JtOpen.logger.Log(LogLevel.Debug, "Removing incorrect entityId from faceOrEdgeIdToCoreEntityId");
				faceOrEdgeIdToCoreEntityId.Remove(jtEntityId);
				coreEntityId = new CoreEntityId(entityType, jtEntityId, cadPartId, null);
				faceOrEdgeIdToCoreEntityId.Add(jtEntityId, coreEntityId);
			}
			// The map is repaired even when there are no associations to process.
			if (associationList == null || associationList.Count == 0)
			{
				return;
			}
			foreach (GdtAssociationId gdtAssociationId in associationList)
			{
				if (entityType != gdtAssociationId.entityType || jtEntityId != gdtAssociationId.id)
				{
					continue;
				}
				ICadGdtAnnotation cadGdtAnnotation = gdtAssociationId.gdtAnnotation;
				// Only edge and face associations are rewritten. Other entity types pass through
				// unchanged.
				if (entityType != EntityType.Edge && entityType != EntityType.Face)
				{
					continue;
				}
				bool found = false;
				if (cadGdtAnnotation.GdtAssociationCount <= 0)
				{
					continue;
				}
				IEnumerator<CoreEntityId> enumerator = gdtAssociationId.gdtAnnotation.GdtAssociations.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						CoreEntityId current = enumerator.Current;
						if (current.EntityId != jtEntityId || current.EntityType != entityType)
						{
							continue;
						}
						found = true;
						object[] matchMessage = new object[6] { "PMI ", cadGdtAnnotation.PublishedName, " which references entityId ", jtEntityId, " found, with parentId: ", current.ParentId };
						JtOpen.logger.Log(LogLevel.Debug, string.Concat(matchMessage));
						// Only the first association with this id and type is examined. If it
						// already has the right parent, nothing changes and it does not count
						// toward matchCount.
						if (cadPartId == current.ParentId)
						{
							break;
						}
						JtOpen.logger.Log(LogLevel.Debug, string.Concat("    Incorrect ParentId found association to PMI ", cadGdtAnnotation.PublishedName, ", correcting . . ."));
						cadGdtAnnotation.RemoveGdtAssociation(current);
						cadGdtAnnotation.AddGdtAssociation(coreEntityId);
						JtOpen.logger.Log(LogLevel.Debug, string.Concat("    Adding incomingCoreEntityId ", coreEntityId, " to cadPmi GDTAssociations"));
						matchCount++;
						break;
					}
				}
				finally
				{
					if (enumerator != null)
					{
						enumerator.Dispose();
					}
				}
				// An annotation that has associations but none for this id gets the entry
				// appended. An annotation with no associations at all was skipped earlier and
				// never reaches this point.
				if (found)
				{
					continue;
				}
				JtOpen.logger.Log(LogLevel.Warning, string.Concat(new object[] { "    Failed to find a match for entity ", jtEntityId, ", adding incomingCoreEntityId ", coreEntityId, "to cadPmi GDTAssociations" }));
				cadGdtAnnotation.AddGdtAssociation(coreEntityId);
				matchCount++;
			}
			JtOpen.logger.Log(LogLevel.Debug, string.Concat("Leaving AddMatchingAssociations: There were ", matchCount, " PMI associations found for ", jtEntityId));
		}
		finally
		{
			((IDisposable)logScope).Dispose();
		}
	}
}
