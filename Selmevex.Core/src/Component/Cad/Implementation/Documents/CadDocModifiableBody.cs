/*
 * Keeps the history of a body as a numbered sequence of tools reshapes it. Each tool slot gets one
 * snapshot, tagged with the key of the process that produced it. UpdateBody appends snapshots,
 * Revert and TryToReuseExistingBody trim them, and lookups go by tool index: either the latest
 * snapshot overall, or the latest at or before a given slot. The history round-trips through XML
 * as a flat run of BodyState elements, each wrapping its body's own XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Component.Cad.Implementation.Documents.Primitives;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// One snapshot: the body produced at toolIndex by the process identified by processKey.
    /// </summary>
    public class BodyState
    {
        public ICadBody processedBody;
        public string processKey;
        public int toolIndex;

        public BodyState(ICadBody body, string key, int index)
        {
            this.processedBody = body;
            this.processKey = key;
            this.toolIndex = index;
        }
    }

    [Serializable]
    public class CadDocModifiableBody : ICadModifiableBody
    {
        private ICadPart ownerPart;
        private List<BodyState> bodyStates;

        /// <summary>
        /// Seeds the history with the unmodified body at tool index 0 and an empty process key.
        /// </summary>
        public CadDocModifiableBody(ICadBody body, ICadPart ownerPart)
        {
            this.bodyStates = new List<BodyState>();
            this.bodyStates.Add(new BodyState(body,"",0));
            this.ownerPart = ownerPart;
        }

        public void UpdateBody(ICadBody modifiedBody, int toolIndex, string processKey)
        {
            bodyStates.Add(new BodyState(modifiedBody,processKey,toolIndex));
        }

        /// <summary>
        /// True when some snapshot has both the same slot and the same key, so the stored result
        /// matches the requested process.
        /// </summary>
        private bool HasExistingBodyWithMatchingToolIndexAndProcessKey(int index, string key)
        {
            foreach( BodyState bodyState in bodyStates )
            {
                if (bodyState.processKey == key && bodyState.toolIndex==index)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the list position of the first snapshot with this tool index, or -1; later
        /// snapshots with the same index are not considered.
        /// </summary>
        private int FindNthItemByToolIndex(int toolIndex)
        {
            int count =0;
            foreach( BodyState bodyState in bodyStates )
            {
                if (bodyState.toolIndex==toolIndex)
                {
                    return count;
                }
                count++;
            }
            return -1;
        }

        /// <summary>
        /// The strict comparison keeps the first snapshot on ties; returns null when the list is
        /// empty or every index is below 0.
        /// </summary>
        private BodyState FindBodyStateWithLatestToolIndex()
        {
            BodyState retVal = null;
            int maxIndex = -1;

            foreach( BodyState bodyState in bodyStates )
            {
                if (bodyState.toolIndex > maxIndex)
                {
                    retVal = bodyState;
                    maxIndex = bodyState.toolIndex;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Picks the highest tool index not above the given one, so the slot itself counts.
        /// Example: with indices 0, 2 and 5, toolIndex 3 gives the snapshot at 2 and toolIndex 5
        /// gives 5; with no index at or below the argument the result is null.
        /// </summary>
        private BodyState FindBodyStateThatSourcesTool(int toolIndex)
        {
            BodyState retVal = null;
            int maxIndex = -1;

            foreach( BodyState bodyState in bodyStates )
            {
                if (bodyState.toolIndex <= toolIndex && bodyState.toolIndex > maxIndex)
                {
                    retVal = bodyState;
                    maxIndex = bodyState.toolIndex;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Drops every snapshot after the given slot; iterating over a copy avoids removing from
        /// the list being enumerated, which would throw.
        /// </summary>
        public void Revert(int toolIndex)
        {
            foreach( BodyState bodyState in new List<BodyState>(bodyStates) )
            {
                if (bodyState.toolIndex > toolIndex)
                {
                    bodyStates.Remove(bodyState);
                }
            }
        }

        /// <summary>
        /// On a miss, removes the first snapshot recorded for this slot, if any, and updates the
        /// owner part's timestamp; on a hit, the history and timestamp are left as they are.
        /// </summary>
        public bool TryToReuseExistingBody(int slotIndex, string key)
        {
            bool retVal = HasExistingBodyWithMatchingToolIndexAndProcessKey(slotIndex,key);

            if (!retVal)
            {
                int nthItem = FindNthItemByToolIndex(slotIndex);
                if (nthItem != -1)
                {
                    bodyStates.RemoveAt(nthItem);
                }

                ownerPart.UpdateTimestamp();
            }
        
            return retVal;
        }
   
        /// <summary>
        /// Leaves the history list null; only ReadXml creates it, so that call must come before any
        /// member that reads the history.
        /// </summary>
        public CadDocModifiableBody(ICadPart ownerPart)
        {   
            this.ownerPart = ownerPart;
        }

        public ICadBody GetBody()
        {
            //For now, return highest (slotIndex) as the last processed body.
            BodyState lastBodyState = FindBodyStateWithLatestToolIndex();
            return lastBodyState.processedBody;
        }

        /// <summary>
        /// This method and GetProcessKey use the same at-or-before rule, and both throw
        /// NullReferenceException when no snapshot qualifies.
        /// </summary>
        public ICadBody GetSourceBody(int slotIndex)
        {
            BodyState lastBodyState = FindBodyStateThatSourcesTool(slotIndex);
            return lastBodyState.processedBody;
        }
        public string GetProcessKey(int toolIndex)
        {
            BodyState lastBodyState = FindBodyStateThatSourcesTool(toolIndex);
            return lastBodyState.processKey;
        }

        public ICadPart OwnerPart
        {
            get { return ownerPart; }
        }

        /// <summary>
        /// Writes no enclosing element: each snapshot becomes a BodyState element with processKey
        /// and toolIndex attributes and the body's XML nested inside.
        /// </summary>
        public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            foreach( BodyState bodyState in bodyStates )
            {
                writer.WriteStartElement("BodyState");

                writer.WriteStartAttribute("processKey");
                writer.WriteValue(bodyState.processKey);
                writer.WriteEndAttribute();

                writer.WriteStartAttribute("toolIndex");
                writer.WriteValue(bodyState.toolIndex);
                writer.WriteEndAttribute();

                bodyState.processedBody.WriteXml(writer, fingerprintCatalog, idToIndexMap);
                writer.WriteEndElement();
            }
        }
       
        /// <summary>
        /// Replaces the whole history with the BodyState elements found under the current element;
        /// with none present the history ends up empty.
        /// </summary>
        public void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {   
            bodyStates = new List<BodyState>();

            if (reader.ReadToDescendant("BodyState"))
            {
                do
                {
                    String processKey = reader.GetAttribute("processKey");

                    int toolIndex;
                    // XmlWriter.WriteValue writes numbers independently of culture, so they are
                    // read back with the invariant culture; a missing or non-numeric attribute
                    // throws.
                    toolIndex= Int32.Parse(reader.GetAttribute("toolIndex"), System.Globalization.CultureInfo.InvariantCulture);
                    
                    // Each body is created empty under this owner part and then filled from its
                    // XML.
                    ICadBody body = new CadDocBody("",ownerPart);
                
                    body.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
                
                    bodyStates.Add(new BodyState(body,processKey,toolIndex));
                    // Returns the reader from any attribute to the BodyState element, so
                    // ReadToNextSibling searches from that element.
                    reader.MoveToElement();
                
                } while (reader.ReadToNextSibling("BodyState"));
            }
        }
    }
}
