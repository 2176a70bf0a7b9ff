using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// Shows an XML attribute value as a tree of its elements (with their attributes and text).
    /// The value is only viewed, so it comes back as it was given.
    /// </summary>
    public class XmlViewerControl : UserControl, ISelmevexCustomAttributeEditor
    {
        private readonly TreeView tree = new TreeView();
        private object value;

        public XmlViewerControl()
        {
            tree.Dock = DockStyle.Fill;
            Controls.Add(tree);
            Size = new System.Drawing.Size(480, 320);
        }

        /// <summary>
        /// Text that is not well-formed XML is shown as one line saying so.
        /// </summary>
        public object AttributeValue
        {
            get { return value; }
            set
            {
                this.value = value;
                tree.Nodes.Clear();
                var text = Convert.ToString(value);
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                try
                {
                    tree.Nodes.Add(CreateNode(XDocument.Parse(text).Root));
                    tree.ExpandAll();
                }
                catch (XmlException e)
                {
                    tree.Nodes.Add("Not valid XML: " + e.Message);
                }
            }
        }

        public bool IsReadOnly { get; set; }

        private static TreeNode CreateNode(XElement element)
        {
            var attributes = string.Join(" ", element.Attributes().Select(a => a.Name.LocalName + "=\"" + a.Value + "\""));
            var text = element.HasElements ? string.Empty : element.Value;
            var node = new TreeNode((element.Name.LocalName + " " + attributes).Trim() + (text.Length > 0 ? ": " + text : string.Empty));
            foreach (var child in element.Elements())
            {
                node.Nodes.Add(CreateNode(child));
            }
            return node;
        }
    }
}
