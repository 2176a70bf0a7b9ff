/*
 * Exports a CAD document as a 3DXML package, which is a zip archive holding three kinds of file: a
 * product-structure XML file named after the destination, one .3DRep XML file per exported part,
 * and a Manifest.xml naming that root file. WriteTo3dXml first test-opens the destination.
 * WriteCadDocument then resets the per-export state, writes every file into a fresh temporary
 * folder, zips the folder into the destination and deletes the folder. The product structure is
 * written by walking recursively from the root component. Assemblies emit an Instance3D for each
 * live instance and recurse into it, while parts emit an InstanceRep/ReferenceRep pair plus their
 * .3DRep file. The fields entityIdIsVisitedMap, highestId and someMeshDataWasExported are shared
 * by this walk, and WriteCadDocument resets them at the start of every export.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Linq;


using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Primitives.Mesh;
using System.IO.Compression;
using Selmevex.Core.Framework.DynamicObjectModel;
using System.Globalization;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Formats;
namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class Ds3dXmlExporter
    {
        /// <summary>
        /// Unique temporary folder that holds the generated files until they are zipped; built in
        /// WriteCadDocument and read by every file-writing method.
        /// </summary>
        private string tempFolderName;
        private string TempFolderName {
            get { return tempFolderName; }
            set { tempFolderName = value; }
        }
        /// <summary>
        /// Destination file name, reused as the name of the product-structure file inside the
        /// archive and as the text of the manifest's Root element.
        /// </summary>
        private string rootNodeName;
        private string RootNodeName {
            get { return rootNodeName; }
            set { rootNodeName = value; }
        }
        /// <summary>
        /// Next id for generated InstanceRep and ReferenceRep elements; each part consumes two
        /// consecutive values.
        /// </summary>
        int highestId;
        // Export.
        private Dictionary<int, string> entityIdIsVisitedMap = new Dictionary<int, string>();
        /// <summary>
        /// Set by WritePolygonRep when at least one mesh is written; WriteTo3dXml reads it after
        /// the export to decide on the no-tessellation warning.
        /// </summary>
        bool someMeshDataWasExported = false;

        /// <summary>
        /// Probes writability by opening a write stream and closing it at once; on failure it
        /// returns with ErrorMessage set and Success never set to true.
        /// </summary>
        public IOutputArgs CheckDestination(string inFileName)
        {
            IOutputArgs outArgs = new CoreOutputArgs();
            var fileConnector = new CoreFileConnector();
            fileConnector.FilePath = inFileName;
            if (!fileConnector.OpenWriteStream())
            {
                outArgs.ErrorMessage = "Cannot open file " + inFileName;
                return outArgs;
            }

            fileConnector.CloseStream();
            outArgs.Success = true;
            return outArgs;
        }

        /// <summary>
        /// Any exception from the probe or the export becomes Success = false with the exception
        /// message. Callers must check ErrorMessage even on success, because a mesh-less export
        /// still succeeds but carries a warning.
        /// </summary>
        public IOutputArgs WriteTo3dXml(ICadDocument cadDocument, String inFileName, Ds3dXmlExportOptions exportOptions)
        {
            IOutputArgs outArgs = new CoreOutputArgs();
            try
            {
                // The probe's result replaces outArgs, so its Success value decides whether the
                // export runs at all.
                outArgs = CheckDestination(inFileName);
                if (!outArgs.Success)
                    return outArgs;
                WriteCadDocument(cadDocument, inFileName, exportOptions);
            }
            catch (Exception e)
            {
                outArgs.Success = false;
                outArgs.ErrorMessage = e.Message;
            }
            // The warning is only considered after a successful export; a failed export keeps its
            // exception message.
            if (outArgs.Success && !someMeshDataWasExported)
            {
                outArgs.ErrorMessage = "The file was exported but contains no tessellation data.\r\nPlease modify the recipe to import the data as Tessellated BREP rather than BREP or apply a simplify action.";
            }
            return outArgs;
        }
        private void WriteCadDocument(ICadDocument cadDocument, String inFileName, Ds3dXmlExportOptions exportOptions)
        {
            // Generated ids start above every document id; for example, HighestAllocatedId 500
            // gives the first InstanceRep id 1235067 and its ReferenceRep 1235068.
            highestId = cadDocument.HighestAllocatedId + 1234567;
            // Resetting here lets one exporter instance run several exports without carrying
            // visited components or the mesh flag over.
            entityIdIsVisitedMap = new Dictionary<int, string>();
            someMeshDataWasExported = false;

            // GetTempFileName yields a unique name and creates that file. Deleting the file and
            // appending the destination file name turns the name into a folder path that cannot
            // collide with the file.
            string newTempFileName = Path.GetTempFileName();
            File.Delete(newTempFileName);
            TempFolderName = newTempFileName + Path.GetFileName(inFileName);
            // Clears any leftover folder with the same path so stale .3DRep files cannot end up in
            // the archive.
            if (Directory.Exists(TempFolderName))
            {
                Directory.Delete(TempFolderName, true);
            }

            Directory.CreateDirectory(TempFolderName);
            // Must be set before WriteModel_3dxml and WriteManifest, because both use it as a file
            // name or content.
            RootNodeName = Path.GetFileName(inFileName);

            // Write all .3dxml , .3DRep and the manifest into the temp folder.
            WriteModel_3dxml(cadDocument, exportOptions);
            WriteManifest();

            // Compress the contents of that temporary folder to the specified .3dxml destination file.
            ZipTemporaryFolderToNamedFile(TempFolderName, inFileName);

            // Delete the temporary folder (and its contents).
            if (Directory.Exists(TempFolderName))
                Directory.Delete(TempFolderName, true);

            entityIdIsVisitedMap.Clear ();
        }

        /// <summary>
        /// Writes the root XML file: the Header, then the ProductStructure, then an optional
        /// DefaultView, all inside Model_3dxml.
        /// </summary>
        private void WriteModel_3dxml(ICadDocument cadDocument, Ds3dXmlExportOptions exportOptions)
        {    
            string skeletonFileName = TempFolderName + Path.DirectorySeparatorChar + RootNodeName;
            // The file is named after the destination, so the archive's entry point carries the
            // same name as the .3dxml file.
            XmlTextWriter xmlWriter = new XmlTextWriter(skeletonFileName, System.Text.Encoding.UTF8);
            if (xmlWriter.BaseStream == null || !xmlWriter.BaseStream.CanWrite)
                throw new Exception("Cannot write file " + skeletonFileName);

            xmlWriter.Formatting = Formatting.Indented;
            xmlWriter.WriteStartDocument();

            xmlWriter.WriteStartElement("Model_3dxml");
            xmlWriter.WriteAttributeString("xmlns", null, "http://www.3ds.com/xsd/3DXML");
            xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xmlWriter.WriteAttributeString("xsi", "schemaLocation", null, "http://www.3ds.com/xsd/3DXML E:\\_MJJ\\3DXML\\Development\\R1.X+1\\XSD\\WK16-LOD\\3dxml.xsd");
            xmlWriter.WriteAttributeString("xmlns", "xlink", null, "http://www.w3.org/1999/xlink");

            WriteHeader3dXml(xmlWriter);

            WriteProductStructure(xmlWriter, cadDocument, exportOptions);

            WriteDefaultView(xmlWriter, cadDocument);

            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndDocument();

            xmlWriter.Close();

        }

        /// <summary>
        /// The DefaultView element is omitted entirely when the product has no view flagged
        /// IsDefault.
        /// </summary>
        private void WriteDefaultView(XmlTextWriter xmlWriter, ICadDocument cadDocument)
        {

            var namedView = GetDefaultView(cadDocument);
            if (namedView != null)
            {
                xmlWriter.WriteStartElement("DefaultView");
                WriteViewpoint(xmlWriter, namedView);
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns the first view flagged IsDefault, or null when there is none.
        /// </summary>
        private INamedView GetDefaultView(ICadDocument cadDocument)
        {
            var defaultView = cadDocument.GetProduct()
                .Views.FirstOrDefault(view => view.IsDefault);
            return defaultView;
        }

        /// <summary>
        /// Writes a perspective or parallel viewpoint. The right vector is derived from the sight
        /// and up vectors. Target distance is multiplied by 1000 (2.5 becomes 2500), while the
        /// field of view and window size are written unscaled.
        /// </summary>
        private void WriteViewpoint(XmlTextWriter xmlWriter, ICameraSettings view)
        {
            var rightVector = view.ViewDirection.Cross(view.UpVector);
            xmlWriter.WriteStartElement("Viewpoint");
            if (view.Projection == EViewProjectionMode.Perspective)
            {
                xmlWriter.WriteAttributeString("xsi", "type", null, "PerspectiveViewpointType");
                // Values use invariant culture, as in WriteMatrix.
                xmlWriter.WriteAttributeString("targetDistance", (view.TargetDistance * 1000f).ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("fieldOfView", view.FieldOfView.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                xmlWriter.WriteAttributeString("xsi", "type", null, "ParallelViewpointType");
                xmlWriter.WriteAttributeString("targetDistance", (view.TargetDistance * 1000f).ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("visualizedHeight", view.WindowSize.ToString(CultureInfo.InvariantCulture));
            }
            WriteVector3d(xmlWriter, "Position", view.Position);
            WriteVector3d(xmlWriter, "Sight", view.ViewDirection);
            WriteVector3d(xmlWriter, "Right", rightVector);
            WriteVector3d(xmlWriter, "Up", view.UpVector);
            xmlWriter.WriteEndElement();

        }

        /// <summary>
        /// Writes the three components of the vector separated by single spaces, each multiplied by
        /// 1000; for example, (0.25, 0, 1) becomes "250 0 1000".
        /// </summary>
        private void WriteVector3d(XmlTextWriter xmlWriter, string attribName, Vector3d coord)
        {
            xmlWriter.WriteStartElement(attribName);
            double thousand = 1;
            if (coord != null)
                thousand = 1000;
            xmlWriter.WriteValue(coord.X * thousand);
            xmlWriter.WriteWhitespace(" ");
            xmlWriter.WriteValue(coord.Y * thousand);
            xmlWriter.WriteWhitespace(" ");
            xmlWriter.WriteValue(coord.Z * thousand);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Header text comes from the environment: the current user name and today's date formatted
        /// as yyyy-MM-dd.
        /// </summary>
        private void WriteHeader3dXml(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Header");
            xmlWriter.WriteElementString("SchemaVersion", "4.0");
            xmlWriter.WriteElementString("Author", Environment.UserName);
            xmlWriter.WriteElementString("Generator", "Selmevex CORE");
            xmlWriter.WriteElementString("Created", System.DateTime.Today.ToString("yyyy-MM-dd"));
            xmlWriter.WriteEndElement();

        }
        
        /// <summary>
        /// The root attribute carries the root component's id, and the recursive walk from that
        /// same component fills the element.
        /// </summary>
        private void WriteProductStructure(XmlTextWriter xmlWriter, ICadDocument cadDocument, Ds3dXmlExportOptions exportOptions)
        {
            xmlWriter.WriteStartElement("ProductStructure");
            xmlWriter.WriteAttributeString("root", cadDocument.GetProduct().RootComponentForExport.Id.ToString());
            WriteComponentReference3D(xmlWriter, cadDocument.GetProduct().RootComponentForExport, cadDocument, exportOptions);
            xmlWriter.WriteEndElement();

        }
        /// <summary>
        /// The visited map makes a component shared by several instances emit one Reference3D and,
        /// for a part, one .3DRep file. Reference3D is closed before any children are written, so
        /// Instance3D and InstanceRep elements become siblings linked only by ids. Components that
        /// are neither assemblies nor parts get a Reference3D alone.
        /// </summary>
        private void WriteComponentReference3D(XmlTextWriter xmlWriter, ICadDagComponent component, ICadDocument cadDocument, Ds3dXmlExportOptions exportOptions)
        {
            if (!entityIdIsVisitedMap.ContainsKey(component.Id))
            {
                entityIdIsVisitedMap.Add(component.Id, component.PublishedName);

                xmlWriter.WriteStartElement("Reference3D");
                xmlWriter.WriteAttributeString("xsi", "type", null, "Reference3DType");
                xmlWriter.WriteAttributeString("id", component.Id.ToString());
                xmlWriter.WriteAttributeString("name", component.PublishedName);
                xmlWriter.WriteEndElement();
                if (component is ICadAssembly)
                {
                    ICadAssembly ap = (ICadAssembly)component;
                    // Each instance writes its Instance3D and then recurses into the component it
                    // references, so the output interleaves instances and references depth-first.
                    foreach (ICadInstance instance in ap.Instances)
                        WriteInstance3D(xmlWriter, instance, ap, cadDocument, exportOptions);
                }
                else if (component is ICadPart )
                {
                    ICadPart ap = (ICadPart)component;
                    WriteInstanceRepAndReferenceRep(xmlWriter, ap);

                }

            }
        }

        /// <summary>
        /// Emits one GeneralAttribute for each non-deleted attribute that has both a display name
        /// and a text value and whose data type GetXsdType maps. Other attributes are skipped
        /// silently, and the wrapper element is written even when it ends up empty.
        /// </summary>
        private void WriteDagAttributes(XmlTextWriter xmlWriter, ICadDagComponent component)
        {
            xmlWriter.WriteStartElement("GeneralAttributes");

            foreach (IDynamicAttributeType ifcAttrib in component.AttributesNotDeleted)
            {
                var name = ifcAttrib.DisplayName;
                var val = component.GetAttributeValueAsText(ifcAttrib.Id);

                if (name != null && val != null)
                {
                    var xsdType = GetXsdType(ifcAttrib.DataType);

                    if (xsdType != "unknown")
                    {
                        xmlWriter.WriteStartElement("GeneralAttribute");
                        xmlWriter.WriteAttributeString("name", name);
                        xmlWriter.WriteAttributeString("xsi", "type", null, xsdType);
                        xmlWriter.WriteAttributeString("value", val);
                        xmlWriter.WriteEndElement();
                    }
                }
            }

            xmlWriter.WriteEndElement();

        }
        /// <summary>
        /// Matches the exact runtime type only, so any type not listed returns "unknown", which
        /// WriteDagAttributes treats as "skip".
        /// </summary>
        static string GetXsdType(Type type)
        {
            if (type == typeof(string))
                return "xsd:string";
            if (type == typeof(int))
                return "xsd:int";
            if (type == typeof(long))
                return "xsd:long";
            if (type == typeof(float))
                return "xsd:float";
            if (type == typeof(double))
                return "xsd:double";
            if (type == typeof(bool))
                return "xsd:boolean";
            if (type == typeof(DateTime))
                return "xsd:time";
            return "unknown";
        }

        /// <summary>
        /// Names the file from the sanitized published name, the part id and ".3DRep". For a part
        /// with id 42 this gives SanitizeName(name) + "_42.3DRep", returned as "urn:3DXML:" plus
        /// that name. The id keeps two parts whose names sanitize alike in separate files.
        /// </summary>
        private string BuildAssociated3DRepFile(ICadPart part)
        {
            /*
             * associatedFile="urn:3DXML:box.3DRep"
             */
            string associatedFileName = CoreFileUtility.SanitizeName(part.PublishedName) + "_" + part.Id.ToString() + ".3DRep";
            string skeletonFileName = TempFolderName + Path.DirectorySeparatorChar + associatedFileName;
            XmlTextWriter xmlWriter = new XmlTextWriter(skeletonFileName, System.Text.Encoding.UTF8);
            if (xmlWriter.BaseStream == null || !xmlWriter.BaseStream.CanWrite)
                throw new Exception("Cannot write 3DRepFile " + skeletonFileName);
            xmlWriter.Formatting = Formatting.Indented;

            xmlWriter.WriteStartDocument();
            /*
             * <XMLRepresentation version="1.0" xmlns="http://www.3ds.com/xsd/3DXML" 
             *  xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" 
             *  xmlns:xlink="http://www.w3.org/1999/xlink">
             *
             *  <Root xsi:type="BagRepType"  id="19" >
             */
            xmlWriter.WriteStartElement("XMLRepresentation");
            xmlWriter.WriteAttributeString("version", null, "1.0");
            xmlWriter.WriteAttributeString("xmlns", null, "http://www.3ds.com/xsd/3DXML");
            xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xmlWriter.WriteAttributeString("xmlns", "xlink", null, "http://www.w3.org/1999/xlink");

            xmlWriter.WriteStartElement("Root");
            xmlWriter.WriteAttributeString("xsi", "type", null, "BagRepType");
            // The bag's id equals the part id, matching the Reference3D id written for the same
            // part.
            xmlWriter.WriteAttributeString("id", part.Id.ToString());

            WriteDagAttributes(xmlWriter, part);

            // The mesh is written only under WritePolygonRep's conditions, so a .3DRep file may
            // contain attributes alone.
            WritePolygonRep(xmlWriter, part.GetSharableMesh(), part);
            
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndDocument();

            xmlWriter.Close();
            return "urn:3DXML:" + associatedFileName;

        }
        /// <summary>
        /// Writes a mesh only when one exists and its MeshGeneration is CreateOrUpdate, and it sets
        /// the export flag in that case. solid is "0" for double-sided meshes and "1" otherwise,
        /// and accuracy is fixed at 0.2.
        /// </summary>
        private void WritePolygonRep(XmlTextWriter xmlWriter, ICadSharableMeshData sharableMesh, ICadPart ownerPart)
        {
            if (sharableMesh != null && sharableMesh.GetMeshControls().MeshGeneration == EMeshGeneration.CreateOrUpdate)
            {
                someMeshDataWasExported = true;
                xmlWriter.WriteStartElement("Rep");
                xmlWriter.WriteAttributeString("xsi", "type", null, "PolygonalRepType");
                xmlWriter.WriteAttributeString("id", sharableMesh.Id.ToString());
                xmlWriter.WriteAttributeString("accuracy", "0.2");
                if (sharableMesh.IsDoubleSided)
                    xmlWriter.WriteAttributeString("solid", "0");
                else
                    xmlWriter.WriteAttributeString("solid", "1");
                xmlWriter.WriteStartElement("Faces");

                // Parts on the "_2sided" layer get a mesh with a flipped copy added; all other
                // parts use the shared mesh itself.
                var exportMesh = BuildSingleOrTwoSidedMesh(sharableMesh, ownerPart);
                foreach (ITriStripFace face in exportMesh.TriStripFaceList)
                {
                    xmlWriter.WriteStartElement("Face");
                    // Vertex indices within a strip are space-separated and strips are
                    // comma-separated, so strips [0 1 2] and [3 4 5 6] give "0 1 2,3 4 5 6".
                    xmlWriter.WriteStartAttribute("strips");
                    for (int stripindex = 0; stripindex < face.StripData.Count; stripindex++)
                    {
                        TriStrip strip = face.StripData[stripindex];
                        for (int vVectorIndex = 0; vVectorIndex < strip.vertexList.Count; vVectorIndex++)
                        {
                            xmlWriter.WriteValue(strip.vertexList[vVectorIndex]);
                            if (vVectorIndex != strip.vertexList.Count - 1)
                                xmlWriter.WriteWhitespace(" ");

                        }
                        if (stripindex != face.StripData.Count - 1)
                            xmlWriter.WriteValue(",");
                    }
                    xmlWriter.WriteEndAttribute();
                    xmlWriter.WriteStartElement("SurfaceAttributes");
                    WriteFaceColor(xmlWriter, face, ownerPart);
                    xmlWriter.WriteEndElement();


                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("VertexBuffer");
                // Positions are scaled by 1000 and normals are left unscaled. Both are expanded
                // through their vertex maps, so entry i of each list belongs to vertex index i
                // used in the strips.
                WriteListOfCoords3f(xmlWriter, "Positions", exportMesh.PositionList, exportMesh.Vertex2PositionMap, 1000.0f);
                WriteListOfCoords3f(xmlWriter, "Normals", exportMesh.NormalList, exportMesh.Vertex2NormalMap, 1.0f);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();

            }
        }

        /// <summary>
        /// For the "_2sided" layer, a flipped-normals copy of the mesh is followed by an unflipped
        /// copy, so the shared mesh itself is not modified.
        /// </summary>
        private IPartMesh BuildSingleOrTwoSidedMesh(ICadSharableMeshData sharableMesh, ICadPart ownerPart)
        {
            if (ownerPart.Layer == "_2sided")
            {
                var meshWithFlippedNormals = sharableMesh.GetMesh().CopyWithFlippedNormals();
                meshWithFlippedNormals.Append(sharableMesh.GetMesh().Copy());
                return meshWithFlippedNormals;
            }
            return sharableMesh.GetMesh();
        }

        /// <summary>
        /// A face's own color wins; otherwise the part's default color is used.
        /// </summary>
        private void WriteFaceColor(XmlTextWriter xmlWriter, ITriStripFace face, ICadPart ownerPart)
        {
            if (face.HasColorAttribute)
                WriteColor(xmlWriter, face.Color);
            else

                WriteColor(xmlWriter, ownerPart.DefaultColor);
        }

        /// <summary>
        /// Writes red, green and blue in invariant culture, and always writes alpha as the fixed
        /// text "1".
        /// </summary>
        private void WriteColor(XmlTextWriter xmlWriter, Color4f color4f)
        {
            xmlWriter.WriteStartElement("Color");
            xmlWriter.WriteAttributeString("xsi", "type", null, "RGBAColorType");
            xmlWriter.WriteAttributeString("red", color4f.R.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("green", color4f.G.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("blue", color4f.B.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("alpha", "1");
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one triple for each entry of vertexMap, read from coordsList at the mapped index
        /// and scaled. Triples are comma-separated and components space-separated. For example, map
        /// [0,0,1] with coords (0.001,0,0) and (0,0.002,0) at scale 1000 gives "1 0 0,1 0 0,0 2 0".
        /// An empty map writes an empty element.
        /// </summary>
        public static void WriteListOfCoords3f(XmlWriter inXmlWriter, string inCoordsListAttrib,
            List<Coords3f> coordsList, List<int> vertexMap, float scaleFactor)
        {
            inXmlWriter.WriteStartElement(inCoordsListAttrib);
            for (int i = 0; i < vertexMap.Count; i++)
            {
                if (i != 0)
                    inXmlWriter.WriteValue(",");
                Coords3f coords = coordsList[vertexMap[i]];
                inXmlWriter.WriteValue(coords.x * scaleFactor);
                inXmlWriter.WriteWhitespace(" ");
                inXmlWriter.WriteValue(coords.y * scaleFactor);
                inXmlWriter.WriteWhitespace(" ");
                inXmlWriter.WriteValue(coords.z * scaleFactor);
            }
            inXmlWriter.WriteEndElement();

        }
        /// <summary>
        /// Skips deleted instances and instances of empty assemblies, so such assemblies never get
        /// a Reference3D through this path. The element is closed before recursing, so the
        /// referenced component's output follows it as siblings.
        /// </summary>
        private void WriteInstance3D(XmlTextWriter xmlWriter, ICadInstance instance, ICadAssembly ownerAssembly, ICadDocument cadDocument, Ds3dXmlExportOptions exportOptions)
        {
            /*
             * <Instance3D  xsi:type="Instance3DType"  id="19">
             *   <IsAggregatedBy>18</IsAggregatedBy>
             *   <IsInstanceOf>16</IsInstanceOf>
             *   <RelativeMatrix>1 0 0 0 1 0 0 0 1 0 0 0 </RelativeMatrix>
             * </Instance3D>
             */
            if (instance.IsDeleted || !IsNotAnEmptyAssembly(instance.ReferencedEntity))
                return;
            xmlWriter.WriteStartElement("Instance3D");            
            xmlWriter.WriteAttributeString("xsi", "type", null, "Instance3DType");
            xmlWriter.WriteAttributeString("id", instance.Id.ToString());
            xmlWriter.WriteAttributeString("name", instance.PublishedName);
            xmlWriter.WriteElementString("IsAggregatedBy", ownerAssembly.Id.ToString());
            xmlWriter.WriteElementString("IsInstanceOf", instance.ReferencedEntity.Id.ToString());
            WriteRelativeMatrix(xmlWriter, instance, ownerAssembly, cadDocument, exportOptions);

            xmlWriter.WriteEndElement();
            WriteComponentReference3D(xmlWriter, instance.ReferencedEntity, cadDocument, exportOptions);

        }

        /// <summary>
        /// With UseDefaultViewPlacements, every product occurrence of this instance must report the
        /// same displaced default-view transform. Otherwise it throws, which aborts the export and
        /// surfaces as the error message. If no occurrence matches, no RelativeMatrix is written;
        /// without the option, the instance's own Transform is written.
        /// </summary>
        private void WriteRelativeMatrix(XmlTextWriter xmlWriter, ICadInstance instance, ICadAssembly ownerAssembly, ICadDocument cadDocument, Ds3dXmlExportOptions exportOptions)
        {
            if (exportOptions.UseDefaultViewPlacements)
            {
                var occurrences = new List<ICadComponentOccurrence>();
                Matrix4x4 firstTransform = null;
                foreach (var occurrence in cadDocument.GetProduct().Occurrences
                        .Where(occurrence => occurrence.Instance != null && 
                        occurrence.Instance.Id == instance.Id))
                {
                    occurrences.Add(occurrence);
                    if (firstTransform == null)
                    {
                        firstTransform = occurrence.GetDisplacedTransformInDefaultView();
                    }
                    else
                    {
                        if (!firstTransform.Equals(occurrence.GetDisplacedTransformInDefaultView()))
                            throw new Exception("Preference UseDefaultViewPlacements cannot be used on repositioned occurrences from multiply-instanced assemblies");
                    }
                }
                if (occurrences.Any())
                    WriteMatrix(xmlWriter, "RelativeMatrix", firstTransform);
            }
            else
                WriteMatrix(xmlWriter, "RelativeMatrix", instance.Transform);
        }

        /// <summary>
        /// True for any non-assembly and for an assembly that is not empty.
        /// </summary>
        private bool IsNotAnEmptyAssembly(ICadDagComponent component)
        {
            return !(component is ICadAssembly) || !((ICadAssembly)component).IsEmpty();
        }

        /// <summary>
        /// Writes twelve space-separated values: M11 to M33 unchanged, then M41 to M43 multiplied
        /// by 1000. An identity matrix with M41 0.1 and M43 0.05 gives "1 0 0 0 1 0 0 0 1 100 0 50
        /// ", including a trailing space.
        /// </summary>
        private void WriteMatrix(XmlTextWriter xmlWriter, string attribName, Matrix4x4 m)
        {
            List<double> list = new List<double>();
            list.Add(m.M11);
            list.Add(m.M12);
            list.Add(m.M13);
            list.Add(m.M21);
            list.Add(m.M22);
            list.Add(m.M23);
            list.Add(m.M31);
            list.Add(m.M32);
            list.Add(m.M33);

            // Scale translation from meters into mm.
            list.Add(m.M41 * 1000.0);
            list.Add(m.M42 * 1000.0);
            list.Add(m.M43 * 1000.0);

            StringBuilder builder = new StringBuilder();
            foreach (double item in list)
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, "{0} ", item);
                
            }
            xmlWriter.WriteElementString(attribName, builder.ToString());
        }

        /// <summary>
        /// Runs once per part because of the visited map. It takes two fresh ids: the InstanceRep
        /// is aggregated by the part and is an instance of the ReferenceRep, which in turn points
        /// to the part's .3DRep file.
        /// </summary>
        private void WriteInstanceRepAndReferenceRep(XmlTextWriter xmlWriter, ICadPart ownerPart)
        {
            //<InstanceRep xsi:type="InstanceRepType" id="1">
            //    <IsAggregatedBy>5</IsAggregatedBy>
            //<IsInstanceOf>2</IsInstanceOf>
            int idInstanceRep = highestId++;
            int idReferenceRep = highestId++;
            xmlWriter.WriteStartElement("InstanceRep");
            xmlWriter.WriteAttributeString("xsi", "type", null, "InstanceRepType");
            xmlWriter.WriteAttributeString("id", idInstanceRep.ToString());
            xmlWriter.WriteElementString("IsAggregatedBy", ownerPart.Id.ToString());
            xmlWriter.WriteElementString("IsInstanceOf", idReferenceRep.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("ReferenceRep");
            xmlWriter.WriteAttributeString("xsi", "type", null, "ReferenceRepType");

            xmlWriter.WriteAttributeString("id", idReferenceRep.ToString());
            xmlWriter.WriteAttributeString("name", ownerPart.PublishedName + "_mesh");
            xmlWriter.WriteAttributeString("format", "TESSELLATED");
            xmlWriter.WriteAttributeString("version", "1.1");
            // The .3DRep file is written through its own writer while the model writer is still
            // inside ReferenceRep, and its urn becomes the associatedFile attribute.
            string associatedFileName = BuildAssociated3DRepFile(ownerPart);
            xmlWriter.WriteAttributeString("associatedFile", associatedFileName );
            xmlWriter.WriteElementString("V_discipline", "Design");
            xmlWriter.WriteElementString("V_usage", "3DShape");
            xmlWriter.WriteElementString("V_nature", "1");
            xmlWriter.WriteEndElement();

        }

        /// <summary>
        /// The manifest's Root element names the product-structure file, which tells a reader which
        /// archive entry to open first.
        /// </summary>
        private void WriteManifest()
        {
            string skeletonFileName = TempFolderName + Path.DirectorySeparatorChar + "Manifest.xml";
            XmlTextWriter xmlWriter = new XmlTextWriter(skeletonFileName, System.Text.Encoding.UTF8);
            if (xmlWriter.BaseStream == null || !xmlWriter.BaseStream.CanWrite)
                throw new Exception("Cannot write file " + skeletonFileName);
            xmlWriter.Formatting = Formatting.Indented;

            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("Manifest");
            xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xmlWriter.WriteAttributeString("xsi:noNamespaceSchemaLocation", "Manifest.xsd");
            xmlWriter.WriteElementString("Root", RootNodeName);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();

            xmlWriter.Close();

        }


                                             
        /// <summary>
        /// Collects every file under the folder, including subfolders, then creates the archive. An
        /// existing destination is deleted first because ZipFile.Open in Create mode throws
        /// IOException when the file already exists.
        /// </summary>
        private void ZipTemporaryFolderToNamedFile(
            string temporaryFolderName,
            string in3dxmlFileName)
        {

            DirectoryInfo directoryInfo = new DirectoryInfo(temporaryFolderName);
            // The query is lazy and is only enumerated inside CreateZipFile.
            var filenames = directoryInfo.GetFiles("*.*", SearchOption.AllDirectories).Select(f => f.FullName);

            if (File.Exists(in3dxmlFileName))
                File.Delete(in3dxmlFileName);

            CreateZipFile(temporaryFolderName, filenames, in3dxmlFileName);
        }

        /// <summary>
        /// Each entry is named by its path relative to basePath, so files directly in the folder
        /// get bare names such as "Manifest.xml".
        /// </summary>
        private static void CreateZipFile(
           string basePath,
           IEnumerable<string> sourcePaths,
           string zipFileName)
        {
            basePath = Path.GetFullPath(basePath);
            using (var  zip = ZipFile.Open(zipFileName, ZipArchiveMode.Create))
            {
                // Add entries with relative paths based on the base dir provided.
                foreach (var figureFile in sourcePaths)
                {
                    var localDir = Path.GetDirectoryName(figureFile);
                    if (localDir == null)
                        throw new Exception("localDir is null!");
                    localDir = Path.GetFullPath(localDir);
                    // Removing the base path leaves "" for files at the folder root, and
                    // Path.Combine then yields just the file name.
                    localDir = localDir.Replace(basePath, "");
                    if (localDir.StartsWith("\\"))
                        localDir = localDir.Substring(1);
                    var fileName = Path.GetFileName(figureFile);
                    var localpath = Path.Combine(localDir, fileName);

                    zip.CreateEntryFromFile(figureFile, localpath);
                }

            }
        }
    }
}
