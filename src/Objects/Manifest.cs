/*
 * Root XML element of the manifest, in its own namespace, holding the document array; the
 * parameterless constructor exists for XmlSerializer.
 */
using System;
using System.Xml.Serialization;


namespace Intuit.Application.ProSeries.ZipFileContainerAPI.Objects
{
    [Serializable]
    [XmlRootAttribute("Manifest", Namespace="http://schemas.container.example/LocalCfpContainer.xsd")]
    public class Manifest
    {
        [XmlArray("documents")]
        public Document[] Documents;

        public Manifest(Document[] docs)
        {
            Documents = docs;
        }

        public Manifest() { }
    }
}
