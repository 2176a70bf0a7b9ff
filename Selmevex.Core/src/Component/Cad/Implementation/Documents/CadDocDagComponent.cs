/*
 * Keeps a CAD component's GDT annotations, supplemental geometry, generated section caps and named
 * views, and registers each added or copied entity with the owning document's product. Every add
 * or remove checks that the entity names this component as its owner and clears the cached
 * geometric-signature index map for that collection. Lookups work by primary id, by fingerprint
 * (several matches are resolved by name), and by each entity's position among siblings that share
 * its geometric signature. XML reading and writing walk these collections around hooks that
 * subclasses supply for their own attributes and primitives.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Xml;

using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Logging.Documents;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	 /// <summary>
	 /// Abstract base for DAG components. Subclasses supply the polygon count, the XML element
	 /// name, extra XML content, primitives and bounding-box growth; this class owns the shared
	 /// child collections.
	 /// </summary>
	 [Serializable]
	public abstract class CadDocDagComponent : CadDocDagBase, ICadDagComponent
	{
		#region Fields

		/// <summary>
		/// Stays null until the first annotation is added or read; getters turn null into an empty
		/// result, so callers never see null from them.
		/// </summary>
		OrderedFingerprintedCollection<ICadGdtAnnotation> gdtAnnotations = null;

		/// <summary>
		/// Holds only supplemental geometry whose IsGeneratedCap is false; caps go into the next
		/// collection, and each add, remove and lookup picks its collection by that flag.
		/// </summary>
		OrderedFingerprintedCollection<ICadSupplementalGeometry> supplementalGeometry =
			null;
		OrderedFingerprintedCollection<ICadSupplementalGeometry> generatedSectionCaps =
			null;

		/// <summary>
		/// Lazily built cache from each annotation to its ordinal among annotations that share its
		/// geometric signature. It is reset to null whenever the collection changes, and
		/// GetIndexOfGeometricSignature rebuilds it on the next query.
		/// </summary>
		Dictionary<ICadDisplayableChild, int> gdtAnnotationsGeometricSignatureIndexes = null;

		Dictionary<ICadDisplayableChild, int> supplementalGeometryGeometricSignatureIndexes = null;

		Dictionary<ICadDisplayableChild, int> generatedSectionCapsGeometricSignatureIndexes = null;
		/// <summary>
		/// Views indexed both by name and by ViewId; AddView renames a view when its name is
		/// already a key.
		/// </summary>
		MultiIndexDictionary<string, ViewId, INamedView> views = null;

		#endregion

		public abstract int NumberOfPolygons { get; }

		/// <summary>
		/// Called from WriteXml only when the pass is not fingerprint-only, after the Layer
		/// attribute and before the attribute-value elements.
		/// </summary>
		protected abstract void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog,
			Dictionary<DynamicAttributeId, int> idToIndexMap);
		protected abstract String XmlElementName { get; }
		/// <summary>
		/// Called from ReadXml after the base attributes and Layer are read and before the
		/// child-element loop starts.
		/// </summary>
		protected abstract void OnReadXml(XmlReader reader, Version documentVersion,
			IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds);
		/// <summary>
		/// CalculateBoundingBox calls this with a fresh box and a newly constructed Matrix4x4.
		/// </summary>
		public abstract void AddToBoundingBox(BBox boundingBox, Matrix4x4 transform, bool geometryOnly);

		internal CadDocDagComponent(ICadDocument ownerDocument, int? id = null)
			: base(ownerDocument, id)
		{
		}

		protected List<SourceCadIdTrail> sourceCadIdTrails;
		/// <summary>
		/// Keeps at most ten trails. The first call creates the list, and once ten are stored later
		/// calls are silently ignored, so an eleventh trail is dropped.
		/// </summary>
		public void AddSourceCadIdTrail(SourceCadIdTrail trail)
		{
			if (sourceCadIdTrails == null)
			{
				sourceCadIdTrails = new List<SourceCadIdTrail>
				{
					trail
				};
			}
			else
			{
				if (sourceCadIdTrails.Count < 10)
					sourceCadIdTrails.Add(trail);
			}
		}
		/// <summary>
		/// Returns null, not an empty list, when no trail was ever added; otherwise a read-only
		/// wrapper over the live list.
		/// </summary>
		public IList<SourceCadIdTrail> SourceCadIdTrails
		{
			get
			{
				return sourceCadIdTrails == null ? null : sourceCadIdTrails.AsReadOnly();
			}
		}
		/// <summary>
		/// Replaces every child collection with deep copies that name this component as owner, and
		/// registers each copy with the product. Copies are materialized into an array before the
		/// old collection is replaced, so the old items are still enumerable while copying. With
		/// copyAll false, 3D annotations are left out. Each signature cache is cleared because its
		/// keys are the old objects.
		/// </summary>
		protected void DeepCopyContainedEntities(bool keepOriginalSupplementalGeometryIds, bool copyAll)
		{
			if (gdtAnnotations != null)
			{
				//two indirect copies is inefficient but temporary
				ICadGdtAnnotation[] tempGdts;
				if (copyAll)
					tempGdts = gdtAnnotations.Select(gdt => gdt.DeepCopy(this)).ToArray();
				else
					tempGdts =
						gdtAnnotations.Where(gdt => gdt.IsAnnotation3D == false).Select(gdt => gdt.DeepCopy(this)).
							ToArray();


				gdtAnnotations = new OrderedFingerprintedCollection<ICadGdtAnnotation>();
				foreach (ICadGdtAnnotation gdt in tempGdts)
				{
					OwnerCadDoc.GetProduct().AddGdt(gdt);
					gdtAnnotations.Add(gdt);
				}

				gdtAnnotationsGeometricSignatureIndexes = null;
			}

			if (supplementalGeometry != null)
			{
				// has to be two indirect two steps because otherwise the new ids start collide with existing old ids
				ICadSupplementalGeometry[] tempSups =
					supplementalGeometry.Select(sup => sup.DeepCopy(this, keepOriginalSupplementalGeometryIds)).ToArray();
				supplementalGeometry = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
				foreach (ICadSupplementalGeometry sup in tempSups)
				{
					OwnerCadDoc.GetProduct().AddSupplementalGeometry(sup);
					supplementalGeometry.Add(sup);
				}

				supplementalGeometryGeometricSignatureIndexes = null;
			}
			if (generatedSectionCaps != null)
			{
				// has to be two indirect two steps because otherwise the new ids start collide with existing old ids
				ICadSupplementalGeometry[] tempSups =
					generatedSectionCaps.Select(sup => sup.DeepCopy(this, keepOriginalSupplementalGeometryIds)).ToArray();
				generatedSectionCaps = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
				foreach (ICadSupplementalGeometry sup in tempSups)
				{
					OwnerCadDoc.GetProduct().AddSupplementalGeometry(sup);
					generatedSectionCaps.Add(sup);
				}

				generatedSectionCapsGeometricSignatureIndexes = null;
			}


			if (views != null)
			{
				// Views are copied in Id order and re-keyed by each copy's own Name and ViewId,
				// not the original's keys.
				INamedView[] tempViews = views.Values.OrderBy(v => v.Id).Select(view
					=> view.DeepCopy(OwnerCadDoc, this)).ToArray();

				views = new MultiIndexDictionary<string, ViewId, INamedView>(views.Count);
				foreach (INamedView view in tempViews)
					views.Add(view.Name, view.ViewId, view);
			}
		}

		/// <summary>
		/// On first use, builds the cache by walking the collection in order and counting per
		/// signature: for signatures A, B, A the entries get 0, 0 and 1. It returns -1 for an
		/// entity not in the collection. The ref parameter lets the built map land in the caller's
		/// field.
		/// </summary>
		int GetIndexOfGeometricSignature<T>(OrderedFingerprintedCollection<T> entityCollection, ref Dictionary<ICadDisplayableChild, int> indexCollection, ICadDisplayableChild entity) where T : ICadDisplayableChild
		{
			if (indexCollection == null)
			{

				indexCollection = new Dictionary<ICadDisplayableChild, int>(entityCollection.Count);

				Dictionary<CadGeometricSignature, int> perGeomsigIndexes =
					new Dictionary<CadGeometricSignature, int>(entityCollection.Count);
				for (int i = 0; i < entityCollection.Count; i++)
				{
					T sup = entityCollection[i];
					CadGeometricSignature geomsig = sup.GeometricSignature;
					// The first entity with a signature gets index 0; each later duplicate
					// increments the shared counter before it is recorded.
					if (!perGeomsigIndexes.ContainsKey(geomsig))
					{
						perGeomsigIndexes.Add(geomsig, 0);
					}
					else
					{
						perGeomsigIndexes[geomsig]++;
					}
					indexCollection.Add(sup, perGeomsigIndexes[geomsig]);
				}
			}
			int result;
			if (!indexCollection.TryGetValue(entity, out result))
				result = -1;
			return result;
		}

		/// <summary>
		/// Routes by entity type: annotations, generated caps and other supplemental geometry each
		/// use their own collection and cache. Any other type throws.
		/// </summary>
		public int FindIndexOfGeometricSignature(ICadDisplayableChild entity)
		{
			if (entity as ICadGdtAnnotation != null)
			{
				return GetIndexOfGeometricSignature(gdtAnnotations, ref gdtAnnotationsGeometricSignatureIndexes, entity);
			}

			ICadSupplementalGeometry sup = entity as ICadSupplementalGeometry;
			if (sup != null)
			{
				if (sup.IsGeneratedCap)
				{
					return GetIndexOfGeometricSignature(generatedSectionCaps, ref generatedSectionCapsGeometricSignatureIndexes,
						sup);
				}
				else
				{
					return
						GetIndexOfGeometricSignature(supplementalGeometry, ref supplementalGeometryGeometricSignatureIndexes,
							sup);
				}
			}
			throw new Exception("Not implemented");
		}

		public int UseCount
		{
			// The count comes from the product's occurrence bookkeeping for this component's Id,
			// not from anything stored here.
			get { return OwnerCadDoc.GetProduct().GetOccurrenceCountForEntity(Id); }
		}

		public IEnumerable<ICadComponentOccurrence> Occurrences
		{
			get { return OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id); }
		}
		public string Layer { get; set; }

		/// <summary>
		/// -1 is the sentinel for "not yet computed"; any real count is zero or more.
		/// </summary>
		int postDeleteUseCount = -1; //this is the count after all instances that are going to be deleted by a transaction are actually deleted

		/// <summary>
		/// Counts occurrences not marked deleted and caches the result. Nothing here recomputes it
		/// when deletion state changes, so callers must call InvalidatePostDeleteUseCount first.
		/// </summary>
		public int PostDeleteUseCount
		{
			get
			{
				if (postDeleteUseCount != -1)
					return postDeleteUseCount;

				postDeleteUseCount = 0;
				foreach (ICadComponentOccurrence occurrence in Occurrences)
				{
					if (occurrence.IsDeleted == false)
						postDeleteUseCount++;
				}
				return postDeleteUseCount;
			}
		}

		public void InvalidatePostDeleteUseCount() //this just invalidates and lets the value be computed on demand
		{
			postDeleteUseCount = -1;
		}

		public IEnumerable<ICadGdtAnnotation> GdtAnnotations
		{
			get
			{
				if (gdtAnnotations == null)
					return new ICadGdtAnnotation[0];

				return gdtAnnotations;
			}
		}

		/// <summary>
		/// Regular geometry comes before caps. When only one collection exists, that collection
		/// itself is returned rather than a copy.
		/// </summary>
		public IEnumerable<ICadSupplementalGeometry> SupplementalGeometry
		{
			get
			{
				if (supplementalGeometry == null && generatedSectionCaps == null)
					return new ICadSupplementalGeometry[0];

				if (supplementalGeometry != null && generatedSectionCaps == null)
					return supplementalGeometry;

				if (supplementalGeometry == null && generatedSectionCaps != null)
					return generatedSectionCaps;

				return supplementalGeometry.Concat(generatedSectionCaps);
			}

		}

		public int SupplementalGeometryCount
		{
			get
			{
				int result = 0;
				if (supplementalGeometry != null)
					result += supplementalGeometry.Count;
				if (generatedSectionCaps != null)
					result += generatedSectionCaps.Count;
				return result;
			}
		}

		/// <summary>
		/// With no root occurrence, everything is returned, deleted items included. Otherwise
		/// wasFound stays true unless some occurrence is not deleted. If every occurrence is
		/// deleted, or there are none, the result is empty; if any is live, only items not marked
		/// deleted are returned.
		/// </summary>
		public IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted
		{
			get
			{
				if (supplementalGeometry == null && generatedSectionCaps == null)
					return new ICadSupplementalGeometry[0];

				if (OwnerCadDoc.GetProduct().RootOccurrence == null)
					return SupplementalGeometry; // no assemblies being managed so just return all


				var result = new List<ICadSupplementalGeometry>();
				var wasFound = true;
				foreach (var componentOccurrence in OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id))
				{
					if (!componentOccurrence.IsDeleted)
						wasFound = false;
				}
				if (!wasFound)
				{
					foreach (var sg in SupplementalGeometry)
					{
						if (!sg.IsDeleted)
							result.Add(sg);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Materializes a new array on each access.
		/// </summary>
		public ICadSupplementalGeometry[] SupplementalGeometryNotDeletedAsArray
		{
			get { return SupplementalGeometryNotDeleted.ToArray(); }
		}

		/// <summary>
		/// Follows the same rules as SupplementalGeometryNotDeleted: all annotations without a root
		/// occurrence, none when no live occurrence exists, and otherwise only those not marked
		/// deleted.
		/// </summary>
		public IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted
		{
			get
			{
				if (gdtAnnotations == null)
					return new ICadGdtAnnotation[0];

				if (OwnerCadDoc.GetProduct().RootOccurrence == null)
					return gdtAnnotations; // no assemblies being managed so just return all


				var result = new List<ICadGdtAnnotation>();
				var wasFound = true;
				foreach (var componentOccurrence in OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id))
				{
					if (!componentOccurrence.IsDeleted)
						wasFound = false;
				}
				if (!wasFound)
				{
					foreach (var gdt in gdtAnnotations)
					{
						if (!gdt.IsDeleted)
							result.Add(gdt);
					}
				}
				return result;
			}
		}

		public ICadGdtAnnotation FindGdtById(int gdtId)
		{
			if (gdtAnnotations == null)
				return null;

			return gdtAnnotations.FindByPrimaryId(gdtId);
		}

		/// <summary>
		/// Searches regular geometry first and falls back to caps, so a primary id present in both
		/// resolves to the regular item.
		/// </summary>
		public ICadSupplementalGeometry FindSupById(int supId)
		{
			if (supplementalGeometry == null && generatedSectionCaps == null)
				return null;

			ICadSupplementalGeometry sup = supplementalGeometry == null ? null : supplementalGeometry.FindByPrimaryId(supId);
			if (sup == null && generatedSectionCaps != null)
			{
				sup = generatedSectionCaps.FindByPrimaryId(supId);
			}
			return sup;
		}

		/// <summary>
		/// Checks id uniqueness with the product before adding, then adds locally and registers
		/// with the product. The signature cache is cleared because ordinals may change.
		/// </summary>
		public void AddGdt(ICadGdtAnnotation gdtAnnotation)
		{
			if (gdtAnnotation.OwnerComponentId != Id)
				throw new Exception("OwnerComponentId mismatch");
			if (gdtAnnotations == null)
				gdtAnnotations = new OrderedFingerprintedCollection<ICadGdtAnnotation>();

			var entId = gdtAnnotation.Id;
			OwnerCadDoc.GetProduct().CheckForUniqueId(entId);

			gdtAnnotations.Add(gdtAnnotation);

			OwnerCadDoc.GetProduct().AddGdt(gdtAnnotation);
			gdtAnnotationsGeometricSignatureIndexes = null;
		}

		/// <summary>
		/// Expects the annotation to have been added, because the collection is used without a null
		/// check.
		/// </summary>
		public void RemoveGdt(ICadGdtAnnotation gdtAnnotation)
		{
			if (gdtAnnotation.OwnerComponentId != Id)
				throw new Exception("OwnerComponentId mismatch");
			gdtAnnotations.RemoveById(gdtAnnotation.PrimaryId);
			OwnerCadDoc.GetProduct().RemoveGdt(gdtAnnotation);
			gdtAnnotationsGeometricSignatureIndexes = null;
		}

		/// <summary>
		/// The item's current IsGeneratedCap flag picks which collection it is removed from and
		/// which cache is cleared, so the flag must still match the one it had when added.
		/// </summary>
		public void RemoveSupplementalGeometry(ICadSupplementalGeometry suppGeom)
		{

			if (suppGeom.OwnerComponentId != Id)
				throw new Exception("OwnerComponentId mismatch");
			var isCap = suppGeom.IsGeneratedCap;
			if (isCap)
			{
				generatedSectionCaps.RemoveById(suppGeom.PrimaryId);
			}
			else
				supplementalGeometry.RemoveById(suppGeom.PrimaryId);

			OwnerCadDoc.GetProduct().RemoveSupplementalGeometry(suppGeom);
			if (isCap)
			{
				generatedSectionCapsGeometricSignatureIndexes = null;
			}
			else
			{
				supplementalGeometryGeometricSignatureIndexes = null;
			}
		}

		/// <summary>
		/// Creates the target collection on demand according to IsGeneratedCap, checks uniqueness
		/// with the product, adds locally, registers with the product and clears only the matching
		/// cache.
		/// </summary>
		public void AddGeometry(ICadSupplementalGeometry geometry)
		{
			if (geometry.OwnerComponentId != Id)
				throw new Exception("OwnerComponentId mismatch");
			var isCap = geometry.IsGeneratedCap;
			if (isCap)
			{
				if (generatedSectionCaps == null)
					generatedSectionCaps = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
			}
			else
			{
				if (supplementalGeometry == null)
					supplementalGeometry = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
			}


			var entId = geometry.Id;
			OwnerCadDoc.GetProduct().CheckForUniqueId(entId);

			if (isCap)
			{
				generatedSectionCaps.Add(geometry);
			}
			else
			{
				supplementalGeometry.Add(geometry);
			}

			OwnerCadDoc.GetProduct().AddSupplementalGeometry(geometry);

			if (isCap)
			{
				generatedSectionCapsGeometricSignatureIndexes = null;
			}
			else
			{
				supplementalGeometryGeometricSignatureIndexes = null;
			}
		}


		/// <summary>
		/// The collection can return several annotations for one fingerprint; ResolveMatches picks
		/// one of them.
		/// </summary>
		public ICadGdtAnnotation FindGdtByFingerprint(GdtFingerprint gdtFingerprint)
		{
			if (gdtAnnotations == null)
				return null;

			IList<ICadGdtAnnotation> matches = gdtAnnotations.FindByFingerprint(gdtFingerprint);
			return ResolveMatches(gdtFingerprint, matches);
		}

		/// <summary>
		/// No matches gives null and one match gives that match. With several, the first whose Name
		/// equals the fingerprint's Name wins, otherwise the first, and the ambiguity is logged.
		/// For matches named "a" and "b" with fingerprint Name "b", the second match is returned
		/// and an error is logged.
		/// </summary>
		private static TEntity ResolveMatches<TEntity, TFp>(TFp fp, IList<TEntity> matches)
			where TEntity : class, ICadDisplayableChild
			where TFp : EntityFingerprint
		{
            TEntity result = null;
            if (matches.Count == 0)
            {
                result = null;
            }
            else if (matches.Count == 1)
            {
                result =  matches[0];
                
            }
            else
            {
                result = matches[0];
                if (result.Name != fp.Name)
                {
                    for (int i = 1; i < matches.Count; i++)
                    {
                        if (matches[i].Name == fp.Name)
                        {
                            result = matches[i];
                            break;
                        }
                    }

                }

                LoggingDocument.LogError(string.Format("More than one match for FP '{0}' - returning '{1}'.",
                    fp.ToString(), result.PublishedName));
            }
		    return result;
		}

		/// <summary>
		/// The fingerprint's IsGeneratedCap flag picks the collection, so a cap fingerprint never
		/// matches regular geometry.
		/// </summary>
		public ICadSupplementalGeometry FindSupplementalGeometryByFingerprint(
			SupplementalGeometryFingerprint supplementalGeometryFingerprint)
		{
			OrderedFingerprintedCollection<ICadSupplementalGeometry> coll = (
				supplementalGeometryFingerprint.IsGeneratedCap)
				? generatedSectionCaps
				: supplementalGeometry;
			if (coll == null)
				return null;

			IList<ICadSupplementalGeometry> matches =
				coll.FindByFingerprint(supplementalGeometryFingerprint);
			return ResolveMatches(supplementalGeometryFingerprint, matches);
		}

		public int GdtCount
		{
			get
			{
				if (gdtAnnotations == null)
					return 0;
				return gdtAnnotations.Count;
			}
		}

		/// <summary>
		/// The argument must be a CadDocDagComponent because of the cast. Keys already present are
		/// replaced. Each copied value is stamped with this component's actionId, while
		/// ImportFinished is taken from the source.
		/// </summary>
		public void CopyImportedAttributesFromComponent(ICadDagComponent fromOtherComponent)
		{
			var otherValues = ((CadDocDagComponent)fromOtherComponent).importedAttributeValues;
			if (otherValues != null)
			{
				if (importedAttributeValues == null)
					importedAttributeValues = new Dictionary<DynamicAttributeId, CadDocEntity.AttributeInfo>(otherValues.Count);

				foreach (var pair in otherValues)
				{
					if (importedAttributeValues.ContainsKey(pair.Key))
						importedAttributeValues.Remove(pair.Key);

					var info = pair.Value;
					importedAttributeValues.Add(pair.Key,
						new CadDocEntity.AttributeInfo(info.Value, actionId) { ImportFinished = info.ImportFinished });
				}
			}
		}

		/// <summary>
		/// Reads in a fixed order: base attributes, Layer, the subclass's OnReadXml, then child
		/// elements until this component's own end tag. For the root at actionId -1, attribute
		/// elements go to the workspace until it reports offline attributes loaded.
		/// </summary>
		public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog,
			AttributeIdAndType[] attributeIds)
		{
			base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
			Layer = reader.GetAttribute("Layer");

			OnReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

			// OnReadXml may leave the reader on an attribute; moving back to the element lets the
			// name and node-type checks below see the element.
			if (reader.NodeType == XmlNodeType.Attribute)
				reader.MoveToElement();
			do
			{
				string elementName = reader.Name;
				// Stops either at this component's end tag or at once when the element is
				// self-closing and has no children.
				if (elementName == XmlElementName &&
					(reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement))
					break;
				if (reader.NodeType == XmlNodeType.Element)
				{
					
					if (elementName == "Attributes")
					{
						if (Name == "root" && actionId == -1 && !OwnerCadDoc.Workspace.OfflineAttributesHaveBeenLoaded)
						{
							OwnerCadDoc.Workspace.ReadOfflineAttributeValues(reader, attributeIds);
						}
						else
						{
							ReadOfflineAttributeValues(reader, attributeIds);
						}
					}
					else if (elementName == "OriginalValues")
					{
						if (Name == "root" && actionId == -1 && !OwnerCadDoc.Workspace.OfflineAttributesHaveBeenLoaded)
						{
							OwnerCadDoc.Workspace.ReadOriginalAttributeValues(reader, attributeIds);
						}
						else
						{
							ReadOriginalAttributeValues(reader, attributeIds);
						}
					}
					else if (elementName == "PmiAnnotations")
					{
					    ReadGdtAnnotations(reader, documentVersion, fingerprintCatalog, attributeIds);
					}
					else if (elementName == "Views")
					{
						ReadViews(reader, documentVersion, fingerprintCatalog, attributeIds);
					}
					else if (elementName == "SupplementalGeometry")
					{
						ReadSupplementalGeometry(reader, documentVersion, fingerprintCatalog, attributeIds);
					}
					else if (elementName == "Primitives")
					{
						ReadPrimitives(reader, documentVersion);
					}

				}
			} while (reader.Read());

		}

		/// <summary>
		/// Each View element becomes a view through NamedView.CreateViewFromXml and is added
		/// through AddView, so names already present get renamed while loading.
		/// </summary>
		void ReadViews(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
		{
			if (reader.ReadToDescendant("View"))
			{
				do
				{
					var namedView = NamedView.CreateViewFromXml(reader,documentVersion,OwnerCadDoc, this,fingerprintCatalog,attributeIds );
					AddView(namedView);

					reader.Skip();

					reader.ReadEndElement();
				} while (reader.ReadToNextSibling("View"));
			}
		}

		/// <summary>
		/// A fingerprint-only pass leaves out Layer, subclass content, attribute values and
		/// primitives, but still writes annotations, views and supplemental geometry inside the
		/// component element.
		/// </summary>
		public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
		{
		    writer.WriteStartElement(XmlElementName);
		    base.WriteXml(writer, fingerprintCatalog, idToIndexMap);
		    if (!fingerprintCatalog.IsFingerprintOnlyPass)
		    {
		        writer.WriteAttributeString("Layer", Layer);
		        OnWriteXml(writer, fingerprintCatalog, idToIndexMap);

		        WriteOfflineAttributeValues(writer, idToIndexMap);

		        WriteOriginalAttributeValues(writer, idToIndexMap);
		    }
		    // The container element is written even when there are no annotations; its name
		    // matches the one ReadXml dispatches on.
		    writer.WriteStartElement("PmiAnnotations");
		    WriteGdtAnnotations(writer, idToIndexMap, fingerprintCatalog);
		    writer.WriteEndElement();
		    WriteViews(writer, idToIndexMap, fingerprintCatalog);
		    writer.WriteStartElement("SupplementalGeometry");
		    WriteSupplementalGeometry(writer, idToIndexMap, fingerprintCatalog);
		    writer.WriteEndElement();
            if (!fingerprintCatalog.IsFingerprintOnlyPass)
		    {
		        WritePrimitives(writer);
		    }
		    writer.WriteEndElement();
		}

		/// <summary>
		/// Only the GDT object type yields ids; every other type gets an empty set.
		/// </summary>
		public override HashSet<DynamicObjectId> GetObjectCollectionIds(DynamicObjectTypeId objectTypeId)
		{
			if (objectTypeId == StandardDynamicObjectTypes.GdtType.Id)
				return new HashSet<DynamicObjectId>(GdtAnnotations.Select(g => g.UniqueId));

			return new HashSet<DynamicObjectId>();
		}

		/// <summary>
		/// The Views element is always written, possibly empty; views come out in dictionary order,
		/// not sorted by Id.
		/// </summary>
		void WriteViews(XmlWriter writer,
			Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap, IFingerprintCatalog fingerprintCatalog)
		{
			writer.WriteStartElement("Views");
			if (views != null)
			{
				foreach (INamedView view in views.Values)
				{
					writer.WriteStartElement("View");
					view.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();
		}

	    protected virtual void WritePrimitives(XmlWriter writer)
		{
		}

		void WriteGdtAnnotations(XmlWriter writer,
			Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap, IFingerprintCatalog fingerprintCatalog)
		{
			if (gdtAnnotations == null)
				return;

			// Balloon annotations are left out of the output, so they do not come back when the
			// XML is read.
			foreach (ICadGdtAnnotation gd in gdtAnnotations.Where(g => (g.IsBalloon == false )))
				gd.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
		}

		void WriteSupplementalGeometry(XmlWriter writer,
			Dictionary<DynamicAttributeId, int> idToIndexMap, IFingerprintCatalog fingerprintCatalog)
		{
			if (supplementalGeometry == null && generatedSectionCaps == null)
				return;

			// Writes regular geometry then caps, in the order the SupplementalGeometry getter
			// yields them.
			foreach (ICadSupplementalGeometry sg in SupplementalGeometry)
				sg.WriteXml(writer, fingerprintCatalog, idToIndexMap);
		}

		/// <summary>
		/// Pushes this component's current OwnerCadDoc onto every annotation, supplemental geometry
		/// item, cap and view, so the children point to the same document as their owner.
		/// </summary>
		protected override void OnSetOwnerDoc()
		{
			if (gdtAnnotations != null)
			{
				foreach (ICadGdtAnnotation gdtAnnotation in gdtAnnotations)
					((ICadEntity) gdtAnnotation).OwnerCadDoc = OwnerCadDoc;
			}
			if (supplementalGeometry != null)
			{
				foreach (ICadSupplementalGeometry supplementalGeometryItem in supplementalGeometry)
					((ICadEntity) supplementalGeometryItem).OwnerCadDoc = OwnerCadDoc;
			}
			if (generatedSectionCaps != null)
			{
				foreach (ICadSupplementalGeometry supplementalGeometryItem in generatedSectionCaps)
					((ICadEntity)supplementalGeometryItem).OwnerCadDoc = OwnerCadDoc;
			}
			if (views != null)
			{
				foreach (INamedView view in views.Values)
					((ICadEntity) view).OwnerCadDoc = OwnerCadDoc;
			}
		}


		protected virtual void ReadPrimitives(XmlReader reader, Version documentVersion)
		{
		}

		/// <summary>
		/// Each PmiAnnotation child is handled in turn; the loop relies on ReadGdtAnnotation
		/// leaving the reader where ReadToNextSibling can find the next one.
		/// </summary>
		void ReadGdtAnnotations(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog,
			AttributeIdAndType[] attributeIds)
		{
			reader.MoveToElement();
			if (reader.ReadToDescendant("PmiAnnotation"))
			{
				do
				{
					ReadGdtAnnotation(reader, documentVersion, fingerprintCatalog, attributeIds);
				} while (reader.ReadToNextSibling("PmiAnnotation"));
			}
		}

		void ReadGdtAnnotation(XmlReader reader, Version documentVersion,
			IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
		{
			// Created with a null id and Unknown type and then filled from XML. AddGdt then
			// applies the owner and uniqueness checks to loaded data as well.
			ICadGdtAnnotation lref = CreateCadGdtAnnotation(null, GdtType.Unknown);
			lref.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
			AddGdt(lref);
		}

		void ReadSupplementalGeometry(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog,
			AttributeIdAndType[] attributeIds)
		{
			reader.MoveToElement();
			if (reader.ReadToDescendant("Geometry"))
			{
				do
				{
					ReadGeometry(reader, documentVersion, fingerprintCatalog, attributeIds);
				} while (reader.ReadToNextSibling("Geometry"));
			}
		}

		void ReadGeometry(XmlReader reader, Version documentVersion,
					   IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
		{
			// Whether the loaded item is a cap is only known after ReadXml, and AddGeometry uses
			// that flag to pick its collection.
			ICadSupplementalGeometry supGeom = CreateCadGeometry(null, SupplementalGeometryType.Unknown);
			supGeom.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
			AddGeometry(supGeom);

		}

		/// <summary>
		/// Only annotations are checked; supplemental geometry and views are not searched.
		/// </summary>
		public bool ContainsId(int entityId)
		{
			if (gdtAnnotations == null)
				return false;
			return gdtAnnotations.ContainsId(entityId);
		}

		/// <summary>
		/// The view must already name this component as owner. Its name is made unique before
		/// insertion so the name key cannot collide.
		/// </summary>
		public void AddView(INamedView view)
		{
			if (view.OwnerComponent != this)
				throw new Exception("Program error: AddView OwnerComponent mismatch");

			if (views == null)
				views = new MultiIndexDictionary<string, ViewId, INamedView>();

			FixupImportedViewName(view);

			views.Add(view.Name, view.ViewId, view);
		}
		/// <summary>
		/// Loops while the name is taken. If the last space-separated token parses as an integer,
		/// it is replaced by the next number in two-digit form, so "Front 9" becomes "Front 10". If
		/// not, " 01" is appended, so a taken "Front" becomes "Front 01", then "Front 02".
		/// </summary>
		void FixupImportedViewName(INamedView view)
		{
			if (views == null)
				return;
			while (views.ContainsKey(view.Name))
			{
				try
				{
					var parts = view.Name.Split(' ');
					if (parts.Length > 0)
					{
						var allegedNumberString = parts[parts.Length - 1];
						int current = int.Parse(allegedNumberString, CultureInfo.InvariantCulture);
						int wantedIndex = current + 1;
						// For a name with no space, such as "12", the substring length is -1, so
						// Substring throws and the catch turns it into "12 01".
						view.Name = string.Format(CultureInfo.InvariantCulture, "{0} {1:00}",
						                                               view.Name.Substring(0, view.Name.Length - allegedNumberString.Length - 1),
						                                               wantedIndex);
					}

				}
				catch
				{
					view.Name = string.Format(CultureInfo.InvariantCulture, "{0} 01", view.Name);
				}
			}
		}
		public void RemoveView(INamedView view)
		{
			if (views == null)
				return;

			// Removal is by ViewId only.
			views.Remove(view.ViewId);
		}

		/// <summary>
		/// A null name returns null before the dictionary is consulted.
		/// </summary>
		public INamedView GetViewByName(string viewName)
		{
			if (viewName == null)
				return null;
			if (views == null)
				return null;

			INamedView result;
			views.TryGetValue(viewName, out result);

			return result;
		}

		public INamedView GetViewById(ViewId id)
		{
			if (views == null)
				return null;
			INamedView result;
			views.TryGetValue(id, out result);

			return result;
		}

		public IEnumerable<INamedView> Views
		{
			get
			{
				if (views == null)
					return new INamedView[0];

				// Sorted by Id on each enumeration; the query is lazy and reflects views added
				// later.
				return views.Values.OrderBy(v => v.Id);
			}
		}

		public IEnumerable<INamedView> ViewsNotDeleted
		{
			get
			{
				// Returns a materialized list, so later changes to views do not show in it.
				return views == null ? new INamedView[0] : Views.Where(view => view.IsDeleted == false).ToList();
			}
		}

		public int ViewCount
		{
			get { return views == null ? 0 : views.Count; }
		}

		/// <summary>
		/// Only builds the annotation with this component as owner; the caller must still call
		/// AddGdt to store and register it.
		/// </summary>
		public ICadGdtAnnotation CreateCadGdtAnnotation(string gdtId, GdtType gdtType)
		{
			return new CadDocGdtAnnotation(gdtId, gdtType, this);
		}

		public ICadSupplementalGeometry CreateCadGeometry(string supplementalGeometryId,
													  SupplementalGeometryType supplementalGeometryType)
		{
			// Likewise only constructs the geometry; AddGeometry is what stores and registers it.
			return new CadDocSupplementalGeometry(supplementalGeometryId, supplementalGeometryType, this);
		}

		/// <summary>
		/// Starts from an empty box and lets the subclass grow it, passing geometryOnly through
		/// unchanged.
		/// </summary>
		public BBox CalculateBoundingBox(bool geometryOnly)
		{
			var boundingBox = new BBox();
			AddToBoundingBox(boundingBox, new Matrix4x4(), geometryOnly);
			return boundingBox;
		}
    }
}
