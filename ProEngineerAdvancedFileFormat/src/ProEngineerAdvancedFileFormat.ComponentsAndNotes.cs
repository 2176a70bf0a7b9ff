/*
 * Turns a Creo PMI XML export into entries on the CAD document. ProcessFeatureDag walks the nested
 * ProductComponent/Feature tree from /PMI/Product and fills static maps shared by these methods:
 * owner name to components, feature-id path to instances, part and assembly name to paths, and the
 * bulk-item set. It then renames the matched components. The note, symbol, surface-finish and
 * datum-tag passes read /PMI/Component records and build GD&T annotations on the owning
 * components. The path map must be filled before anything looks up instances by path, because
 * GetInstancesFromFeaturePath reads it. PreProcessSetDatumTags grows the stored per-component
 * bounding boxes to take in datum-tag geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{

    public partial class ProEngineerAdvancedFileFormat : CadFileFormat
    {
        /// <summary>
        /// Visits every SymbolInstance under any Component, at any depth. The annotations that
        /// BuildGdtAnnotation returns for the owner each receive associations, variable texts and
        /// element parameters from the same XML node. When no annotation is returned, the symbol is
        /// skipped.
        /// </summary>
        private static void ProcessSymbolInstances(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            XPathNodeIterator symbolInstanceItr = xPathDocument.CreateNavigator().Select("/PMI/Component//SymbolInstances/SymbolInstance");
            while (symbolInstanceItr.MoveNext())
            {
                String name = ReadString(symbolInstanceItr, "name");
                int id = ReadInt(symbolInstanceItr, "id");
                String ownerName = ReadString(symbolInstanceItr, "ownerName");
                String ownerType = ReadString(symbolInstanceItr, "ownerType");
                int ownerId = ReadInt(symbolInstanceItr, "ownerId");
                String aeName = ReadString(symbolInstanceItr, "aeName");
                ProGdtType proGdtType = GetProGdtTypeFromString(ReadString(symbolInstanceItr, "type"));
                ProPlaneType planeType = GetProPlaneTypeFromString(ReadString(symbolInstanceItr, "planeType"));

                List<ICadGdtAnnotation> annotations = BuildGdtAnnotation(ownerName, ownerType, ownerId, name, aeName, id, proGdtType, planeType, symbolInstanceItr);

                foreach (ICadGdtAnnotation annotation in annotations)
                {
                    ExtractGdtAssociations(symbolInstanceItr, annotation);
                    ExtractVariableTexts(symbolInstanceItr, annotation);
                    ExtractAnnotationElemParameters(ownerName, ownerType, ownerId, importOptions, symbolInstanceItr, annotation);
                }
            }
        }

        /// <summary>
        /// Matches by substring, so any value containing FLATTOSCREEN counts as flat-to-screen.
        /// Every other value, including an empty string, falls back to the 3D plane type.
        /// </summary>
        private static ProPlaneType GetProPlaneTypeFromString(string planeTypeString)
        {
            if (planeTypeString.Contains("FLATTOSCREEN"))
            {
                return ProPlaneType.ProPlaneFlatToScreen;
            }

            return ProPlaneType.ProPlane3D;
        }

        /// <summary>
        /// Works like ProcessSymbolInstances, but no plane type is read: each surface finish is
        /// built on the 3D plane. Layout control points are also extracted for every resulting
        /// annotation.
        /// </summary>
        private static void ProcessSurfaceFinishes(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            XPathNodeIterator surfaceFinishIterator = xPathDocument.CreateNavigator().Select("/PMI/Component//SurfaceFinishes/SurfaceFinish");
            while (surfaceFinishIterator.MoveNext())
            {
                String name = ReadString(surfaceFinishIterator, "name");
                int id = ReadInt(surfaceFinishIterator, "id");
                String ownerName = ReadString(surfaceFinishIterator, "ownerName");
                String ownerType = ReadString(surfaceFinishIterator, "ownerType");
                int ownerId = ReadInt(surfaceFinishIterator, "ownerId");
                String aeName = ReadString(surfaceFinishIterator, "aeName");
                ProGdtType proGdtType = GetProGdtTypeFromString(ReadString(surfaceFinishIterator, "type"));

                List<ICadGdtAnnotation> annotations = BuildGdtAnnotation(ownerName, ownerType, ownerId, name, aeName, id, proGdtType, ProPlaneType.ProPlane3D, surfaceFinishIterator);

                foreach (ICadGdtAnnotation annotation in annotations)
                {
                    ExtractGdtAssociations(surfaceFinishIterator, annotation);
                    ExtractVariableTexts(surfaceFinishIterator, annotation);
                    ExtractAnnotationElemParameters(ownerName, ownerType, ownerId, importOptions, surfaceFinishIterator, annotation);
                    ExtractSurfaceFinishLayoutControlPoints(surfaceFinishIterator, annotation);
                }
            }
        }

        /// <summary>
        /// Returns the instances that reference any component found by mangled STEP name and whose
        /// transform equals the given matrix. The product's instances are scanned once per matched
        /// component, and the matrix comparison uses Equals with no tolerance. An empty list means
        /// that no placement matched exactly.
        /// </summary>
        private static List<ICadInstance> FindInstancesByMangledStepNameAndMatrix(ICadProduct product, String componentName, String type, int importActionId, Matrix4x4 matrix)
        {
            List<ICadInstance> answer = new List<ICadInstance>();
            foreach (ICadDagComponent component in FindComponentsByMangledStepName(product, componentName, type, importActionId))
            {
                foreach (ICadInstance instance in product.Instances)
                {
                    if (instance.ReferencedEntity.Id == component.Id && instance.Transform.Equals(matrix))
                    {
                        answer.Add(instance);
                    }
                }
            }
            return answer;
        }

        /// <summary>
        /// Creates one new part and one instance of it inside every assembly that matches the
        /// owner. Components that are not assemblies are skipped, so a part owner gets no bulk
        /// item. Each new instance is registered under the feature path. This lets later parameter
        /// and name passes find it through GetInstancesFromFeaturePath.
        /// </summary>
        private static void ProcessBulkItem(XPathNodeIterator pcIterator, String ownerName, String ownerType, int ownerId, ICadDocument cadDocument, String featurePath, int importActionId)
        {
            List<ICadDagComponent> cadDagComponents = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
            foreach (ICadDagComponent containingAssembly in cadDagComponents)
            {
                if (containingAssembly is ICadAssembly)
                {
                    ICadAssembly assembly = (ICadAssembly)containingAssembly;
                    String name = ReadString(pcIterator, "name");
                    ICadPart bulkPart = cadDocument.GetProduct().CreateCadPart();
                    bulkPart.Name = name;
                    bulkPart.ResetPublishedName(string.Copy(name));
                    bulkPart.ActionId = importActionId;
                    bulkPart.QuarantineDudPart();
                    ICadInstance bulkInstance = cadDocument.GetProduct().CreateCadInstance();
                    bulkInstance.ReferencedEntity = bulkPart;
                    bulkInstance.Name = name;
                    bulkInstance.ResetPublishedName(string.Copy(name));
                    bulkInstance.ActionId = importActionId;
                    assembly.AddInstance(bulkInstance);
                    // Membership in BulkItems is what lets the parameter pass in
                    // ProcessProductComponent copy attributes onto the bulk part as well as its
                    // instance.
                    BulkItems.Add(bulkInstance);

                    if (!ValbezaFeatureIdPath2ToInstancesMap.ContainsKey(featurePath))
                    {
                        ValbezaFeatureIdPath2ToInstancesMap.Add(featurePath, new List<ICadInstance>());
                    }

                    ValbezaFeatureIdPath2ToInstancesMap[featurePath].Add(bulkInstance);
                }
            }
        }

        /// <summary>
        /// Accepts only the exact uppercase strings ASSEMBLY and PART. Any other value throws, so
        /// callers must pass the raw type field unchanged.
        /// </summary>
        private static ComponentType GetComponentType(String type)
        {
            if (type == "ASSEMBLY")
            {
                return ComponentType.Assembly;
            }

            if (type == "PART")
            {
                return ComponentType.Part;
            }

            throw new Exception("GetComponentType bad type: " + type);
        }

        /// <summary>
        /// Registers one ProductComponent node and then recurses into the ProductComponent of each
        /// of its Feature children. On each level it records the components matched by the owner
        /// name and the instances matched by both name and matrix under featurePath. It also files
        /// the path by part or assembly name. Published names come from the feature names.
        /// Parameters are attached only after the recursion, once every child path has its
        /// instances.
        /// </summary>
        private static void ProcessProductComponent(XPathNodeIterator pcIterator, String featurePath, ICadDocument cadDocument, int valbezaFeatureId, int importActionId, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            // ownerFields
            String ownerName = ReadString(pcIterator, "ownerName");
            String type = ReadString(pcIterator, "type");
            int ownerId = ReadInt(pcIterator, "ownerId");

            // The matrix is used only to choose the instances, among those sharing the owner name,
            // that sit at this exact placement.
            Matrix4x4 matrix = GetMatrixFromProETransform(ReadString(pcIterator, "matrix"));
            foreach (ICadDagComponent pcComponent in FindComponentsByMangledStepName(cadDocument.GetProduct(), ownerName, type, importActionId))
            {
                // A component already listed for this owner name with the same type and id is not
                // added again, so repeated visits of a shared component leave one entry.
                // GetComponentType runs only while scanning existing entries, so an unrecognised
                // type throws only once the owner name already has a list.
                if (!OwnerNameToComponentsMap.ContainsKey(ownerName))
                {
                    OwnerNameToComponentsMap.Add(ownerName, new List<ValbezaComponentInfo>());
                }

                bool alreadyIn = false;
                foreach (ValbezaComponentInfo info in OwnerNameToComponentsMap[ownerName])
                {
                    if (info.componentType == GetComponentType(type) && info.component.Id == pcComponent.Id)
                    {
                        alreadyIn = true;
                    }
                }

                if (!alreadyIn)
                {
                    OwnerNameToComponentsMap[ownerName].Add(new ValbezaComponentInfo(valbezaFeatureId, pcComponent, pcComponent.Name));
                }
            }

            // Several occurrences of the same component differ only by transform, so matching the
            // matrix ties this path to the right occurrence or occurrences.
            List<ICadInstance> pcInstances = FindInstancesByMangledStepNameAndMatrix(cadDocument.GetProduct(), ownerName, type, importActionId, matrix);

            foreach (ICadInstance pcInstance in pcInstances)
            {
                if (!ValbezaFeatureIdPath2ToInstancesMap.ContainsKey(featurePath))
                {
                    ValbezaFeatureIdPath2ToInstancesMap.Add(featurePath, new List<ICadInstance>());
                }
                ValbezaFeatureIdPath2ToInstancesMap[featurePath].Add(pcInstance);
            }

            // Every type other than PART, not just ASSEMBLY, is filed under the assembly
            // dictionary.
            if (type == "PART")
            {
                if (!PartName2PathsDictionary.ContainsKey(ownerName))
                {
                    PartName2PathsDictionary.Add(ownerName, new List<string>());
                }

                PartName2PathsDictionary[ownerName].Add(featurePath);
            }
            else
            {
                if (!AssyName2PathsDictionary.ContainsKey(ownerName))
                {
                    AssyName2PathsDictionary.Add(ownerName, new List<string>());
                }

                AssyName2PathsDictionary[ownerName].Add(featurePath);
            }

            // Children in the feature dag
            XPathNodeIterator featureIterator = pcIterator.Current.Select("Feature");
            while (featureIterator.MoveNext())
            {
                int featureId = ReadInt(featureIterator, "id");
                String name = ReadString(featureIterator, "name");
                // Feature paths are built as the ids from the root down, each followed by a space.
                // For example, root feature 12 then child 7 gives "12 7 ". The trailing separator
                // keeps "1 23 " distinct from "12 3 ", so every path is a unique key into
                // ValbezaFeatureIdPath2ToInstancesMap.
                String thisPath = featurePath + featureId.ToString() + " ";

                // Only the first ProductComponent and the first BulkItem of a feature are
                // processed; later siblings with the same element name are ignored.
                XPathNodeIterator productComponentIterator = featureIterator.Current.Select("ProductComponent");
                if (productComponentIterator.MoveNext())
                {
                    // Cascade down productComponents.
                    ProcessProductComponent(productComponentIterator, thisPath, cadDocument, featureId, importActionId, importOptions);
                }

                XPathNodeIterator bulkItemIterator = featureIterator.Current.Select("BulkItem");
                if (bulkItemIterator.MoveNext())
                {
                    // Import STEP name and create part in cadDocument
                    ProcessBulkItem(bulkItemIterator, ownerName, type, ownerId, cadDocument, thisPath, importActionId);
                }

                // The published name is set after the recursion and the bulk item, so that the
                // instances registered by those calls for thisPath are the ones renamed.
                if (!string.IsNullOrEmpty(name))
                {
                    foreach (ICadInstance instance in GetInstancesFromFeaturePath(thisPath))
                    {
                        instance.ResetPublishedName(string.Copy(name));
                    }
                }
            }

            {
                // No recursive behavior from this point down, so look for and attach parameters
                XPathNodeIterator featureIteratorParams = pcIterator.Current.Select("Feature");
                // Repeats the Feature walk without recursing. By now every path below this level
                // is in the map, so parameters reach instances created for both child components
                // and bulk items.
                while (featureIteratorParams.MoveNext())
                {
                    int featureId = ReadInt(featureIteratorParams, "id");
                    String thisPath = featurePath + featureId.ToString() + " ";

                    XPathNodeIterator parameterItr = featureIteratorParams.Current.Select("FeatureParameters/Parameter");
                    while (parameterItr.MoveNext())
                    {
                        object typeSafeValue;
                        // Parameters whose value comes back null are dropped without attaching
                        // anything.
                        String paramName = GetParamNameAndValue(parameterItr, ownerName, type, ownerId, out typeSafeValue);

                        if (typeSafeValue != null)
                        {
                            foreach (ICadInstance instance in GetInstancesFromFeaturePath(thisPath))
                            {
                                // Add attributes to instances as long as the scope is Instances and not Parts
                                if (importOptions.AttributeImportScope == EScope.Instances)
                                {
                                    instance.AddImportedAttributeValue(paramName, typeSafeValue);

                                    if (BulkItems.Contains(instance))
                                    {
                                        // Add it to the bulk instance as well
                                        instance.ReferencedEntity.AddImportedAttributeValue(paramName, typeSafeValue);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unknown paths yield a new empty list, so callers can loop without a null check. Known
        /// paths return the stored list itself, and changes to it change the map.
        /// </summary>
        private static List<ICadInstance> GetInstancesFromFeaturePath(String localPath)
        {
            if (!ValbezaFeatureIdPath2ToInstancesMap.ContainsKey(localPath))
            {
                return new List<ICadInstance>();
            }

            return ValbezaFeatureIdPath2ToInstancesMap[localPath];
        }

        /// <summary>
        /// Each top-level ProductComponent starts with an empty path and uses its own id as the
        /// feature id. The renaming runs only after the whole tree is walked, because the component
        /// lookups during the walk rely on the STEP names.
        /// </summary>
        private static void ProcessFeatureDag(XPathDocument xPathDocument, ICadDocument cadDocument, int importActionId, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            XPathNodeIterator xPathIterator = xPathDocument.CreateNavigator().Select("/PMI/Product/ProductComponent");
            while (xPathIterator.MoveNext())
            {
                int id = ReadInt(xPathIterator, "id");
                ProcessProductComponent(xPathIterator, "", cadDocument, id, importActionId, importOptions);
            }

            ChangeAllStepNamesToProToolkitNames();
        }

        /// <summary>
        /// An XML document has a single root element, so this loop runs at most once. A present
        /// version string must be an integer in invariant culture, otherwise Convert.ToInt32
        /// throws. If the value is missing or empty, the existing value is kept.
        /// </summary>
        private static void ReadInstallationSetup(XPathDocument installationSetupXPathDocument)
        {
            XPathNodeIterator installationSetupIterator = installationSetupXPathDocument.CreateNavigator().Select("/PMI");
            while (installationSetupIterator.MoveNext())
            {
                String version = ReadString(installationSetupIterator, "creoInstallVersionCode");

                if (!string.IsNullOrEmpty(version))
                {
                    creoInstallVersionCode = Convert.ToInt32(version, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// For every component collected under an owner name, the owner name becomes the published
        /// name. The internal name of the component and of all its occurrences' instances is then
        /// replaced by the JT-style name that ConcoctLegacyJtName derives from the STEP name.
        /// </summary>
        private static void ChangeAllStepNamesToProToolkitNames()
        {
            foreach (KeyValuePair<String, List<ValbezaComponentInfo>> pair in OwnerNameToComponentsMap)
            {
                String toolkitOwnerName = pair.Key;
                List<ValbezaComponentInfo> components = pair.Value;

                foreach (ValbezaComponentInfo componentInfo in components)
                {
                    componentInfo.component.PublishedName = toolkitOwnerName;
                    String stepName = componentInfo.component.Name;
                    // For legacy (JT import) reasons the internal name follows the JT naming.
                    String legacyJtName = ConcoctLegacyJtName(componentInfo.component, toolkitOwnerName, stepName);
                    componentInfo.component.Name = legacyJtName;
                    foreach (ICadComponentOccurrence cadInstance in componentInfo.component.Occurrences)
                    {
                        cadInstance.Instance.Name = legacyJtName;
                    }
                }
            }
        }

        /// <summary>
        /// Lowercases the STEP name and appends .prt only for a top-level part. When the result
        /// starts with the lowercased owner name followed by an underscore, its last underscore
        /// becomes a dot. For example, owner BOLT with STEP name BOLT_2, not top-level, gives
        /// bolt_2 and then bolt.2. A top-level part BOLT gives bolt.prt, which does not start with
        /// bolt_, so it stays unchanged.
        /// </summary>
        private static string ConcoctLegacyJtName(ICadDagComponent component, string toolkitOwnerName, string stepName)
        {
            String jtName = stepName.ToLower();
            if (IsTopLevel(component) && component is ICadPart)
            {
                jtName = jtName + ".prt";
            }

            if (jtName.StartsWith(toolkitOwnerName.ToLower() + "_"))
            {
                int lastUnderscore = jtName.LastIndexOf("_");
                if (lastUnderscore >= 0)
                {
                    StringBuilder jtNameSb = new StringBuilder(jtName);
                    jtNameSb[lastUnderscore] = '.';
                    jtName = jtNameSb.ToString();
                }
            }

            return jtName;
        }

        /// <summary>
        /// Each symbol in Creo note text is written as one character between the control characters
        /// 0x01 and 0x02. Each such three-character sequence is replaced by a single Unicode
        /// character, and any other text passes through unchanged.
        /// </summary>
        private static string TranslateCreoNoteTextToUnicode(string noteText)
        {
            StringBuilder sb = new StringBuilder(noteText);

            sb.Replace("\x01 \x02", '\uE400'.ToString());
            sb.Replace("\x01!\x02", "―");
            sb.Replace("\x01\"\x02", "⌰");
            sb.Replace("\x01#\x02", "±");
            sb.Replace("\x01$\x02", "°");
            sb.Replace("\x01%\x02", "Ⓛ");
            sb.Replace("\x01^\x02", "Ω");
            sb.Replace("\x01`\x02", 'ω'.ToString());
            sb.Replace("\u0001a\u0002", "∠");
            sb.Replace("\u0001b\u0002", "↔");
            sb.Replace("\u0001c\u0002", '⏥'.ToString());
            sb.Replace("\u0001d\u0002", "⌓");
            sb.Replace("\u0001e\u0002", "○");
            sb.Replace("\u0001f\u0002", "∥");
            sb.Replace("\x01g\x02", "⌭");
            sb.Replace("\x01h\x02", "↗");
            sb.Replace("\x01i\x02", "⌯");
            sb.Replace("\x01j\x02", "⌖");
            sb.Replace("\x01k\x02", "⌒");
            sb.Replace("\x01l\x02", '⟂'.ToString());
            sb.Replace("\x01m\x02", "Ⓜ");
            sb.Replace("\x01n\x02", "⌀");
            sb.Replace("\x01o\x02", "□");
            sb.Replace("\x01p\x02", "Ⓟ");
            sb.Replace("\x01q\x02", "℄");
            sb.Replace("\x01r\x02", "◎");
            sb.Replace("\x01s\x02", "Ⓢ");
            sb.Replace("\x01t\x02", "Ⓣ");
            sb.Replace("\x01u\x02", "Ⓕ");
            sb.Replace("\x01v\x02", '⌴'.ToString());
            sb.Replace("\x01w\x02", '⌵'.ToString());
            sb.Replace("\x01x\x02", '↧'.ToString());
            sb.Replace("\x01y\x02", '⌲'.ToString());
            sb.Replace("\x01z\x02", '⌳'.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Both the plain and symbolic note texts are translated to Unicode and stored as
        /// attributes on every annotation built for the note, next to associations, element
        /// parameters and QIP envelopes.
        /// </summary>
        private static void ProcessNotes(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            XPathNodeIterator noteIterator = xPathDocument.CreateNavigator().Select("/PMI/Component//Notes/Note");
            while (noteIterator.MoveNext())
            {
                String name = ReadString(noteIterator, "name");
                int id = ReadInt(noteIterator, "id");
                String ownerName = ReadString(noteIterator, "ownerName");
                String ownerType = ReadString(noteIterator, "ownerType");
                int ownerId = ReadInt(noteIterator, "ownerId");
                String aeName = ReadString(noteIterator, "aeName");
                ProGdtType proGdtType = GetProGdtTypeFromString(ReadString(noteIterator, "type"));
                String symbolicNoteText = TranslateCreoNoteTextToUnicode(ReadString(noteIterator, "symbolicNoteText"));
                String noteText = TranslateCreoNoteTextToUnicode(ReadString(noteIterator, "noteText"));
                ProPlaneType planeType = GetProPlaneTypeFromString(ReadString(noteIterator, "planeType"));

                List<ICadGdtAnnotation> anns = BuildGdtAnnotation(ownerName, ownerType, ownerId, name, aeName, id, proGdtType, planeType, noteIterator);

                foreach (ICadGdtAnnotation gdtAnn in anns)
                {
                    gdtAnn.AddImportedAttributeValue("noteText", noteText);
                    gdtAnn.AddImportedAttributeValue("symbolicNoteText", symbolicNoteText);
                    ExtractGdtAssociations(noteIterator, gdtAnn);
                    ExtractAnnotationElemParameters(ownerName, ownerType, ownerId, importOptions, noteIterator, gdtAnn);
                    ExtractQipEnvelopesAsAttributes(noteIterator, gdtAnn);
                }

                // When the builder returns no annotation, one is created directly on each
                // component matching the owner. These fallback annotations get the texts and
                // parameters but no associations or envelopes.
                if (anns.Count == 0)
                {
                    List<ICadDagComponent> components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);

                    foreach (ICadDagComponent component in components)
                    {
                        ICadGdtAnnotation gdtAnn = CreateCadGdtAnnotation(name, aeName, id, proGdtType, component);
                        gdtAnn.AddImportedAttributeValue("noteText", noteText);
                        gdtAnn.AddImportedAttributeValue("symbolicNoteText", symbolicNoteText);
                        ExtractAnnotationElemParameters(ownerName, ownerType, ownerId, importOptions, noteIterator, gdtAnn);
                    }
                }
            }
        }

        /// <summary>
        /// Each Envelope element gives four points, p1 to p4, stored as one array, with a name kept
        /// alongside it at the same index.
        /// </summary>
        private static void ExtractQipEnvelopesAsAttributes(XPathNodeIterator annotIterator, ICadGdtAnnotation annotation)
        {
            List<Vector3d[]> qipEnvelope = new List<Vector3d[]>();
            List<String> qipEnvelopeName = new List<String>();
            XPathNodeIterator envelopeIterator = annotIterator.Current.Select("Envelopes/Envelope");
            while (envelopeIterator.MoveNext())
            {
                Vector3d[] p = new Vector3d[4];
                p[0] = QipPoint(ReadString(envelopeIterator, "p1"));
                p[1] = QipPoint(ReadString(envelopeIterator, "p2"));
                p[2] = QipPoint(ReadString(envelopeIterator, "p3"));
                p[3] = QipPoint(ReadString(envelopeIterator, "p4"));
                qipEnvelope.Add(p);
                var eName = ReadString(annotIterator, "name");
                qipEnvelopeName.Add(eName);
            }

            if (qipEnvelope.Count > 0)
            {
                // NumberOfLines is set to the count read in this call, even when the envelopes are
                // appended to ones the annotation already holds.
                annotation.NumberOfLines = qipEnvelope.Count;
                // If the annotation has no envelope list yet, it takes over the new lists;
                // otherwise the new entries are appended in order, so the points and names stay
                // aligned.
                if (annotation.QipEnvelope == null)
                {
                    annotation.QipEnvelope = qipEnvelope;
                    annotation.QipEnvelopeName = qipEnvelopeName;
                }
                else
                {
                    foreach (Vector3d[] q in qipEnvelope)
                    {
                        annotation.QipEnvelope.Add(q);
                    }

                    foreach (String qName in qipEnvelopeName)
                    {
                        annotation.QipEnvelopeName.Add(qName);
                    }
                }
            }
        }

        private static void ProcessSetDatumTags(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            XPathNodeIterator setDatumTagIterator = xPathDocument.CreateNavigator().Select("/PMI/Component//SetDatumTags/SetDatumTag");
            while (setDatumTagIterator.MoveNext())
            {
                String name = ReadString(setDatumTagIterator, "name");
                int id = ReadInt(setDatumTagIterator, "id");
                String ownerName = ReadString(setDatumTagIterator, "ownerName");
                String ownerType = ReadString(setDatumTagIterator, "ownerType");
                int ownerId = ReadInt(setDatumTagIterator, "ownerId");
                String aeName = ReadString(setDatumTagIterator, "aeName");
                ProGdtType proGdtType = GetProGdtTypeFromString(ReadString(setDatumTagIterator, "type"));

                List<ICadGdtAnnotation> annotations = BuildGdtAnnotation(ownerName, ownerType, ownerId, name, aeName, id, proGdtType, ProPlaneType.ProPlane3D, setDatumTagIterator);
                // The fallback runs only when QIP is enabled and a single component matches the
                // owner. It builds the annotation directly and records its dimension attachments
                // before the shared association and parameter steps run.
                if (annotations.Count == 0 && CoreToolkitFactory.Instance.IsQipEnabled)
                {
                    ICadDagComponent component = FindComponentByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
                    if (component != null)
                    {
                        ICadGdtAnnotation gdtAnnotation = BuildNewGdtAnnotation(component, name, aeName, id, proGdtType, ProPlaneType.ProPlane3D);
                        ExtractDatumTagAttachment(gdtAnnotation, setDatumTagIterator);
                        annotations.Add(gdtAnnotation);
                    }
                }

                foreach (ICadGdtAnnotation annotation in annotations)
                {
                    AddDatumAssociation(setDatumTagIterator, "referenceId", "referenceOwnerName", "referenceOwnerType", annotation);
                    ExtractGdtAssociations(setDatumTagIterator, annotation);
                    ExtractAnnotationElemParameters(ownerName, ownerType, ownerId, importOptions, setDatumTagIterator, annotation);
                }
            }
        }

        /// <summary>
        /// Records each DIMENSION association of the tag in WhereIsMyVisualRep, keyed by the tag
        /// annotation with the referenced dimension id. Associations of any other type are ignored.
        /// </summary>
        private static void ExtractDatumTagAttachment(ICadGdtAnnotation datumTag, XPathNodeIterator annotIterator)
        {
            XPathNodeIterator associationIterator = annotIterator.Current.Select("Associations/Association");
            while (associationIterator.MoveNext())
            {
                String type = ReadString(associationIterator, "type");
                int referenceId = ReadInt(associationIterator, "id");
                if (type == "DIMENSION")
                {
                    WhereIsMyVisualRep.Add(datumTag, new ValbezaReferenceId(referenceId, ProGdtType.ProDimension));
                }
            }
        }

        /// <summary>
        /// The XPath here has a single slash, so only SetDatumTags directly under a Component are
        /// visited. For tags tied to a datum plane, each matching component's geometry box is grown
        /// to include the tag. The foot point of the tag triangle is used when found, otherwise the
        /// tag's whole visual box.
        /// </summary>
        private static void PreProcessSetDatumTags(XPathDocument xPathDocument)
        {
            XPathNodeIterator setDatumTagIterator = xPathDocument.CreateNavigator().Select("/PMI/Component/SetDatumTags/SetDatumTag");
            while (setDatumTagIterator.MoveNext())
            {
                String name = ReadString(setDatumTagIterator, "name");
                int id = ReadInt(setDatumTagIterator, "id");
                String ownerName = ReadString(setDatumTagIterator, "ownerName");
                String ownerType = ReadString(setDatumTagIterator, "ownerType");
                int ownerId = ReadInt(setDatumTagIterator, "ownerId");
                if (IsAssociatedToDatumPlane(setDatumTagIterator))
                {
                    String aeName = ReadString(setDatumTagIterator, "aeName");
                    ProGdtType proGdtType = GetProGdtTypeFromString(ReadString(setDatumTagIterator, "type"));
                    List<ICadGdtAnnotation> annotations = BuildGdtAnnotation(ownerName, ownerType, ownerId, name, aeName, id, proGdtType, ProPlaneType.ProPlane3D, setDatumTagIterator);
                    foreach (ICadGdtAnnotation annotation in annotations)
                    {
                        foreach (ICadDagComponent component in FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId))
                        {
                            BBox bbox = GetComponentGeometryBBox(component);
                            BBox bboxOnFootOfDatumTagTriangle = GetBboxOnFootOfDatumTagTriangle(annotation);
                            bbox.Add(!(bboxOnFootOfDatumTagTriangle.IsEmpty()) ? bboxOnFootOfDatumTagTriangle : annotation.VisualRepresentation.GetBBox());
                            // Remove followed by Add replaces any earlier box for the component
                            // and also works when no entry exists yet.
                            ComponentId2GeometryBboxDictionary.Remove(component.Id);
                            ComponentId2GeometryBboxDictionary.Add(component.Id, bbox);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when referenceIsDatumPlane is the literal string false, or when any
        /// association is a non-datum SURFACE or a DIMENSION. Otherwise it returns true, including
        /// when the node has no associations or the attribute is absent.
        /// </summary>
        private static bool IsAssociatedToDatumPlane(XPathNodeIterator nodeIterator)
        {
            if (ReadString(nodeIterator, "referenceIsDatumPlane") == "false")
            {
                return false;
            }

            XPathNodeIterator associationIterator = nodeIterator.Current.Select("Associations/Association");
            while (associationIterator.MoveNext())
            {
                String type = ReadString(associationIterator, "type");
                String isDatumPlane = ReadString(associationIterator, "isDatumPlane");
                if (type == "SURFACE" && isDatumPlane == "false")
                {
                    return false;
                }

                if (type == "DIMENSION")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Treats the last primitive group as the tag triangle and the first two vertices of its
        /// first index list as the legs. The centre of all first-group vertices that match neither
        /// leg within 0.0001 is returned as a one-point box. For example, with first-group vertices
        /// (0,0,0), (2,0,0), (1,1,0) and legs (0,0,0) and (2,0,0), the result is the point (1,1,0).
        /// </summary>
        private static BBox GetBboxOnFootOfDatumTagTriangle(ICadGdtAnnotation annotation)
        {
            BBox point = new BBox();

            // With fewer than two groups there is no separate triangle, so an empty box is
            // returned and the caller falls back to the full visual box.
            if (annotation.VisualRepresentation.PrimitiveGroupCount < 2)
            {
                return point;
            }

            var triangleIndex = annotation.VisualRepresentation.PrimitiveGroupCount - 1;
            IPrimitiveGroup triangleGroup = annotation.VisualRepresentation.PrimitiveGroups.ToList()[triangleIndex];

            if (triangleGroup.VertexIndexData.ToList().Count < 1 || triangleGroup.VertexIndexData.ToList()[0].Count < 1)
            {
                return point;
            }

            Coords3f leg1 = annotation.VisualRepresentation.GetVertex(triangleGroup.VertexIndexData.ToList()[0][0]).ToCoords3f();
            Coords3f leg2 = annotation.VisualRepresentation.GetVertex(triangleGroup.VertexIndexData.ToList()[0][1]).ToCoords3f();

            foreach (var label in annotation.VisualRepresentation.PrimitiveGroups.ToList()[0].VertexIndexData)
            {
                foreach (var i in label)
                {
                    Coords3f coords = annotation.VisualRepresentation.GetVertex(i).ToCoords3f();
                    if (!Vector3f.SameCoords(coords, leg1, 0.0001f) && !Vector3f.SameCoords(coords, leg2, 0.0001f))
                    {
                        point.Add(new Vector3d(coords.x, coords.y, coords.z));
                    }
                }
            }

            // When every first-group vertex matched a leg, the box stays empty and is returned as
            // is.
            if (!point.IsEmpty())
            {
                var result = new BBox();
                result.Add(point.Center());
                return result;
            }

            return point;
        }
    }

}
