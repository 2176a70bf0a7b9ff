using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A search: groups of tokens, where an object matches when it passes every token of at least
    /// one group.
    /// </summary>
    public sealed class QueryExpression : IEquatable<QueryExpression>
    {
        private readonly List<List<QueryToken>> groups;

        public QueryExpression()
        {
            groups = new List<List<QueryToken>>();
        }

        /// <summary>
        /// The groups of tokens, in order.
        /// </summary>
        public IEnumerable<List<QueryToken>> Tokens => groups;

        /// <summary>
        /// True when there is no token in any group.
        /// </summary>
        public bool IsEmpty => groups.All(group => group.Count == 0);

        /// <summary>
        /// Starts a new group; the following tokens are added to it.
        /// </summary>
        public void AddGroup()
        {
            groups.Add(new List<QueryToken>());
        }

        /// <summary>
        /// Adds the token to the last group, starting the first group when there is none.
        /// </summary>
        public void AddToken(QueryToken token)
        {
            if (groups.Count == 0)
            {
                AddGroup();
            }
            groups[groups.Count - 1].Add(token);
        }

        /// <summary>
        /// Writes the query element:
        /// &lt;Query&gt;&lt;Group&gt;&lt;Token ObjectType=".." Attribute=".." (or AttributeName=".." DataConnector="..") Operator=".." Relationship=".." Not=".." SearchText=".." ColumnAttribute=".." ColumnName=".."/&gt;&lt;/Group&gt;&lt;/Query&gt;.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Query");
            foreach (List<QueryToken> group in Tokens)
            {
                writer.WriteStartElement("Group");
                foreach (QueryToken token in group)
                {
                    WriteToken(writer, token);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Replaces the groups with those of the Query element the reader is on. The reader is
        /// left on the element's end tag (on the element itself when it is empty), so that the
        /// next sibling can be read from there.
        /// </summary>
        public void ReadXml(XmlReader reader, Version scriptVersion)
        {
            if (!reader.IsStartElement("Query"))
            {
                throw new XmlException("Query element expected, found '" + reader.Name + "'.");
            }

            groups.Clear();
            if (reader.IsEmptyElement || !reader.ReadToDescendant("Group"))
            {
                return;
            }

            do
            {
                var group = new List<QueryToken>();
                groups.Add(group);
                if (!reader.IsEmptyElement && reader.ReadToDescendant("Token"))
                {
                    do
                    {
                        group.Add(ReadToken(reader));
                    }
                    while (reader.ReadToNextSibling("Token"));
                }
            }
            while (reader.ReadToNextSibling("Group"));
        }

        public bool Equals(QueryExpression other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            List<List<QueryToken>> otherGroups = other.groups;
            if (ReferenceEquals(groups, otherGroups))
            {
                return true;
            }

            return Tokens.Count() == other.Tokens.Count()
                   && Tokens.Zip(other.Tokens, (mine, theirs) => mine.SequenceEqual(theirs)).All(equal => equal);
        }

        public override bool Equals(object obj)
        {
            return obj is QueryExpression other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Tokens.Sum(group => group.Count);
        }

        public static bool operator ==(QueryExpression left, QueryExpression right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(QueryExpression left, QueryExpression right)
        {
            return !(left == right);
        }

        /// <summary>A copy with copies of the groups and tokens, so that editing it leaves this expression as it is.</summary>
        public QueryExpression DeepCopy()
        {
            var copy = new QueryExpression();
            foreach (List<QueryToken> group in Tokens)
            {
                copy.groups.Add(group.Select(token => new QueryToken
                {
                    ObjectTypeId = token.ObjectTypeId,
                    Lbaid = token.Lbaid,
                    ColumnSpecification = token.ColumnSpecification,
                    Operator = token.Operator,
                    Relationship = token.Relationship,
                    Not = token.Not,
                    SearchText = token.SearchText,
                }).ToList());
            }

            return copy;
        }

        private static void WriteToken(XmlWriter writer, QueryToken token)
        {
            writer.WriteStartElement("Token");
            if (token.ObjectTypeId is DynamicObjectTypeId objectTypeId)
            {
                writer.WriteAttributeString("ObjectType", objectTypeId.ToString());
            }
            if (token.Lbaid is LateBindingAttributeId lbaid)
            {
                // An attribute referred to by name keeps its name and connector, so that it is
                // resolved again when the query runs.
                if (lbaid.AttributeName != null)
                {
                    writer.WriteAttributeString("AttributeName", lbaid.AttributeName);
                    writer.WriteAttributeString("DataConnector", lbaid.DataConnectorId.ToString());
                }
                else
                {
                    writer.WriteAttributeString("Attribute", lbaid.AttributeId.ToString());
                }
            }
            writer.WriteAttributeString("Operator", token.Operator.ToString());
            writer.WriteAttributeString("Relationship", token.Relationship.ToString());
            writer.WriteAttributeString("Not", token.Not.ToString(CultureInfo.InvariantCulture));
            if (token.SearchText != null)
            {
                writer.WriteAttributeString("SearchText", token.SearchText);
            }
            if (token.ColumnSpecification is AttributeIdAndColumnName column)
            {
                writer.WriteAttributeString("ColumnAttribute", column.AttributeId.ToString());
                writer.WriteAttributeString("ColumnName", column.ColumnName);
            }
            writer.WriteEndElement();
        }

        private static QueryToken ReadToken(XmlReader reader)
        {
            var token = new QueryToken
            {
                Operator = (QueryOperator)Enum.Parse(typeof(QueryOperator), reader.GetAttribute("Operator")),
                Relationship = (QueryRelationship)Enum.Parse(typeof(QueryRelationship), reader.GetAttribute("Relationship")),
                Not = bool.Parse(reader.GetAttribute("Not") ?? bool.FalseString),
                SearchText = reader.GetAttribute("SearchText"),
            };

            string objectType = reader.GetAttribute("ObjectType");
            token.ObjectTypeId = objectType != null ? new DynamicObjectTypeId(objectType) : DynamicObjectTypeId.InvalidId;

            string attribute = reader.GetAttribute("Attribute");
            string attributeName = reader.GetAttribute("AttributeName");
            if (attribute != null)
            {
                token.Lbaid = new LateBindingAttributeId(new DynamicAttributeId(attribute));
            }
            else if (attributeName != null)
            {
                string dataConnector = reader.GetAttribute("DataConnector");
                token.Lbaid = new LateBindingAttributeId(attributeName,
                    dataConnector != null ? new AttributeDataConnectorId(dataConnector) : AttributeDataConnectorId.InvalidId);
            }

            string columnAttribute = reader.GetAttribute("ColumnAttribute");
            if (columnAttribute != null)
            {
                token.ColumnSpecification = new AttributeIdAndColumnName(new DynamicAttributeId(columnAttribute), reader.GetAttribute("ColumnName"));
            }

            return token;
        }
    }
}
