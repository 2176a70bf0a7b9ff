/*
 * Parses a forward-only XML stream of annotation data and hands each result to caller-supplied
 * callbacks instead of returning it. Within Annotations, each Annotation yields its Id, then
 * properties, face associations and visualization data, in that order. A Views section read after
 * it yields one ViewInfo per View. Each helper leaves the reader where the next one expects it, so
 * the call order matters. The callbacks are kept in static fields, so all instances and threads
 * share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility.Math;

namespace CoreSWTranslator
{
    public class SelmevexThirdPartyStreamReader
    {
        /// <summary>
        /// These are assigned on each call that finds an Annotations element and are read by the
        /// static helpers below.
        /// </summary>
        private static Action<int, IEnumerable<KeyValuePair<string, string>>> semanticDataHandler;
        private static Action<int, XmlReader> primitiveVizDataHandler;
        private static Action<int, Dictionary<int, List<int>>> faceAssociationsHandler;
        private static Action<string, ViewInfo> viewsHandler;

        public void ReadSelmevexThirdPartyData(Stream stream, Action<int, IEnumerable<KeyValuePair<string, string>>> semanticDataHandler,
            Action<int, XmlReader> primitiveVizDataHandler, Action<int, Dictionary<int, List<int>>> faceAssociationsHandler,
            Action<string, ViewInfo> viewsHandler)
        {
            using (var reader = XmlReader.Create(stream))
            {
                // With no Annotations element, no handler is called and the stored callbacks keep
                // their earlier values.
                if (!reader.ReadToDescendant("Annotations"))
                {
                    return;
                }

                SelmevexThirdPartyStreamReader.semanticDataHandler = semanticDataHandler;
                SelmevexThirdPartyStreamReader.primitiveVizDataHandler = primitiveVizDataHandler;
                SelmevexThirdPartyStreamReader.faceAssociationsHandler = faceAssociationsHandler;
                SelmevexThirdPartyStreamReader.viewsHandler = viewsHandler;

                ReadAnnotations(reader);

                // If no Views element follows, the reader reaches the end and ReadViews throws.
                reader.ReadToFollowing("Views");

                ReadViews(reader);
            }
        }

        private static void ReadViews(XmlReader reader)
        {
            if (!reader.ReadToDescendant("View"))
            {
                throw new ApplicationException("Annotation views could not be located in SolidWorks third party stream.");
            }
            else
            {
                do
                {
                    // The children are read in a fixed order: Name, ShowMode, WindowSize,
                    // CameraPosition, TargetDistance, IsSection, AnnIds. ReadToNextSibling only
                    // moves forward, so an element out of this order is not found.
                    reader.ReadToDescendant("Name");
                    var viewName = reader.ReadElementContentAsString();

                    reader.ReadToNextSibling("ShowMode");
                    var showMode = reader.ReadElementContentAsBoolean();

                    reader.ReadToNextSibling("WindowSize");
                    var windowSize = reader.ReadElementContentAsDouble();

                    reader.ReadToNextSibling("CameraPosition");
                    // An empty CameraPosition leaves the default-constructed vector.
                    var vector = new Vector3d();
                      
                    var camPos = reader.ReadElementContentAsString();
                    if (!string.IsNullOrEmpty(camPos))
                    {
                        vector.FromString(camPos);
                    }

                    reader.ReadToNextSibling("TargetDistance");
                    var targetDist = reader.ReadElementContentAsFloat();

                    reader.ReadToNextSibling("IsSection");
                    var isSectionView = reader.ReadElementContentAsBoolean();

                    reader.ReadToNextSibling("AnnIds");
                    var annIds = reader.ReadElementContentAsString();
                    List<int> annotationIds = null;
                    if (!string.IsNullOrEmpty(annIds))
                    {
                        // For example, "3;7;12" gives [3, 7, 12]. An empty AnnIds leaves the list
                        // null, not empty, and any piece that is not an integer makes int.Parse
                        // throw.
                        annotationIds = annIds.Split(';').Select(s => int.Parse(s)).ToList();
                    }

                    var view = new ViewInfo()
                    {
                        annotationIds = annotationIds,
                        showMode = showMode,
                        isSectionView = isSectionView,
                        cameraPosition = vector,
                        targetDistance = targetDist,
                        windowSize = windowSize
                    };

                    viewsHandler(viewName, view);

                    // This advances to the View end tag so that ReadToNextSibling can find the
                    // next View. Read returning false at the end of the stream also stops the
                    // loop.
                    while (!(reader.NodeType == XmlNodeType.EndElement && reader.Name == "View") && reader.Read())
                    {
                    }
                }
                while (reader.ReadToNextSibling("View"));
            }
        }

        private static void ReadAnnotations(XmlReader reader)
        {
            if (!reader.ReadToDescendant("Annotation"))
            {
                return;
            }
            do
            {
                // An annotation without an Id produces no handler calls.
                if (reader.ReadToDescendant("Id"))
                {
                    int id = reader.ReadElementContentAsInt();
                    // The three helpers search with ReadToFollowing, which is not limited to the
                    // current annotation, so an element missing here is taken from a later
                    // annotation.
                    ReadSemanticData(reader, id);
                    ReadAssociations(reader, id);
                    ReadPrimitiveVizData(reader, id);
                }
            }
            while (reader.ReadToNextSibling("Annotation"));
        }

        private static void ReadAssociations(XmlReader reader, int targetId)
        {
            if (!reader.ReadToFollowing("AssocFaceIds"))
            {
                throw new ApplicationException("Associated face ids for annotations could not be located in SolidWorks third party stream.");
            }
            var nodeValue = reader.ReadElementContentAsString();

            // An empty list is reported as a null dictionary.
            if (string.IsNullOrEmpty(nodeValue))
            {
                faceAssociationsHandler(targetId, null);
                return;
            }
            // Face ids are grouped by their millions part: "2000005;2000007;3000001" gives {2:
            // [2000005, 2000007], 3: [3000001]}, keeping the full ids in each list.
            var associatedFaces = from s in nodeValue.Split(';')
                                    .Select(s => int.Parse(s))
                                  group s by (int)Math.Floor(s / 1.0E6) into g
                                  select new KeyValuePair<int, List<int>>(g.Key, new List<int>(g));

            var facesDictionary = new Dictionary<int, List<int>>();
            // Group keys are distinct, so Add never meets a duplicate key.
            foreach (var entry in associatedFaces)
            {
                facesDictionary.Add(entry.Key, entry.Value);
            }
            faceAssociationsHandler(targetId, facesDictionary);
        }

        private static void ReadSemanticData(XmlReader reader, int targetId)
        {
            if (!reader.ReadToFollowing("Properties"))
            {
                throw new ApplicationException("Annotation properties could not be located in SolidWorks third party stream.");
            }

            var properties = new List<KeyValuePair<string, string>>();
            if (reader.ReadToDescendant("Property"))
            {
                do
                {
                    reader.MoveToAttribute("Key");
                    var key = reader.ReadContentAsString();
                    // The reader returns from the Key attribute to the element so that the value
                    // conversion reads the element itself.
                    reader.MoveToElement();
                    var val = AttributeXmlHelpers.ConvertValueFromXml(reader, typeof(string), false);
                    properties.Add(new KeyValuePair<string, string>(key, val.ToString()));
                }
                while (reader.ReadToNextSibling("Property"));
            }
            // This is called even when no Property elements exist, with an empty list.
            semanticDataHandler(targetId, properties);
        }
        private static void ReadPrimitiveVizData(XmlReader reader, int targetId)
        {
            if (!reader.ReadToFollowing("VizData"))
                throw new ApplicationException("Annotation visualization data could not be located in SolidWorks third party stream.");

            // The handler gets the live reader on the VizData start tag and may consume any part
            // of it.
            primitiveVizDataHandler(targetId, reader);

            // This skips to the Annotation end tag, or stops on an empty Annotation element, so
            // that the ReadToNextSibling in ReadAnnotations continues from there.
            while (!(reader.NodeType == XmlNodeType.EndElement && reader.Name == "Annotation"
                || reader.IsEmptyElement && reader.Name == "Annotation"))
                    reader.Read();
        }
    }
}
