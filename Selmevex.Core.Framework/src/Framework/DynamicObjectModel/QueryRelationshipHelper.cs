/*
 * Translates query relationships to the find panel's phrases and back, using one table in the same
 * way as the operator helper. None shares its value with TheObject, so the "the object" entry
 * covers both, and every declared relationship round-trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>The texts the find panel shows for the query relationships, and back.</summary>
    public static class QueryRelationshipHelper
    {
        /// <summary>
        /// The phrases are singular, so "any ancestor" stands for AnyAncestors and "any descendant"
        /// for AnyDescendants.
        /// </summary>
        private static readonly Dictionary<QueryRelationship, string> texts = new Dictionary<QueryRelationship, string>
        {
            { QueryRelationship.TheObject, "the object" },
            { QueryRelationship.And, "and" },
            { QueryRelationship.AndNot, "and not" },
            { QueryRelationship.AnyAncestors, "any ancestor" },
            { QueryRelationship.AnyChild, "any child" },
            { QueryRelationship.AnyDescendants, "any descendant" },
            { QueryRelationship.AnySibling, "any sibling" },
            { QueryRelationship.EveryAncestor, "every ancestor" },
            { QueryRelationship.EveryChild, "every child" },
            { QueryRelationship.EveryDescendant, "every descendant" },
            { QueryRelationship.EverySibling, "every sibling" },
            { QueryRelationship.Or, "or" },
            { QueryRelationship.TheObjectsParent, "the object's parent" },
        };

        public static string GetDisplayTextFromRelationship(QueryRelationship relationship)
        {
            string text;
            // Only values outside the enum miss the table, and ToString then yields their number.
            return texts.TryGetValue(relationship, out text) ? text : relationship.ToString();
        }

        /// <summary>The relationship shown with the text; TheObject for an unknown text.</summary>
        public static QueryRelationship GetRelationshipFromDisplayText(string displayText)
        {
            foreach (var pair in texts.Where(p => p.Value == displayText))
            {
                return pair.Key;
            }

            QueryRelationship parsed;
            // Enum names such as "None" and numeric text such as "3" (AnyAncestors) also parse,
            // case-sensitively. Null or unknown text gives TheObject.
            return Enum.TryParse(displayText, out parsed) ? parsed : QueryRelationship.TheObject;
        }
    }
}
