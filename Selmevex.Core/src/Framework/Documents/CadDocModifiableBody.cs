/*
 * Keeps a history of versions of a part's body, each tagged with the tool index that produced it
 * and a process key. The first constructor seeds index 0 with the original body under an empty
 * key, and UpdateBody appends later results. Revert drops states after a given tool index.
 * TryToReuseExistingBody either confirms that a matching state exists or discards the first state
 * for that index and touches the owner's timestamp. Lookups pick the state with the highest tool
 * index, either overall or at or below a given index. The states are written to and read back from
 * XML as BodyState elements.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
	/// <summary>
	/// One recorded body together with the tool slot and process key that produced it.
	/// </summary>
	[Serializable]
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
		/// <summary>
		/// Not serialized, so OwnerPart must be reassigned after deserialization before
		/// TryToReuseExistingBody calls UpdateTimestamp on it.
		/// </summary>
		[NonSerialized]
		ICadPart ownerPart = null;

		List<BodyState> bodyStates;

		public CadDocModifiableBody(ICadBody body2, ICadPart ownerPart2)
		{
			bodyStates = new List<BodyState>();
			bodyStates.Add(new BodyState(body2, "", 0));
			ownerPart = ownerPart2;
		}

		public void UpdateBody(ICadBody modifiedBody, int toolIndex, string processKey)
		{
			bodyStates.Add(new BodyState(modifiedBody, processKey, toolIndex));
		}

		/// <summary>
		/// A state matches only when both the process key and the tool index are equal.
		/// </summary>
		bool HasExistingBodyWithMatchingToolIndexAndProcessKey(int index, string key)
		{
			foreach (BodyState item in this.bodyStates)
			{
				if (item.processKey == key && item.toolIndex == index)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the list position of the first state with this index, or -1; because it stops at
		/// the first hit, the caller removes at most one state per call even if several share the
		/// index.
		/// </summary>
		int FindNthItemByToolIndex(int toolIndex)
		{
			int i = 0;
			foreach (BodyState item in this.bodyStates)
			{
				if (item.toolIndex == toolIndex)
					return i;
				i++;
			}
			return -1;
		}

		/// <summary>
		/// The strict comparison means that on ties the earliest added state wins, e.g. indexes 0,
		/// 2, 2, 1 give the first state with index 2; an empty list yields null.
		/// </summary>
		BodyState FindBodyStateWithLatestToolIndex()
		{
			BodyState maxBodyState = null;
			int largestToolIndex = -1;
			foreach (BodyState item in this.bodyStates)
			{
				if (item.toolIndex > largestToolIndex)
				{
					maxBodyState = item;
					largestToolIndex = item.toolIndex;
				}
			}
			return maxBodyState;
		}

		/// <summary>
		/// Chooses the highest index not above toolIndex, so a state produced at that index itself
		/// counts; e.g. states 0, 2, 5 with toolIndex 4 give state 2; if every state is above
		/// toolIndex the result is null.
		/// </summary>
		BodyState FindBodyStateThatSourcesTool(int toolIndex)
		{
			BodyState targetBodyState = null;
			int targetLargestToolIndex = -1;
			foreach (BodyState item in this.bodyStates)
			{
				if (item.toolIndex <= toolIndex && item.toolIndex > targetLargestToolIndex)
				{
					targetBodyState = item;
					targetLargestToolIndex = item.toolIndex;
				}
			}
			return targetBodyState;
		}

		/// <summary>
		/// Iterates over a copy because removing from the list being enumerated would throw; states
		/// with an index equal to toolIndex are kept.
		/// </summary>
		public void Revert(int toolIndex)
		{
			foreach (BodyState item in new List<BodyState>(this.bodyStates))
			{
				if (item.toolIndex > toolIndex)
				{
					bodyStates.Remove(item);
				}
			}
		}

		public bool TryToReuseExistingBody(int slotIndex, string key)
		{
			// On a match the history is left untouched; otherwise the stale state for this slot is
			// dropped and the owner part is marked as changed.
			bool found = HasExistingBodyWithMatchingToolIndexAndProcessKey(slotIndex, key);
			if (!found)
			{
				int itemToDelete = FindNthItemByToolIndex(slotIndex);
				if (itemToDelete != -1)
					bodyStates.RemoveAt(itemToDelete);
				ownerPart.UpdateTimestamp();
			}
			return found;
		}

		/// <summary>
		/// Leaves bodyStates null, so ReadXml must run before any other member is used, since
		/// ReadXml is what creates the list.
		/// </summary>
		public CadDocModifiableBody(ICadPart ownerPart2)
		{
			this.ownerPart = ownerPart2;
		}

		public ICadBody GetBody()
		{
			// The list must hold at least one state, otherwise the null lookup result is
			// dereferenced.
			return FindBodyStateWithLatestToolIndex().processedBody;
		}

		public ICadBody GetSourceBody(int slotIndex)
		{
			return FindBodyStateThatSourcesTool(slotIndex).processedBody;
		}

		public string GetProcessKey(int toolIndex)
		{
			return FindBodyStateThatSourcesTool(toolIndex).processKey;
		}

		public ICadPart OwnerPart
		{
			get { return ownerPart; }
			set { ownerPart = value; }
		}

		/// <summary>
		/// Each state becomes a BodyState element with processKey and toolIndex attributes and the
		/// body's own XML nested inside; ReadXml expects exactly this shape.
		/// </summary>
		public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
		{
			foreach (var item in bodyStates)
			{
				writer.WriteStartElement("BodyState");

				writer.WriteStartAttribute("processKey");
				writer.WriteValue(item.processKey);
				writer.WriteEndAttribute();
				writer.WriteStartAttribute("toolIndex");
				writer.WriteValue(item.toolIndex);
				writer.WriteEndAttribute();
				item.processedBody.WriteXml(writer, fingerprintCatalog, idToIndexMap);
				writer.WriteEndElement();
			}
		}

		public void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
		{
			bodyStates = new List<BodyState>();

			if (reader.ReadToDescendant("BodyState"))
			{
				do
				{
					string processKey2 = reader.GetAttribute("processKey");
					// Parsed with the invariant culture to match the culture-independent text that
					// WriteValue produces.
					int toolIndex2 = Int32.Parse(reader.GetAttribute("toolIndex"), System.Globalization.CultureInfo.InvariantCulture);
					ICadBody body = new CadDocBody("", ownerPart);
					body.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
					bodyStates.Add(new BodyState(body, processKey2, toolIndex2));
					// Puts the reader back on an element node if the body read left it on an
					// attribute, before it looks for the next BodyState sibling.
					reader.MoveToElement();
				} while (reader.ReadToNextSibling("BodyState"));
			}
		}
	}
}
