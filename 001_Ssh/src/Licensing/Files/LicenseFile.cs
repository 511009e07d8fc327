using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using Licensing.Attributes;
using Licensing.Customers;

namespace Licensing.Files
{
    /// <summary>
    /// A licence as the licence server issues it: an XML document whose root element holds
    /// Expiration (xs:dateTime), Customer (Name, Email), ProductFeatures (Feature elements with a
    /// name attribute) and a Signature over the rest of the document.
    /// </summary>
    internal class LicenseFile
    {
        private readonly XmlDocument document;

        private LicenseFile(XmlDocument document)
        {
            this.document = document;
            XmlElement root = document.DocumentElement;

            // A licence without an expiration date does not expire.
            XmlElement expiration = root["Expiration"];
            Expiration = expiration == null ? DateTime.MaxValue : XmlConvert.ToDateTime(expiration.InnerText, XmlDateTimeSerializationMode.Local);

            Customer = new Customer();
            Customer.Name = root.SelectSingleNode("Customer/Name")?.InnerText;
            Customer.Email = root.SelectSingleNode("Customer/Email")?.InnerText;
            ProductFeatures = new LicenseAttributes(root["ProductFeatures"]);
        }

        public DateTime Expiration { get; private set; }

        public Customer Customer { get; private set; }

        public LicenseAttributes ProductFeatures { get; private set; }

        public static LicenseFile Load(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.LoadXml(xml);
            return new LicenseFile(document);
        }

        /// <summary>
        /// The text of the Signature element, or null when the licence has none.
        /// </summary>
        internal string GetSignature()
        {
            return document.DocumentElement["Signature"]?.InnerText;
        }

        /// <summary>
        /// The signed bytes: the canonical XML (C14N, without comments) of the licence without its
        /// Signature element.
        /// </summary>
        internal byte[] GetSignedData()
        {
            XmlDocument unsigned = (XmlDocument)document.CloneNode(true);
            XmlElement signature = unsigned.DocumentElement["Signature"];
            if (signature != null)
            {
                unsigned.DocumentElement.RemoveChild(signature);
            }

            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            transform.LoadInput(unsigned);
            using (Stream canonical = (Stream)transform.GetOutput(typeof(Stream)))
            using (MemoryStream bytes = new MemoryStream())
            {
                canonical.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
