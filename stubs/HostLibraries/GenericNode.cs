// Stand-in for the host application's configuration library (ImageAS.Configurations), which
// can't be had here: only the members that FENVOZO.XRaySource calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace ImageAS.Configurations
{
    /// <summary>
    /// A named settings node with child nodes. In the settings file it is an element whose
    /// attributes are its public settable properties not marked [DontParse].
    /// </summary>
    public class GenericNode : INotifyPropertyChanged
    {
        private List<GenericNode> m_SubNodes = new List<GenericNode>();

        public GenericNode()
        {
        }

        public GenericNode(string name)
        {
            m_Name = name;
        }

        public GenericNode(XmlNode node)
        {
            ReadNode(node);
        }

        private string m_Name;
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public List<GenericNode> SubNodes
        {
            get { return m_SubNodes; }
        }

        /// <summary>
        /// The sub-node with that name, or null.
        /// </summary>
        public GenericNode FindNode(string name)
        {
            return m_SubNodes.Find(n => n.Name == name);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }

        private IEnumerable<PropertyInfo> ParsedProperties()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetSetMethod() != null && !p.IsDefined(typeof(DontParseAttribute), true));
        }

        /// <summary>
        /// Replaces the sub-nodes with the child elements, each made through its recorded type's
        /// (XmlNode) constructor, and only then sets the properties from the attributes, so a
        /// setter that looks up a sub-node finds it.
        /// </summary>
        protected void ReadNode(XmlNode node)
        {
            m_SubNodes.Clear();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement)
                {
                    Type type = Type.GetType(child.Attributes["Type"].Value, true);
                    m_SubNodes.Add((GenericNode)Activator.CreateInstance(type, child));
                }
            }
            foreach (PropertyInfo p in ParsedProperties())
            {
                XmlAttribute attr = node.Attributes[p.Name];
                if (attr != null)
                {
                    p.SetValue(this, Convert.ChangeType(attr.Value, p.PropertyType, CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// The element for this node: its type, its properties as attributes and a child element
        /// for each sub-node.
        /// </summary>
        protected XmlElement WriteNode(XmlDocument doc)
        {
            Type type = GetType();
            XmlElement element = doc.CreateElement(type.Name);
            element.SetAttribute("Type", type.FullName + ", " + type.Assembly.GetName().Name);
            foreach (PropertyInfo p in ParsedProperties())
            {
                object value = p.GetValue(this);
                if (value != null)
                {
                    element.SetAttribute(p.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            foreach (GenericNode node in m_SubNodes)
            {
                element.AppendChild(node.WriteNode(doc));
            }
            return element;
        }
    }
}
