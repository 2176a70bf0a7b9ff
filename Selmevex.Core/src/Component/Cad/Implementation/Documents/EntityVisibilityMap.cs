/*
 * Builds and queries a visibility table for a CAD product's occurrences and their GDT,
 * supplemental geometry and body nodes, for hide or show operations. Each constructor resolves the
 * requested entities, by id or by fingerprint, and hands them to InitMap. InitMap first gives
 * every entry the default for the mode, then flips the requested ones. In show mode the ancestors
 * and component subtree of each requested occurrence are also forced visible. GetVisibility folds
 * an occurrence and its subtree into an EHideFlag, and SetOccurrenceVisible edits single entries
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Documents.Occurrences;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Component.Cad.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents {
	public class EntityVisibilityMap {
		/// <summary>
		/// Holds true for visible. The capacity is sized from OccurrenceCount, but the map also
		/// stores every child node, so it may grow past that size.
		/// </summary>
		private readonly Dictionary<ICadEntity, bool>       entityVisibilityMap;
		/// <summary>
		/// Subtree cache passed to GetSubtreeOccurrences. A null argument is replaced by an empty
		/// dictionary, so those calls never receive null.
		/// </summary>
		private readonly Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap;
		/// <summary>
		/// When true, listed entities are shown and everything else starts hidden; when false,
		/// listed entities are hidden and everything else starts visible.
		/// </summary>
		private readonly bool           isShowMode;
		private readonly ICadProduct product;

		public EntityVisibilityMap(IEnumerable<int> entityIdsToHideOrShow, bool isShowMode, ICadProduct product, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap) {

            this.isShowMode = isShowMode;
			this.occurrenceIdToSubTreeMap = occurrenceIdToSubTreeMap ?? new Dictionary<int, ICadOccurrence[]>();

		    this.product = product;
		    entityVisibilityMap = new Dictionary<ICadEntity, bool>(product.OccurrenceCount);
		    // Select is lazy, so EntityById runs inside InitMap's second loop, after the defaults
		    // are already filled in.
		    var entities      = entityIdsToHideOrShow.Select(product.EntityById);
			InitMap(entities);
		}

		public EntityVisibilityMap(IEnumerable<ICoreFingerprint> fingerprintsToHideOrShow, bool isShowMode, ICadProduct product, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap) {
			this.isShowMode = isShowMode;
			this.occurrenceIdToSubTreeMap = occurrenceIdToSubTreeMap ?? new Dictionary<int, ICadOccurrence[]>();

			this.product = product;		    
            entityVisibilityMap = new Dictionary<ICadEntity, bool>(product.OccurrenceCount);
            // FindHideableEntityByFingerprint returns null when nothing matches; InitMap skips
            // those nulls.
            var entities      = fingerprintsToHideOrShow.Select(FindHideableEntityByFingerprint);
			InitMap(entities);
		}

		private void InitMap(IEnumerable<ICadEntity> entities) {

            // Show mode gives false, so everything starts hidden; hide mode gives true.
            bool defaultVisibility = !isShowMode;

            foreach (var occurrence in product.Occurrences) {
                // Deleted occurrences start hidden in both modes. Their GDT, supplemental geometry
                // and body nodes follow the owning occurrence's IsDeleted flag, not any flag of
                // their own.
                entityVisibilityMap[occurrence] = defaultVisibility && !occurrence.IsDeleted;
                foreach (var gdtOccurrence in occurrence.GdtNodes) {
                    entityVisibilityMap[gdtOccurrence] = defaultVisibility && !occurrence.IsDeleted;
                }
                foreach (var sgOccurrence in occurrence.SupplementalGeometryNodes) {
                    entityVisibilityMap[sgOccurrence] = defaultVisibility && !occurrence.IsDeleted;
                }
                foreach (var geometryOccurrence in occurrence.BodyNodes) {
                    entityVisibilityMap[geometryOccurrence] = defaultVisibility && !occurrence.IsDeleted;
                }
            }


			// The explicit loop type casts each entity to ICadOccurrence, so an entity that does
			// not implement it throws InvalidCastException here.
			foreach (ICadOccurrence occurrence in entities) {

			    if (occurrence == null) {
			        continue;
			    }

				// don't handle occurrences deleted by edit mode
				if (occurrence is ICadChildOccurrence childOccurrence && childOccurrence.IsDeleted) {
					continue;
				}
				if (occurrence is ICadComponentOccurrence componentOccurrence && componentOccurrence.IsDeleted) {
					continue;
				}
			    // A requested entry gets the opposite of the default: true in show mode, false in
			    // hide mode.
			    entityVisibilityMap[occurrence] = !defaultVisibility;

                // in show mode, make sure all parents and subtree components are visible
			    if (isShowMode) {
			        // Walks up to the root, setting each ancestor visible so a shown occurrence is
			        // not hidden beneath a hidden parent.
			        for (var parent = occurrence.Parent; parent != null; parent = parent.Parent) {
			            entityVisibilityMap[parent] = true;
			        }

			        if (occurrence is ICadAssemblyOccurrence assemblyOccurrence) {
			            // Only component occurrences in the subtree are forced visible. GDT,
			            // supplemental geometry and body nodes keep their hidden default unless
			            // they were listed themselves.
			            foreach (var occ in assemblyOccurrence.GetSubtreeOccurrences(occurrenceIdToSubTreeMap).OfType<ICadComponentOccurrence>()) {
			                entityVisibilityMap[occ] = true;
			            }
			        }

			    }
			}
		}

		/// <summary>
		/// The root is excluded by Id. IsOccurrenceVisible throws for any key that is neither a
		/// component nor a child occurrence.
		/// </summary>
		public IEnumerable<ICadEntity> AllVisibleOccurrences
		    => entityVisibilityMap.Keys.Where(entity => entity.Id != product.RootOccurrence.Id && IsOccurrenceVisible(entity));

	    public IEnumerable<ICadEntity> AllViewableOccurrences => entityVisibilityMap.Keys.Where(entity => entity.Id != product.RootOccurrence.Id);

	   

	    // returns EHideFlag.AllHidden if occurrence is not showing and no subtree occurrence is showing
		//         EHideFlag.SomeHidden if some, but not all, of the occurrence and its subtree occurrences are hidden
		//         EHideFlag.NoneHidden if occurrence is showing and all subtree occurrences are showing
		public EHideFlag GetVisibility(ICadOccurrence occurrence) {
			var isParentVisible = IsOccurrenceVisible(occurrence);

			var isSubtreeHidden = false;
			var isSubtreeViewable = false;

			// The subtree comes from the shared cache and, as used here, does not include the
			// occurrence itself; its own state is in isParentVisible.
			foreach (var subtreeOccurrence in occurrence.GetSubtreeOccurrences(occurrenceIdToSubTreeMap)) {
			    // View occurrences are skipped, so they never affect the result.
			    if (subtreeOccurrence is ICadViewOccurrence) {
			        continue;
			    }

			    if (IsOccurrenceVisible(subtreeOccurrence)) {
					isSubtreeViewable = true;
				} else {
					isSubtreeHidden = true;
				}
				// speed up search
				if (isSubtreeViewable && isSubtreeHidden) {
					// Once both a visible and a hidden subtree entry are seen, the result is
					// SomeHidden regardless of the rest.
					break;
				}
			}

			if (isSubtreeViewable && isSubtreeHidden) {
				return EHideFlag.SomeHidden;
			}

			// Worked cases: parent visible with every subtree entry visible, or an empty subtree,
			// gives NoneHidden. Parent hidden with an empty or fully hidden subtree gives
			// AllHidden.
			if (isParentVisible && isSubtreeHidden) {
				return EHideFlag.SomeHidden;
			}

			if (!isParentVisible && isSubtreeViewable) {
				return EHideFlag.SomeHidden;
			}

			if (!isParentVisible) {
				return EHideFlag.AllHidden;
			}

			return EHideFlag.NoneHidden;
		}

		public bool IsOccurrenceVisible(ICadEntity entity) {

		    // Checked before the child test, so an entity implementing both interfaces takes the
		    // component path.
		    if (entity is ICadComponentOccurrence componentOccurrence) {
		        return IsComponentOccurrenceVisible(componentOccurrence);
		    }

		    if (entity is ICadChildOccurrence childOccurrence) {
		        return IsChildOccurrenceVisible(childOccurrence);
		    }

			throw new InvalidOperationException("Unexpected entity type");
		}

		private bool IsComponentOccurrenceVisible(ICadComponentOccurrence occurrence) {
            if (isShowMode) {
			    // Show mode reads the entry directly, since ancestors of shown entries were
			    // already forced visible. A missing key throws KeyNotFoundException.
			    return entityVisibilityMap[occurrence];
			}

			// In hide mode, we want to be able to reference the visibility of a child occurrence which is hidden explicitly.  However, the occurrence
			// is implicitly hidden because the parent is hidden.  To that end, we check all occurrences up the tree from the original one
			// to first to find a hidden occurrence.
			// Implicit hiding is done through the graphics layer parent/child mechanism which only depends on an assembly occurrence being hidden.
			var isVisible = true;
			// Stops at the first hidden entry. Example, in hide mode with A above B above C: if A
			// is false, C reports hidden even when C's own entry is true.
			for (var testOccurrence = occurrence; isVisible && testOccurrence != null; testOccurrence = testOccurrence.Parent) {
				isVisible = entityVisibilityMap[testOccurrence];
			}

			return isVisible;
		}

		private bool IsChildOccurrenceVisible(ICadChildOccurrence childOccurrence) {
		    return entityVisibilityMap[childOccurrence];
		}

		public void SetOccurrenceVisible(ICadOccurrence occurrence, bool isVisible) {
			// Adds or overwrites one entry without touching parents or subtree. In hide mode,
			// descendants of an occurrence set hidden also report hidden through the ancestor
			// walk.
			entityVisibilityMap[occurrence] = isVisible;
		}

		/// <summary>
		/// Temporary fingerprint kinds are resolved locally against component occurrences; every
		/// other kind is delegated to the product.
		/// </summary>
		public ICadEntity FindHideableEntityByFingerprint(ICoreFingerprint fingerprint) {
			if (fingerprint is TemporaryOccurrencesFingerprint temporaryOccFingerprint) {
				return FindOccurrence(temporaryOccFingerprint);
			}

			if (fingerprint is TemporaryGdtFingerprint temporaryPmiFingerprint) {
				return FindGdtOccurrence(temporaryPmiFingerprint);
			}

			if (fingerprint is TemporarySupplementalGeometryFingerprint temporarySgFingerprint) {
				return FindSgOccurrence(temporarySgFingerprint);
			}

			return product.FindHideableEntityByFingerprint(fingerprint);
		}

		private ICadComponentOccurrence FindOccurrence(TemporaryOccurrencesFingerprint temporaryOccFingerprint) {
			return product.OccurrenceByBreadcrumb(temporaryOccFingerprint.BreadCrumbPath.Path);
		}

		private ICadGdtOccurrence FindGdtOccurrence(TemporaryGdtFingerprint temporaryPmiFingerprint) {
			var componentId = temporaryPmiFingerprint.ComponentId;
			var component   = product.EntityById(componentId) as ICadDagComponent;
			var occPath     = temporaryPmiFingerprint.OccurrencePath;
			if (component != null) {
				foreach (var occurrence in component.Occurrences) {
					// A null OccurrencePath matches every occurrence of the component, so the
					// first matching node in any occurrence wins.
					if (occPath == null || occPath.Equals(occurrence.BreadCrumbPath)) {
						foreach (var tempGdtOccurrence in occurrence.GdtNodes) {
							// When a source id exists, only the id is compared and the name is
							// ignored; the name is used only for nodes without a source id.
							if (tempGdtOccurrence.Gdt.SourceCadId != null) {
							    if (tempGdtOccurrence.Gdt.SourceCadId != temporaryPmiFingerprint.GdtId) {
							        continue;
							    }
							    return tempGdtOccurrence;
							}

							if (tempGdtOccurrence.Gdt.Name == temporaryPmiFingerprint.Name) {
								return tempGdtOccurrence;
							}
						}
					}
				}
			}

			return null;
		}

		private ICadSupplementalGeometryOccurrence FindSgOccurrence(TemporarySupplementalGeometryFingerprint temporaryFingerprint) {
			var componentId = temporaryFingerprint.ComponentId;
			var component   = product.EntityById(componentId) as ICadDagComponent;
			var occPath     = temporaryFingerprint.OccurrencePath;
			if (component != null) {
				foreach (var occurrence in component.Occurrences) {
					if (occPath == null || occPath.Equals(occurrence.BreadCrumbPath)) {
						foreach (var tempSupplementalGeometryOccurrence in occurrence.SupplementalGeometryNodes) {
							if (tempSupplementalGeometryOccurrence.SupplementalGeometry.SourceCadId != null) {
							    if (tempSupplementalGeometryOccurrence.SupplementalGeometry.SourceCadId != temporaryFingerprint.SupplementalGeometryId) {
							        continue;
							    }
							    return tempSupplementalGeometryOccurrence;
							}

							// Same matching as for GDT, except the name comes from
							// DisplayableChild.
							if (tempSupplementalGeometryOccurrence.DisplayableChild.Name == temporaryFingerprint.Name) {
								return tempSupplementalGeometryOccurrence;
							}
						}
					}
				}
			}

			// Also returned when the component id does not resolve to an ICadDagComponent.
			return null;
		}

	}
}
