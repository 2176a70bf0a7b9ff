using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public partial class ProEngineerAdvancedFileFormat
	{
		#region Private Static Methods

		/// <summary>
		/// Helper method returns a list of convert coreEntityIds from an annotation iterator
		/// </summary>
		/// <param name="annotIterator"></param>
		/// <returns></returns>
		private static List<CoreEntityId> GetAssociations(XPathNodeIterator annotIterator)
		{
			// create return list
			var result = new List<CoreEntityId>();

			// iterate nodes
			var associationIterator = annotIterator.Current.Select("Associations/Association");
			while (associationIterator.MoveNext())
			{
				// read a few things
				string assocName = ReadString(associationIterator,"name");
				string assocType = ReadString(associationIterator,"type");
				string ownerName = ReadString(associationIterator,"ownerName");
				string ownerType = ReadString(associationIterator,"ownerType");
				int ownerId = ReadInt(associationIterator,"ownerId");
				int id = ReadInt(associationIterator,"id");
				string isDatumPlane = ReadString(associationIterator, "isDatumPlane");
				string compPath = ReadString(associationIterator, "compPath");

				// for now we only process a few types
				if (assocType == "SURFACE" ||
				    assocType == "AXIS" ||
				    assocType == "FEATURE" ||
					assocType == "COSMETIC" ||
					assocType == "CURVE" ||
					assocType == "LOG_SRF" ||
					assocType == "SET_DATUM_TAG" ||
					assocType == "DIMENSION")
				{
					// iterate through all component vwith the refed name and id
					var components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
					// Every branch runs once per matching component. When several components share
					// the owner name, type and id, the same ids can be added more than once; the
					// result is not de-duplicated.
					foreach (var component in components)
					{
						// A FEATURE association only adds anything when its featureType is
						// COSMETIC. Other feature types are dropped silently.
						if (assocType == "FEATURE")
						{
							if (ReadString(associationIterator, "featureType") == "COSMETIC")
							{
								var cosmeticsGeoms = FindSupplementalGeometriesLoose(ownerName, ownerType, id);
								result.AddRange(cosmeticsGeoms.Select(CoreEntityIdFactory.CreateCoreEntityId));
							}
						}
						else if (assocType == "CURVE")
						{
							// Find curve and set it's occurrence
							var idOccurence = FindAssociatedCurves(compPath, component, id);
							result.AddRange(idOccurence);
						}
						else if (assocType == "COSMETIC")
						{
							// Make the association
							var cosmeticsGeoms = FindSupplementalGeometriesLoose(ownerName, ownerType, id);
							result.AddRange(cosmeticsGeoms.Select(CoreEntityIdFactory.CreateCoreEntityId));
						}
						else if (assocType == "SURFACE" && isDatumPlane == "true" || assocType == "AXIS")
						{
							// find the associated supplemental geometry
							var idSources = FindSupplementalGeometriesLoose(ownerName, ownerType, id);
							result.AddRange(idSources.Select(CoreEntityIdFactory.CreateCoreEntityId));
						}
						else if (assocType == "SURFACE")
						{
							// find the associated supplemental geometry
							result.AddRange(FindAssociatedSurfaces(compPath, component, id));
						}
						else if (assocType == "LOG_SRF")
						{
							// find the associated component
							result.AddRange(FindAssociatedComponents(compPath));
						}
						else if (assocType == "SET_DATUM_TAG" || assocType == "DIMENSION")
						{
							// Only these two association types link to other annotations. Every
							// other type accepted above resolves to geometry or occurrences.
							var gtolType = (assocType == "SET_DATUM_TAG") ? ProGdtType.ProDatumFeatureSymbol : ProGdtType.ProDimension;
							var annots = FindGdtAnnotation(ownerName, ownerType, ownerId, id, assocName, gtolType);
							result.AddRange(annots.Select(CoreEntityIdFactory.CreateCoreEntityId));
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Finds the curves by associations
		/// </summary>
		/// <param name="compPath"></param>
		/// <param name="component"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		private static IEnumerable<CoreEntityId> FindAssociatedCurves(string compPath, ICadDagComponent component, int id)
		{
			// create return list
			var result = new List<CoreEntityId>();

			// see if we can find the component to which the curve belongs
			if (ComponentId2CurveId2SuppGeomCurveMap.ContainsKey(component.Id))
			{
				if (ComponentId2CurveId2SuppGeomCurveMap[component.Id].ContainsKey(id))
				{
					var suppGeom = ComponentId2CurveId2SuppGeomCurveMap[component.Id][id];

					// With no component path, the id refers to the definition. With a path, one id
					// is produced per occurrence found, and none at all if the path resolves to
					// nothing.
					if (string.IsNullOrEmpty(compPath))
						result.Add(CoreEntityIdFactory.CreateCoreEntityId(suppGeom));
					else
					{
						var occurrences = FindOccurrenceByPath(compPath);
						foreach (var occurrence in occurrences)
						{
							result.Add(CoreEntityIdFactory.CreateCoreEntityId(suppGeom, occurrence));
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Finds the Associated Components
		/// </summary>
		/// <param name="compPath"></param>
		/// <returns></returns>
		private static List<CoreEntityId> FindAssociatedComponents(string compPath)
		{
			// create return list
			var result = new List<CoreEntityId>();

			// With an empty path nothing is returned, because a LOG_SRF association only resolves
			// through its component path.
			if (!string.IsNullOrEmpty(compPath))
			{
				var occurrences = FindOccurrenceByPath(compPath);
				foreach (var occurrence in occurrences)
				{
					result.Add(CoreEntityIdFactory.CreateCoreEntityId(occurrence));
				}
			}

			return result;
		}

		/// <summary>
		/// Finds the faces associated with the surface
		/// </summary>
		/// <param name="compPath"></param>
		/// <param name="component"></param>
		/// <param name="surfId"></param>
		/// <returns></returns>
		private static List<CoreEntityId> FindAssociatedSurfaces(string compPath, ICadDagComponent component, int surfId)
		{
			// create return list
			var result = new List<CoreEntityId>();

			// see if the face is a supp geometry
			if (QuiltFacePid2SuppGeomMap.ContainsKey(surfId))
			{
				ICadSupplementalGeometry suppGeom = QuiltFacePid2SuppGeomMap[surfId];

				// make sure owner matches
				if (suppGeom.OwnerComponentId == component.Id)
				{
					if (string.IsNullOrEmpty(compPath))
						result.Add(CoreEntityIdFactory.CreateCoreEntityId(suppGeom));
					else
					{
						var occurrences = FindOccurrenceByPath(compPath);
						foreach (var occurrence in occurrences)
						{
							result.Add(CoreEntityIdFactory.CreateCoreEntityId(suppGeom, occurrence));
						}
					}
				}
			}

			// now see if it is in a body
			if (component is ICadPart cadPart)
				result.AddRange(FindAssociatedFaces(compPath, cadPart, surfId));

			// done
			return result;
		}

		/// <summary>
		/// Finds the faces associated with the surface
		/// </summary>
		/// <param name="compPath"></param>
		/// <param name="part"></param>
		/// <param name="surfId"></param>
		/// <returns></returns>
		private static List<CoreEntityId> FindAssociatedFaces(string compPath, ICadPart part, int surfId)
		{
			// create return list
			var result = new List<CoreEntityId>();

			// find face at the given pid
			var allFaces = part.GetFaces();
			// Faces are matched by pid alone, so several faces sharing a pid are all associated.
			var faces = allFaces.Where(face => face.FacePid == surfId).ToList();

			// if the part has bodies, the surface id might have an offset
			if (part.BodiesCount > 0)
			{
				foreach (var bodyFacePidOffset in PartBodyFacePidOffsets)
				{
					var bodies = part.Bodies;
					foreach (var body in bodies)
					{
						var bodyFaces = body.GetFaces();
						faces.AddRange(bodyFaces.Where(face => face.FacePid == bodyFacePidOffset + surfId).ToList());
					}
				}
			}

			// add the associated entities for each face
			foreach (var face in faces)
			{
				result.AddRange(GetFaceOccurrences(compPath, face));
			}

			// done
			return result;
		}

		/// <summary>
		/// Returns the list of Face CoreEntityIds - Based upon the compPath
		/// </summary>
		/// <param name="compPath"></param>
		/// <param name="face"></param>
		/// <returns></returns>
		private static List<CoreEntityId> GetFaceOccurrences(string compPath, ICadFace face)
		{
			// create return list
			var result = new List<CoreEntityId>();
			
			// check path
			if (string.IsNullOrEmpty(compPath))
				result.Add(CoreEntityIdFactory.CreateCoreEntityId(face));
			else // look for our occurrence for given path
			{
				var occurrences = FindOccurrenceByPath(compPath);
				foreach (var occurrence in occurrences)
				{
					// Faces can only be instanced through part occurrences. Any other occurrence
					// kind on the path is logged and skipped.
					if (occurrence is ICadPartOccurrence partOccurrence)
						result.Add(CoreEntityIdFactory.CreateCoreEntityId(face, partOccurrence));
					else 
						logger.Log(LogLevel.Warning,"Unexpected compPath on " + occurrence.Name + ": " + compPath);
				}
			}

			return result;
		}
		
		/// <summary>
		/// Process parameters from the annotElem Node that correspond to dimension attributes
		/// </summary>
		/// <param name="ownerName"></param>
		/// <param name="ownerType"></param>
		/// <param name="ownerId"></param>
		/// <param name="importOptions"></param>
		/// <param name="annotIterator"></param>
		/// <param name="annotation"></param>
		private static void ExtractAnnotationElemParameters(string ownerName,
		                                                    string ownerType,
		                                                    int ownerId,
		                                                    ProEngineerAdvancedFileFormatImportPreferences importOptions,
		                                                    XPathNodeIterator annotIterator,
		                                                    ICadGdtAnnotation annotation)
		{
			// get the text height from this annotation
			string textHeight = ReadString(annotIterator, "textHeight");
			// An empty or unparsable height leaves the annotation's existing text height
			// unchanged. The value is parsed with the invariant culture.
			if (textHeight != "")
			{
				if (Double.TryParse(textHeight, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double textHeightDouble))
				{
					annotation.TextHeightInMeters = textHeightDouble;
				}
			}

			// get the parameters that are inside the annotElem.Parameters section
			var parameterIterator = annotIterator.Current.Select("AnnotationElem/Parameters/Parameter");
			// Parameters nested under AnnotationElem are added before the ones directly under
			// Parameters. Where names repeat, the order can decide which value wins, depending on
			// AddImportedAttributeValue.
			AddParametersToAnnotation(ownerName, ownerType, ownerId, importOptions, annotation, parameterIterator);

			// get the parameters that are directly inside the DatumTarget Parameters section
			var targetParameterIterator = annotIterator.Current.Select("Parameters/Parameter");
			AddParametersToAnnotation(ownerName, ownerType, ownerId, importOptions, annotation, targetParameterIterator);
		}

		/// <summary>
		/// Adds parameter values to an annotation
		/// </summary>
		/// <param name="ownerName"></param>
		/// <param name="ownerType"></param>
		/// <param name="ownerId"></param>
		/// <param name="importOptions"></param>
		/// <param name="annotation"></param>
		/// <param name="parameterIterator"></param>
		private static void AddParametersToAnnotation(string ownerName, 
		                                              string ownerType, 
		                                              int ownerId, 
		                                              ProEngineerAdvancedFileFormatImportPreferences importOptions, 
		                                              ICadGdtAnnotation annotation,
		                                              XPathNodeIterator parameterIterator)
		{
			while (parameterIterator.MoveNext())
			{
				// get the name and value
				string name = GetParamNameAndValue(parameterIterator, ownerName, ownerType, ownerId, out object paramValue);
				// A parameter whose value resolves to null is skipped entirely.
				if (paramValue != null)
				{
					// we found the parameter / create a method attribute
					var components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
					foreach (var component in components)
					{
						// The attribute is added once for each qualifying component, so it can be
						// added several times for one annotation. In TopLevel scope, only
						// components for which IsTopLevel holds contribute.
						if (importOptions.AttributeImportScope == EScope.All ||
						    ((importOptions.AttributeImportScope == EScope.TopLevel) && IsTopLevel(component)))
						{
							annotation.AddImportedAttributeValue(name, paramValue);
						}
					}
				}
			}
		}

		/// <summary>
		/// Proceses associations on the given gdt annotation node
		/// </summary>
		/// <param name="annotIterator"></param>
		/// <param name="annotation"></param>
		private static void ExtractGdtAssociations(XPathNodeIterator annotIterator, ICadGdtAnnotation annotation)
		{
			var assocs = GetAssociations(annotIterator);
			foreach (var assoc in assocs)
			{
				annotation.AddGdtAssociation(assoc);
			}
		}

		/// <summary>
		/// Gets the color from an XML color section
		/// </summary>
		/// <param name="associationIterator"></param>
		/// <param name="elementName"></param>
		/// <returns></returns>
		private static Color4f GetXmlColor(XPathNodeIterator associationIterator, string elementName)
		{
			var colorIterator = associationIterator.Current.Select(elementName);
			// Only the first matching color element is used, and null is returned when there is
			// none. A missing r, g or b component goes through Convert.ToSingle with
			// InvariantCulture.
			while (colorIterator.MoveNext())
			{
				float r = Convert.ToSingle(ReadString(colorIterator, "r"), System.Globalization.CultureInfo.InvariantCulture);
				float g = Convert.ToSingle(ReadString(colorIterator, "g"), System.Globalization.CultureInfo.InvariantCulture);
				float b = Convert.ToSingle(ReadString(colorIterator, "b"), System.Globalization.CultureInfo.InvariantCulture);
				return new Color4f(r,g,b);
			}

			return null;
		}

		/// <summary>
		/// Returns offset integer list from namespaceDelimited string
		/// </summary>
		/// <param name="inString"></param>
		/// <param name="vertCount"></param>
		/// <returns></returns>
		private static List<int> GetIntsFromString(string inString,int vertCount)
		{
			// helper method - turns delimited int string into list of int's
			// note - the order must be reversed too
			var results = new List<int>();
			// Splits on single spaces only. Repeated or trailing spaces yield empty tokens, and
			// Convert.ToInt32 throws on those before the count check runs.
			string[] strArray = inString.Split(new[] { ' ' });
			foreach (var s in strArray)
			{
				// vertCount shifts local vertex indices into the caller's combined vertex
				// numbering.
				results.Add(Convert.ToInt32(s, System.Globalization.CultureInfo.InvariantCulture) + vertCount);
			}

			// The count check runs after parsing, so non-numeric tokens throw from Convert before
			// this FormatException is reached.
			if (results.Count != 3)
				throw new FormatException("Bad triangle string");

			// The second and third indices are swapped, so "0 1 2" with vertCount 10 returns 10,
			// 12, 11. This reverses the triangle's winding.
			return new List<int>() { results[0], results[2], results[1] };
		}

		/// <summary>
		/// Gets a color out of a string of numbers (0-1.0)
		/// </summary>
		/// <param name="inString"></param>
		/// <returns></returns>
		private static Color4f ColorFromString(string inString)
		{
			// helper method - turns delimited  string into color
			string[] strArray = inString.Split(new[] { ' ' });
			// Exactly three space-separated components are required. Values are parsed with
			// InvariantCulture, so a decimal point is expected whatever the machine locale.
			if (strArray.Length != 3)
				throw new FormatException("Bad color string");
			return new Color4f(Convert.ToDouble(strArray[0], System.Globalization.CultureInfo.InvariantCulture),
			                   Convert.ToDouble(strArray[1], System.Globalization.CultureInfo.InvariantCulture),
			                   Convert.ToDouble(strArray[2], System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Returns an attrribute color for a null element type
		/// </summary>
		/// <param name="nodeIterator"></param>
		/// <param name="colorName"></param>
		/// <returns></returns>
		private static Color4f GetXmlColorAttribute(XPathNodeIterator nodeIterator, string colorName)
		{
			// Clones the navigator so that moving to the attribute does not move the iterator's
			// current node.
			XPathNavigator tvNav = nodeIterator.Current.Clone();
			// Returns null when the attribute is absent. A present but malformed value throws from
			// ColorFromString instead.
			return tvNav.MoveToAttribute(colorName, "") ? ColorFromString(tvNav.Value) : null;
		}

		/// <summary>
		/// Go through the xml doc creating gtols and associating gtols with dimensions
		/// </summary>
		/// <param name="xPathDocument"></param>
		/// <param name="importOptions"></param>
		private static void ProcessGtols(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
		{
			var gtols = xPathDocument.CreateNavigator().Select(
				"/PMI/Component//Gtols/Gtol");

			// create annotations for all gtols
			while (gtols.MoveNext())
			{
				// read a few things
				string name = ReadString(gtols,"name");
				int gtolId = ReadInt(gtols,"id");
				string ownerName = ReadString(gtols,"ownerName");
				string ownerType = ReadString(gtols,"ownerType");
				int ownerId = ReadInt(gtols,"ownerId");
				string gtolType = ReadString(gtols,"gtolType");
				string aeName = ReadString(gtols,"aeName");

				// make the dimension
				// theoretically if an annotation were to contain more than one
				// gtol, building the annotation would get called once per gtol, but 
				// each call after the first wouldn't do anything because it would check
				// to see if the annotation were already imported and it would have been
				var annotations = BuildGdtAnnotation(ownerName, ownerType, ownerId, name, aeName, gtolId, ProGdtType.ProFeatureControlFrame, ProPlaneType.ProPlane3D, gtols);
				// Annotations already built by an earlier gtol come back here again. Their gtol
				// index grows through FindGtolIndex, so each gtol's attributes stay distinct.
				foreach (var annotation in annotations)
				{
					var gtolIndex = FindGtolIndex(annotation, gtolId);

					// transfer the gtol type
					TransferImportedGtolAttrib(gtolIndex, "gtolType", gtols, annotation);

					// if older create/export version, read these attributes using custom logic
					if (creoInstallVersionCode < 41)
					{
						ReadGtolDatumRefs(gtolIndex, gtols, annotation);

						// assemble composite tolerance value
						string compTolValue1 = ReadString(gtols,"isComposite");
						TransferImportedGtolAttrib(gtolIndex, "isComposite", gtols, annotation);
						// isComposite is also stored raw and unprefixed, next to the indexed
						// transfer above.
						annotation.AddImportedAttributeValue("isComposite", compTolValue1);

						if (compTolValue1 == "true")
							TransferImportedGtolAttrib(gtolIndex, "compositeToleranceValue", gtols, annotation);

						// assemble overall tolerance value
						TransferImportedGtolAttrib(gtolIndex, "isOverallTolerance", gtols, annotation);
						TransferImportedGtolAttrib(gtolIndex, "overallToleranceValue", gtols, annotation);

						// assemble per unit tolerance value
						string perUnitTolValue = ReadString(gtols,"isPerUnitTolerance");
						TransferImportedGtolAttrib(gtolIndex, "isPerUnitTolerance", gtols, annotation);

						if (perUnitTolValue == "true")
							TransferImportedGtolAttrib(gtolIndex, "valuePerUnit", gtols, annotation);

						// assemble zone value
						TransferImportedGtolAttrib(gtolIndex, "unitAreaOrLength", gtols, annotation);

						// assemble bonus
						TransferImportedGtolAttrib(gtolIndex, "materialCondition", gtols, annotation);
						TransferImportedGtolAttrib(gtolIndex, "showStatisticalToleraceSymbol", gtols, annotation);
						TransferImportedGtolAttrib(gtolIndex, "showDiameterSymbol", gtols, annotation);
						TransferImportedGtolAttrib(gtolIndex, "showFreeStateSymbol", gtols, annotation);
						TransferImportedGtolAttrib(gtolIndex, "showTangentPlaneSymbol", gtols, annotation);

						// assemble projected zone
						if (gtolType == "GTOLTYPE_ANGULAR" ||
						    gtolType == "GTOLTYPE_PERPENDICULAR" ||
						    gtolType == "GTOLTYPE_PARALLEL" ||
						    gtolType == "GTOLTYPE_POSITION")
						{
							TransferImportedGtolAttrib(gtolIndex, "projectedZone", gtols, annotation);
							if (!string.IsNullOrEmpty(ReadString(gtols,"projectedZoneHeight")))
								TransferImportedGtolAttrib(gtolIndex, "projectedZoneHeight", gtols, annotation);
						}

						// assemble profile boundaries 
						if (gtolType == "GTOLTYPE_LINE" ||
						    gtolType == "GTOLTYPE_SURFACE")
						{
							var profileBoundary1Iterator = gtols.Current.Select("ProfileBoundary");
							while (profileBoundary1Iterator.MoveNext())
							{
								TransferImportedGtolAttrib(gtolIndex, "profileIndex", profileBoundary1Iterator, annotation);

								// This tests and transfers "outside" from the gtol node, not from
								// the boundary node. It repeats once per ProfileBoundary element.
								if (!string.IsNullOrEmpty(ReadString(gtols,"outside")))
								{
									TransferImportedGtolAttrib(gtolIndex, "outside", gtols, annotation);
								}
							}
						}
					}

					ReadGtolValueStringsAndDatumRefs(gtolIndex, gtols, annotation);

					if (!string.IsNullOrEmpty(ReadString(gtols,"showAllAroundSymbol")))
					{
						TransferImportedGtolAttrib(gtolIndex, "showAllAroundSymbol", gtols, annotation);
					}

					if (!string.IsNullOrEmpty(ReadString(gtols,"showAllOverSymbol")))
					{
						TransferImportedGtolAttrib(gtolIndex, "showAllOverSymbol", gtols, annotation);
					}

					// unilateralSet and outside are only read when a boundary is present, and
					// outside additionally requires unilateralSet.
					if (!string.IsNullOrEmpty(ReadString(gtols,"boundary")))
					{
						TransferImportedGtolAttrib(gtolIndex, "boundary", gtols, annotation);

						if (!string.IsNullOrEmpty(ReadString(gtols,"unilateralSet")))
						{
							TransferImportedGtolAttrib(gtolIndex, "unilateralSet", gtols, annotation);

							if (!string.IsNullOrEmpty(ReadString(gtols,"outside")))
							{
								TransferImportedGtolAttrib(gtolIndex, "outside", gtols, annotation);
							}
						}
					}

					// add associated stuff
					ExtractGdtAssociations(gtols, annotation);
					ExtractAnnotationElemParameters(ownerName, ownerType, ownerId, importOptions, gtols, annotation);
					ExtractQipEnvelopesAsAttributes(gtols, annotation);
				}
			}
		}

		/// <summary>
		/// Finds the specified annotation on the component
		/// </summary>
		/// <param name="component"></param>
		/// <param name="datumPlaneId"></param>
		/// <returns></returns>
		private static ICadGdtAnnotation FindAnnotationByDatumTagReference(ICadDagComponent component, int datumPlaneId)
		{
			foreach (var annot in component.GdtAnnotations)
			{
				// this section concerns datum tag symbols
				if (annot.GdtType == GdtType.DatumFeatureSymbol)
				{
					// try to link this to the supp geom
					foreach (var assoc in annot.GdtAssociations)
					{
						// focus on those associated to supplemental geometry
						if (assoc.EntityType == EntityType.SupplementalGeometry)
						{
							var associatedEntity = component.OwnerCadDoc.GetProduct().FindEntityByCoreEntityId(assoc);
							// the associated entity must be a datum plane
							if (associatedEntity is ICadSupplementalGeometry suppGeom && ExtractSourceCadId(suppGeom.SourceCadId) == datumPlaneId
							    && WhereIsMyVisualRep.ContainsKey(annot))
							{
								ValbezaReferenceId dimInfoIdInfo = WhereIsMyVisualRep[annot];
								return FindAnnotationByIdAndType(component, dimInfoIdInfo.RefId, dimInfoIdInfo.RefGdtType);
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Finds the annotation by specified Id
		/// </summary>
		/// <param name="component"></param>
		/// <param name="dimensionId"></param>
		/// <param name="gdtType"></param>
		/// <returns></returns>
		private static ICadGdtAnnotation FindAnnotationByIdAndType(ICadDagComponent component, int dimensionId, ProGdtType gdtType)
		{
			foreach (ICadGdtAnnotation annotation in component.GdtAnnotations)
			{
				int id = ExtractSourceCadId(annotation.SourceCadId);
				int gdtValue = ExtractSourceType(annotation.SourceCadId);
				// Both the id and the type decoded from SourceCadId must match. The type is
				// compared in the CAD type encoding, not the PMI one.
				if (id == dimensionId && gdtValue == GetJtkPmiCadTypeValue(gdtType))
				{
					return annotation;
				}
			}
			return null;
		}

		/// <summary>
		/// Get Jtk Pmi Type Value from Jtk SupplementalGeometryType
		/// </summary>
		/// <param name="pmiType"></param>
		/// <returns></returns>
		private static int GetJtkPmiTypeValue(SupplementalGeometryType pmiType)
		{
			switch (pmiType)
			{
				case SupplementalGeometryType.PmiAnnotation:			return 260;
				case SupplementalGeometryType.PmiDatumFeatureSymbol:	return 273;
				case SupplementalGeometryType.PmiDatumTarget:			return 274;
				case SupplementalGeometryType.PmiFeatureControlFrame:	return 272;
				default:												return 264;
			}
		}

		/// <summary>
		/// Get Jtk Pmi Type Value from Jtk SupplementalGeometryType
		/// </summary>
		/// <param name="pmiType"></param>
		/// <returns></returns>
		private static int GetJtkPmiCadTypeValue(SupplementalGeometryType pmiType)
		{
			switch (pmiType)
			{
				case SupplementalGeometryType.PmiAnnotation:			return 19;
				case SupplementalGeometryType.PmiDatumFeatureSymbol:	return 26;
				case SupplementalGeometryType.PmiDatumTarget:			return 28;
				case SupplementalGeometryType.PmiFeatureControlFrame:	return 29;
				// Unknown types map to 264 here, the same default as GetJtkPmiTypeValue.
				default:												return 264;
			}
		}

		/// <summary>
		/// GetJtkPmiTypeValue
		/// </summary>
		/// <param name="progGtType"></param>
		/// <returns></returns>
		private static int GetJtkPmiCadTypeValue(ProGdtType progGtType)
		{
			// work hard here to make a set of acceptable ProGtomTypes in AF into
			// the ones that the translator wants.
			switch (progGtType)
			{
				case ProGdtType.ProDimension:				return 20;
				case ProGdtType.ProRefDimension:				return 21;
				case ProGdtType.ProSurfaceFinish:				return 41;
				case ProGdtType.ProFeatureControlFrame:			return 36;
				case ProGdtType.ProDatumFeatureSymbol:			return 37;
				// DatumTarget and SymbolInstance both map to 35, so these two types cannot be told
				// apart by this value.
				case ProGdtType.ProDatumTarget:					return 35;
				case ProGdtType.ProSpotWeld:					return 42;
				case ProGdtType.ProLineWeld:					return 38;
				case ProGdtType.ProTable:						return 86;
				case ProGdtType.ProNote:						return 40;
				case ProGdtType.ProSymbolInstance:				return 35;
				// Types not listed pass through as their raw enum value.
				default:								return (int)progGtType;
			}
		}

		/// <summary>
		/// Gets the JtkGdtType corresponding to the ProGdtType
		/// </summary>
		/// <param name="progGtType"></param>
		/// <returns></returns>
		private static GdtType GetGdtType(ProGdtType progGtType)
		{
			switch (progGtType)
			{
				case ProGdtType.ProDimension:					return GdtType.Dimension;
				// Reference dimensions map onto the same Dimension type as ordinary dimensions.
				case ProGdtType.ProRefDimension:				return GdtType.Dimension;
				case ProGdtType.ProSurfaceFinish:				return GdtType.SurfaceRoughnessSymbol;
				case ProGdtType.ProFeatureControlFrame:			return GdtType.FeatureControlFrame;
				case ProGdtType.ProDatumFeatureSymbol:			return GdtType.DatumFeatureSymbol;
				case ProGdtType.ProDatumTarget:					return GdtType.DatumTargetSymbol;
				case ProGdtType.ProSpotWeld:					return GdtType.SpotProjectionSymbol;
				case ProGdtType.ProLineWeld:					return GdtType.WeldSymbol;

				case ProGdtType.ProTable:						return GdtType.TableView;
				case ProGdtType.ProNote:						return GdtType.Note;
				case ProGdtType.ProSymbolInstance:				return GdtType.SymbolInstance;
				// Any type not listed here maps to Unclassified.
				default:								return GdtType.Unclassified;
			}
		}

		/// <summary>
		/// Get Jtk Pmi Type Value from ProGdtType
		/// </summary>
		/// <param name="gdtType"></param>
		/// <returns></returns>
		private static int GetJtkPmiTypeValue(ProGdtType gdtType)
		{
			// work hard here to make a set of acceptable ProGtomTypes in AF into
			// the ones that the translator wants.
			switch (gdtType)
			{
				case ProGdtType.ProDimension:		return 130;
				case ProGdtType.ProRefDimension:		return 131;
				case ProGdtType.ProSurfaceFinish:		return 65;
				case ProGdtType.ProFeatureControlFrame:	return 129;
				case ProGdtType.ProDatumFeatureSymbol:	return 68;
				case ProGdtType.ProDatumTarget:			return 136;
				case ProGdtType.ProSpotWeld:			return 24;
				case ProGdtType.ProLineWeld:			return 20;
				case ProGdtType.ProTable:				return 86;
				case ProGdtType.ProNote:				return 256;
				case ProGdtType.ProSymbolInstance:		return 132;
				// Types not listed pass through as their raw enum value.
				default:							return (int)gdtType;
			}
		}

		/// <summary>
		/// Find GtolIndex by Annotation and gtolId
		/// </summary>
		/// <param name="annotation"></param>
		/// <param name="gtolId"></param>
		/// <returns></returns>
		private static int FindGtolIndex(ICadGdtAnnotation annotation, int gtolId)
		{
			// Gtol indices are 1-based and follow first-seen order per annotation, so the first
			// gtol id seen on an annotation gets 1, the next new id gets 2. Asking again for an id
			// already recorded returns its existing position, so repeated calls for the same gtol
			// give a stable index.
			if (!Annotation2Gtols.ContainsKey(annotation))
			{
				Annotation2Gtols[annotation] = new List<int> { gtolId };
				return 1;
			}
			if (!Annotation2Gtols[annotation].Contains(gtolId))
			{
				Annotation2Gtols[annotation].Add(gtolId);
				return Annotation2Gtols[annotation].Count;
			}

			return Annotation2Gtols[annotation].IndexOf(gtolId) + 1;
		}

		/// <summary>
		/// Read GtolValueStrings and DatumRefs into AnnotationObjectParameters and Qip Variables
		/// </summary>
		/// <param name="gTolIndex"></param>
		/// <param name="gtolIterator"></param>
		/// <param name="dimension"></param>
		private static void ReadGtolValueStringsAndDatumRefs(int gTolIndex, XPathNodeIterator gtolIterator, ICadGdtAnnotation dimension)
		{
			// With QIP enabled, attribute names carry no prefix. Otherwise they are scoped by gtol
			// index, e.g. index 2 gives "gt2_ValueString".
			var qipPrefix = CoreToolkitFactory.Instance.IsQipEnabled ? "" : "gt" + gTolIndex + "_";
			// Reads at most ten numbered attribute groups, and stops at the first index where
			// valueString, primaryDatum, secondaryDatum and tertiaryDatum are all missing or
			// empty. A gap in the numbering hides every later group.
			for (var i = 0; i < 10; i++)
			{
				var done = true;

				// XML index 0 maps to no suffix and index i maps to i+1. For example, valueString0
				// becomes "ValueString" and valueString1 becomes "ValueString2", so the number "1"
				// is never produced.
				var suffix = (i == 0) ? "" : (i + 1).ToString();

				var valueString = gtolIterator.Current.GetAttribute(String.Format("valueString{0}", i), "");
				if (!String.IsNullOrEmpty(valueString))
				{
					dimension.AddImportedAttributeValue(qipPrefix + "ValueString" + suffix, valueString);
					done = false;
				}
				var primaryDatum = gtolIterator.Current.GetAttribute(String.Format("primaryDatum{0}", i), "");
				if (!String.IsNullOrEmpty(primaryDatum))
				{
					dimension.AddImportedAttributeValue(qipPrefix + "PrimaryDatum" + suffix, primaryDatum);
					done = false;
				}

				var secondaryDatum = gtolIterator.Current.GetAttribute(String.Format("secondaryDatum{0}", i), "");
				if (!String.IsNullOrEmpty(secondaryDatum))
				{
					dimension.AddImportedAttributeValue(qipPrefix + "SecondaryDatum" + suffix, secondaryDatum);
					done = false;
				}

				var tertiaryDatum = gtolIterator.Current.GetAttribute(String.Format("tertiaryDatum{0}", i), "");
				if (!String.IsNullOrEmpty(tertiaryDatum))
				{
					dimension.AddImportedAttributeValue(qipPrefix + "TertiaryDatum" + suffix, tertiaryDatum);
					done = false;
				}

				if (done)
					break;
			}
		}

		#endregion
	}
}
