/*
 * Reads and writes the encrypted XML manifest that lists a container's documents, and hands out
 * the key and IV pairs for the manifest and for document files. OpenContainer decrypts and
 * deserializes an incoming manifest and rejects duplicate entity types. GenerateManifestFile
 * builds a manifest from item-id-to-file-name pairs and encrypts it to disk. Both paths store a
 * re-serialized XML copy in _ManifestStringContents, so GetManifestStringContents returns
 * whichever manifest was handled last.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Intuit.Applications.ProSeries.Utils.Encryption;
using Intuit.Applications.ProSeries.Utils.Compression;
using Intuit.Application.ProSeries.ZipFileContainerAPI.Objects;
using Intuit.Application.ProSeries.ZipFileContainerAPI.HelperClasses;
using Attribute = Intuit.Application.ProSeries.ZipFileContainerAPI.Objects.Attribute;


namespace Intuit.Application.ProSeries.ZipFileContainerAPI
{
    public class ManifestService
    {

        #region Constants
        private const int kEncryptionCount = 100;
        private const int kSleepSeconds = 1;
        /// <summary>
        /// The manifest has its own key and IV pair; every other item uses the document pair
        /// declared below it.
        /// </summary>
        private const string kManifestAesEncryptionIV = "MANIFEST_IV_XXXX";
        private const string kManifestAesEncryptionKey = "MANIFEST_KEY_XXX";
        private const string kTaxMLAesEncryptionIV = "DOCUMENT_IV_XXXX";
        private const string kTaxMLAesEncryptionKey = "DOCUMENT_KEY_XXX";
        private const string kEntityTypeElement = "entityType";
        private const string kEntityKeyElement = "entityKey";
        #endregion

        // Members (private)
        private XmlSerializerNamespaces _Namespaces;
        private string _ExtractPath = String.Empty;

        // Manifest string contents, used to generate new manifest file for calling app
        private string _ManifestStringContents;

        // Methods (public)
        public ManifestService()
        {
            // These namespace prefixes are passed to each serialization, so the written XML
            // declares the xsd and xsi prefixes.
            _Namespaces = new XmlSerializerNamespaces();
            _Namespaces.Add("xsd", "http://www.w3.org/2001/XMLSchema");
            _Namespaces.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
        }

        public Manifest OpenContainer(MemoryStream manifestFileStream)
        {
            Manifest manifest;

            // The decrypted stream is disposed when this block ends.
            using (var rawManifestStream = ZipFileContainerUtils.DecryptText(manifestFileStream, kManifestAesEncryptionKey, kManifestAesEncryptionIV))
            {
                var xmlSerializer = new XmlSerializer(typeof(Manifest));
                manifest = xmlSerializer.Deserialize(rawManifestStream) as Manifest;

                // The object is serialized again rather than keeping the decrypted text, so the
                // stored string uses this service's indented layout and namespace prefixes.
                _ManifestStringContents = ZipFileContainerUtils.MemoryStreamToString(SerializeManifestObject(manifest));

                // Entity types must be unique because the reader matches one document per entity
                // type; two documents both typed .../po/42, for example, fail here.
                if (manifest.Documents.GroupBy(x => x.EntityType).Any(g => g.Count() > 1))
                {
                    throw new InvalidDataException("Manifest file contains duplicate key data");
                }
            }

            return manifest;
        }


        public void CloseContainer()
        {
            // The extract directory is deleted recursively, but only if it exists.
            if (Directory.Exists(_ExtractPath))
            {
                Directory.Delete(_ExtractPath, true);
            }
        }


        public void ExtractKeyAndIV(string itemId, out string key, out string iv)
        {
            // Only the exact, case-sensitive id "Manifest" gets the manifest pair; "0", "1" and
            // every other id get the document pair.
            if (itemId.Equals(ZipFileContainerUtils.kManifestItemId))
            {
                key = kManifestAesEncryptionKey;
                iv = kManifestAesEncryptionIV;
            }
            else
            {
                key = kTaxMLAesEncryptionKey;
                iv = kTaxMLAesEncryptionIV;
            }
        }

        public void ExtractKeyAndIVForDocuments(out string key, out string iv)
        {
            // Item id "0" always resolves to the document pair, which every document file shares.
            this.ExtractKeyAndIV(ZipFileContainerUtils.kTaxMLItemId, out key, out iv);
        }


        public void GenerateManifestFile(string manifestFilePath, Dictionary<string,string> manifestContents)
        {
            try
            {
                // One Document is built per dictionary entry, and each is stamped with the current
                // time by the three-argument Document constructor.
                var manifestObject = new Manifest(ManifestDocumentsToList(manifestContents).ToArray());

                using (MemoryStream memStream = SerializeManifestObject(manifestObject))
                {
                    // MemoryStreamToString uses ToArray, which leaves Position at 0, so the same
                    // stream can then be encrypted from its start.
                    _ManifestStringContents = ZipFileContainerUtils.MemoryStreamToString(memStream);

                    ZipFileContainerUtils.EncryptTextToFile(memStream, manifestFilePath, kManifestAesEncryptionKey, kManifestAesEncryptionIV);
                }

            }
            catch (Exception e)
            {
                throw new Exception("Failed to generate Manifest file", e);
            }
        }


        public string GetManifestStringContents()
        {
            return _ManifestStringContents;
        }
        #region Methods (private)

        private MemoryStream SerializeManifestObject(Manifest manifestObject)
        {
            // The object is serialized with indented formatting through an XmlTextWriter over a
            // new MemoryStream.
            var xmlSerializer = new XmlSerializer(manifestObject.GetType());
            XmlTextWriter xmlTextWriter = new XmlTextWriter(new MemoryStream(), null);
            xmlTextWriter.Formatting = Formatting.Indented;
            xmlSerializer.Serialize(xmlTextWriter, manifestObject, _Namespaces);
            MemoryStream memStream = (MemoryStream)xmlTextWriter.BaseStream;
			// The stream is rewound so that callers read the XML from its first byte.
			memStream.Position = 0;
            return memStream;
        }

        private List<Document> ManifestDocumentsToList(Dictionary<string,string> manifestContents)
        {
            var allDocuments = new List<Document>();

            foreach (KeyValuePair<string,string> itemData in manifestContents)
            {
                string entityTypeString = ZipFileContainerUtils.GetEntityTypeString(itemData.Key);

                // Every entry is flagged as compressed, to match WriteFileContent, which
                // GZip-compresses each item before encrypting it; GetFileContent decompresses only
                // when it finds this flag.
                var attributes = new Attribute[]{ new Attribute(ZipFileContainerUtils.kCompressedKey, ZipFileContainerUtils.kTrueValue) };
                // The dictionary value becomes the entity key, which is the zip entry name that
                // the reader later looks up.
                var newDocument = new Document(entityTypeString, itemData.Value, attributes);
                allDocuments.Add(newDocument);
            }

            return allDocuments;
        }

        #endregion
    }
}
