using System.Xml;

namespace Licensing.Attributes
{
    /// <summary>
    /// Named values of a licence file, read from the Feature elements (name attribute, text value)
    /// of one of its elements.
    /// </summary>
    internal class LicenseAttributes
    {
        private readonly XmlElement element;

        public LicenseAttributes(XmlElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// The value of the named attribute, or null when the licence has none.
        /// </summary>
        public string Get(string name)
        {
            if (element != null)
            {
                foreach (XmlElement feature in element.GetElementsByTagName("Feature"))
                {
                    if (feature.GetAttribute("name") == name)
                    {
                        return feature.InnerText;
                    }
                }
            }
            return null;
        }
    }
}
