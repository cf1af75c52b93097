// Stand-in for the host application's configuration library (ImageAS.Configurations), which
// can't be had here: only the members that FENVOZO.XRaySource calls.
using System;
using System.Xml;

namespace ImageAS.Configurations
{
    /// <summary>
    /// A settings node kept in its own XML file.
    /// </summary>
    public abstract class Configuration : GenericNode
    {
        protected abstract string ConfigurationFile { get; }

        public virtual void Load()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigurationFile);
            ReadNode(doc.DocumentElement);
        }

        public void Save()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(WriteNode(doc));
            doc.Save(ConfigurationFile);
        }
    }

    /// <summary>
    /// Marks a property that is neither written to nor read from the settings file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DontParseAttribute : Attribute
    {
    }
}
