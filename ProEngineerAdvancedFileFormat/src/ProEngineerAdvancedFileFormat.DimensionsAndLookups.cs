/*
 * Turns the dimension and layer sections of a parsed PMI XML document into annotations and
 * hidden-geometry marks on CAD components the importer has already created. It also holds the
 * lookups that tie XML owner names, types and ids to those components. ProcessDimensions walks
 * every Dimension element and builds one annotation per matching component through
 * BuildGdtAnnotation and CreateCadGdtAnnotation. It then copies values, datum associations and QIP
 * points onto each annotation. Annotations carry a source id of the form
 * "=[feature,cadType,cadId(pid);type(type)]=", which the ExtractSource helpers parse back when
 * matching annotations and supplemental geometry. Lookups read the shared static
 * OwnerNameToComponentsMap and AllCreatedComponents, so these must be filled before any method
 * here runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class ProEngineerAdvancedFileFormat : CadFileFormat
    {
        /// <summary>
        /// Records the datum names and material conditions of one datum reference of a feature
        /// control frame as imported attributes. It also links the annotation to the supplemental
        /// geometry of each referenced datum. Basic and compound datums are handled independently,
        /// and each only when its name is non-empty.
        /// </summary>
        private static void ReadGtolDatumReference(int gtolIndex,
                                                   XPathNodeIterator datumIterator,
                                                   string datumNumeral, /* one of (very) primary, secondary, or tertiary */
                                                   ICadGdtAnnotation dimension)
        {
            // With QIP enabled the key prefix is just the numeral; otherwise it is made distinct
            // per frame. For gtolIndex 2 and "primary", the basic name is stored under
            // "gt2_primaryBasicDatumName" instead of "primaryBasicDatumName".
            String tag = Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.IsQipEnabled
                ? datumNumeral
                : "gt" + gtolIndex.ToString() + "_" + datumNumeral;

            var basicDatumName = ReadString(datumIterator, "basicDatumName");
            if (!String.IsNullOrEmpty(basicDatumName))
            {
                // The material condition is stored even when it is empty; only the datum name
                // gates this block.
                dimension.AddImportedAttributeValue(tag + "BasicDatumName", basicDatumName);
                dimension.AddImportedAttributeValue(tag + "BasicMaterialCondition", ReadString(datumIterator, "basicMaterialCondition"));
                AddDatumAssociation(datumIterator, "basicDatumId", "basicDatumOwnerName", "basicDatumOwnerType", dimension);
            }

            var compoundDatumName = ReadString(datumIterator, "compoundDatumName");
            if (!String.IsNullOrEmpty(compoundDatumName))
            {
                dimension.AddImportedAttributeValue(tag + "CompoundDatumName", compoundDatumName);
                dimension.AddImportedAttributeValue(tag + "CompoundMaterialCondition", ReadString(datumIterator, "compoundMaterialCondition"));
                AddDatumAssociation(datumIterator, "compoundDatumId", "compoundDatumOwnerName", "compoundDatumOwnerType", dimension);
            }
        }

        /// <summary>
        /// Reads the datum id and owner from attributes of the current datum node and adds a GDT
        /// association for every supplemental geometry whose source cad id matches.
        /// XPathNavigator.GetAttribute returns an empty string for a missing attribute, so a
        /// missing or non-numeric id makes Convert.ToInt32 throw a FormatException. When no
        /// geometry matches, nothing is added.
        /// </summary>
        private static void AddDatumAssociation(XPathNodeIterator datumIterator,
                                                string datumIdString,
                                                string ownerNameString,
                                                string ownerTypeString,
                                                ICadGdtAnnotation dimension)
        {
            var datumId = System.Convert.ToInt32(datumIterator.Current.GetAttribute(datumIdString, ""), System.Globalization.CultureInfo.InvariantCulture);
            var ownerName = datumIterator.Current.GetAttribute(ownerNameString, "");
            var ownerType = datumIterator.Current.GetAttribute(ownerTypeString, "");

            // Loose search: any geometry type and any name, filtered only by owner and source cad
            // id.
            foreach (var supplementalGeometry in FindSupplementalGeometriesLoose(ownerName, ownerType, datumId))
            {
                dimension.AddGdtAssociation(CoreEntityIdFactory.CreateCoreEntityId(supplementalGeometry));
            }
        }

        /// <summary>
        /// Visits the Primary, Secondary and Tertiary child elements of the current GTOL node in
        /// that order. It passes the lowercased element name, such as "primary", as the numeral, so
        /// the attribute keys begin in lower case.
        /// </summary>
        private static void ReadGtolDatumRefs(int gTolIndex,
                                              XPathNodeIterator gtolIterator,
                                              ICadGdtAnnotation dimension)
        {
            foreach (var datumName in new string[] { "Primary", "Secondary", "Tertiary" })
            {
                XPathNodeIterator datumIterator = gtolIterator.Current.Select(datumName);
                while (datumIterator.MoveNext())        // Visit each individual datum metadata (currently only 1)
                {
                    ReadGtolDatumReference(gTolIndex, datumIterator, datumName.ToLower(), dimension);
                }
            }
        }

        /// <summary>
        /// Maps the dimensionType text to the enum. Matching is exact and case-sensitive, and any
        /// other value, including null, gives DimensionType.Unknown.
        /// </summary>
        private static DimensionType GetDimensionType(string dimType)
        {
            switch (dimType)
            {
                case "DIMTYPE_ANGLE":
                    {
                        return DimensionType.Angular;
                    }
                case "DIMTYPE_LINEAR":
                    {
                        return DimensionType.Linear;
                    }
                case "DIMTYPE_RADIUS":
                    {
                        return DimensionType.Radius;
                    }
                case "DIMTYPE_DIAMETER":
                    {
                        return DimensionType.Diameter;
                    }
            }

            return DimensionType.Unknown;
        }

        /// <summary>
        /// Counts newline characters, not text lines: "10\nTYP" splits into two pieces and gives 1,
        /// and a single-line text gives 0. The text must not be null.
        /// </summary>
        private static int GetDimensionNumberOfLines(string dimensionText)
        {
            return dimensionText.Split('\n').Length - 1;
        }

        /// <summary>
        /// Walks every Dimension element under any Dimensions node of a component. For each
        /// component the owner fields resolve to, it creates an annotation and fills in its type,
        /// value, tolerances, flags, text, associations, element parameters and QIP geometry. An
        /// owner that resolves to no component yields no annotation for that element.
        /// </summary>
        private static void ProcessDimensions(System.Xml.XPath.XPathDocument xPathDocument,
                                              ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            System.Xml.XPath.XPathNodeIterator dimensionIterator = xPathDocument.CreateNavigator().Select("/PMI/Component//Dimensions/Dimension");
            while (dimensionIterator.MoveNext())
            {
                string dimensionName = ReadString(dimensionIterator, "name");
                int dimensionId = ReadInt(dimensionIterator, "id");
                string ownerName = ReadString(dimensionIterator, "ownerName");
                string ownerType = ReadString(dimensionIterator, "ownerType");
                int ownerId = ReadInt(dimensionIterator, "ownerId");
                // The type text decides the cad type coded into the annotation's persistent id;
                // unrecognised text becomes Unknown.
                ProGdtType proGdtType = GetProGdtTypeFromString(ReadString(dimensionIterator, "type"));
                string aeName = ReadString(dimensionIterator, "aeName");

                // The 3D plane type makes BuildGdtAnnotation attach primitives built from this
                // element's graphics instead of the flat-to-screen flag.
                foreach (ICadGdtAnnotation dimension in BuildGdtAnnotation(ownerName,
                                                                           ownerType,
                                                                           ownerId,
                                                                           dimensionName,
                                                                           aeName,
                                                                           dimensionId,
                                                                           proGdtType,
                                                                           ProPlaneType.ProPlane3D,
                                                                           dimensionIterator))
                {
                    // set the dimension type first so that nominal value can get parsed correctly
                    var typeString = TransferImportedAttrib("dimensionType", dimensionIterator, dimension);
                    dimension.DimensionType = GetDimensionType(typeString);
                    TransferImportedAttrib("numberOfSignificantDigits", dimensionIterator, dimension);
                    var nominalValue = TransferImportedAttrib("nominalValue", dimensionIterator, dimension);
                    decimal parsedValue;
                    // NominalValue is assigned only when the text parses as a decimal with the
                    // invariant culture and NumberStyles.Float. "12.5" and "1e-3" qualify, while
                    // "12,5", an empty string or null leave the property unassigned. The two
                    // tolerances below follow the same rule.
                    if (decimal.TryParse(nominalValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsedValue))
                    {
                        dimension.NominalValue = nominalValue;
                    }
                    TransferImportedAttrib("displayedValue", dimensionIterator, dimension);
                    TransferImportedAttrib("toleranceType", dimensionIterator, dimension);
                    var upperTolerance = TransferImportedAttrib("upperTolerance", dimensionIterator, dimension);
                    if (decimal.TryParse(upperTolerance, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsedValue))
                    {
                        dimension.UpperTolerance = upperTolerance;
                    }
                    var lowerTolerance = TransferImportedAttrib("lowerTolerance", dimensionIterator, dimension);
                    if (decimal.TryParse(lowerTolerance, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsedValue))
                    {
                        dimension.LowerTolerance = lowerTolerance;
                    }
                    TransferImportedAttrib("isDriving", dimensionIterator, dimension);
                    TransferImportedAttrib("isBaseline", dimensionIterator, dimension);
                    TransferImportedAttrib("isOrdinate", dimensionIterator, dimension);
                    TransferImportedAttrib("isInspection", dimensionIterator, dimension);
                    TransferImportedAttrib("isFractional", dimensionIterator, dimension);
                    TransferImportedAttrib("isReldriven", dimensionIterator, dimension);
                    var text = TransferImportedAttrib("dimensionText", dimensionIterator, dimension);
                    // The line count is derived from the same text just read for dimensionText.
                    dimension.NumberOfLines = GetDimensionNumberOfLines(text);
                    // Associations, element parameters and QIP points are all read from the same
                    // Dimension node, so when an owner resolves to several components, each copy
                    // gets identical data.
                    ExtractGdtAssociations(dimensionIterator, dimension);
                    ExtractAnnotationElemParameters(ownerName, ownerType, ownerId, importOptions, dimensionIterator, dimension);
                    // QIP points are read for every dimension, whether or not QIP is enabled.
                    ExtractQipDimensionInfo(dimensionIterator, dimension);
                }
            }
        }

        /// <summary>
        /// This expects exactly three space-separated numbers, such as "1 2 3". Double spaces, a
        /// missing coordinate or a null input give null. Parsing uses the invariant culture.
        /// </summary>
        private static Vector3d QipPoint(string point)
        {
            if (point != null)
            {
                var vec = point.Split(' ');
                System.Double x, y, z;
                // Each piece is parsed with NumberStyles.Float, so signs and exponents are
                // accepted: "1.5 -2 3e2" gives (1.5, -2, 300).
                if (vec.Length == 3 &&
                    System.Double.TryParse(vec[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) &&
                    System.Double.TryParse(vec[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y) &&
                    System.Double.TryParse(vec[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z))
                    return new Vector3d(x, y, z);
            }

            return null;
        }

        /// <summary>
        /// Copies the seven QIP locations and the dimension normal from the current dimension node.
        /// Any value that is absent, or is not three space-separated numbers, is set to null,
        /// replacing whatever the property held.
        /// </summary>
        private static void ExtractQipDimensionInfo(XPathNodeIterator dimensionIterator,
                                                    ICadGdtAnnotation dimension)
        {
            dimension.QipTextLocation = QipPoint(ReadString(dimensionIterator, "textLocation"));
            dimension.QipArrow1Location = QipPoint(ReadString(dimensionIterator, "arrow1Location"));
            dimension.QipArrow2Location = QipPoint(ReadString(dimensionIterator, "arrow2Location"));
            dimension.QipWitness1Location = QipPoint(ReadString(dimensionIterator, "witness1Location"));
            dimension.QipWitness2Location = QipPoint(ReadString(dimensionIterator, "witness2Location"));
            dimension.QipZExtLineEnd1 = QipPoint(ReadString(dimensionIterator, "zExtLineEnd1"));
            dimension.QipZExtLineEnd2 = QipPoint(ReadString(dimensionIterator, "zExtLineEnd2"));
            var normal = QipPoint(ReadString(dimensionIterator, "dimensionNormal"));
            dimension.QipDimensionNormal = normal is null ? null : normal;
        }

        /// <summary>
        /// Builds the "featureId,cadType,cadId" persistent id for an annotation; feature 7, type 2
        /// and cad id 15 give "7,2,15". It then reads the cad id back with
        /// FormatHelpers.GetCadIdFromPersistentId and throws when that does not return cadId, so
        /// any id returned yields cadId again. A component absent from the owner map gets feature
        /// id -1, as in "-1,2,15".
        /// </summary>
        private static string MakePersistentId(int pmiCadType, int componentId, int cadId)
        {
            int valbezaFeatId = GetValbezaFeatureIdFromComponentId(componentId);
            string stringResult = valbezaFeatId.ToString() + "," + pmiCadType.ToString() + "," + cadId.ToString();
            if (cadId != FormatHelpers.GetCadIdFromPersistentId(stringResult))
                throw new Exception("MakePersistentId");
            return stringResult;
        }

        /// <summary>
        /// Searches every entry of OwnerNameToComponentsMap in turn. The first component with a
        /// matching Id supplies its feature id, and -1 means none matched.
        /// </summary>
        private static int GetValbezaFeatureIdFromComponentId(int componentId)
        {
            foreach (var kvp in OwnerNameToComponentsMap)
            {
                foreach (var item in kvp.Value)
                {
                    if (item.component.Id == componentId)
                    {
                        return item.featId;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Extracts the cad id from a source id such as "=[7,2,15(pid);3(type)]=". The text after
        /// the first "=[" is cut at the first '(' to leave "7,2,15", which is handed to
        /// GetCadIdFromPersistentId. Null, or text without "=[", gives -1.
        /// </summary>
        private static int ExtractSourceCadId(string cadIdString)
        {
            if (cadIdString == null)
                return -1;
            var partsArray = cadIdString.Split(new[] { "=[" }, 2, StringSplitOptions.None);
            if (partsArray.Length == 2)
                return FormatHelpers.GetCadIdFromPersistentId(partsArray[1].Split('(')[0]);
            return -1;
        }

        /// <summary>
        /// Returns the middle field of a "feature,type,cadId" id, e.g. 2 for "7,2,15". Fewer than
        /// three comma-separated fields give -1, and a non-numeric middle field makes
        /// Convert.ToInt32 throw. With the split limit of 3, any further commas stay in the last
        /// field.
        /// </summary>
        private static int GetTypeFromPersistentId(string pid)
        {
            var pidComponents = pid.Split(new[] { "," }, 3, StringSplitOptions.None);
            if (pidComponents.Length != 3)
                return -1;
            return System.Convert.ToInt32(pidComponents[1]);
        }

        /// <summary>
        /// Slices the text the same way as ExtractSourceCadId, but returns the persistent id's type
        /// field. So "=[7,2,15(pid);3(type)]=" yields 2, not the 3 that follows it.
        /// </summary>
        private static int ExtractSourceType(string cadIdString)
        {
            if (cadIdString == null)
                return -1;
            var partsArray = cadIdString.Split(new[] { "=[" }, 2, StringSplitOptions.None);
            if (partsArray.Length == 2)
                return GetTypeFromPersistentId(partsArray[1].Split('(')[0]);
            return -1;
        }

        /// <summary>
        /// Collects supplemental geometry whose source cad id equals datumId, from every component
        /// found for the owner name and type. With SupplementalGeometryType.AnyType the name
        /// filters, and an empty sgName accepts all names; with a specific type only the type
        /// filters and sgName is ignored. No owner match gives an empty list, but an empty
        /// OwnerNameToComponentsMap throws from FindComponentsByOwnerName.
        /// </summary>
        private static IEnumerable<ICadSupplementalGeometry> FindSupplementalGeometries(string datumOwnerName, 
                                                                                        string datumOwnerType, 
                                                                                        int datumId, 
                                                                                        string sgName, 
                                                                                        SupplementalGeometryType suppGeomType)
        {
            var result = new List<ICadSupplementalGeometry>();
            var ownerComponents = FindComponentsByOwnerName(datumOwnerName, datumOwnerType);
            foreach (var component in ownerComponents)
            {
                foreach (var supplementalGeometry in component.SupplementalGeometry)
                {
                    // Geometry whose source id lacks "=[" maps to -1 and so matches only a datum
                    // id of -1.
                    if (ExtractSourceCadId(supplementalGeometry.SourceCadId) == datumId)
                    {
                        if (suppGeomType == SupplementalGeometryType.AnyType)
                        {
                            if (sgName == "" || sgName == supplementalGeometry.Name)
                            {
                                result.Add(supplementalGeometry);
                            }
                        }
                        else
                        {
                            if (supplementalGeometry.SupplementalGeometryType == suppGeomType)
                            {
                                result.Add(supplementalGeometry);
                            }
                        }
                    }
                }
            }
            
            return result;
        }

        private static IEnumerable<ICadSupplementalGeometry> FindSupplementalGeometriesLoose(string datumOwnerName, string ownerType, int datumId)
        {
            return FindSupplementalGeometries(datumOwnerName, ownerType, datumId, "", SupplementalGeometryType.AnyType);
        }

        /// <summary>
        /// Returns the components recorded under the exact, case-sensitive owner name whose stored
        /// type equals GetComponentType(ownerType). Throws when OwnerNameToComponentsMap is empty;
        /// an unknown name returns an empty list.
        /// </summary>
        private static List<ICadDagComponent> FindComponentsByOwnerName(string componentName, string ownerType)
        {
            if (OwnerNameToComponentsMap.Count == 0)
            {
                throw new Exception("ownerNameToComponentsMap not initialized");
            }

            var result = new List<ICadDagComponent>();
            if (OwnerNameToComponentsMap.ContainsKey(componentName))
            {
                foreach (var info in OwnerNameToComponentsMap[componentName])
                {
                    if (info.componentType == GetComponentType(ownerType))
                    {
                        result.Add(info.component);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Prefers components created with the same owner name, type text and id, and returns all
        /// such entries. Only when none match does it fall back to the name-and-type lookup, which
        /// ignores the id and throws if the owner map is empty.
        /// </summary>
        private static List<ICadDagComponent> FindAllComponentsByOwnerNameAndTypeAndId(string componentName, string type, int valbezaId)
        {
            var activeComponents = new List<ICadDagComponent>();
            foreach (var createdComponent in AllCreatedComponents)
            {
                if (createdComponent.ownerName == componentName
                    && createdComponent.type == type
                    && createdComponent.valbezaId == valbezaId)
                {
                    activeComponents.Add(createdComponent.component);
                }
            }
            if (activeComponents.Count > 0)
                return activeComponents;
            return FindComponentsByOwnerName(componentName, type);
        }

        /// <summary>
        /// Returns the first created component matching name, type and id. Failing that, it returns
        /// the first matching only name and type, whatever its id, and null when neither exists.
        /// Unlike the list version, it never consults OwnerNameToComponentsMap.
        /// </summary>
        private static ICadDagComponent FindComponentByOwnerNameAndTypeAndId(string componentName, string type, int valbezaId)
        {
            foreach (var createdComponent in AllCreatedComponents)
            {
                if (createdComponent.ownerName == componentName
                    && createdComponent.type == type
                    && createdComponent.valbezaId == valbezaId)
                    return createdComponent.component;
            }
            foreach (var createdComponent in AllCreatedComponents)
            {
                if (createdComponent.ownerName == componentName
                    && createdComponent.type == type)
                    return createdComponent.component;
            }
            return null;
        }

        /// <summary>
        /// Tries the close match first and falls back to the sloppy rule only when it fails.
        /// </summary>
        private static bool ComponentNameMatchesMangledStepName(ICadDagComponent component, string stepName)
        {
            if (ComponentNameCloselyMatchesMangledStepName(component, stepName))
                return true;
            return ComponentNameSloppyMatchesMangledStepName(component.Name, stepName);
        }

        /// <summary>
        /// Names are compared lower-cased and ordinally. Beyond equality, a part matches when
        /// either name equals the other followed by ".prt" or "_af", plus anything after. So part
        /// "bracket.prt" matches step name "BRACKET", and part "bracket" matches "BRACKET_AF_1".
        /// Assemblies use ".asm", "_af" and "_asm"; any other component kind matches only on
        /// equality.
        /// </summary>
        private static bool ComponentNameCloselyMatchesMangledStepName(ICadDagComponent component, string stepName)
        {
            if (component.Name.ToLower().Equals(stepName.ToLower(), StringComparison.Ordinal))
                return true;
            if (component is ICadPart)
            {
                var suffixes = new[] { ".prt", "_af" };
                foreach (string suffix in suffixes)
                {
                    if (component.Name.ToLower().StartsWith(stepName.ToLower() + suffix.ToLower(), StringComparison.Ordinal) ||
                        stepName.ToLower().StartsWith(component.Name.ToLower() + suffix.ToLower(), StringComparison.Ordinal))
                        return true;
                }
            }
            else if (component is ICadAssembly)
            {
                var suffixes = new[] { ".asm", "_af", "_asm" };
                foreach (string suffix in suffixes)
                {
                    if (component.Name.ToLower().StartsWith(stepName.ToLower() + suffix.ToLower(), StringComparison.Ordinal) ||
                        stepName.ToLower().StartsWith(component.Name.ToLower() + suffix.ToLower(), StringComparison.Ordinal))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only step names exactly 31 characters long are considered. The text after the last "_AF"
        /// must be accepted by Int32.TryParse, so a name ending in "_AF" itself fails. The part
        /// before "_AF" must then be a case-insensitive prefix of the component name. For
        /// "ABCDEFGHIJKLMNOPQRSTUVWXYZ_AF12", "12" parses, and any component whose upper-cased name
        /// starts with the 26 letters matches.
        /// </summary>
        public static bool ComponentNameSloppyMatchesMangledStepName(string componentName, string stepName)
        {
            /*
		<PARAM nam="part_name" typ="text_pl">
			<VALUE>0.036053_in_barstock_long_af</VALUE>
		</PARAM>
		....
		<STEP_DATA stepfile="C:\tmp\00.36053.stp">
			<MODEL type="BODY">
				<ELEM nam="cadId">2050228761</ELEM>
				<ELEM nam="cadType">null</ELEM>
				<ELEM nam="colorId">5</ELEM>
				<ELEM nam="name">MFG_P_036053_IN_BARSTOCK_LONG_AF_1=[51(pid);5(type)]=</ELEM>
				<ELEM nam="orientation">54671654184042</ELEM>
			</MODEL>
		</STEP_DATA>	            
	*/
            if (stepName.Length == 31)
            {
                var suffixIndex = stepName.LastIndexOf("_AF", StringComparison.Ordinal);
                if (suffixIndex != -1)
                {
                    if (!Int32.TryParse(stepName.Substring(suffixIndex + 3), out int suffixNumber))
                        return false;
                    var truncated = stepName.Substring(0, suffixIndex);
                    return componentName.ToUpper().StartsWith(truncated.ToUpper());
                }
            }
            return false;
        }

        /// <summary>
        /// Searches the product's parts or assemblies, limited to those whose ActionId equals
        /// importActionId, for names matching componentName. All close matches are returned; the
        /// sloppy rule is tried only when there are none, so the two kinds never mix. A type other
        /// than "PART" or "ASSEMBLY" only writes to the console and returns an empty list.
        /// </summary>
        private static IEnumerable<ICadDagComponent> FindComponentsByMangledStepName(ICadProduct product, string componentName, string type, int importActionId)
        {
            var foundComponents = new List<ICadDagComponent>();
            if (type == "PART")
            {
                foreach (var part in product.Parts)
                {
                    if (part.ActionId == importActionId && ComponentNameCloselyMatchesMangledStepName(part, componentName))
                        foundComponents.Add(part);
                }
                if (foundComponents.Count == 0)
                {
                    foreach (var part in product.Parts)
                    {
                        if (part.ActionId == importActionId && ComponentNameSloppyMatchesMangledStepName(part.Name, componentName))
                            foundComponents.Add(part);
                    }
                }
            }
            else if (type == "ASSEMBLY")
            {
                foreach (var assembly in product.Assemblies)
                {
                    if (assembly.ActionId == importActionId && ComponentNameCloselyMatchesMangledStepName(assembly, componentName))
                        foundComponents.Add(assembly);
                }
                if (foundComponents.Count == 0)
                {
                    foreach (var assembly in product.Assemblies)
                    {
                        if (assembly.ActionId == importActionId && ComponentNameSloppyMatchesMangledStepName(assembly.Name, componentName))
                            foundComponents.Add(assembly);
                    }
                }
            }
            else
            {
                Console.WriteLine("Bad component type: " + type + " on " + componentName);
            }
            if (foundComponents.Count == 0)
                Console.WriteLine(componentName + " foundComponents NONE");

            return foundComponents;
        }

        /// <summary>
        /// Finds annotations on the owner's components whose source cad id equals gdtId. For an
        /// Unknown type, the annotation name must equal gdtName. Otherwise the type field parsed
        /// from the source id must equal GetJtkPmiCadTypeValue(gdtType), the value
        /// CreateCadGdtAnnotation writes into the persistent id, and the name is ignored. Component
        /// lookup honours ownerId first, as FindAllComponentsByOwnerNameAndTypeAndId does.
        /// </summary>
        private static List<ICadGdtAnnotation> FindGdtAnnotation(string ownerName, string ownerType, int ownerId, 
            int gdtId, string gdtName, ProGdtType gdtType)
        {
            var result = new List<ICadGdtAnnotation>();
            var components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
            foreach (var component in components)
            {
                foreach (var gdtAnnotation in component.GdtAnnotations)
                {
                    // Both values come from the same source id text; an annotation without "=["
                    // gives -1 for both.
                    int id = ExtractSourceCadId(gdtAnnotation.SourceCadId);
                    int type = ExtractSourceType(gdtAnnotation.SourceCadId);
                    if (id == gdtId)
                    {
                        if (gdtType == ProGdtType.Unknown)
                        {
                            if (gdtAnnotation.Name == gdtName)
                            {
                                result.Add(gdtAnnotation);
                            }
                        }
                        else
                        {
                            if (type == GetJtkPmiCadTypeValue(gdtType))
                            {
                                result.Add(gdtAnnotation);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same matching rules as FindGdtAnnotation, but takes components only from the
        /// owner map by name and type. Annotations on every component with that owner are searched,
        /// whatever its id.
        /// </summary>
        private static List<ICadGdtAnnotation> FindGdtAnnotationIgnoreOwnerId(string ownerName, string ownerType, int gdtId, string gdtName, ProGdtType gdtType)
        {
            var result = new List<ICadGdtAnnotation>();
            var components = FindComponentsByOwnerName(ownerName, ownerType);
            foreach (var component in components)
            {
                foreach (var gdtAnnotation in component.GdtAnnotations)
                {
                    int id = ExtractSourceCadId(gdtAnnotation.SourceCadId);
                    int type = ExtractSourceType(gdtAnnotation.SourceCadId);
                    if (id == gdtId)
                    {
                        if (gdtType == ProGdtType.Unknown)
                        {
                            if (gdtAnnotation.Name == gdtName)
                            {
                                result.Add(gdtAnnotation);
                            }
                        }
                        else
                        {
                            if (type == GetJtkPmiCadTypeValue(gdtType))
                            {
                                result.Add(gdtAnnotation);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Maps the XML type text case-sensitively. Anything unlisted, including null, gives
        /// Unknown, which makes the annotation finders match by name instead of type.
        /// </summary>
        private static ProGdtType GetProGdtTypeFromString(string typeStr)
        {
            switch (typeStr)
            {
                case "DIMENSION":
                    {
                        return ProGdtType.ProDimension;
                    }
                case "REF_DIMENSION":
                    {
                        return ProGdtType.ProRefDimension;
                    }
                case "SYMBOL_INSTANCE":
                    {
                        return ProGdtType.ProSymbolInstance;
                    }
                case "SET_DATUM_TAG":
                    {
                        return ProGdtType.ProDatumFeatureSymbol;
                    }
                case "NOTE":
                    {
                        return ProGdtType.ProNote;
                    }
                case "GTOL":
                    {
                        return ProGdtType.ProFeatureControlFrame;
                    }
                case "SURF_FIN":
                    {
                        return ProGdtType.ProSurfaceFinish;
                    }
                default:
                    {
                        return ProGdtType.Unknown;
                    }
            }
        }

        /// <summary>
        /// Creates one annotation per component resolved for the owner, each with its own
        /// persistent id and each registered on its component. Flat-to-screen annotations get the
        /// "displayFlatToScreen" attribute and no visual representation. Otherwise primitives are
        /// built from the graphics under the current XML node, once for each component. An
        /// unresolved owner returns an empty list.
        /// </summary>
        private static List<ICadGdtAnnotation> BuildGdtAnnotation(string ownerName, 
                                                                  string ownerType,
                                                                  int ownerId,
                                                                  string annotName,
                                                                  string aeName,
                                                                  int gdtId, 
                                                                  ProGdtType proGdtType, 
                                                                  ProPlaneType planeType,
                                                                  XPathNodeIterator annotIterator)
        {
            var createdGdtAnnotations = new List<ICadGdtAnnotation>();
            var components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
            foreach (var component in components)
            {
                var createdGdtAnnotation = CreateCadGdtAnnotation(annotName, aeName, gdtId, proGdtType, component);
                createdGdtAnnotations.Add(createdGdtAnnotation);
                if (planeType == ProPlaneType.ProPlaneFlatToScreen)
                {
                    createdGdtAnnotation.AddImportedAttributeValue("displayFlatToScreen", true);
                }
                else
                {
                    createdGdtAnnotation.VisualRepresentation = (Selmevex.Core.Framework.Primitives.Primitives)MakePrimitivesFromGraphics(annotIterator);
                }
            }
            return createdGdtAnnotations;
        }

        /// <summary>
        /// Single-component variant that reads no graphics: a non-flat annotation is returned with
        /// no visual representation set here.
        /// </summary>
        private static ICadGdtAnnotation BuildNewGdtAnnotation(ICadDagComponent component, 
                                                               string annotName,
                                                               string aeName,
                                                               int gdtId, 
                                                               ProGdtType proGdtType, 
                                                               ProPlaneType planeType)
        {
            var createdGdtAnnotation = CreateCadGdtAnnotation(annotName, aeName, gdtId, proGdtType, component);
            if (planeType == ProPlaneType.ProPlaneFlatToScreen)
            {
                createdGdtAnnotation.AddImportedAttributeValue("displayFlatToScreen", true);
            }
            return createdGdtAnnotation;
        }

        /// <summary>
        /// Wraps the persistent id as "=[&lt;pid&gt;(pid);&lt;type&gt;(type)]=", e.g.
        /// "=[7,2,15(pid);3(type)]=", the shape ExtractSourceCadId and ExtractSourceType parse. It
        /// then creates the annotation on the component with that id, names it and registers it.
        /// The published name falls back to annotName when aeName is null or empty. If
        /// MakePersistentId throws, nothing is created or added.
        /// </summary>
        private static ICadGdtAnnotation CreateCadGdtAnnotation(string annotName,
                                                                string aeName,
                                                                int gdtId,
                                                                ProGdtType proGdtType,
                                                                ICadDagComponent component)
        {
            var idStr = MakePersistentId(GetJtkPmiCadTypeValue(proGdtType), component.Id, gdtId);
            var pidStr = string.Format(System.Globalization.CultureInfo.InvariantCulture,"=[{0}(pid);{1}(type)]=",
                                                                idStr, GetJtkPmiTypeValue(proGdtType));
            var createdAnnot = component.CreateCadGdtAnnotation(pidStr, GetGdtType(proGdtType));
            createdAnnot.Name = annotName;
            createdAnnot.PublishedName = String.IsNullOrEmpty(aeName) ? createdAnnot.Name : aeName;
            component.AddGdt(createdAnnot);
            return createdAnnot;
        }

        /// <summary>
        /// Returns an empty list when no components have been created. Otherwise it returns a
        /// one-element list holding the result of FindComponentByOwnerNameAndTypeAndId, which is
        /// null when nothing matches by name and type.
        /// </summary>
        private static List<ICadDagComponent> FindNamedPartForMeshReplace(string partName, string type, int valbezaId)
        {
            List<ICadDagComponent> result = new List<ICadDagComponent>();
            if (AllCreatedComponents.Count > 0)
            {
                result.Add(FindComponentByOwnerNameAndTypeAndId(partName, type,valbezaId));
            }
            return result;
        }

        /// <summary>
        /// Gathers views with exactly the given name from every component resolved for the owner.
        /// Finding none, or more than one, only writes a console message, and all matches are still
        /// returned.
        /// </summary>
        private static IEnumerable<INamedView> FindNamedViews(string ownerName, string ownerType, int ownerId, string viewName)
        {
            var result = new List<INamedView>();
            var components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
            foreach (var component in components)
            {
                result.AddRange(component.Views.Where(view => view.Name == viewName));
            }

            if (result.Count == 0)
                Console.WriteLine("foundViews None");
            if (result.Count > 1)
                Console.WriteLine("foundViews Multiple");
            return result;
        }

        /// <summary>
        /// Marks supplemental geometry as hidden when it lies on a blanked layer. Component
        /// elements are visited in document order, and a blanked layer is recorded in
        /// BlankNamedLayers for each of its components before its items are read. A layer of the
        /// same name on a later component counts as blanked when a recorded component contains it
        /// as an assembly descendant. A parent must therefore appear before its children in the XML
        /// for its blanking to carry down.
        /// </summary>
        private void ProcessLayers(System.Xml.XPath.XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences proeImportPreferences)
        {
            if (proeImportPreferences.SupplementalGeometryImportScope == EScope.None)
                return;
            System.Xml.XPath.XPathNodeIterator componentIterator = xPathDocument.CreateNavigator().Select("/PMI/Component");
            while (componentIterator.MoveNext())
            {
                var ownerName = ReadString(componentIterator, "ownerName");
                var ownerType = ReadString(componentIterator, "ownerType");
                var ownerId = ReadInt(componentIterator, "ownerId");

                var components = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);
                System.Xml.XPath.XPathNodeIterator layerIterator = componentIterator.Current.Select("Layers/Layer");
                while (layerIterator.MoveNext())
                {
                    string layerName = ReadString(layerIterator, "name");
                    Console.WriteLine(layerName);
                    var layerDisplay = ReadString(layerIterator, "layerDisplay");
                    // Every component for this owner gets its own entry, so descendants of any of
                    // them inherit the blanking.
                    if (layerDisplay == "LAYER_TYPE_BLANK")
                    {
                        foreach (ICadDagComponent component in components)
                        {
                            BlankNamedLayers.Add(new BlankLayer(layerName, component));
                        }
                    }                    

                    // Items are read either because this layer is blanked itself, or because an
                    // ancestor component blanked a layer with the same name.
                    if (layerDisplay == "LAYER_TYPE_BLANK" || IsBlankedByParentComponent(layerName, components))
                    {
                        System.Xml.XPath.XPathNodeIterator layerItemIterator = layerIterator.Current.Select("LayerItem");

                        /*
                          <Layer>
                            <name> Implicit FEATURE Layer </name>
                            <id> 0 </id>
                            <layerDisplay> LAYER_TYPE_BLANK </layerDisplay>
                            <!-- 0: blank,  1: unblank -->
                            <layerType> 2 </layerType>
                            <!-- standard layer, state layer, drawing layer, 3D layer, 3D snapshot layer. 0: normal ,1: state, 2: drawing, 3: 3D, 4: 3D snapshot -->
                            <LayerItem>
                              <ownerName> Max_20_frame_9B </ownerName>
                              <ownerType> FEATURE </ownerType>
                              <ownerId> 20 </ownerId>
                              <type> DATUM_POINT </type>
                              <!-- enumerated way of identifying entity type within geometry -->
                              <id> 0 </id>
                              <!-- non zero means part of the layer. e.g. 8 is the id for a particular datum_plane in this example -->
                              <typeId> 590799 </typeId>
                              <!--  id used almost like a type_id but does indicate the specific pmi within a set. e.g. 590799 may be the type_id for all dimensions within a feature -->
                            </LayerItem>
                          </Layer>
                        */

                        while (layerItemIterator.MoveNext())
                        {
                            // Each item names its own owner, which may differ from the enclosing
                            // component, and its geometry is looked up on every component that
                            // owner resolves to.
                            var layerItemOwnerName = ReadString(layerItemIterator, "ownerName");
                            var layerItemOwnerType = ReadString(layerItemIterator, "ownerType");
                            var layerItemOwnerId = ReadInt(layerItemIterator, "ownerId");
                            var allLayerItemComponents = FindAllComponentsByOwnerNameAndTypeAndId(layerItemOwnerName, layerItemOwnerType, layerItemOwnerId);
                            foreach (var layerItemComponent in allLayerItemComponents)
                            {
                                // The type, id and name come from the same item node, so each
                                // component is searched with the same criteria.
                                var supplementalGeometryType = ReadString(layerItemIterator, "type");
                                var supplementalGeometryId = ReadInt(layerItemIterator, "id");
                                var supplementalGeometryName = ReadString(layerItemIterator, "name");
                                var supplementalGeometries = FindSupplementalGeometryOnComponent(layerItemComponent,
                                                                                                 supplementalGeometryName,
                                                                                                 supplementalGeometryId,
                                                                                                 supplementalGeometryType);
                                foreach (var supplementalGeometry in supplementalGeometries)
                                {
                                    // The key check stops repeated items, or one item reached
                                    // through several components, from adding the same geometry
                                    // twice.
                                    if (!SupplementalGeometryIsHidden.ContainsKey(supplementalGeometry))
                                    {
                                        SupplementalGeometryIsHidden.Add(supplementalGeometry, true);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when a layer with this name was recorded as blank on a component that has
        /// any of the given components below it in its assembly tree. A component is not its own
        /// descendant, so a layer blanked directly is caught by the layerDisplay test in
        /// ProcessLayers, not here.
        /// </summary>
        private bool IsBlankedByParentComponent(string layerName, List<ICadDagComponent> components)
        {
            foreach (var blankLayer in BlankNamedLayers)
            {
                if (blankLayer.layerName == layerName)
                {
                    foreach (var component in components)
                    {
                        if (IsChildComponent(blankLayer.component, component))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks an assembly's instances depth-first, comparing referenced entities by Id at every
        /// level. A part, or any other non-assembly parent, returns false. A sub-assembly used in
        /// several places is walked again each time it occurs.
        /// </summary>
        private bool IsChildComponent(ICadDagComponent parentComponent, ICadDagComponent childComponent)
        {
            if (parentComponent is ICadAssembly parentAssembly)
            {
                foreach (var instance in parentAssembly.Instances)
                {
                    if (instance.ReferencedEntity.Id == childComponent.Id)
                    {
                        return true;
                    }
                    if (IsChildComponent(instance.ReferencedEntity, childComponent))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
