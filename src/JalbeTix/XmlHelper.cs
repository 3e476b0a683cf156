using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// Reads Settings.xml beside the program.
    /// </summary>
    public static class XmlHelper
    {
        private static readonly Lazy<XDocument> settings = new Lazy<XDocument>(() => XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml")));

        /// <summary>
        /// The text of the element elementName; "" when there is none.
        /// </summary>
        public static string GetElementValue(string elementName)
        {
            var element = settings.Value.Descendants(elementName).FirstOrDefault();
            return element == null ? "" : element.Value.Trim();
        }
    }
}
